/*
 * Draws a newline-separated label as left-aligned lines in the plot's top-left corner, and
 * computes a rectangle around that text. Both methods move the text down by 0.85 of a line spacing
 * when belowYExponent is set, so the caller must pass the same flag to each for the measured area
 * to match the drawing.
 */
namespace Fast.Chart.Rendering;

using Fast.Chart.Core;

using System;
using System.Linq;

using SkiaSharp;

/// <summary>
/// Draws the multi-line corner label at the top-left of the plot, optionally shifted below
/// the Y exponent, and measures the area it takes.
/// </summary>
internal static class CornerLabelRenderer
{
    public static void Draw(IChartRenderContext ctx, SKCanvas canvas, SKFont font, SKPaint paint,
        string label, bool belowYExponent)
    {
        paint.Color = ctx.Theme.MutedForeground;
        // The first baseline sits one full line spacing below the plot top, so the first line's
        // glyphs hang inside the plot.
        float baseline = ctx.PlotRect.Top + font.Spacing;
        if (belowYExponent)
        {
            baseline += font.Spacing * 0.85f;
        }
        foreach (string line in label.Split('\n'))
        {
            canvas.DrawText(line, ctx.PlotRect.Left + 6, baseline, SKTextAlign.Left, font, paint);
            baseline += font.Spacing;
        }
    }

    public static SKRect Measure(IChartRenderContext ctx, SKFont font, string label, bool belowYExponent)
    {
        var plot = ctx.PlotRect;
        float y = plot.Top + 2;
        if (belowYExponent)
        {
            y += font.Spacing * 0.85f;
        }
        float w = 0;
        int lines = 0;
        foreach (string line in label.Split('\n'))
        {
            // The width is that of the widest line, and an empty label still counts as one line
            // because Split returns a single empty element.
            w = Math.Max(w, font.MeasureText(line));
            lines++;
        }
        // With a spacing of 16 and three lines unshifted, the rect runs from Top+2 to Top+54, and
        // horizontally from Left+4 to Left+10+w around text drawn at Left+6.
        float yEnd = y + (lines * font.Spacing) + 4;
        return new SKRect(plot.Left + 4, y, plot.Left + 10 + w, yEnd);
    }
}
