namespace Fast.Chart.Rendering;

using Fast.Chart.Core;

using SkiaSharp;

/// <summary>
/// Gridlines, tick marks, tick labels and axis titles in the strips the layout engine reserved,
/// and the ×10ⁿ markers of mantissa labels.
/// </summary>
internal static class AxisRenderer
{
    /// <summary>Width of the widest Y tick label for the current view.</summary>
    public static float MeasureYLabelWidth(IChartRenderContext ctx, SKFont font, AxisOptions y)
    {
        float w = 0f;
        foreach (var (_, label) in Ticks(y, ctx.ViewYMin, ctx.ViewYMax, y.MaxTicks, ctx).Ticks)
            w = Math.Max(w, font.MeasureText(label));
        return w;
    }

    /// <summary>Full-surface axes: gridlines across the plot, ticks and labels outside it, titles in the strips.</summary>
    public static (int? YExp, int? XExp) DrawFull(IChartRenderContext ctx, SKCanvas canvas, SKFont font, SKPaint paint,
        AxisOptions x, AxisOptions y)
    {
        var plot = ctx.PlotRect;
        var m = font.Metrics;
        int? yExp = null, xExp = null;
        if (y.Visible)
        {
            var (ticks, exp) = Ticks(y, ctx.ViewYMin, ctx.ViewYMax, y.MaxTicks, ctx);
            yExp = exp;
            foreach (var (v, label) in ticks)
            {
                float py = ctx.YToPx(v);
                if (py < plot.Top - 0.5f || py > plot.Bottom + 0.5f) continue;
                DrawGridAndTick(ctx, canvas, paint, plot.Left, py, plot.Right, py, plot.Left - 3, py);
                paint.Color = ctx.Theme.Foreground;
                canvas.DrawText(label, plot.Left - 5, py + m.CapHeight / 2, SKTextAlign.Right, font, paint);
            }
            if (y.TitleWithUnit is { } title)
                DrawYTitle(ctx, canvas, font, paint, title, ctx.YAxisStrip.Left + 1 - m.Ascent);
        }
        if (x.Visible)
        {
            var (ticks, exp) = Ticks(x, ctx.ViewXMin, ctx.ViewXMax, x.MaxTicks, ctx);
            xExp = exp;
            foreach (var (v, label) in ticks)
            {
                float px = ctx.XToPx(v);
                if (px < plot.Left - 0.5f || px > plot.Right + 0.5f) continue;
                DrawGridAndTick(ctx, canvas, paint, px, plot.Top, px, plot.Bottom, px, plot.Bottom + 3);
                paint.Color = ctx.Theme.Foreground;
                canvas.DrawText(label, px, plot.Bottom + 4 - m.Ascent, SKTextAlign.Center, font, paint);
            }
            if (x.TitleWithUnit is { } title)
            {
                paint.Color = ctx.Theme.Foreground;
                canvas.DrawText(title, plot.MidX, ctx.XAxisStrip.Bottom - m.Descent, SKTextAlign.Center, font, paint);
            }
        }
        return (yExp, xExp);
    }

    /// <summary>Mini axes of a compact cell: labels beside and under the plot, titles when enabled.</summary>
    public static (int? YExp, int? XExp, float XAxisLineY) DrawCompact(IChartRenderContext ctx, SKCanvas canvas, SKFont font,
        SKPaint paint, AxisOptions x, AxisOptions y, CompactCellOptions compact)
    {
        var plot = ctx.PlotRect;
        var m = font.Metrics;
        int? yExp = null, xExp = null;
        if (y.Visible)
        {
            // A small cell holds fewer labels: one per two text lines of plot height.
            int maxTicks = Math.Clamp((int)(plot.Height / (font.Spacing * 2)), 2, y.MaxTicks);
            var (ticks, exp) = Ticks(y, ctx.ViewYMin, ctx.ViewYMax, maxTicks, ctx);
            yExp = exp;
            paint.Style = SKPaintStyle.Fill;
            paint.Color = ctx.Theme.MutedForeground;
            foreach (var (v, label) in ticks)
            {
                float py = ctx.YToPx(v);
                if (py < plot.Top - 0.5f || py > plot.Bottom + 0.5f) continue;
                canvas.DrawText(label, plot.Left - compact.YLabelGap, py + m.CapHeight / 2, SKTextAlign.Right, font, paint);
            }
            if (compact.ShowAxisTitles && y.TitleWithUnit is { } title)
                DrawYTitle(ctx, canvas, font, paint, title, ctx.YAxisStrip.Left + m.CapHeight);
        }
        if (x.Visible)
        {
            int maxTicks = Math.Clamp((int)(plot.Width / (font.Size * 6)), 2, x.MaxTicks);
            var (ticks, exp) = Ticks(x, ctx.ViewXMin, ctx.ViewXMax, maxTicks, ctx);
            xExp = exp;
            paint.Style = SKPaintStyle.Fill;
            paint.Color = ctx.Theme.MutedForeground;
            foreach (var (v, label) in ticks)
            {
                float px = ctx.XToPx(v);
                if (px < plot.Left - 0.5f || px > plot.Right + 0.5f) continue;
                canvas.DrawText(label, px, plot.Bottom + 0.2f * font.Size - m.Ascent, SKTextAlign.Center, font, paint);
            }
            if (compact.ShowAxisTitles && x.TitleWithUnit is { } title)
                canvas.DrawText(title, plot.MidX, ctx.XAxisStrip.Bottom - m.Descent, SKTextAlign.Center, font, paint);
        }
        return (yExp, xExp, plot.Bottom);
    }

    /// <summary>Left and bottom frame lines of a compact cell.</summary>
    public static void DrawCompactPlotFrame(SKCanvas canvas, SKPaint paint, SKRect plot, float xAxisLineY)
    {
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = 1f;
        canvas.DrawLine(plot.Left, plot.Top, plot.Left, xAxisLineY, paint);
        canvas.DrawLine(plot.Left, xAxisLineY, plot.Right, xAxisLineY, paint);
    }

    /// <summary>
    /// "×10ⁿ" for mantissa labels: the Y marker at the top left of the plot, the X marker at the
    /// bottom left above the axis line. A null or zero exponent draws nothing.
    /// </summary>
    public static void DrawExponentMarkers(IChartRenderContext ctx, SKCanvas canvas, SKFont font, SKPaint paint,
        AxisOptions x, AxisOptions y, int? yExp, int? xExp, float xAxisLineY = float.NaN)
    {
        var plot = ctx.PlotRect;
        if (y.Visible && yExp is int ye && ye != 0)
            DrawExponent(ctx, canvas, font, paint, ye, plot.Left + 4, plot.Top + 2 - font.Metrics.Ascent);
        if (x.Visible && xExp is int xe && xe != 0)
        {
            float axisY = float.IsNaN(xAxisLineY) ? plot.Bottom : xAxisLineY;
            DrawExponent(ctx, canvas, font, paint, xe, plot.Left + 4, axisY - 3 - font.Metrics.Descent);
        }
    }

    static (IReadOnlyList<(double Value, string Label)> Ticks, int? Exponent) Ticks(
        AxisOptions axis, double min, double max, int maxTicks, IChartRenderContext ctx)
        => axis.ResolveTickProvider().GetTicks(min, max, maxTicks, ctx.Localization);

    static void DrawGridAndTick(IChartRenderContext ctx, SKCanvas canvas, SKPaint paint,
        float x0, float y0, float x1, float y1, float tx, float ty)
    {
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = 1f;
        paint.Color = ctx.Theme.AxisLine.WithAlpha(45);
        canvas.DrawLine(x0, y0, x1, y1, paint);
        paint.Color = ctx.Theme.AxisLine;
        // (x0, y1) is where the gridline meets the left or bottom edge; the tick runs out from there.
        canvas.DrawLine(x0, y1, tx, ty, paint);
        paint.Style = SKPaintStyle.Fill;
    }

    static void DrawYTitle(IChartRenderContext ctx, SKCanvas canvas, SKFont font, SKPaint paint, string title, float baselineX)
    {
        paint.Style = SKPaintStyle.Fill;
        paint.Color = ctx.Theme.Foreground;
        canvas.Save();
        canvas.Translate(baselineX, ctx.PlotRect.MidY);
        // Turned a quarter counter-clockwise, the text reads bottom to top and its glyphs rise to
        // the left of the baseline.
        canvas.RotateDegrees(-90);
        canvas.DrawText(title, 0, 0, SKTextAlign.Center, font, paint);
        canvas.Restore();
    }

    static void DrawExponent(IChartRenderContext ctx, SKCanvas canvas, SKFont font, SKPaint paint, int exponent, float x, float baseline)
    {
        paint.Style = SKPaintStyle.Fill;
        paint.Color = ctx.Theme.MutedForeground;
        canvas.DrawText("×10", x, baseline, SKTextAlign.Left, font, paint);
        using var small = new SKFont(font.Typeface, font.Size * 0.75f);
        canvas.DrawText(exponent.ToString(ctx.Localization.Culture), x + font.MeasureText("×10") + 1,
            baseline - font.Size * 0.4f, SKTextAlign.Left, small, paint);
    }
}
