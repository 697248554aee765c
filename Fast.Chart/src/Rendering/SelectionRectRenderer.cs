namespace Fast.Chart.Rendering;

using Fast.Chart.Core;

using SkiaSharp;

/// <summary>
/// Drag selection marquee: a translucent fill with a 1 px non-antialiased border.
/// </summary>
internal static class SelectionRectRenderer
{
    public static void Draw(ChartTheme theme, SKCanvas canvas, SKRect r)
    {
        // Fresh paints per call are disposed at the end of the method rather than taken from the
        // per-thread cache.
        using var fill = new SKPaint { Style = SKPaintStyle.Fill, Color = theme.SelectionRectFill };
        using var border = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f,
            Color = theme.SelectionRectBorder,
            IsAntialias = false,
        };
        // The fill goes first so the border stays crisp on top; no antialiasing keeps the 1 px
        // line from blurring over two pixels.
        canvas.DrawRect(r, fill);
        canvas.DrawRect(r, border);
    }
}
