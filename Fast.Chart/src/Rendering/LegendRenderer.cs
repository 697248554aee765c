namespace Fast.Chart.Rendering;

using Fast.Chart.Core;

using SkiaSharp;

/// <summary>
/// Legend box at the top right inside the plot: one row per entry, a line swatch in the series
/// colour (dashed when the series is) and its label.
/// </summary>
internal static class LegendRenderer
{
    const float Pad = 4f, Swatch = 16f, SwatchGap = 5f, Margin = 6f;

    public static void Draw(IChartRenderContext ctx, SKCanvas canvas, SKFont font, SKPaint paint,
        IReadOnlyList<(string Label, SKColor Color, bool Dashed)> entries)
    {
        if (MeasureBox(ctx, font, entries) is not { } box) return;
        var theme = ctx.Theme;
        paint.Style = SKPaintStyle.Fill;
        paint.Color = theme.PlotBackground.WithAlpha(220);
        canvas.DrawRect(box, paint);
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = 1f;
        paint.Color = theme.AxisLine.WithAlpha(160);
        canvas.DrawRect(box, paint);

        float rowTop = box.Top + Pad;
        foreach (var (label, color, dashed) in entries)
        {
            float midY = rowTop + font.Spacing / 2;
            canvas.DrawLine(box.Left + Pad, midY, box.Left + Pad + Swatch, midY, PaintCache.Stroke(color, 2f, dashed));
            paint.Style = SKPaintStyle.Fill;
            paint.Color = theme.Foreground;
            canvas.DrawText(label, box.Left + Pad + Swatch + SwatchGap, midY + font.Metrics.CapHeight / 2,
                SKTextAlign.Left, font, paint);
            rowTop += font.Spacing;
        }
    }

    /// <summary>The box the legend takes, or null when there is nothing to list.</summary>
    public static SKRect? MeasureBox(IChartRenderContext ctx, SKFont font,
        IReadOnlyList<(string Label, SKColor Color, bool Dashed)> entries)
    {
        if (entries.Count == 0) return null;
        float textW = 0f;
        foreach (var e in entries)
            textW = Math.Max(textW, font.MeasureText(e.Label));
        float w = Pad * 2 + Swatch + SwatchGap + textW;
        float h = Pad * 2 + entries.Count * font.Spacing;
        var plot = ctx.PlotRect;
        return new SKRect(plot.Right - Margin - w, plot.Top + Margin, plot.Right - Margin, plot.Top + Margin + h);
    }
}
