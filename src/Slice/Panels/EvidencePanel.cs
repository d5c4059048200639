/*
 * Builds a docked panel entirely in code: a toolbar row above a list of collected rows, with an
 * empty-state message that shares the list's grid cell. User actions leave the panel in two ways.
 * Context changes and row clicks go to the engine as named commands, while export, close and line
 * activation are raised as events for the host. Data comes back through SetInvestigation, which
 * replaces the list, and SetStatus, which syncs the context box and export availability without
 * echoing a command back. Each row's visuals are filled in as its container is prepared, using the
 * palette last set.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Markup;
using Slice.Engine;
using Slice.Theming;

namespace Slice.Panels;

/// <summary>One collected line shown in the evidence list.</summary>
public sealed class EvidenceItem
{
    /// <summary>
    /// Wraps a row so the click and container handlers can recognise list items by type.
    /// </summary>
    public EvidenceItem(EvidenceRowInfo row) => Row = row;
    public EvidenceRowInfo Row { get; }
}

public sealed class EvidencePanel : UserControl
{
    private readonly SliceEngine _engine;
    private readonly TextBlock _title;
    private readonly TextBlock _label;
    private readonly NumberBox _context;
    private readonly Button _export;
    private readonly ListView _list;
    private readonly TextBlock _empty;
    private readonly Border _frame;
    /// <summary>
    /// True only while SetStatus writes the number box, so the ValueChanged handler skips values
    /// that came from the engine.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Read when rows are painted; rows use the dark palette until the Palette setter runs.
    /// </summary>
    private Palette _palette = Palette.Dark;

    /// <summary>
    /// Arguments are include-matches, include-bookmarks and the context line count at the moment
    /// the menu item is clicked.
    /// </summary>
    public event System.Action<bool, bool, int>? ExportRequested;
    public event System.Action? CloseRequested;
    public event System.Action? LineActivated;

    public EvidencePanel(SliceEngine engine)
    {
        _engine = engine;

        _title = new TextBlock
        {
            Text = "EVIDENCE",
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            CharacterSpacing = 40,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.75,
        };
        _label = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Opacity = 0.75,
        };

        // Context ranges from 0 to 50 lines on each side of a collected line.
        _context = new NumberBox
        {
            Header = null,
            Minimum = 0,
            Maximum = 50,
            Value = 0,
            SmallChange = 1,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            Width = 90,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(_context, "Lines of context before and after each line");
        _context.ValueChanged += (_, e) =>
        {
            // NewValue is NaN when the box is cleared, and nothing is sent then; the int cast
            // truncates a typed fraction, so 3.7 sends 3.
            if (_syncing || double.IsNaN(e.NewValue)) return;
            _engine.Send("SetEvidenceContext", ("context", (int)e.NewValue));
        };

        _export = new Button { Content = "Export…", Padding = new Thickness(10, 3, 10, 4), VerticalAlignment = VerticalAlignment.Center };
        ToolTipService.SetToolTip(_export, "Write the matches and bookmarks to a new file");
        _export.Flyout = ExportMenu();

        var close = new Button
        {
            Content = new FontIcon { Glyph = "\uE711", FontSize = 11 },
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(close, "Close the evidence panel");
        close.Click += (_, _) => CloseRequested?.Invoke();

        var header = new TextBlock { Text = "Context", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Opacity = 0.75 };

        var toolbar = new Grid
        {
            Padding = new Thickness(14, 4, 6, 4),
            ColumnSpacing = 10,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        Place(toolbar, _title, 0);
        Place(toolbar, _label, 1);
        Place(toolbar, header, 2);
        Place(toolbar, _context, 3);
        Place(toolbar, _export, 4);
        Place(toolbar, close, 5);

        _list = new ListView
        {
            SelectionMode = ListViewSelectionMode.None,
            IsItemClickEnabled = true,
            ItemTemplate = RowTemplate(),
            ItemContainerStyle = FolderSidebar.CompactContainerStyle(),
        };
        _list.ItemClick += (_, e) =>
        {
            if (e.ClickedItem is not EvidenceItem item) return;
            // Moves the caret to the start of the clicked line without extending a selection, then
            // tells the host through LineActivated.
            _engine.Send("PlaceCursor", ("line", item.Row.Line), ("column", 0), ("extend", false));
            LineActivated?.Invoke();
        };
        _list.ContainerContentChanging += OnContainerContentChanging;

        _empty = new TextBlock
        {
            Text = "Search, or bookmark a line (Ctrl+F2), to collect evidence here.",
            FontSize = 12,
            Opacity = 0.75,
            Margin = new Thickness(14, 8, 14, 8),
            TextWrapping = TextWrapping.Wrap,
        };

        var layout = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
            },
        };
        layout.Children.Add(toolbar);
        Grid.SetRow(_list, 1);
        layout.Children.Add(_list);
        // The list and the empty message sit in the same cell; only the message's visibility
        // changes, so it covers the list when there are no rows.
        Grid.SetRow(_empty, 1);
        layout.Children.Add(_empty);

        // The one-pixel top border is the divider above the panel, and the Palette setter colours
        // it.
        _frame = new Border { Child = layout, BorderThickness = new Thickness(0, 1, 0, 0) };
        Content = _frame;
    }

    /// <summary>
    /// Setter only. Assigning a fresh copy of the current items makes the list prepare its
    /// containers again, so OnContainerContentChanging repaints every row with the new palette; a
    /// null source stays null.
    /// </summary>
    public Palette Palette
    {
        set
        {
            _palette = value;
            _frame.Background = new SolidColorBrush(value.Surface);
            _frame.BorderBrush = new SolidColorBrush(value.Divider);
            var text = new SolidColorBrush(value.Text);
            _title.Foreground = text;
            _label.Foreground = text;
            _empty.Foreground = text;
            _list.ItemsSource = (_list.ItemsSource as List<EvidenceItem>)?.ToList();
        }
    }

    /// <summary>The collected lines of one investigation.</summary>
    public void SetInvestigation(InvestigationInfo view)
    {
        // The label is shown only while there are rows. With no rows, a non-empty label becomes
        // the empty-state message instead of the default hint.
        _label.Text = view.Rows.Length == 0 ? "" : view.Label;
        _empty.Text = view.Rows.Length == 0 && view.Label.Length > 0
            ? view.Label
            : "Search, or bookmark a line (Ctrl+F2), to collect evidence here.";
        _empty.Visibility = view.Rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // A new list is built on every call, so the previous items are fully replaced.
        _list.ItemsSource = view.Rows.Select(r => new EvidenceItem(r)).ToList();
    }

    public void SetStatus(StatusInfo status)
    {
        // The flag must be set before Value is written, so the ValueChanged handler does not send
        // the engine's own value back to it; finally clears it even if the write throws.
        _syncing = true;
        try
        {
            // Comparing the truncated value first avoids writing, and raising ValueChanged, when
            // the box already agrees with the engine.
            if ((int)_context.Value != status.EvidenceContext) _context.Value = status.EvidenceContext;
        }
        finally
        {
            _syncing = false;
        }
        _export.IsEnabled = status.CanExportEvidence;
    }

    // Export writes search matches, bookmarked lines, or both.
    private MenuFlyout ExportMenu()
    {
        var menu = new MenuFlyout();
        (string Title, bool Matches, bool Bookmarks)[] kinds =
        {
            ("Matches and bookmarks…", true, true),
            ("Search matches only…", true, false),
            ("Bookmarks only…", false, true),
        };
        // Each iteration's deconstructed locals are captured separately, so every menu item
        // reports its own flags; the context value is read at click time, not when the menu is
        // built.
        foreach (var (title, matches, bookmarks) in kinds)
        {
            var item = new MenuFlyoutItem { Text = title };
            // A cleared box (NaN) exports no context lines.
            item.Click += (_, _) => ExportRequested?.Invoke(matches, bookmarks, double.IsNaN(_context.Value) ? 0 : (int)_context.Value);
            menu.Items.Add(item);
        }
        return menu;
    }

    // Line text is variable so it lives here, not in a template binding.
    private void OnContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Marking the event handled tells the list this row's content was set here; the child
        // indexes below must match the element order in RowTemplate.
        if (args.Item is not EvidenceItem item) return;
        var row = item.Row;
        if (args.ItemContainer.ContentTemplateRoot is not Grid grid) return;
        args.Handled = true;
        var number = (TextBlock)grid.Children[0];
        var mark = (FontIcon)grid.Children[1];
        var text = (TextBlock)grid.Children[2];

        // Row.Line counts from zero, so it is shown one higher with group separators: 1233 becomes
        // 1,234 in a culture that groups by commas.
        number.Text = (row.Line + 1).ToString("N0");
        number.Foreground = new SolidColorBrush(_palette.Text);
        number.Opacity = 0.75;
        // Rows that are not bookmarked get an empty glyph, which leaves the narrow column blank.
        mark.Glyph = row.Bookmarked ? "\uE734" : "";
        mark.Foreground = new SolidColorBrush(_palette.Accent);
        text.Text = row.Text;
        text.Foreground = new SolidColorBrush(_palette.Text);
        // The focused row is drawn at full opacity on a faint tint of the match colour, with alpha
        // 0.10 on dark palettes and 0.12 on light ones; other rows are transparent at 0.75.
        text.Opacity = row.Focused ? 1 : 0.75;
        grid.Background = row.Focused
            ? new SolidColorBrush(Palette.WithAlpha(_palette.Match, _palette.IsDark ? 0.10 : 0.12))
            : new SolidColorBrush(Colors.Transparent);
    }

    /// <summary>
    /// Sets the column before adding, so the child lands in its column at once.
    /// </summary>
    private static void Place(Grid grid, FrameworkElement element, int column)
    {
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    // Fixed geometry; line text comes straight from the engine.
    private static DataTemplate RowTemplate()
    {
        // Rows are a fixed 22 pixels with 72- and 14-pixel leading columns. The template has no
        // bindings, so the number, icon and text order here is the contract
        // OnContainerContentChanging relies on.
        const string xaml = """
            <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
              <Grid Height="22" ColumnSpacing="8" Padding="8,0">
                <Grid.ColumnDefinitions>
                  <ColumnDefinition Width="72" />
                  <ColumnDefinition Width="14" />
                  <ColumnDefinition Width="*" />
                </Grid.ColumnDefinitions>
                <TextBlock FontFamily="Cascadia Mono, Consolas" FontSize="12" HorizontalAlignment="Right" VerticalAlignment="Center" />
                <FontIcon Grid.Column="1" FontSize="10" />
                <TextBlock Grid.Column="2" FontFamily="Cascadia Mono, Consolas" FontSize="12" VerticalAlignment="Center" TextTrimming="CharacterEllipsis" />
              </Grid>
            </DataTemplate>
            """;
        // Parses the markup on every call; the constructor calls it once.
        return (DataTemplate)XamlReader.Load(xaml);
    }
}
