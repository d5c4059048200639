/*
 * Wraps a SliceEngine in the window's chrome. Every user command, whether from the toolbar, a
 * menu, a keyboard accelerator, a drop or a dialog, becomes a named _engine.Send message. The
 * engine's events (TabsChanged, StatusChanged, ViewportChanged and the rest) flow back to refresh
 * the tabs, editor, sidebar, evidence panel and status bar. The latest TabInfo array and
 * StatusInfo are cached in _tabs and _status, and most command guards and UpdateChrome read only
 * these caches rather than asking the engine. Settings are loaded once in the constructor and
 * written back through SaveSettings on each preference change. Saving before closing a tab or the
 * window is split across a dialog, an engine Save, and a later TabsChanged or QuitRequested
 * callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Slice.Editor;
using Slice.Engine;
using Slice.Panels;
using Slice.Theming;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.Core;
using WinRT.Interop;

namespace Slice;

/// <summary>
/// The shell window: title bar, toolbar, tabs, find bar, status bar and dialogs around the engine's editor view.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Owns document state; created with this window's DispatcherQueue and disposed in OnClosing
    /// only once the close is allowed to go ahead.
    /// </summary>
    readonly SliceEngine _engine;
    readonly EditorView _editor;
    readonly FolderSidebar _sidebar;
    readonly EvidencePanel _evidence;
    readonly AppSettings _settings;
    /// <summary>
    /// Ticks once a second to drive AutosaveTick; it is stopped just before the engine is disposed.
    /// </summary>
    readonly DispatcherTimer _housekeeping;
    /// <summary>
    /// Compared by reference in SetTheme, so a palette is identified by its instance, not by its
    /// colours.
    /// </summary>
    Palette _palette;
    /// <summary>
    /// True while OnTabsChanged rewrites the TabView, so the SelectionChanged events that causes
    /// are not echoed back to the engine as SelectTab.
    /// </summary>
    bool _syncingTabs;
    /// <summary>
    /// Set just before a Close() that must skip the unsaved-changes prompt: after Don't Save, or
    /// when the engine raises QuitRequested.
    /// </summary>
    bool _allowClose;
    bool _sidebarOpen;
    /// <summary>
    /// Seconds counted by AutosaveTick since the last autosave check; reset when the autosave
    /// interval changes in settings.
    /// </summary>
    int _secondsSinceAutosave;
    /// <summary>
    /// An empty array means no document is open, which disables editing commands and shows the
    /// welcome panel.
    /// </summary>
    TabInfo[] _tabs = Array.Empty<TabInfo>();
    StatusInfo _status = StatusInfo.Empty;

    /// <summary>The tab to close once its save has gone through; -1 when none.</summary>
    int _closeAfterSave = -1;

    /// <summary>
    /// Opens openPath only after the restored session, so a file passed here is added after the
    /// restored tabs. A path that is neither an existing file nor an existing directory is ignored.
    /// </summary>
    public MainWindow(string openPath)
    {
        InitializeComponent();
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleBar);
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Slice.ico"));
        AppWindow.Resize(new SizeInt32(1280, 820));
        AppWindow.Closing += OnClosing;

        // The handlers below read _editor, _sidebar and _evidence when they run, not when they are
        // subscribed, so they can be attached before those fields are assigned further down.
        _engine = new SliceEngine(DispatcherQueue);
        _engine.TabsChanged += OnTabsChanged;
        _engine.StatusChanged += OnStatusChanged;
        _engine.ViewportChanged += view =>
        {
            _editor.SetViewport(view);
            CursorText.Text = $"Ln {view.CursorLine + 1:N0}, Col {view.CursorColumn + 1}";
        };
        _engine.ClipboardRequested += OnClipboardRequested;
        // thenQuit is passed through unchanged into the Save message that SaveAsAsync sends once a
        // path is picked.
        _engine.SaveDialogRequested += (suggested, thenQuit) => _ = SaveAsAsync(suggested, thenQuit);
        _engine.QuitRequested += () =>
        {
            // Lets the Closing handler pass this Close through without prompting again.
            _allowClose = true;
            Close();
        };
        _engine.TreeChanged += tree => _sidebar.SetTree(tree);
        _engine.InvestigationChanged += view => _evidence.SetInvestigation(view);

        _editor = new EditorView(_engine) { HasDocument = false };
        // Inserted at index 0, which places it at the bottom of EditorHost's z-order.
        EditorHost.Children.Insert(0, _editor);

        _sidebar = new FolderSidebar(_engine);
        _sidebar.OpenFolderRequested += () => _ = OpenFolderAsync();
        SidebarHost.Children.Add(_sidebar);

        _evidence = new EvidencePanel(_engine);
        // Closing the panel goes through the engine rather than hiding EvidenceHost directly; the
        // host's visibility follows StatusInfo.InvestigationOpen in UpdateChrome.
        _evidence.CloseRequested += () => _engine.Send("SetInvestigationOpen", ("open", false));
        _evidence.LineActivated += () => _editor.Focus(FocusState.Programmatic);
        _evidence.ExportRequested += (matches, bookmarks, context) => _ = ExportEvidenceAsync(matches, bookmarks, context);
        EvidenceHost.Children.Add(_evidence);

        BuildLanguageMenu();
        AddCodeAccelerators();

        Root.DragOver += (_, e) =>
        {
            // Only storage items are accepted; any other drag content gets no accepted operation,
            // so a drop is refused.
            if (e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                e.AcceptedOperation = DataPackageOperation.Copy;
            }
        };
        // Files and folders can be mixed in one drop and are handled in the order given: each file
        // opens a tab, and each folder is sent to the sidebar.
        Root.Drop += async (_, e) =>
        {
            if (!e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                return;
            }
            foreach (var item in await e.DataView.GetStorageItemsAsync())
            {
                if (item is StorageFile file)
                {
                    OpenPath(file.Path);
                }
                else if (item is StorageFolder folder)
                {
                    SetFolder(folder.Path);
                }
            }
        };

        // Settings load after the editor, sidebar and panel exist, because ApplyTheme and
        // SetSidebarOpen touch them. The argument tells Load whether the app's requested theme is
        // anything other than Light. An unknown theme key makes FromKey return null, which falls
        // back to Dark.
        _settings = AppSettings.Load(Application.Current.RequestedTheme != ApplicationTheme.Light);
        _palette = Palette.FromKey(_settings.Theme) ?? Palette.Dark;
        _editor.TextSize = _settings.FontSize;
        ApplyTheme();
        // Passing false avoids writing the value just read straight back to settings.json.
        SetSidebarOpen(_settings.SidebarOpen, false);
        UpdateChrome();

        _housekeeping = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _housekeeping.Tick += (_, _) => AutosaveTick();
        _housekeeping.Start();

        // Restored tabs open first, so openPath, handled next, always ends up after them.
        RestoreSession();
        if (!string.IsNullOrWhiteSpace(openPath))
        {
            if (File.Exists(openPath))
            {
                OpenPath(openPath);
                return;
            }
            if (Directory.Exists(openPath))
            {
                SetFolder(openPath);
            }
        }
    }

    // ------------------------------------------------------------------ theme

    void ApplyTheme()
    {
        // Pushes the palette into every brush that is set in code; the children receive it at the
        // end through their Palette setters.
        var palette = _palette;
        Root.RequestedTheme = palette.IsDark ? ElementTheme.Dark : ElementTheme.Light;

        var surface = new SolidColorBrush(palette.Surface);
        TitleBar.Background = surface;
        Toolbar.Background = surface;
        Tabs.Background = surface;
        FindBar.Background = surface;
        StatusBar.Background = surface;
        EditorHost.Background = new SolidColorBrush(palette.Background);
        SidebarDivider.Background = new SolidColorBrush(palette.Divider);

        var selected = new SolidColorBrush(palette.Background);
        // The selected tab header takes the editor background colour. Hover and press use the text
        // colour at 6% and 10% alpha, so the same tints work on light and dark palettes.
        Tabs.Resources["TabViewItemHeaderBackgroundSelected"] = selected;
        Tabs.Resources["TabViewItemHeaderBackgroundPointerOver"] = new SolidColorBrush(Palette.WithAlpha(palette.Text, 0.06));
        Tabs.Resources["TabViewItemHeaderBackgroundPressed"] = new SolidColorBrush(Palette.WithAlpha(palette.Text, 0.1));

        var text = new SolidColorBrush(palette.Text);
        foreach (var block in new[] { TitleText, StatusText, CursorText, LinesText, SizeText, WelcomeTitle, WelcomeHint, FindStatus, BookmarksText })
        {
            block.Foreground = text;
        }
        FollowText.Foreground = new SolidColorBrush(palette.Accent);

        var titleBar = AppWindow.TitleBar;
        // Caption buttons stay transparent so the TitleBar grid's surface shows behind them; the
        // hover and pressed tints are low-alpha text colour, like the tab headers.
        titleBar.ButtonBackgroundColor = Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        titleBar.ButtonForegroundColor = palette.Text;
        titleBar.ButtonInactiveForegroundColor = Palette.WithAlpha(palette.Text, 0.45);
        titleBar.ButtonHoverBackgroundColor = Palette.WithAlpha(palette.Text, 0.08);
        titleBar.ButtonHoverForegroundColor = palette.Text;
        titleBar.ButtonPressedBackgroundColor = Palette.WithAlpha(palette.Text, 0.14);
        titleBar.ButtonPressedForegroundColor = palette.Text;

        // The button is labelled with the theme it switches to, so a dark palette shows "Light".
        ThemeButton.Label = palette.IsDark ? "Light" : "Dark";
        ThemeIcon.Glyph = palette.IsDark ? "\uE706" : "\uE708";

        _editor.Palette = palette;
        _sidebar.Palette = palette;
        _evidence.Palette = palette;
    }

    void OnToggleTheme(object sender, RoutedEventArgs e) => SetTheme(_palette.Counterpart);

    void SetTheme(Palette palette)
    {
        // Stops a settings Changed event that did not alter the theme from rewriting settings and
        // reapplying every brush.
        if (ReferenceEquals(palette, _palette))
        {
            return;
        }
        _palette = palette;
        _settings.Theme = palette.Key;
        SaveSettings();
        ApplyTheme();
        // Flip the tab strip's theme and back so it picks up the new header brushes.
        Tabs.RequestedTheme = _palette.IsDark ? ElementTheme.Light : ElementTheme.Dark;
        Tabs.RequestedTheme = ElementTheme.Default;
    }

    void SaveSettings()
    {
        // A failed write is only logged. The in-memory settings keep their values and are written
        // again on the next change or at close.
        if (!_settings.Save())
        {
            CrashLog.Write(new IOException("Could not write settings.json"));
        }
    }

    // ------------------------------------------------------------------ engine state

    void OnTabsChanged(TabInfo[] tabs)
    {
        // The engine's array order is the tab order, so index i here is the same index the engine
        // uses in SelectTab and CloseTab.
        _tabs = tabs;
        _syncingTabs = true;
        try
        {
            // Items are recreated only when the count differs; otherwise the existing items are
            // updated in place, which keeps the current selection steady.
            if (Tabs.TabItems.Count != tabs.Length)
            {
                Tabs.TabItems.Clear();
                foreach (var _ in tabs)
                {
                    Tabs.TabItems.Add(new TabViewItem { IconSource = null });
                }
            }
            for (int i = 0; i < tabs.Length; i++)
            {
                var item = (TabViewItem)Tabs.TabItems[i];
                // A modified tab shows a bullet after its label, e.g. "app.log  •".
                item.Header = tabs[i].Modified ? tabs[i].Label + "  •" : tabs[i].Label;
                // Untitled tabs have no Path, so their tooltip falls back to the label.
                ToolTipService.SetToolTip(item, string.IsNullOrEmpty(tabs[i].Path) ? tabs[i].Label : tabs[i].Path);
                if (tabs[i].Active && Tabs.SelectedIndex != i)
                {
                    Tabs.SelectedIndex = i;
                }
            }
        }
        finally
        {
            _syncingTabs = false;
        }

        // Finishes a Save started from CloseTabAsync. If another tab has become active, the
        // pending close is dropped. While the tab is still modified, the close keeps waiting.
        // Example: choosing Save on tab 2 sets _closeAfterSave to 2, and the first update that
        // shows tab 2 active and unmodified sends CloseTab 2.
        if (_closeAfterSave >= 0)
        {
            int active = Array.FindIndex(tabs, t => t.Active);
            if (active != _closeAfterSave)
            {
                _closeAfterSave = -1;
            }
            else if (!tabs[active].Modified)
            {
                _closeAfterSave = -1;
                _engine.Send("CloseTab", ("index", active));
            }
        }

        bool hasDocument = tabs.Length != 0;
        // Only the change from no document to some document refreshes and focuses the editor; an
        // update that keeps the same state does nothing here.
        if (_editor.HasDocument != hasDocument)
        {
            _editor.HasDocument = hasDocument;
            if (hasDocument)
            {
                _editor.Refresh();
                _editor.Focus(FocusState.Programmatic);
            }
        }
        UpdateChrome();
    }

    void OnStatusChanged(StatusInfo status)
    {
        // Compared before _status is replaced, so the language button is relabelled only when the
        // language actually changes.
        bool languageChanged = status.ActiveLanguage != _status.ActiveLanguage;
        _status = status;
        _editor.SetTotalLines(status.TotalLines);
        _evidence.SetStatus(status);
        if (languageChanged)
        {
            LanguageButton.Content = string.IsNullOrEmpty(status.ActiveLanguage) ? "Plain Text" : status.ActiveLanguage;
        }
        UpdateChrome();
    }

    /// <summary>
    /// Derives all chrome from _tabs and _status alone and sends nothing to the engine, so it is
    /// safe to call after either cache changes.
    /// </summary>
    void UpdateChrome()
    {
        bool hasDocument = _tabs.Length != 0;
        Welcome.Visibility = hasDocument ? Visibility.Collapsed : Visibility.Visible;
        Tabs.Visibility = hasDocument ? Visibility.Visible : Visibility.Collapsed;
        foreach (var button in new[] { SaveButton, UndoButton, RedoButton, CutButton, CopyButton, PasteButton, FindButton })
        {
            button.IsEnabled = hasDocument;
        }

        var active = _tabs.FirstOrDefault(t => t.Active);
        // For a modified tab labelled notes.txt, the drawn title reads "notes.txt — Edited  ·
        // Slice" and the window title reads "notes.txt - Slice".
        TitleText.Text = active is null ? "Slice" : active.Label + (active.Modified ? " — Edited" : "") + "  ·  Slice";
        Title = active is null ? "Slice" : active.Label + " - Slice";

        // While indexing, the status gets the fraction as a whole percentage: a Fraction of 0.42
        // appends "  42%".
        StatusText.Text = hasDocument
            ? (_status.Indexing ? $"{_status.Status}  {_status.Fraction:P0}" : _status.Status)
            : "Ready";
        LinesText.Text = hasDocument ? _status.LinesLabel + " lines" : "";
        SizeText.Text = hasDocument ? _status.Size : "";
        if (!hasDocument)
        {
            CursorText.Text = "";
        }
        LanguageButton.Visibility = hasDocument ? Visibility.Visible : Visibility.Collapsed;
        FindStatus.Text = _status.SearchStatus;
        FollowText.Visibility = hasDocument && _status.Following ? Visibility.Visible : Visibility.Collapsed;
        // A count of 1 gives "★ 1 bookmark" and 1200 gives "★ 1,200 bookmarks" under en-US
        // formatting; zero, a negative count or no document shows nothing.
        BookmarksText.Text = !hasDocument || _status.BookmarkCount <= 0
            ? ""
            : $"★ {_status.BookmarkCount:N0} bookmark{(_status.BookmarkCount == 1 ? "" : "s")}";

        FollowItem.IsChecked = _status.Following;
        BookmarkItem.IsChecked = _status.CurrentBookmarked;
        EvidenceItem.IsChecked = _status.InvestigationOpen;
        // All five items are first enabled with the document. The next line then narrows the two
        // navigation items to documents that have bookmarks, so these two steps must stay in this
        // order.
        foreach (var item in new MenuFlyoutItemBase[] { FollowItem, BookmarkItem, NextBookmarkItem, PreviousBookmarkItem, EvidenceItem })
        {
            item.IsEnabled = hasDocument;
        }
        NextBookmarkItem.IsEnabled = PreviousBookmarkItem.IsEnabled = hasDocument && _status.BookmarkCount > 0;
        EvidenceHost.Visibility = hasDocument && _status.InvestigationOpen ? Visibility.Visible : Visibility.Collapsed;

        // Hides the find bar once the last tab is gone; unlike HideFind, no CloseSearch is sent.
        if (!hasDocument && FindBar.Visibility == Visibility.Visible)
        {
            FindBar.Visibility = Visibility.Collapsed;
        }
    }

    void OnClipboardRequested(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
        // Flush keeps the copied text available on the clipboard after the app exits.
        Clipboard.Flush();
    }

    void BuildLanguageMenu()
    {
        var menu = new MenuFlyout();
        // Each item captures its own choice string. The button's label is not set here but later,
        // from StatusInfo.ActiveLanguage in OnStatusChanged.
        foreach (var choice in SliceEngine.LanguageChoices())
        {
            var item = new MenuFlyoutItem { Text = choice };
            item.Click += (_, _) => _engine.Send("SetLanguage", ("choice", choice));
            menu.Items.Add(item);
        }
        LanguageButton.Flyout = menu;
    }

    // ------------------------------------------------------------------ files and folders

    void OpenPath(string path) => _engine.Send("Open", ("path", path));

    /// <summary>Runs a picker; a picker that fails to open is logged and explained, and yields null.</summary>
    async Task<T?> PickAsync<T>(Func<Task<T>> pick) where T : class
    {
        try
        {
            return await pick();
        }
        catch (Exception error)
        {
            // The picker error is wrapped so the log records where it came from; default is null
            // because T is a reference type.
            CrashLog.Write(new Exception("A file dialog failed to open", error));
            await ShowPickerUnavailableAsync(error);
            return default;
        }
    }

    async Task ShowPickerUnavailableAsync(Exception error)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = _palette.IsDark ? ElementTheme.Dark : ElementTheme.Light,
            Title = "Can't show the file dialog",
            Content = new TextBlock
            {
                Text = IsElevated()
                    ? "Windows doesn't show file dialogs in apps running as administrator. Close Slice and start it normally, without \"Run as administrator\"."
                    : "Windows couldn't show the file dialog. " + error.Message,
                TextWrapping = TextWrapping.Wrap,
            },
            CloseButtonText = "OK",
        };
        // A failure to show the explanation is logged and swallowed, so PickAsync still completes
        // and returns null.
        try
        {
            await dialog.ShowAsync();
        }
        catch (Exception e)
        {
            CrashLog.Write(e);
        }
    }

    static bool IsElevated()
    {
        // Any failure to read the process token is treated as not elevated, which selects the
        // generic message quoting the error.
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Desktop WinUI pickers need their owner window handle through InitializeWithWindow before
    /// they are shown, which each picker below does.
    /// </summary>
    nint WindowHandle => WindowNative.GetWindowHandle(this);

    async Task OpenAsync()
    {
        var files = await PickAsync(async () =>
        {
            var picker = new FileOpenPicker();
            InitializeWithWindow.Initialize(picker, WindowHandle);
            // "*" lets the picker show files of any type.
            picker.FileTypeFilter.Add("*");
            return await picker.PickMultipleFilesAsync();
        });
        // A null result, meaning the picker failed to open, is treated the same as picking
        // nothing.
        foreach (var file in files ?? Array.Empty<StorageFile>())
        {
            OpenPath(file.Path);
        }
    }

    /// <summary>
    /// Offers the suggested name's own extension first, then .txt unless that is already .txt.
    /// "trace.log" gives "LOG file" (.log) and then "Text file". A name with no extension gives
    /// only "Text file".
    /// </summary>
    async Task SaveAsAsync(string suggested, bool thenQuit)
    {
        var file = await PickAsync(async () =>
        {
            var picker = new FileSavePicker();
            InitializeWithWindow.Initialize(picker, WindowHandle);
            var extension = Path.GetExtension(suggested);
            if (!string.IsNullOrEmpty(extension))
            {
                picker.FileTypeChoices.Add(extension.TrimStart('.').ToUpperInvariant() + " file", new List<string> { extension });
            }
            if (!string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase))
            {
                picker.FileTypeChoices.Add("Text file", new List<string> { ".txt" });
            }
            picker.SuggestedFileName = Path.GetFileNameWithoutExtension(suggested);
            return await picker.PickSaveFileAsync();
        });
        // Cancelling also drops any pending close-after-save; otherwise that tab would stay
        // modified and keep waiting.
        if (file is null)
        {
            _closeAfterSave = -1;
            return;
        }
        _engine.Send("Save", ("target", file.Path), ("then_quit", thenQuit));
    }

    async Task OpenFolderAsync()
    {
        var folder = await PickAsync(async () =>
        {
            var picker = new FolderPicker();
            InitializeWithWindow.Initialize(picker, WindowHandle);
            picker.FileTypeFilter.Add("*");
            return await picker.PickSingleFolderAsync();
        });
        if (folder is not null)
        {
            SetFolder(folder.Path);
        }
    }

    void SetFolder(string path)
    {
        _engine.Send("SetFolder", ("path", path));
        // The sidebar opens, and the setting is saved, only for a non-null path.
        if (path is not null)
        {
            SetSidebarOpen(true, true);
        }
    }

    async Task ExportEvidenceAsync(bool matches, bool bookmarks, int context)
    {
        // The active tab is used only for its label, which seeds the suggested name: server.log
        // suggests "server-evidence".
        var active = _tabs.FirstOrDefault(t => t.Active);
        if (active is null)
        {
            return;
        }
        var file = await PickAsync(async () =>
        {
            var picker = new FileSavePicker();
            InitializeWithWindow.Initialize(picker, WindowHandle);
            picker.FileTypeChoices.Add("Text file", new List<string> { ".txt" });
            picker.SuggestedFileName = Path.GetFileNameWithoutExtension(active.Label) + "-evidence";
            return await picker.PickSaveFileAsync();
        });
        if (file is null)
        {
            return;
        }
        // An existing zero-length file at the chosen path is deleted before the export is
        // requested. I/O and access errors here are ignored, and the export is sent anyway.
        try
        {
            var info = new FileInfo(file.Path);
            if (info.Exists && info.Length == 0)
            {
                info.Delete();
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        _engine.Send("ExportEvidence",
            ("target", file.Path),
            ("include_matches", matches),
            ("include_bookmarks", bookmarks),
            ("context", context));
    }

    // ------------------------------------------------------------------ session

    void RestoreSession()
    {
        // Missing files are skipped, so the saved ActiveTab index is remapped onto the filtered
        // list. Session [a, b (missing), c] with ActiveTab 2 opens a and c and selects index 1. If
        // the active file itself is missing, index 0 is selected.
        var paths = new List<string>();
        int active = 0;
        var session = _settings.Session;
        for (int i = 0; i < session.Length; i++)
        {
            if (File.Exists(session[i]))
            {
                if (i == _settings.ActiveTab)
                {
                    active = paths.Count;
                }
                paths.Add(session[i]);
            }
        }
        foreach (var path in paths)
        {
            OpenPath(path);
        }
        // With a single restored path there is no other tab to choose between, so no SelectTab is
        // sent.
        if (paths.Count > 1)
        {
            _engine.Send("SelectTab", ("index", active));
        }
        var folder = _settings.Folder;
        // The folder is restored only if it still exists; unlike SetFolder, this does not open the
        // sidebar, whose state comes from the saved setting.
        if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
        {
            _engine.Send("SetFolder", ("path", folder));
        }
    }

    void RememberSession()
    {
        // Only tabs with a path are stored, so untitled tabs are dropped. The active index counts
        // only the stored tabs, and 0 is saved when the active tab is untitled.
        var paths = new List<string>();
        int active = 0;
        foreach (var tab in _tabs)
        {
            if (!string.IsNullOrEmpty(tab.Path))
            {
                if (tab.Active)
                {
                    active = paths.Count;
                }
                paths.Add(tab.Path);
            }
        }
        _settings.Session = paths.ToArray();
        _settings.ActiveTab = active;
        // Null means no folder, so none is restored at the next start.
        _settings.Folder = _sidebar.Tree.FolderOpen ? _sidebar.Tree.FolderPath : null;
        _settings.SidebarOpen = _sidebarOpen;
        SaveSettings();
    }

    void AutosaveTick()
    {
        // With AutosaveSeconds at 30, the 30th tick resets the counter and saves if the status
        // reports Modified and HasPath; documents without a path are never autosaved. A value of
        // zero or less disables autosave and holds the counter at 0.
        int interval = _settings.AutosaveSeconds;
        if (interval <= 0)
        {
            _secondsSinceAutosave = 0;
            return;
        }
        if (++_secondsSinceAutosave < interval)
        {
            return;
        }
        _secondsSinceAutosave = 0;
        if (_status.Modified && _status.HasPath)
        {
            Save();
        }
    }

    // ------------------------------------------------------------------ commands

    void OnNew(object sender, RoutedEventArgs e) => _engine.Send("NewDocument");

    void OnOpen(object sender, RoutedEventArgs e) => _ = OpenAsync();

    void OnSave(object sender, RoutedEventArgs e) => Save();

    void Save()
    {
        // Does nothing with no tabs. The null target carries no path of its own, unlike the one
        // SaveAsAsync sends.
        if (_tabs.Length != 0)
        {
            _engine.Send("Save", ("target", null), ("then_quit", false));
        }
    }

    void OnUndo(object sender, RoutedEventArgs e) => EditorChord("undo");

    void OnRedo(object sender, RoutedEventArgs e) => EditorChord("redo");

    void OnCut(object sender, RoutedEventArgs e) => EditorChord("cut");

    void OnCopy(object sender, RoutedEventArgs e) => EditorChord("copy");

    void OnPaste(object sender, RoutedEventArgs e)
    {
        // Paste goes through the editor's own async paste rather than EditorChord; focus returns
        // to the editor either way.
        _editor.PasteAsync();
        _editor.Focus(FocusState.Programmatic);
    }

    void EditorChord(string chord)
    {
        // Focus returns to the editor because the toolbar button that was clicked has taken it.
        _editor.Chord(chord);
        _editor.Focus(FocusState.Programmatic);
    }

    // ------------------------------------------------------------------ tabs

    void OnAddTab(TabView sender, object args) => _engine.Send("NewDocument");

    void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skipped while OnTabsChanged is syncing, and when SelectedIndex is -1, as it is while the
        // items are cleared.
        if (_syncingTabs || Tabs.SelectedIndex < 0)
        {
            return;
        }
        _engine.Send("SelectTab", ("index", Tabs.SelectedIndex));
        _editor.Focus(FocusState.Programmatic);
    }

    void OnTabCloseRequested(TabView sender, TabViewTabCloseRequestedEventArgs args)
    {
        // IndexOf gives the engine index because OnTabsChanged keeps the items in engine order.
        _ = CloseTabAsync(Tabs.TabItems.IndexOf(args.Tab));
    }

    async Task CloseTabAsync(int index)
    {
        // An out-of-range index is ignored, including -1 from FindIndex when no tab is active.
        if (index < 0 || index >= _tabs.Length)
        {
            return;
        }
        var tab = _tabs[index];
        // For a modified tab, Cancel (None) leaves it open and Don't Save falls through to close
        // it unsaved. Save first selects the tab, because Save() targets the active document, then
        // records the index so OnTabsChanged closes it once Modified clears.
        if (tab.Modified)
        {
            var dialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                RequestedTheme = _palette.IsDark ? ElementTheme.Dark : ElementTheme.Light,
                Title = "Save changes to " + tab.Label + "?",
                Content = "Your changes will be lost if you don't save them.",
                PrimaryButtonText = "Save",
                SecondaryButtonText = "Don't Save",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
            };
            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.None)
            {
                return;
            }
            if (result == ContentDialogResult.Primary)
            {
                _engine.Send("SelectTab", ("index", index));
                _closeAfterSave = index;
                Save();
                return;
            }
        }
        _engine.Send("CloseTab", ("index", index));
    }

    void CycleTab(int step)
    {
        // Fewer than two tabs leaves nothing to cycle to.
        if (_tabs.Length < 2)
        {
            return;
        }
        int active = Array.FindIndex(_tabs, t => t.Active);
        // The double modulo keeps the index non-negative in both directions: with 3 tabs, active 0
        // and step -1, (-1 % 3 + 3) % 3 = 2.
        _engine.Send("SelectTab", ("index", ((active + step) % _tabs.Length + _tabs.Length) % _tabs.Length));
    }

    // ------------------------------------------------------------------ find and replace

    void ShowFind(bool replace = false)
    {
        // Opening the bar is ignored with no document, matching the disabled Find button.
        if (_tabs.Length == 0)
        {
            return;
        }
        FindBar.Visibility = Visibility.Visible;
        if (replace)
        {
            SetReplaceVisible(true);
        }
        // In replace mode with a query already typed, focus and selection go to ReplaceBox;
        // otherwise FindBox is focused with its text selected.
        if (replace && FindBox.Text.Length > 0)
        {
            ReplaceBox.Focus(FocusState.Programmatic);
            ReplaceBox.SelectAll();
            return;
        }
        FindBox.Focus(FocusState.Programmatic);
        FindBox.SelectAll();
    }

    void SetReplaceVisible(bool visible)
    {
        ReplaceToggle.IsChecked = visible;
        // The toggle's chevron glyph swaps with the state of the replace row.
        ReplaceToggleIcon.Glyph = visible ? "\uE70D" : "\uE76C";
        ReplaceBox.Visibility = ReplaceAllButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    void OnReplaceToggle(object sender, RoutedEventArgs e) => SetReplaceVisible(ReplaceToggle.IsChecked.GetValueOrDefault());

    async void OnReplaceAll(object sender, RoutedEventArgs e) => await ReplaceAllAsync();

    async Task ReplaceAllAsync()
    {
        var query = FindBox.Text;
        var replacement = ReplaceBox.Text;
        var active = _tabs.FirstOrDefault(t => t.Active);
        // An empty query or no active tab does nothing and shows no dialog.
        if (query.Length == 0 || active is null)
        {
            return;
        }
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = _palette.IsDark ? ElementTheme.Dark : ElementTheme.Light,
            Title = "Replace All",
            Content = new TextBlock
            {
                Text = $"Replace every match of \"{query}\" with \"{replacement}\" in {active.Label}?\n\n"
                    + "This rewrites the file on disk and cannot be undone.",
                TextWrapping = TextWrapping.Wrap,
            },
            PrimaryButtonText = "Replace All",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return;
        }
        // The ReplaceAll message carries only query and replacement; this Search first sends the
        // same query together with the case and regex toggles.
        RunSearch();
        _engine.Send("ReplaceAll", ("query", query), ("replacement", replacement));
    }

    void OnReplaceKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter in the replace box only opens the confirmation dialog; nothing is replaced without
        // pressing Replace All in it.
        if (e.Key == VirtualKey.Enter)
        {
            e.Handled = true;
            _ = ReplaceAllAsync();
            return;
        }
        if (e.Key == VirtualKey.Escape)
        {
            HideFind();
            e.Handled = true;
        }
    }

    void HideFind()
    {
        // Hides the bar and notifies the engine with CloseSearch, then hands focus back to the
        // editor.
        FindBar.Visibility = Visibility.Collapsed;
        _engine.Send("CloseSearch");
        _editor.Focus(FocusState.Programmatic);
    }

    void RunSearch()
    {
        // Sent on every keystroke and every option click, always with the full current query,
        // including an empty one.
        _engine.Send("Search",
            ("query", FindBox.Text),
            ("case_sensitive", CaseToggle.IsChecked.GetValueOrDefault()),
            ("regex", RegexToggle.IsChecked.GetValueOrDefault()));
    }

    void FindStep(bool forward)
    {
        // With the bar hidden or the query empty, F3 or Enter opens and focuses the bar instead of
        // moving to a match.
        if (FindBar.Visibility != Visibility.Visible || FindBox.Text.Length == 0)
        {
            ShowFind(false);
            return;
        }
        _engine.Send("SearchNav", ("forward", forward));
    }

    void OnFind(object sender, RoutedEventArgs e) => ShowFind(false);

    void OnFindTextChanged(object sender, TextChangedEventArgs e) => RunSearch();

    void OnFindOptionChanged(object sender, RoutedEventArgs e) => RunSearch();

    void OnFindNext(object sender, RoutedEventArgs e) => FindStep(true);

    void OnFindPrevious(object sender, RoutedEventArgs e) => FindStep(false);

    void OnCloseFind(object sender, RoutedEventArgs e) => HideFind();

    void OnFindKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            // Shift+Enter steps backwards; Shift is read from the current thread's keyboard state.
            bool shift = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down);
            FindStep(!shift);
            e.Handled = true;
            return;
        }
        if (e.Key == VirtualKey.Escape)
        {
            HideFind();
            e.Handled = true;
        }
    }

    // ------------------------------------------------------------------ view

    void SetSidebarOpen(bool open, bool save = true)
    {
        _sidebarOpen = open;
        SidebarHost.Visibility = SidebarDivider.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // 250 when open and 0 when closed, matching SidebarColumn's initial width of 0 in the
        // markup.
        SidebarColumn.Width = open ? new GridLength(250) : new GridLength(0);
        SidebarButton.IsChecked = open;
        SidebarItem.IsChecked = open;
        // Only the constructor passes false; every toggle after that persists the new state.
        if (save)
        {
            _settings.SidebarOpen = open;
            SaveSettings();
        }
    }

    void OnToggleSidebar(object sender, RoutedEventArgs e) => SetSidebarOpen(!_sidebarOpen, true);

    /// <summary>
    /// Sends the opposite of the cached state, so a toggle reflects the last StatusChanged rather
    /// than asking the engine.
    /// </summary>
    void OnToggleFollow(object sender, RoutedEventArgs e) => _engine.Send("SetFollow", ("on", !_status.Following));

    void OnToggleBookmark(object sender, RoutedEventArgs e) => _engine.Send("ToggleBookmark");

    void OnNextBookmark(object sender, RoutedEventArgs e) => _engine.Send("BookmarkNav", ("forward", true));

    void OnPreviousBookmark(object sender, RoutedEventArgs e) => _engine.Send("BookmarkNav", ("forward", false));

    void OnToggleEvidence(object sender, RoutedEventArgs e) => ToggleEvidence();

    void ToggleEvidence()
    {
        if (_tabs.Length != 0)
        {
            // Like the accelerators, does nothing with no tabs, and sends the opposite of the
            // cached InvestigationOpen.
            _engine.Send("SetInvestigationOpen", ("open", !_status.InvestigationOpen));
        }
    }

    void OnZoomIn(object sender, RoutedEventArgs e) => SetFontSize(_editor.TextSize + 1);

    void OnZoomOut(object sender, RoutedEventArgs e) => SetFontSize(_editor.TextSize - 1);

    /// <summary>
    /// Reset always returns to 14, independent of the size stored in settings.
    /// </summary>
    void OnZoomReset(object sender, RoutedEventArgs e) => SetFontSize(14);

    void SetFontSize(float size)
    {
        _editor.TextSize = size;
        // The value compared and stored is the one read back from the editor, not the requested
        // size; settings are written only when it differs.
        if (_settings.FontSize == _editor.TextSize)
        {
            return;
        }
        _settings.FontSize = _editor.TextSize;
        SaveSettings();
    }

    void OnSettings(object sender, RoutedEventArgs e) => _ = ShowSettingsAsync();

    async Task ShowSettingsAsync()
    {
        // The panel starts from the live theme, text size and autosave interval.
        var panel = new SettingsPanel(_palette, _editor.TextSize, _settings.AutosaveSeconds);
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = _palette.IsDark ? ElementTheme.Dark : ElementTheme.Light,
            Title = "Settings",
            Content = panel,
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
        };
        // Each Changed event applies all three values at once. SetTheme and SetFontSize skip
        // values that have not changed, and the dialog's own theme is reset so it follows a switch
        // made while it is open.
        panel.Changed += () =>
        {
            SetTheme(panel.Theme);
            dialog.RequestedTheme = _palette.IsDark ? ElementTheme.Dark : ElementTheme.Light;
            SetFontSize(panel.TextSize);
            if (_settings.AutosaveSeconds != panel.AutosaveSeconds)
            {
                _settings.AutosaveSeconds = panel.AutosaveSeconds;
                // Restarting the count makes a new interval take effect from this moment.
                _secondsSinceAutosave = 0;
                SaveSettings();
            }
        };
        await dialog.ShowAsync();
        _editor.Focus(FocusState.Programmatic);
    }

    // ------------------------------------------------------------------ keyboard

    /// <summary>Ctrl shortcuts on keys that VirtualKey has no names for, so they are added here rather than in XAML.</summary>
    void AddCodeAccelerators()
    {
        var shortcuts = new (VirtualKey Key, Action Action)[]
        {
            ((VirtualKey)187, () => SetFontSize(_editor.TextSize + 1)),   // = / +
            (VirtualKey.Add, () => SetFontSize(_editor.TextSize + 1)),
            ((VirtualKey)189, () => SetFontSize(_editor.TextSize - 1)),   // -
            (VirtualKey.Subtract, () => SetFontSize(_editor.TextSize - 1)),
            ((VirtualKey)188, () => _ = ShowSettingsAsync()),             // ,
        };
        foreach (var (key, action) in shortcuts)
        {
            var accelerator = new KeyboardAccelerator { Key = key, Modifiers = VirtualKeyModifiers.Control };
            accelerator.Invoked += (_, e) =>
            {
                // Handled is set before the action runs, so the key press is not routed any
                // further.
                e.Handled = true;
                action();
            };
            Root.KeyboardAccelerators.Add(accelerator);
        }
    }

    void OnReplaceAccelerator(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        ShowFind(true);
    }

    void OnSidebarAccelerator(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        SetSidebarOpen(!_sidebarOpen, true);
    }

    void OnOpenFolderAccelerator(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        _ = OpenFolderAsync();
    }

    void OnToggleBookmarkAccelerator(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        // The bookmark shortcuts check for tabs themselves, while the matching menu items are
        // disabled by UpdateChrome instead.
        if (_tabs.Length != 0)
        {
            _engine.Send("ToggleBookmark");
        }
    }

    void OnNextBookmarkAccelerator(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        if (_tabs.Length != 0)
        {
            _engine.Send("BookmarkNav", ("forward", true));
        }
    }

    void OnPreviousBookmarkAccelerator(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        if (_tabs.Length != 0)
        {
            _engine.Send("BookmarkNav", ("forward", false));
        }
    }

    void OnEvidenceAccelerator(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        ToggleEvidence();
    }

    void OnZoomResetAccelerator(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        SetFontSize(14);
    }

    void OnNewAccelerator(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        _engine.Send("NewDocument");
    }

    void OnOpenAccelerator(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        _ = OpenAsync();
    }

    void OnSaveAccelerator(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        Save();
    }

    void OnFindAccelerator(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        ShowFind(false);
    }

    void OnFindNextAccelerator(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        FindStep(true);
    }

    void OnFindPreviousAccelerator(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        FindStep(false);
    }

    void OnSaveAsAccelerator(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        // The tab label seeds the picker's name and extension, for untitled and saved tabs alike.
        var active = _tabs.FirstOrDefault(t => t.Active);
        if (active is not null)
        {
            _ = SaveAsAsync(active.Label, false);
        }
    }

    void OnCloseTabAccelerator(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        // -1 when no tab is active, which CloseTabAsync ignores.
        _ = CloseTabAsync(Array.FindIndex(_tabs, t => t.Active));
    }

    void OnNextTabAccelerator(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        CycleTab(1);
    }

    void OnPreviousTabAccelerator(KeyboardAccelerator s, KeyboardAcceleratorInvokedEventArgs e)
    {
        e.Handled = true;
        CycleTab(-1);
    }

    // ------------------------------------------------------------------ closing

    async void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // The session is stored on every close attempt, including ones cancelled below.
        RememberSession();
        // The timer is stopped and the engine disposed only on this path, when the window is
        // really closing.
        if (_allowClose || !_status.AnyModified)
        {
            _housekeeping.Stop();
            _engine.Dispose();
            return;
        }

        // Cancel must be set before the first await, because the async void handler returns to
        // AppWindow at that await and the close decision is read then.
        args.Cancel = true;
        // While a dialog shows (this prompt from an earlier press, or another one), a second
        // ShowAsync would throw, so the window just stays open.
        if (VisualTreeHelper.GetOpenPopupsForXamlRoot(Content.XamlRoot).Any(p => p.Child is ContentDialog))
        {
            return;
        }
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            RequestedTheme = _palette.IsDark ? ElementTheme.Dark : ElementTheme.Light,
            Title = "Save changes before closing?",
            Content = "Some documents have unsaved changes.",
            PrimaryButtonText = "Save",
            SecondaryButtonText = "Don't Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        switch (await dialog.ShowAsync())
        {
            case ContentDialogResult.Primary:
                // then_quit true pairs with the QuitRequested handler, which sets _allowClose and
                // calls Close().
                _engine.Send("Save", ("target", null), ("then_quit", true));
                break;
            case ContentDialogResult.Secondary:
                _allowClose = true;
                // Close() raises Closing again; with _allowClose set, that pass takes the first
                // branch and disposes the engine.
                Close();
                break;
        }
    }
}
