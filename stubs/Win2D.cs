/*
 * A stand-in for Win2D (the Microsoft.Graphics.Win2D package), used off Windows only, where that
 * package is not served. It declares just the members that EditorView calls: CanvasControl raises
 * Draw on Invalidate with a drawing session that draws nothing, and CanvasTextLayout measures text
 * with a fixed advance of 0.6 em per UTF-16 unit and a line of 1.2 em.
 */
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Windows.UI;

namespace Microsoft.Graphics.Canvas
{
    /// <summary>
    /// Imitates Win2D's drawing types just enough to compile and run, with drawing calls that do
    /// nothing.
    /// </summary>
    public enum CanvasTextAntialiasing { Auto, ClearType, Grayscale, Aliased }

    public interface ICanvasResourceCreator
    {
    }

    public sealed class CanvasDevice : ICanvasResourceCreator
    {
        static readonly CanvasDevice Shared = new();

        public static CanvasDevice GetSharedDevice() => Shared;
    }

    public sealed class CanvasDrawingSession : ICanvasResourceCreator, IDisposable
    {
        public CanvasTextAntialiasing TextAntialiasing { get; set; }

        public void Clear(Color color) { }

        public void FillRectangle(float x, float y, float w, float h, Color color) { }

        public void FillRoundedRectangle(float x, float y, float w, float h, float rx, float ry, Color color) { }

        public void DrawTextLayout(Text.CanvasTextLayout layout, float x, float y, Color color) { }

        public void DrawText(string text, float x, float y, float w, float h, Color color, Text.CanvasTextFormat format) { }

        public void Dispose() { }
    }
}

namespace Microsoft.Graphics.Canvas.Text
{
    public enum CanvasWordWrapping { Wrap, NoWrap, EmergencyBreak, WholeWord, Character }

    public enum CanvasHorizontalAlignment { Left, Right, Center, Justified }

    [Flags]
    public enum CanvasDrawTextOptions { Default = 0, NoPixelSnap = 1, Clip = 2, EnableColorFont = 4 }

    public sealed class CanvasTextFormat : IDisposable
    {
        public string FontFamily { get; set; } = "";
        public float FontSize { get; set; } = 14;
        public CanvasWordWrapping WordWrapping { get; set; }
        public CanvasDrawTextOptions Options { get; set; }
        public CanvasHorizontalAlignment HorizontalAlignment { get; set; }

        public void Dispose() { }
    }

    public sealed class CanvasTextLayout : IDisposable
    {
        /// <summary>
        /// Ignores the width and height limits, which real Win2D wraps and clips to; 10 units at
        /// size 14 give 84 by 16.8.
        /// </summary>
        public CanvasTextLayout(ICanvasResourceCreator creator, string text, CanvasTextFormat format, float width, float height) =>
            LayoutBounds = new Rect(0, 0, text.Length * format.FontSize * 0.6, format.FontSize * 1.2);

        public Rect LayoutBounds { get; }

        public void SetColor(int start, int count, Color color) { }

        public void Dispose() { }
    }
}

namespace Microsoft.Graphics.Canvas.UI.Xaml
{
    public sealed class CanvasDrawEventArgs(CanvasDrawingSession session)
    {
        public CanvasDrawingSession DrawingSession => session;
    }

    public sealed class CanvasControl : UserControl, ICanvasResourceCreator
    {
        public event TypedEventHandler<CanvasControl, CanvasDrawEventArgs>? Draw;

        public Color ClearColor { get; set; }

        /// <summary>
        /// Raises Draw at once, whereas Win2D's Invalidate only requests a later redraw.
        /// </summary>
        public void Invalidate()
        {
            using var session = new CanvasDrawingSession();
            Draw?.Invoke(this, new CanvasDrawEventArgs(session));
        }
    }
}
