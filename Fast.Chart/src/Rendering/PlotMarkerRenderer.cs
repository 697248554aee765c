/*
 * Fills a diamond for each usable marker, centred on the point that the marker's own PixelCenter
 * gives for the current plot rect and X view.
 */
namespace Fast.Chart.Rendering;

using Fast.Chart.Core;

using SkiaSharp;

using System.Collections.Generic;

/// <summary>
/// Small filled diamonds at marker positions on the plot.
/// </summary>
internal static class PlotMarkerRenderer
{
    public static void Draw(IChartRenderContext ctx, SKCanvas canvas, IReadOnlyList<ChartMarker> markers)
    {
        foreach (var m in markers)
        {
            // Markers with a NaN or infinite X, or a size of zero or less, are skipped before any
            // geometry is built.
            if (!double.IsFinite(m.X) || m.Size <= 0f)
            {
                continue;
            }
            SKPoint c = m.PixelCenter(ctx.PlotRect, ctx.ViewXMin, ctx.ViewXMax);
            // Size is the tip-to-tip span, so a marker of size 8 gives points 4 px from the
            // centre.
            float r = m.Size * 0.5f;
            var path = new SKPathBuilder();
            path.MoveTo(c.X, c.Y - r);
            path.LineTo(c.X + r, c.Y);
            path.LineTo(c.X, c.Y + r);
            path.LineTo(c.X - r, c.Y);
            path.Close();
            using SKPath shape = path.Detach();
            using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = m.Color };
            canvas.DrawPath(shape, fill);
        }
    }
}
