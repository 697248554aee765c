/*
 * Draws a one-line readout inside a rounded box pinned 4 px in from the plot's top-left or
 * top-right corner, with the box sized to the measured text. The caller's paint is restyled in
 * place and is left as a Fill in the theme's foreground colour.
 */
namespace Fast.Chart.Rendering;

using Fast.Chart.Core;

using SkiaSharp;


/// <summary>
/// Floating single-line pill showing the cursor readout text in a top corner of the plot.
/// </summary>
internal static class CursorReadoutRenderer
{
    public static void Draw(IChartRenderContext ctx, SKCanvas canvas, SKFont font, SKPaint paint,
        string text, CursorReadoutCorner corner = CursorReadoutCorner.TopLeft)
    {
        var theme = ctx.Theme;
        var plot = ctx.PlotRect;
        float pad = 6f, lineGap = 4f;
        float width = font.MeasureText(text) + pad * 2;
        float height = font.Spacing + lineGap * 2;
        // For the right corner, with a plot right edge of 500 and text 80 px wide, the box width
        // is 92 and x is 500-92-4=404.
        float x = corner == CursorReadoutCorner.TopLeft ? plot.Left + 4f : plot.Right - width - 4f;
        float y = plot.Top + 4f;
        var box = new SKRect(x, y, x + width, y + height);
        // The same paint first fills the translucent background and then strokes a 1 px border
        // over the same rounded rect.
        paint.Style = SKPaintStyle.Fill;
        paint.Color = theme.PlotBackground.WithAlpha(210);
        canvas.DrawRoundRect(box, 3, 3, paint);
        paint.Color = theme.AxisLine.WithAlpha(160);
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = 1f;
        canvas.DrawRoundRect(box, 3, 3, paint);

        paint.Style = SKPaintStyle.Fill;
        paint.Color = theme.Foreground;
        // The baseline is the descent's height above the bottom of a one-line slot that starts
        // lineGap below the box top.
        float baseline = y + lineGap + font.Spacing - font.Metrics.Descent;
        canvas.DrawText(text, x + pad, baseline, SKTextAlign.Left, font, paint);
    }
}
