/*
 * Renders a scrolling text view from viewport snapshots pushed in by a background engine, and
 * turns pointer, wheel, key, character and clipboard input into named messages sent through
 * SliceEngine.Send. The view never holds the document. It requests rows with a Viewport message,
 * and the answers arrive through SetViewport and SetTotalLines, which update the scroll bars and
 * redraw. Scroll state is _firstLine (whole lines) and _hOffset (pixels). SyncScrollBars pushes
 * both into the scroll bars under a guard flag, so their change handlers don't echo back. Drawing
 * and hit testing share RowLayout, cached for the most recent row string, to move between scalar
 * indices, tab-expanded display columns and UTF-16 offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Slice.Engine;
using Slice.Theming;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;

namespace Slice.Editor;

public sealed class EditorView : UserControl
{
  readonly SliceEngine _engine;
  readonly CanvasControl _canvas;
  readonly ScrollBar _vertical;
  readonly ScrollBar _horizontal;
  readonly DispatcherTimer _blink;
  /// <summary>
  /// _format draws row text and _gutterFormat right-aligns line numbers; SetFont replaces both, and
  /// the constructor calls it before any draw.
  /// </summary>
  CanvasTextFormat _format = null!;
  CanvasTextFormat _gutterFormat = null!;
  /// <summary>
  /// _advance is one monospace cell in DIPs and every column-to-pixel conversion multiplies by it;
  /// _lineHeight is the row pitch; _textTop is the inset that centres glyphs vertically in a row.
  /// </summary>
  float _advance;
  float _lineHeight;
  float _textTop;
  int _totalLines;
  int _firstLine;
  /// <summary>
  /// Horizontal scroll in pixels, clamped by SyncScrollBars to the range 0 to the horizontal bar's
  /// Maximum.
  /// </summary>
  double _hOffset;
  bool _hasDocument;
  bool _focused;
  bool _dragging;
  /// <summary>
  /// True only while SyncScrollBars writes bar values, so the ValueChanged handlers ignore those
  /// programmatic updates.
  /// </summary>
  bool _syncingScrollBars;
  /// <summary>
  /// Wheel delta not yet turned into whole lines.
  /// </summary>
  int _wheelRemainder;
  /// <summary>
  /// First half of a surrogate pair waiting for its partner, or '\0' when none is pending.
  /// </summary>
  char _highSurrogate;

  Palette _palette = Palette.Dark;
  float _fontSize = 14;

  /// <summary>
  /// Rows, matches and cursor in this snapshot are relative to _view.FirstLine, which can lag
  /// _firstLine until the requested viewport arrives.
  /// </summary>
  ViewportInfo _view = ViewportInfo.Empty;
  int _visibleRows = 1;
  bool _caretOn = true;
  /// <summary>
  /// Single-entry cache used by Layout: the row string last laid out and its RowLayout.
  /// </summary>
  string _layoutKey = "";
  RowLayout _layoutValue = RowLayout.Build("");

  public EditorView(SliceEngine engine)
  {
    _engine = engine;
    IsTabStop = true;
    UseSystemFocusVisuals = false;
    AllowFocusOnInteraction = true;

    _canvas = new CanvasControl();
    _canvas.Draw += OnDraw;

    _vertical = new ScrollBar
    {
      Orientation = Orientation.Vertical,
      IndicatorMode = ScrollingIndicatorMode.MouseIndicator,
      HorizontalAlignment = HorizontalAlignment.Right,
      SmallChange = 1,
    };
    // The bar value is a fractional line index; rounding gives the first line to request.
    _vertical.ValueChanged += (_, e) =>
    {
      if (_syncingScrollBars) return;
      ScrollTo((int)Math.Round(e.NewValue));
    };

    _horizontal = new ScrollBar
    {
      Orientation = Orientation.Horizontal,
      IndicatorMode = ScrollingIndicatorMode.MouseIndicator,
      VerticalAlignment = VerticalAlignment.Bottom,
    };
    _horizontal.ValueChanged += (_, e) =>
    {
      if (_syncingScrollBars) return;
      _hOffset = e.NewValue;
      _canvas.Invalidate();
    };

    var root = new Grid();
    root.Children.Add(_canvas);
    root.Children.Add(_vertical);
    root.Children.Add(_horizontal);
    Content = root;

    // RestartBlink resets the caret to visible on focus and on every viewport update, so the caret
    // shows right after typing or moving.
    _blink = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(530) };
    _blink.Tick += (_, _) => { _caretOn = !_caretOn; _canvas.Invalidate(); };

    // Must run before any sizing or drawing, because _lineHeight and _advance start at zero.
    SetFont(_fontSize);

    SizeChanged += (_, _) => OnResized();
    GotFocus += (_, _) => { _focused = true; RestartBlink(); };
    LostFocus += (_, _) => { _focused = false; _blink.Stop(); _canvas.Invalidate(); };

    PointerPressed += OnPointerPressed;
    PointerMoved += OnPointerMoved;
    PointerReleased += OnPointerReleased;
    PointerCaptureLost += (_, _) => _dragging = false;
    PointerWheelChanged += OnPointerWheel;

    PreviewKeyDown += OnPreviewKeyDown;
    KeyDown += OnKeyDown;
    CharacterReceived += OnCharacterReceived;

    ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.IBeam);
    Unloaded += (_, _) => _blink.Stop();
  }

  /// <summary>
  /// Write-only; also sets the canvas clear colour so the surface matches the theme between draws.
  /// </summary>
  public Palette Palette
  {
    set
    {
      _palette = value;
      _canvas.ClearColor = value.Background;
      _canvas.Invalidate();
    }
  }

  public bool HasDocument
  {
    get => _hasDocument;
    set
    {
      _hasDocument = value;
      _vertical.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
      _horizontal.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
      _canvas.Invalidate();
    }
  }

  /// <summary>
  /// Adopting view.FirstLine aligns the local scroll position with the rows actually returned.
  /// </summary>
  public void SetViewport(ViewportInfo view)
  {
    // Only a caret that moved is brought into view, so a horizontal scroll survives the viewports
    // that vertical scrolling asks for.
    var caretMoved = view.CursorLine != _view.CursorLine || view.CursorColumn != _view.CursorColumn;
    _view = view;
    _firstLine = view.FirstLine;
    // Adjusts _hOffset before SyncScrollBars, so the clamped offset and the bar agree.
    if (caretMoved) KeepCaretInView();
    SyncScrollBars();
    RestartBlink();
    _canvas.Invalidate();
  }

  public void SetTotalLines(int total)
  {
    if (total == _totalLines) return;
    _totalLines = total;
    SyncScrollBars();
    _canvas.Invalidate();
  }

  public void Refresh() => RequestViewport();

  public float TextSize
  {
    get => _fontSize;
    set
    {
      // Clamped to 8..32 and rounded, e.g. 14.4 becomes 14, which returns early if 14 is already
      // set.
      var size = MathF.Round(Math.Clamp(value, 8f, 32f));
      if (size == _fontSize) return;
      SetFont(size);
      // A new line height changes how many rows fit, so the row count is recomputed and a fresh
      // viewport requested.
      OnResized();
      _canvas.Invalidate();
    }
  }

  void SetFont(float size)
  {
    _fontSize = size;

    // Cascadia Mono only if its file is in the system fonts folder; otherwise Consolas.
    var installed = System.IO.File.Exists(System.IO.Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "CascadiaMono.ttf"));
    var family = installed ? "Cascadia Mono" : "Consolas";

    _format = new CanvasTextFormat
    {
      FontFamily = family,
      FontSize = size,
      WordWrapping = CanvasWordWrapping.NoWrap,
      Options = CanvasDrawTextOptions.EnableColorFont,
    };
    _gutterFormat = new CanvasTextFormat
    {
      FontFamily = family,
      FontSize = size,
      WordWrapping = CanvasWordWrapping.NoWrap,
      HorizontalAlignment = CanvasHorizontalAlignment.Right,
    };

    // The width of 100 identical glyphs divided by 100 gives one cell's advance, used for every
    // column because the font is monospaced.
    using var layout = new CanvasTextLayout(
      CanvasDevice.GetSharedDevice(), new string('M', 100), _format, 0, 0);
    _advance = (float)(layout.LayoutBounds.Width / 100);
    var inkHeight = (float)layout.LayoutBounds.Height;

    // Round, so that every row begins on a device pixel boundary.
    _lineHeight = MathF.Round(size * 1.6f);
    // Example: size 14 gives a line height of round(22.4) = 22; a layout height of 18 would start
    // text 2 DIPs down.
    _textTop = MathF.Round((_lineHeight - inkHeight) / 2);
  }

  /// <summary>
  /// Room for the digits of the last line number, at least three, plus 28 DIPs: 1234 lines gives 4
  /// * _advance + 28.
  /// </summary>
  float GutterWidth => (Math.Max(3, Math.Max(_totalLines, 1).ToString().Length) * _advance) + 28;
  float TextLeft => GutterWidth + 14;

  void OnResized()
  {
    // Ceiling counts a partly visible bottom row: 500 DIPs at 22 per row gives 23 rows.
    _visibleRows = Math.Max(1, (int)Math.Ceiling(ActualHeight / _lineHeight));
    SyncScrollBars();
    RequestViewport();
  }

  /// <summary>
  /// With 100 lines and 23 rows, the maximum is 100 - 20 = 80, so the last line stops with three
  /// empty rows beneath it.
  /// </summary>
  int MaxFirstLine => Math.Max(0, _totalLines - Math.Max(1, _visibleRows - 3));

  void ScrollTo(int firstLine)
  {
    // At an edge, clamping plus the early return mean no message is sent.
    firstLine = Math.Clamp(firstLine, 0, MaxFirstLine);
    if (firstLine == _firstLine) return;
    _firstLine = firstLine;
    SyncScrollBars();
    RequestViewport();
  }

  void RequestViewport()
  {
    if (!_hasDocument) return;
    // The view keeps drawing the previous snapshot until SetViewport delivers the new one.
    _engine.Send("Viewport", ("first_line", _firstLine), ("rows", _visibleRows + 1));
  }

  void SyncScrollBars()
  {
    _syncingScrollBars = true;
    try
    {
      _vertical.Maximum = MaxFirstLine;
      _vertical.ViewportSize = _visibleRows;
      _vertical.LargeChange = Math.Max(1, _visibleRows - 1);
      _vertical.Value = Math.Clamp(_firstLine, 0, MaxFirstLine);

      // Example: 200 cells at 8 DIPs with TextLeft 66 gives 1746; in a 1000 DIP wide control the
      // bar ranges 0..746.
      var widest = (_view.LongestLine * _advance) + TextLeft + 80;
      var maxH = Math.Max(0, widest - ActualWidth);
      _horizontal.Maximum = maxH;
      _horizontal.ViewportSize = Math.Max(1, ActualWidth);
      _horizontal.LargeChange = Math.Max(1, ActualWidth * 0.8);
      _horizontal.SmallChange = _advance * 4;
      _hOffset = Math.Clamp(_hOffset, 0, maxH);
      _horizontal.Value = _hOffset;
      // Overrides the visibility set by HasDocument: the bar shows only when content is wider than
      // the control.
      _horizontal.Visibility = _hasDocument && maxH > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    finally
    {
      _syncingScrollBars = false;
    }
  }

  // A cursor that runs past the edge of the window stays hidden; bring it back.
  void KeepCaretInView()
  {
    // Only a caret row present in the snapshot can be measured; otherwise the offset is left
    // alone.
    var row = _view.CursorLine - _view.FirstLine;
    if (row < 0 || row >= _view.Rows.Length) return;

    var caretX = Layout(_view.Rows[row].Text).DisplayColumn(_view.CursorColumn) * _advance;
    var viewWidth = ActualWidth - TextLeft - 24;

    // Jumps rather than creeps: leaving left puts the caret a third of the way into the text area,
    // leaving right puts it two thirds in.
    if (caretX < _hOffset) _hOffset = Math.Max(0, caretX - (viewWidth / 3));
    else if (caretX > _hOffset + viewWidth) _hOffset = caretX - (viewWidth * 2 / 3);
  }

  void OnPointerWheel(object sender, PointerRoutedEventArgs e)
  {
    if (!_hasDocument) return;
    var point = e.GetCurrentPoint(this);
    var delta = point.Properties.MouseWheelDelta;

    if (point.Properties.IsHorizontalMouseWheel ||
        (e.KeyModifiers & Windows.System.VirtualKeyModifiers.Shift) is not 0)
    {
      // Vertical deltas are negated, so rolling with a negative delta increases the offset and
      // scrolls right.
      var direction = point.Properties.IsHorizontalMouseWheel ? 1 : -1;
      _hOffset = Math.Clamp(_hOffset + (direction * delta), 0, _horizontal.Maximum);
      SyncScrollBars();
      _canvas.Invalidate();
    }
    else
    {
      // Deltas are summed so small steps still add up; 40 units make one line, so a 120-unit notch
      // moves three lines and any remainder carries over.
      _wheelRemainder += delta;
      var notches = _wheelRemainder / 40;
      if (notches != 0)
      {
        _wheelRemainder -= notches * 40;
        ScrollTo(_firstLine - notches);
      }
    }
    e.Handled = true;
  }

  void OnPointerPressed(object sender, PointerRoutedEventArgs e)
  {
    if (!_hasDocument) return;
    var point = e.GetCurrentPoint(this);
    if (!point.Properties.IsLeftButtonPressed) return;
    // Clicks on a visible scroll bar are left to the bar.
    if (IsOverScrollBar(point.Position)) return;

    Focus(FocusState.Pointer);
    var (line, column) = HitTest(point.Position);
    var extend = (e.KeyModifiers & Windows.System.VirtualKeyModifiers.Shift) is not 0;
    _engine.Send("PlaceCursor", ("line", line), ("column", column), ("extend", extend));
    // _dragging is true only if capture succeeded, so moves keep arriving while the pointer is
    // outside the control.
    _dragging = CapturePointer(e.Pointer);
    e.Handled = true;
  }

  void OnPointerMoved(object sender, PointerRoutedEventArgs e)
  {
    if (!_dragging) return;
    var position = e.GetCurrentPoint(this).Position;

    // Dragging above or below the control scrolls one line per move event; the hit test then
    // clamps to a real line.
    if (position.Y < 0) ScrollTo(_firstLine - 1);
    else if (position.Y > ActualHeight) ScrollTo(_firstLine + 1);

    var (line, column) = HitTest(position);
    _engine.Send("PlaceCursor", ("line", line), ("column", column), ("extend", true));
    e.Handled = true;
  }

  void OnPointerReleased(object sender, PointerRoutedEventArgs e)
  {
    if (!_dragging) return;
    _dragging = false;
    ReleasePointerCapture(e.Pointer);
    e.Handled = true;
  }

  bool IsOverScrollBar(Point p)
  {
    return (_vertical.Visibility == Visibility.Visible && p.X >= ActualWidth - _vertical.ActualWidth) ||
           (_horizontal.Visibility == Visibility.Visible && p.Y >= ActualHeight - _horizontal.ActualHeight);
  }

  (int Line, int Column) HitTest(Point p)
  {
    // x rounds to the nearest cell boundary: 30 DIPs past TextLeft with an 8 DIP advance is 3.75,
    // giving cell 4.
    var row = (int)Math.Floor(p.Y / _lineHeight);
    var line = Math.Clamp(_firstLine + row, 0, Math.Max(0, _totalLines - 1));
    var cell = (int)Math.Round((p.X - TextLeft + _hOffset) / _advance);
    cell = Math.Max(0, cell);

    // Rows in the snapshot map the cell back to a scalar index through expanded tabs.
    var r = line - _view.FirstLine;
    if (r >= 0 && r < _view.Rows.Length)
      return (line, Layout(_view.Rows[r].Text).ColumnAt(cell));

    // Rows the engine has not yet returned hit-test by a rough estimate.
    return (line, cell);
  }

  /// <summary>
  /// Reads live key state instead of event arguments.
  /// </summary>
  static bool IsDown(VirtualKey key) =>
    InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

  void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
  {
    // Consume Tab here — otherwise it would escape the editor and move
    // keyboard focus off this control entirely.
    if (e.Key == VirtualKey.Tab && _hasDocument && !IsDown(VirtualKey.Control))
    {
      // Inserts four spaces, not a tab character; Ctrl+Tab is left to the surrounding UI.
      _engine.Send("Text", ("text", "    "));
      e.Handled = true;
    }
  }

  void OnKeyDown(object sender, KeyRoutedEventArgs e)
  {
    if (!_hasDocument) return;

    var shift = IsDown(VirtualKey.Shift);
    var ctrl = IsDown(VirtualKey.Control);

    var name = e.Key switch
    {
      VirtualKey.Left => "left",
      VirtualKey.Right => "right",
      VirtualKey.Up => "up",
      VirtualKey.Down => "down",
      VirtualKey.Home => "home",
      VirtualKey.End => "end",
      VirtualKey.PageUp => "page-up",
      VirtualKey.PageDown => "page-down",
      VirtualKey.Back => "backspace",
      VirtualKey.Delete => "delete",
      _ => null,
    };

    if (name is not null)
    {
      // Shift extends only for movement keys and is forced off for backspace and delete.
      _engine.Send("Command", ("name", name), ("shift", shift && name is not ("backspace" or "delete")));
      e.Handled = true;
      return;
    }

    if (e.Key == VirtualKey.Enter)
    {
      // Enter is sent as text, the same "\n" that paste normalises to.
      _engine.Send("Text", ("text", "\n"));
      e.Handled = true;
      return;
    }

    if (ctrl)
    {
      // Ctrl+Shift+Z and Ctrl+Y both map to redo.
      var chord = e.Key switch
      {
        VirtualKey.C => "copy",
        VirtualKey.X => "cut",
        VirtualKey.Z => shift ? "redo" : "undo",
        VirtualKey.Y => "redo",
        VirtualKey.A => "select-all",
        _ => null,
      };

      if (chord is not null)
      {
        Chord(chord);
        e.Handled = true;
        return;
      }

      if (e.Key == VirtualKey.V)
      {
        // Not awaited; the handler returns while the clipboard text is read.
        _ = PasteAsync();
        e.Handled = true;
      }
    }
  }

  void OnCharacterReceived(UIElement sender, CharacterReceivedRoutedEventArgs e)
  {
    if (!_hasDocument) return;

    var ch = e.Character;

    // Surrogates arrive one code unit at a time.
    if (char.IsHighSurrogate(ch))
    {
      _highSurrogate = ch;
      return;
    }

    string text;
    if (char.IsLowSurrogate(ch) && _highSurrogate is not '\0')
    {
      // Example: the rocket emoji arrives as U+D83D then U+DE80 and is sent as one two-unit
      // string.
      text = new string([_highSurrogate, ch]);
      _highSurrogate = '\0';
    }
    else
    {
      // Backspace, tab and Enter are dropped here because the key handlers already send them.
      if (char.IsControl(ch)) return;
      text = ch.ToString();
    }

    _engine.Send("Text", ("text", text));
    e.Handled = true;
  }

  /// <summary>
  /// Public entry point for the same named actions the Ctrl shortcuts send.
  /// </summary>
  public void Chord(string name) => _engine.Send("Chord", ("name", name));

  public async Task PasteAsync()
  {
    var content = Clipboard.GetContent();
    if (!content.Contains(StandardDataFormats.Text)) return;

    var text = await content.GetTextAsync();
    // CRLF becomes LF, matching what Enter sends.
    _engine.Send("Paste", ("text", text.Replace("\r\n", "\n")));
  }

  void RestartBlink()
  {
    // Restarting the timer gives the visible caret a full interval before the first toggle.
    _caretOn = true;
    if (_focused)
    {
      _blink.Stop();
      _blink.Start();
    }
  }

  void OnDraw(CanvasControl sender, CanvasDrawEventArgs args)
  {
    var session = args.DrawingSession;
    session.TextAntialiasing = CanvasTextAntialiasing.ClearType;
    session.Clear(_palette.Background);

    if (!_hasDocument) return;

    var width = (float)sender.ActualWidth;
    // Screen x of column zero; it is less than TextLeft when scrolled right, and the gutter
    // painted last covers what slides under it.
    var originX = TextLeft - (float)_hOffset;
    var gutterWidth = GutterWidth;

    var caretRow = _view.CursorLine - _view.FirstLine;
    var hasSelection = _view.Rows.Any(r => r.SelectionEnd > r.SelectionStart);

    // A translucent tint lets selection and syntax colours show through, slightly stronger on
    // light palettes.
    var matchFill = Palette.WithAlpha(_palette.Match, _palette.IsDark ? 0.3 : 0.35);

    // The current-line highlight steps aside while a selection is on screen —
    // stacked, the two tints blur into a muddy wash across every selected row.
    if (!hasSelection && caretRow >= 0 && caretRow < _view.Rows.Length)
    {
      session.FillRectangle(0, caretRow * _lineHeight, width, _lineHeight, _palette.CurrentLine);
    }

    for (int row = 0; row < _view.Rows.Length; row++)
    {
      RowInfo info = _view.Rows[row];
      // A snapshot row index is also the screen row, since row zero holds _view.FirstLine.
      var top = row * _lineHeight;
      var layout = Layout(info.Text);

      if (info.SelectionEnd > info.SelectionStart)
      {
        // Selection bounds are scalar indices, converted to cells so tabs widen the fill.
        var left = layout.DisplayColumn(info.SelectionStart) * _advance;
        var right = layout.DisplayColumn(info.SelectionEnd) * _advance;
        if (info.SelectionEnd > layout.Length) // The row carries its line break.
          right = (layout.Columns + 1) * _advance;
        session.FillRectangle(originX + left, top, right - left, _lineHeight, _palette.Selection);
      }

      foreach (MatchInfo match in _view.Matches)
      {
        // Each row scans the whole match list; Start and End are scalar indices like the
        // selection.
        if (match.Row != row) continue;
        var left = layout.DisplayColumn(match.Start) * _advance;
        var right = layout.DisplayColumn(match.End) * _advance;
        // The 2 DIP minimum keeps zero-length matches visible.
        session.FillRoundedRectangle(
          originX + left, top + 2, Math.Max(right - left, 2), _lineHeight - 4, 3, 3, matchFill);
      }

      // Empty rows still received their selection and match fills above.
      if (layout.Display.Length is 0)
        continue;

      using var text = new CanvasTextLayout(session, layout.Display, _format, 0, 0);

      if (info.Runs.Length is not 0)
      {
        // Run lengths are counted in scalars and mapped to UTF-16 offsets in Display, because
        // SetColor counts code units. Example: a run of tab then "x" covers scalars 0..2 and code
        // units 0..5.
        int scalarIndex = 0;
        foreach (Run run in info.Runs)
        {
          var count = CountScalars(run.Text);
          var start = layout.Utf16Index(scalarIndex);
          int end = layout.Utf16Index(scalarIndex + count);
          if (end > start)
            text.SetColor(start, end - start, _palette.ForStyle(run.Style));
          scalarIndex += count;
        }
      }

      // _palette.Text colours any text no run covers.
      session.DrawTextLayout(text, originX, top + _textTop, _palette.Text);
    }

    if (_focused && _caretOn && caretRow >= 0 && caretRow < _view.Rows.Length)
    {
      var layout = Layout(_view.Rows[caretRow].Text);
      var x = originX + (layout.DisplayColumn(_view.CursorColumn) * _advance);
      // A 2 DIP bar on the rounded column boundary, inset 2 DIPs top and bottom.
      session.FillRectangle(MathF.Round(x) - 1, caretRow * _lineHeight + 2, 2, _lineHeight - 4, _palette.Caret);
    }

    // The gutter is painted over the text so that scrolled-out text never bleeds in.
    session.FillRectangle(0, 0, gutterWidth, (float)sender.ActualHeight, _palette.Background);
    for (int row = 0; row < _view.Rows.Length; row++)
    {
      var line = _view.FirstLine + row;
      // Padding rows past the end get no number, and an empty document still shows 1.
      if (line >= Math.Max(_totalLines, 1)) break;

      var active = row == caretRow;
      // Right-aligned in a box ending 14 DIPs before the gutter edge; the caret's line uses the
      // text colour.
      session.DrawText(
        (line + 1).ToString(),
        0,
        row * _lineHeight + _textTop,
        gutterWidth - 14,
        _lineHeight,
        active ? _palette.Text : _palette.LineNumber,
        _gutterFormat);
    }
  }

  /// <summary>
  /// Counts scalars, the unit in which run lengths are compared with RowLayout indices.
  /// </summary>
  static int CountScalars(string s)
  {
    int count = 0;
    foreach (var _ in s.EnumerateRunes()) count++;
    return count;
  }

  // ---------------------------------------------------------------------
  // Positions are three different things
  // ---------------------------------------------------------------------
  //
  // The engine speaks UTF‑32 scalars. The editor speaks columns — one per
  // display cell, with tabs expanded to the next stop of four. And
  // `CanvasTextLayout` speaks UTF‑16 code units. A rocket emoji is
  // one scalar, one column and two code units; confusing any of these three
  // puts the caret and the highlight in different places.

  RowLayout Layout(string text)
  {
    // Compares by reference, not content: asking again for the same string object reuses the
    // layout, while an equal string from a new snapshot rebuilds it.
    if (!ReferenceEquals(text, _layoutKey))
    {
      _layoutKey = text;
      _layoutValue = RowLayout.Build(text);
    }
    return _layoutValue;
  }

  /// <summary>
  /// Cells and Utf16 each hold one entry per scalar plus a final entry for the end of the text.
  /// </summary>
  sealed class RowLayout
  {
    public required string Display { get; init; }

    // Cells[i] is the column the scalar at index i begins in.
    public required int[] Cells { get; init; }

    // Utf16[i] is the code unit offset in Display where the scalar at index i begins.
    public required int[] Utf16 { get; init; }

    public int Length => Cells.Length - 1;
    /// <summary>
    /// Total width in cells after tab expansion.
    /// </summary>
    public int Columns => Cells[^1];

    public int DisplayColumn(int scalarIndex)
    {
      if (scalarIndex <= 0) return 0;
      // Cells stops at the end of the text, which excludes a trailing line
      // break — but the caret can still sit there.
      if (scalarIndex < Cells.Length) return Cells[scalarIndex];
      // Past the end, each extra index adds one cell: with Length 5 and Columns 8, index 6 gives
      // 9.
      return Columns + (scalarIndex - Length);
    }

    /// <summary>
    /// Out-of-range indices map to the start or the end of Display.
    /// </summary>
    public int Utf16Index(int scalarIndex) => Utf16[Math.Clamp(scalarIndex, 0, Utf16.Length - 1)];

    public int ColumnAt(int cell)
    {
      // Clicks right of the text place the cursor after the last scalar.
      if (cell >= Columns) return Length;
      // Example: a tab spanning cells 0..4 has midpoint 2, so cells 0 to 2 give index 0 and cell 3
      // gives index 1.
      for (int i = 0; i < Length; i++)
      {
        // Round to the nearer side of the cell.
        var midpoint = (Cells[i] + Cells[i + 1]) / 2.0;
        if (cell <= midpoint) return i;
      }
      return Length;
    }

    public static RowLayout Build(string text)
    {
      var display = new StringBuilder(text.Length);
      var cells = new List<int>(text.Length + 1);
      var utf16 = new List<int>(text.Length + 1);

      int column = 0;
      foreach (var rune in text.EnumerateRunes())
      {
        cells.Add(column);
        utf16.Add(display.Length);
        // The width depends on the running column: after "ab" the column is 2, so two spaces reach
        // the stop at 4.
        if (rune.Value == '\t')
        {
          // Four columns, tab stops aligned.
          var spaces = 4 - (column % 4);
          display.Append(' ', spaces);
          column += spaces;
        }
        else
        {
          display.Append(rune.ToString());
          column++;
        }
      }
      // End entries make Columns and the end offset plain lookups.
      cells.Add(column);
      utf16.Add(display.Length);

      return new RowLayout
      {
        Display = display.ToString(),
        Cells = cells.ToArray(),
        Utf16 = utf16.ToArray(),
      };
    }
  }
}
