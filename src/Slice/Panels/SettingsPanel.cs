/*
 * Edits three settings with two dropdowns and a number box, and raises Changed on any edit without
 * passing values. The listener reads Theme, TextSize and AutosaveSeconds back, and each of these
 * falls back to a default when the control holds nothing usable.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Slice.Engine;
using Slice.Theming;

namespace Slice.Panels;

/// <summary>Settings: theme, text size and auto-save interval.</summary>
public sealed class SettingsPanel : UserControl
{
    /// <summary>
    /// Matched to AppSettings.AutosaveChoices by position, so the two arrays must keep the same
    /// order and length.
    /// </summary>
    private static readonly string[] AutosaveLabels = ["Off", "Every 30 seconds", "Every minute", "Every 5 minutes", "Every 10 minutes"];

    private readonly ComboBox _theme;
    private readonly NumberBox _fontSize;
    private readonly ComboBox _autosave;

    public SettingsPanel(Palette theme, float fontSize, int autosaveSeconds)
    {
        _theme = new ComboBox { Header = "Theme", MinWidth = 260 };
        foreach (var palette in Palette.All)
            _theme.Items.Add(palette.Name);
        // A theme not found in Palette.All gives IndexOf -1, which Math.Max turns into the first
        // palette.
        _theme.SelectedIndex = Math.Max(0, Array.IndexOf(Palette.All, theme));
        _theme.SelectionChanged += (_, _) => Changed?.Invoke();

        _fontSize = new NumberBox
        {
            Header = "Text size",
            Minimum = 8,
            Maximum = 32,
            SmallChange = 1,
            LargeChange = 2,
            Value = fontSize,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            MinWidth = 260,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        _fontSize.ValueChanged += (_, e) =>
        {
            // The NumberBox reports NaN when its text is cleared; no Changed is raised then, and
            // TextSize reads 14.
            if (!double.IsNaN(e.NewValue))
                Changed?.Invoke();
        };

        _autosave = new ComboBox { Header = "Auto-save", MinWidth = 260 };
        foreach (var label in AutosaveLabels)
            _autosave.Items.Add(label);
        // A stored interval that is not one of the choices, such as 45, selects index 0, which is
        // Off.
        _autosave.SelectedIndex = Math.Max(0, Array.IndexOf(AppSettings.AutosaveChoices, autosaveSeconds));
        _autosave.SelectionChanged += (_, _) => Changed?.Invoke();

        var note = new TextBlock
        {
            Text = "Auto-save writes files that already have a name. New documents are never saved on a timer.",
            FontSize = 12,
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 360,
        };

        Content = new StackPanel
        {
            Spacing = 16,
            Children = { _theme, _fontSize, _autosave, note },
        };
    }

    public Palette Theme => Palette.All[Math.Max(0, _theme.SelectedIndex)];
    public float TextSize => double.IsNaN(_fontSize.Value) ? 14f : (float)_fontSize.Value;
    public int AutosaveSeconds => AppSettings.AutosaveChoices[Math.Max(0, _autosave.SelectedIndex)];

    public event Action? Changed;
}
