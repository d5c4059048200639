/*
 * A stand-in for what the XAML compiler generates from MainWindow.xaml (MainWindow.g.cs and
 * MainWindow.g.i.cs), used off Windows only, where that compiler does not run. It declares a field
 * for every x:Name, and InitializeComponent builds the same control tree in code and wires the
 * handlers that the XAML names, as the generated Connect would.
 */
#nullable disable
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.System;

namespace Slice;

public sealed partial class MainWindow
{
    private Grid Root, TitleBar, Toolbar, Workspace, SidebarHost, DocumentArea, FindBar, EditorHost, EvidenceHost, StatusBar;
    private TextBlock TitleText, FindStatus, WelcomeTitle, WelcomeHint, StatusText, FollowText, BookmarksText, CursorText, LinesText, SizeText;
    private AppBarToggleButton SidebarButton;
    private AppBarButton NewButton, OpenButton, SaveButton, UndoButton, RedoButton, CutButton, CopyButton, PasteButton, FindButton,
        ViewButton, SettingsButton, ThemeButton;
    private MenuFlyout ViewMenu;
    private ToggleMenuFlyoutItem FollowItem, BookmarkItem, EvidenceItem, SidebarItem;
    private MenuFlyoutItem NextBookmarkItem, PreviousBookmarkItem;
    private FontIcon ThemeIcon, ReplaceToggleIcon;
    private ColumnDefinition SidebarColumn;
    private Border SidebarDivider;
    private TabView Tabs;
    private ToggleButton ReplaceToggle, CaseToggle, RegexToggle;
    private TextBox FindBox, ReplaceBox;
    private Button ReplaceAllButton;
    private StackPanel Welcome;
    private DropDownButton LanguageButton;
    private bool _contentLoaded;

    public void InitializeComponent()
    {
        if (_contentLoaded)
            return;
        _contentLoaded = true;

        const VirtualKeyModifiers None = VirtualKeyModifiers.None, Ctrl = VirtualKeyModifiers.Control,
            Shift = VirtualKeyModifiers.Shift, CtrlShift = Ctrl | Shift;
        Root = Lines(new Grid { AllowDrop = true }, true, "48", "Auto", "*", "Auto");
        Key(VirtualKey.N, Ctrl, OnNewAccelerator);
        Key(VirtualKey.O, Ctrl, OnOpenAccelerator);
        Key(VirtualKey.S, Ctrl, OnSaveAccelerator);
        Key(VirtualKey.S, CtrlShift, OnSaveAsAccelerator);
        Key(VirtualKey.F, Ctrl, OnFindAccelerator);
        Key(VirtualKey.W, Ctrl, OnCloseTabAccelerator);
        Key(VirtualKey.Tab, Ctrl, OnNextTabAccelerator);
        Key(VirtualKey.Tab, CtrlShift, OnPreviousTabAccelerator);
        Key(VirtualKey.F3, None, OnFindNextAccelerator);
        Key(VirtualKey.F3, Shift, OnFindPreviousAccelerator);
        Key(VirtualKey.H, Ctrl, OnReplaceAccelerator);
        Key(VirtualKey.B, Ctrl, OnSidebarAccelerator);
        Key(VirtualKey.O, CtrlShift, OnOpenFolderAccelerator);
        Key(VirtualKey.F2, Ctrl, OnToggleBookmarkAccelerator);
        Key(VirtualKey.F2, None, OnNextBookmarkAccelerator);
        Key(VirtualKey.F2, Shift, OnPreviousBookmarkAccelerator);
        Key(VirtualKey.E, CtrlShift, OnEvidenceAccelerator);
        Key(VirtualKey.Number0, Ctrl, OnZoomResetAccelerator);

        TitleText = new TextBlock
        {
            Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Text = "Slice",
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
        };
        TitleBar = new Grid { Children = { TitleText } };

        SidebarButton = new AppBarToggleButton { Icon = new SymbolIcon(Symbol.Folder), Label = "Folder" };
        SidebarButton.Click += OnToggleSidebar;
        ViewMenu = new MenuFlyout
        {
            Placement = FlyoutPlacementMode.BottomEdgeAlignedRight,
            Items =
            {
                (FollowItem = Item(new ToggleMenuFlyoutItem(), "Follow File", OnToggleFollow)),
                (BookmarkItem = Item(new ToggleMenuFlyoutItem(), "Bookmark Line", OnToggleBookmark)),
                (NextBookmarkItem = Item(new MenuFlyoutItem(), "Next Bookmark", OnNextBookmark)),
                (PreviousBookmarkItem = Item(new MenuFlyoutItem(), "Previous Bookmark", OnPreviousBookmark)),
                (EvidenceItem = Item(new ToggleMenuFlyoutItem(), "Evidence", OnToggleEvidence)),
                new MenuFlyoutSeparator(),
                (SidebarItem = Item(new ToggleMenuFlyoutItem(), "Folder Sidebar", OnToggleSidebar)),
                new MenuFlyoutSeparator(),
                Item(new MenuFlyoutItem(), "Zoom In", OnZoomIn),
                Item(new MenuFlyoutItem(), "Zoom Out", OnZoomOut),
                Item(new MenuFlyoutItem(), "Reset Zoom", OnZoomReset),
            },
        };
        ThemeIcon = new FontIcon { Glyph = "\uE708" };
        Toolbar = Cell(new Grid
        {
            Padding = new Thickness(4, 0, 4, 0),
            Children =
            {
                new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Left, Orientation = Orientation.Horizontal,
                    Children =
                    {
                        SidebarButton,
                        (NewButton = Bar(Symbol.Document, "New", OnNew)),
                        (OpenButton = Bar(Symbol.OpenFile, "Open", OnOpen)),
                        (SaveButton = Bar(Symbol.Save, "Save", OnSave)),
                        (UndoButton = Bar(Symbol.Undo, "Undo", OnUndo)),
                        (RedoButton = Bar(Symbol.Redo, "Redo", OnRedo)),
                        (CutButton = Bar(Symbol.Cut, "Cut", OnCut)),
                        (CopyButton = Bar(Symbol.Copy, "Copy", OnCopy)),
                        (PasteButton = Bar(Symbol.Paste, "Paste", OnPaste)),
                        (FindButton = Bar(Symbol.Find, "Find", OnFind)),
                    },
                },
                new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Right, Orientation = Orientation.Horizontal,
                    Children =
                    {
                        (ViewButton = new AppBarButton { Icon = new SymbolIcon(Symbol.View), Label = "View", Flyout = ViewMenu }),
                        (SettingsButton = Bar(Symbol.Setting, "Settings", OnSettings)),
                        (ThemeButton = Bar(null, "Dark", OnToggleTheme)),
                    },
                },
            },
        }, 1);
        ThemeButton.Icon = ThemeIcon;

        Tabs = new TabView { IsAddTabButtonVisible = true, TabWidthMode = TabViewWidthMode.SizeToContent, Visibility = Visibility.Collapsed };
        Tabs.AddTabButtonClick += OnAddTab;
        Tabs.TabCloseRequested += OnTabCloseRequested;
        Tabs.SelectionChanged += OnTabSelectionChanged;

        ReplaceToggleIcon = Glyph("\uE76C");
        ReplaceToggle = Tip(Cell(new ToggleButton { Padding = new Thickness(6), Content = ReplaceToggleIcon }, 0, 0), "Toggle Replace");
        ReplaceToggle.Click += OnReplaceToggle;
        FindBox = Cell(new TextBox { PlaceholderText = "Find" }, 0, 1);
        FindBox.TextChanged += OnFindTextChanged;
        FindBox.KeyDown += OnFindKeyDown;
        CaseToggle = Tip(Cell(new ToggleButton { Content = "Aa" }, 0, 2), "Match Case");
        CaseToggle.Click += OnFindOptionChanged;
        RegexToggle = Tip(Cell(new ToggleButton { Content = ".*" }, 0, 3), "Regular Expression");
        RegexToggle.Click += OnFindOptionChanged;
        FindStatus = Cell(new TextBlock { Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center }, 0, 6);
        ReplaceBox = Cell(new TextBox { PlaceholderText = "Replace", Visibility = Visibility.Collapsed }, 1, 1);
        ReplaceBox.KeyDown += OnReplaceKeyDown;
        ReplaceAllButton = Cell(new Button { Content = "Replace All", Visibility = Visibility.Collapsed }, 1, 2);
        Grid.SetColumnSpan(ReplaceAllButton, 4);
        ReplaceAllButton.Click += OnReplaceAll;
        FindBar = Lines(new Grid { Padding = new Thickness(8, 6, 8, 6), RowSpacing = 6, ColumnSpacing = 4, Visibility = Visibility.Collapsed },
            true, "Auto", "Auto");
        Lines(Cell(FindBar, 1), false, "Auto", "320", "Auto", "Auto", "Auto", "Auto", "*", "Auto");
        foreach (var child in new UIElement[]
        {
            ReplaceToggle, FindBox, CaseToggle, RegexToggle, Small(4, "Previous Match", "\uE70E", OnFindPrevious),
            Small(5, "Next Match", "\uE70D", OnFindNext), FindStatus, Small(7, "Close", "\uE711", OnCloseFind), ReplaceBox, ReplaceAllButton,
        })
            FindBar.Children.Add(child);

        EditorHost = Cell(new Grid(), 2);
        EvidenceHost = Cell(new Grid { MaxHeight = 360, Visibility = Visibility.Collapsed }, 3);
        WelcomeTitle = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center, Text = "Slice",
            Style = (Style)Application.Current.Resources["TitleTextBlockStyle"],
        };
        WelcomeHint = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, Opacity = 0.7, Text = "Open a file, or drop one here." };
        var newButton = new Button { Content = "New" };
        newButton.Click += OnNew;
        var openButton = new Button { Content = "Open…" };
        openButton.Click += OnOpen;
        Welcome = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Spacing = 8,
            Children =
            {
                WelcomeTitle, WelcomeHint,
                new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center, Orientation = Orientation.Horizontal, Spacing = 8,
                    Children = { newButton, openButton },
                },
            },
        };
        Grid.SetRowSpan(Welcome, 4);
        DocumentArea = Lines(Cell(new Grid { Children = { Tabs, FindBar, EditorHost, EvidenceHost, Welcome } }, 0, 2), true, "Auto", "Auto", "*", "Auto");

        SidebarHost = new Grid { Visibility = Visibility.Collapsed };
        SidebarDivider = Cell(new Border { Width = 1, Visibility = Visibility.Collapsed }, 0, 1);
        Workspace = Lines(Cell(new Grid { Children = { SidebarHost, SidebarDivider, DocumentArea } }, 2), false, "Auto", "*");
        Workspace.ColumnDefinitions.Insert(0, SidebarColumn = new ColumnDefinition { Width = new GridLength(0) });

        StatusText = Status(0, "Ready");
        FollowText = Status(1, "Following");
        FollowText.Visibility = Visibility.Collapsed;
        LanguageButton = Cell(new DropDownButton { Content = "Plain Text", Visibility = Visibility.Collapsed }, 0, 7);
        StatusBar = Lines(Cell(new Grid
        {
            Padding = new Thickness(12, 2, 12, 2), ColumnSpacing = 16,
            Children = { StatusText, FollowText, (BookmarksText = Status(2)), (CursorText = Status(4)), (LinesText = Status(5)), (SizeText = Status(6)), LanguageButton },
        }, 3), false, "Auto", "Auto", "Auto", "*", "Auto", "Auto", "Auto", "Auto");

        foreach (var child in new UIElement[] { TitleBar, Toolbar, Workspace, StatusBar })
            Root.Children.Add(child);
        Content = Root;
    }

    void Key(VirtualKey key, VirtualKeyModifiers modifiers, TypedEventHandler<KeyboardAccelerator, KeyboardAcceleratorInvokedEventArgs> invoked)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        accelerator.Invoked += invoked;
        Root.KeyboardAccelerators.Add(accelerator);
    }

    /// <summary>Adds row definitions (rows true) or column definitions, each "Auto", "*" or a size.</summary>
    static Grid Lines(Grid grid, bool rows, params string[] sizes)
    {
        foreach (var size in sizes)
        {
            var length = size switch { "Auto" => GridLength.Auto, "*" => new GridLength(1, GridUnitType.Star), _ => new GridLength(double.Parse(size)) };
            if (rows)
                grid.RowDefinitions.Add(new RowDefinition { Height = length });
            else
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = length });
        }
        return grid;
    }

    static T Cell<T>(T element, int row, int column = 0) where T : FrameworkElement
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        return element;
    }

    static T Tip<T>(T element, string tip) where T : DependencyObject
    {
        ToolTipService.SetToolTip(element, tip);
        return element;
    }

    static T Item<T>(T item, string text, RoutedEventHandler click) where T : MenuFlyoutItem
    {
        item.Text = text;
        item.Click += click;
        return item;
    }

    static AppBarButton Bar(Symbol? icon, string label, RoutedEventHandler click)
    {
        var button = new AppBarButton { Label = label };
        if (icon is Symbol symbol)
            button.Icon = new SymbolIcon(symbol);
        button.Click += click;
        return button;
    }

    static FontIcon Glyph(string glyph) => new() { FontSize = 12, Glyph = glyph };

    static Button Small(int column, string tip, string glyph, RoutedEventHandler click)
    {
        var button = Tip(Cell(new Button { Content = Glyph(glyph) }, 0, column), tip);
        button.Click += click;
        return button;
    }

    static TextBlock Status(int column, string text = "") =>
        Cell(new TextBlock { VerticalAlignment = VerticalAlignment.Center, Text = text }, 0, column);
}
