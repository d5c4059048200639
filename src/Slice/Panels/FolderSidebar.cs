/*
 * Shows the engine's folder tree as a flat, indented list and turns user actions into engine
 * messages: row clicks send ActivateTreeRow, the close button sends SetFolder with a null path,
 * and the open buttons raise OpenFolderRequested for the host. The engine's answer comes back
 * through SetTree, which sets the header and the visibilities, then calls Merge to patch the
 * observable collection behind the ListView. Rows have no bindings. OnContainerContentChanging
 * fills each realised container from its TreeItem and the current palette, so a palette change
 * only shows once the rows are re-realised.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Slice.Engine;
using Slice.Theming;
using System.Collections.ObjectModel;
using Windows.Foundation;

namespace Slice.Panels;

/// <summary>One row of the folder tree. A fresh instance is created whenever a row
/// changes, so the virtualised ListView re-binds its container rather than diffing.</summary>
public sealed class TreeItem(int index, FileRowInfo row)
{
    /// <summary>
    /// The row's position in the engine's current row list, which is the value ActivateTreeRow
    /// sends back, so Merge rewrites it whenever rows shift.
    /// </summary>
    public int Index { get; } = index;
    public FileRowInfo Row { get; } = row;
}

/// <summary>The folder sidebar: a non-modal file tree for the open folder.</summary>
public sealed class FolderSidebar : UserControl
{
    private readonly SliceEngine _engine;
    /// <summary>
    /// Merge keeps this equal, row for row, to the Rows of the last tree passed to SetTree.
    /// </summary>
    private readonly ObservableCollection<TreeItem> _items = [];
    private readonly TextBlock _title = new()
    {
        Text = "FOLDER",
        FontSize = 11,
        FontWeight = FontWeights.SemiBold,
        CharacterSpacing = 40,
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
        Opacity = 0.75,
    };
    private readonly Button _closeButton;
    private readonly ListView _list;
    private readonly StackPanel _empty;
    private readonly TextBlock _emptyText;
    private readonly Grid _root;

    /// <summary>
    /// Read every time a row is filled in, not pushed to existing rows, which is why the Palette
    /// setter re-adds the items.
    /// </summary>
    private Palette _palette = Palette.Dark;

    public FolderSidebar(SliceEngine engine)
    {
        _engine = engine;

        var openButton = IconButton("\uE8DA", "Open folder… (Ctrl+Shift+O)");
        openButton.Click += (_, _) => OpenFolderRequested?.Invoke();

        _closeButton = IconButton("\uE711", "Close folder");
        // Nothing in the panel changes here; its look follows the next SetTree call.
        _closeButton.Click += (_, _) => _engine.Send("SetFolder", ("path", null));

        var header = new Grid
        {
            Padding = new Thickness(14, 0, 6, 0),
            Height = 34,
            ColumnSpacing = 2,
        };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(_title);
        Grid.SetColumn(openButton, 1);
        header.Children.Add(openButton);
        Grid.SetColumn(_closeButton, 2);
        header.Children.Add(_closeButton);

        _list = new ListView
        {
            SelectionMode = ListViewSelectionMode.None,
            IsItemClickEnabled = true,
            ItemsSource = _items,
            ItemTemplate = RowTemplate(),
            Padding = new Thickness(0, 0, 0, 8),
        };
        _list.ItemContainerStyle = CompactContainerStyle();
        _list.ItemClick += (_, e) =>
        {
            // Clicks on disabled rows are dropped, matching the dimmed italic style they get when
            // filled in.
            if (e.ClickedItem is TreeItem item && item.Row is { Enabled: true })
                _engine.Send("ActivateTreeRow", ("index", item.Index));
        };
        // The row template has no bindings, so without this handler every row would render empty.
        _list.ContainerContentChanging += OnContainerContentChanging;

        // When no folder is open the panel is just an invitation to open one.
        _emptyText = new TextBlock
        {
            Text = "No folder open",
            FontSize = 12,
            Opacity = 0.75,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var emptyOpen = new Button
        {
            Content = "Open folder…",
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        emptyOpen.Click += (_, _) => OpenFolderRequested?.Invoke();
        _empty = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(0, 24, 0, 0),
            Children = { _emptyText, emptyOpen },
        };

        _root = new Grid();
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.Children.Add(header);
        Grid.SetRow(_list, 1);
        _root.Children.Add(_list);
        // The list and the empty state share row 1; SetTree makes exactly one of them visible.
        Grid.SetRow(_empty, 1);
        _root.Children.Add(_empty);

        Content = _root;
        // Leaves a freshly built panel in its no-folder state: title FOLDER, close button
        // collapsed, invitation shown.
        SetTree(TreeInfo.Empty);
    }

    /// <summary>The tree being shown, whose folder MainWindow saves with the session.</summary>
    public TreeInfo Tree { get; private set; } = TreeInfo.Empty;

    /// <summary>The header's open-folder button was clicked.</summary>
    public event Action? OpenFolderRequested;

    public Palette Palette
    {
        set
        {
            // Must be stored before the rows are re-added below, since OnContainerContentChanging
            // reads _palette while refilling them.
            _palette = value;
            _root.Background = new SolidColorBrush(value.Sidebar);
            var text = new SolidColorBrush(value.Text);
            _title.Foreground = text;
            _emptyText.Foreground = text;
            // Recolour the visible rows; restyling the source collection forces the
            // ListView to rebuild them through the DataTemplate with the new brushes.
            var rows = _items.ToArray();
            _items.Clear();
            foreach (var row in rows)
                _items.Add(row);
        }
    }

    /// <summary>Puts a new tree into the panel, updating from the previous one where
    /// rows are shared. Clearing the whole collection first would briefly render
    /// nothing -- and lose virtualization state -- on every keystroke.</summary>
    public void SetTree(TreeInfo tree)
    {
        Tree = tree;
        // With a folder open, the header shows the folder name in capitals and the tooltip shows
        // the full path; passing null clears the tooltip again.
        _title.Text = tree.FolderOpen ? tree.FolderName.ToUpperInvariant() : "FOLDER";
        ToolTipService.SetToolTip(_title, tree.FolderOpen ? tree.FolderPath : null);
        _closeButton.Visibility = tree.FolderOpen ? Visibility.Visible : Visibility.Collapsed;
        _empty.Visibility = tree.FolderOpen ? Visibility.Collapsed : Visibility.Visible;
        _list.Visibility = tree.FolderOpen ? Visibility.Visible : Visibility.Collapsed;
        Merge(tree.Rows);
    }

    // A simple patch: keep evaluating up and down from the ends until rows no
    // longer match, which makes the common cases cheap -- inserting a line touches
    // one row, collapsing a directory a known range in the middle.
    private void Merge(FileRowInfo[] rows)
    {
        static bool Same(FileRowInfo a, FileRowInfo b) =>
            a.Name == b.Name && a.Depth == b.Depth && a.IsDir == b.IsDir;

        // Example: old rows a,b,c,d and new rows a,x,c,d give head 1 and tail 2, so only b is
        // removed and x inserted at index 1.
        int head = 0;
        while (head < _items.Count && head < rows.Length && Same(_items[head].Row, rows[head]))
            head++;
        int tail = 0;
        // Both bounds subtract head so the matched tail can never overlap the matched head, as
        // when one list is a prefix of the other.
        while (tail < _items.Count - head && tail < rows.Length - head
            && Same(_items[_items.Count - 1 - tail].Row, rows[rows.Length - 1 - tail]))
            tail++;

        // Walking backwards keeps the remaining indices valid while removing; afterwards _items
        // holds exactly head + tail items.
        for (int i = _items.Count - tail - 1; i >= head; i--)
            _items.RemoveAt(i);
        // After these inserts _items.Count equals rows.Length, so the refresh loop below can index
        // both by i.
        for (int i = head; i < rows.Length - tail; i++)
            _items.Insert(i, new TreeItem(i, rows[i]));

        // Shared rows can still carry a stale index or state (selection moving does
        // not change a name or depth), so refresh those in place. Replacing the item
        // makes the virtualised ListView re-bind only that container -- the collapse
        // arrow flips when a folder is expanded, where there is no insert or remove.
        for (int i = 0; i < rows.Length; i++)
            if (_items[i].Index != i || _items[i].Row != rows[i])
                _items[i] = new TreeItem(i, rows[i]);
    }

    // Each row is built from a fixed template; we just fill it in. Indent comes from
    // the row's depth so deep paths are instantly legible.
    private void OnContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Skips any container whose item is not a TreeItem with a row, or whose template root is
        // not a Grid.
        if (args.Item is not TreeItem { Row: { } row } || args.ItemContainer.ContentTemplateRoot is not Grid grid)
            return;
        // Tells the ListView that this handler has prepared the container itself.
        args.Handled = true;
        // These casts depend on the exact tree in RowTemplate: a Grid holding one StackPanel with
        // chevron, icon and label in that order. Reordering the template breaks them.
        var inner = (StackPanel)grid.Children[0];
        var chevron = (FontIcon)inner.Children[0];
        var glyph = (FontIcon)inner.Children[1];
        var label = (TextBlock)inner.Children[2];

        // The indent grows 14 px per level, so depth 0 starts at 8 and depth 3 at 50.
        inner.Margin = new Thickness(8 + row.Depth * 14, 0, 8, 0);

        // Files get an empty chevron, but the template gives that icon a fixed width of 10, so
        // file icons still line up with folder icons at the same depth.
        chevron.Glyph = row.IsDir ? (row.Expanded ? "\uE70D" : "\uE76C") : "";
        chevron.Foreground = new SolidColorBrush(_palette.Text);
        chevron.Opacity = 0.75;

        glyph.Glyph = row.IsDir ? (row.Expanded ? "\uE838" : "\uE8B7") : "\uE8A5";
        glyph.Foreground = new SolidColorBrush(row.IsDir ? _palette.Accent : _palette.Text);
        glyph.Opacity = row.IsDir ? 1 : 0.75;

        label.Text = row.Name;
        label.Foreground = new SolidColorBrush(_palette.Text);
        label.Opacity = row.Enabled ? 1 : 0.5;
        label.FontStyle = row.Enabled ? Windows.UI.Text.FontStyle.Normal : Windows.UI.Text.FontStyle.Italic;

        // The selection tint is more opaque on dark palettes (0.28) than on light ones (0.18).
        grid.Background = row.Selected
            ? new SolidColorBrush(Palette.WithAlpha(_palette.Accent, _palette.IsDark ? 0.28 : 0.18))
            : new SolidColorBrush(Colors.Transparent);
        // The tooltip shows the full name, which the label may cut off with an ellipsis.
        ToolTipService.SetToolTip(grid, row.Name);
    }

    private static Button IconButton(string glyph, string tip)
    {
        var button = new Button
        {
            Content = new FontIcon { Glyph = glyph, FontSize = 12 },
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTipService.SetToolTip(button, tip);
        return button;
    }

    /// <summary>
    /// Parsed from XAML text on each call; its element order is what OnContainerContentChanging
    /// casts against.
    /// </summary>
    private static DataTemplate RowTemplate() => (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load("""
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
          <Grid Height="26" CornerRadius="4">
            <StackPanel Orientation="Horizontal" Spacing="6" VerticalAlignment="Center">
              <FontIcon FontSize="9" Width="10" />
              <FontIcon FontSize="13" />
              <TextBlock FontSize="13" VerticalAlignment="Center" TextTrimming="CharacterEllipsis" />
            </StackPanel>
          </Grid>
        </DataTemplate>
        """);

    /// <summary>ListView defaults to 32px minimum row height and 12px item padding,
    /// which makes a file tree look like a settings list. This takes them out.</summary>
    internal static Style CompactContainerStyle()
    {
        var style = new Style(typeof(ListViewItem));
        style.Setters.Add(new Setter(MinHeightProperty, 0));
        style.Setters.Add(new Setter(PaddingProperty, new Thickness(0)));
        // Leaves 6 px on each side between a row's background and the list's edge.
        style.Setters.Add(new Setter(MarginProperty, new Thickness(6, 0, 6, 0)));
        // Stretch lets the row Grid span the full width, so the selection tint covers the whole
        // row rather than just the text.
        style.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        return style;
    }
}
