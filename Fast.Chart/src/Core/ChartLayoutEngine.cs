/*
 * Splits a chart's bounds into plot, axis-strip and title rectangles according to the surface
 * mode. Arrange copies the request's edges into locals and passes them by ref to a mode-specific
 * helper, which shrinks them as it removes padding, title and axis space and then returns a
 * ChartLayoutResult. Bare mode gives the whole bounds to the plot and leaves every other rectangle
 * at its default. EstimatePlotHeight gives a rough plot height without a full layout. It repeats
 * the compact-cell subtractions but ignores any title, and uses a fixed 65% of the height for
 * dedicated charts.
 */
using SkiaSharp;
using Fast.Chart.Charts;

namespace Fast.Chart.Core;

/// <summary>Inputs for chart-local layout (no batch mosaic / cell index).</summary>
internal readonly struct ChartLayoutRequest
{
    public required SKRect Bounds { get; init; }
    public required ChartSurfaceMode Surface { get; init; }
    public required CompactCellOptions Compact { get; init; }
    public int TitleLines { get; init; }
    public float TitleLineHeight { get; init; }
    public float TickLabelHeight { get; init; }
    public bool XAxisVisible { get; init; }
    public bool XAxisTitled { get; init; }
    public bool YAxisVisible { get; init; }
    public bool YAxisTitled { get; init; }
    public float YLabelsWidth { get; init; }
    public float CompactYAxisWidth { get; init; }
    public float CompactXAxisHeight { get; init; }
}

/// <summary>
/// Rectangles a mode does not produce stay at their default, all-zero value. Examples are the axis
/// strips in Bare mode and in compact cells without axes.
/// </summary>
internal readonly struct ChartLayoutResult
{
    public SKRect PlotRect { get; init; }
    public SKRect XAxisStrip { get; init; }
    public SKRect YAxisStrip { get; init; }
    public SKRect TitleRect { get; init; }
    /// <summary>
    /// Left edge after padding, before any Y-axis strip is removed. In dedicated mode this is
    /// bounds.Left itself.
    /// </summary>
    public float ContentLeft { get; init; }
}

internal static class ChartLayoutEngine
{
    public static ChartLayoutResult Arrange(in ChartLayoutRequest req)
    {
        var bounds = req.Bounds;
        float top = bounds.Top, left = bounds.Left, right = bounds.Right, bottom = bounds.Bottom;
        var compact = req.Compact;
        var surface = req.Surface;

        // Any surface value other than Bare and CompactCell falls through to the dedicated layout.
        return surface switch
        {
            ChartSurfaceMode.Bare => new ChartLayoutResult { PlotRect = bounds },
            ChartSurfaceMode.CompactCell => ArrangeCompactCell(
                ref left, ref right, ref top, ref bottom,
                req.TitleLines, req.TitleLineHeight, compact,
                req.CompactYAxisWidth, req.CompactXAxisHeight),
            _ => ArrangeDedicated(
                ref left, ref right, ref top, ref bottom,
                req.TitleLines, req.TitleLineHeight, req.TickLabelHeight,
                req.XAxisVisible, req.XAxisTitled,
                req.YAxisVisible, req.YAxisTitled, req.YLabelsWidth),
        };
    }

    private static ChartLayoutResult ArrangeCompactCell(
        ref float left, ref float right, ref float top, ref float bottom,
        int titleLines, float titleLineHeight,
        CompactCellOptions compact,
        float compactYAxisWidth, float compactXAxisHeight)
    {
        if (compact.ShowAxes)
        {
            left += compact.ContentPadX;
            top += compact.ContentPadY;
            right -= compact.ContentPadX;
            bottom -= compact.ContentPadY;

            // The title band spans the padded width, and the content below it starts 2 px lower.
            var titleRect = SKRect.Empty;
            if (titleLines > 0)
            {
                float titleH = titleLines * titleLineHeight;
                titleRect = new SKRect(left, top, right, top + titleH);
                top += titleH + 2;
            }

            // A positive option value wins, then a positive measured width, else the option
            // itself. For example, option 30 gives 30; option 0 with a measured width of 22 gives
            // 22. XAxisHeight below follows the same order.
            float yW = compact.YAxisWidth > 0
                ? compact.YAxisWidth
                : compactYAxisWidth > 0
                    ? compactYAxisWidth
                    : compact.YAxisWidth;
            float xH = compact.XAxisHeight > 0
                ? compact.XAxisHeight
                : compactXAxisHeight > 0
                    ? compactXAxisHeight
                    : compact.XAxisHeight;
            // The Y strip spans from the post-title top, not the inset plot top, down to the plot
            // bottom. The X strip runs from the plot's left to the padded right edge, so it also
            // covers the PlotRightInset column.
            var plotRect = new SKRect(
                left + yW,
                top + compact.PlotTopInset,
                right - compact.PlotRightInset,
                bottom - xH);
            return new ChartLayoutResult
            {
                PlotRect = plotRect,
                YAxisStrip = new SKRect(left, top, left + yW, plotRect.Bottom),
                XAxisStrip = new SKRect(plotRect.Left, plotRect.Bottom, right, bottom),
                TitleRect = titleRect,
                ContentLeft = left,
            };
        }

        // Without axes, only padding and the title are removed. The plot fills the rest and both
        // axis strips stay empty.
        left += compact.ContentPadX;
        top += compact.ContentPadY;
        right -= compact.ContentPadX;
        bottom -= compact.ContentPadY;

        var ctRect = SKRect.Empty;
        if (titleLines > 0)
        {
            float titleH = titleLines * titleLineHeight;
            ctRect = new SKRect(left, top, right, top + titleH);
            top += titleH + 2;
        }

        var plotOnly = new SKRect(left, top, right, bottom);
        return new ChartLayoutResult { PlotRect = plotOnly, TitleRect = ctRect, ContentLeft = left };
    }

    private static ChartLayoutResult ArrangeDedicated(
        ref float left, ref float right, ref float top, ref float bottom,
        int titleLines, float titleLineHeight, float tickLabelHeight,
        bool xAxisVisible, bool xAxisTitled,
        bool yAxisVisible, bool yAxisTitled, float yLabelsWidth)
    {
        var titleRect = SKRect.Empty;
        if (titleLines > 0)
        {
            float titleH = titleLines * titleLineHeight;
            titleRect = new SKRect(left, top, right, top + titleH);
            // Dedicated charts leave a 4 px gap under the title, against 2 px in compact cells.
            top += titleH + 4;
        }

        float xAxisLineOffset = tickLabelHeight;
        // A visible X axis reserves one tick-label height for the axis line offset, 6 px, and a
        // second label height when titled. A hidden one reserves 4 px. For example,
        // tickLabelHeight 12 with a title gives 12 + 6 + 12 = 30.
        float xAxisH = xAxisVisible
            ? xAxisLineOffset + 6 + (xAxisTitled ? tickLabelHeight : 0)
            : 4;
        // The Y strip width is a title column (label height + 2, only when visible and titled)
        // plus the labels width + 8, or 4 px when hidden. For example, labels 40 and tick height
        // 12 with a title give 14 + 48 = 62.
        float yTitleW = yAxisVisible && yAxisTitled ? tickLabelHeight + 2 : 0;
        float yLabelsW = yAxisVisible ? yLabelsWidth + 8 : 4;
        float yAxisW = yTitleW + yLabelsW;

        // The strips meet at the plot corner. The X strip and the plot keep a 6 px right margin,
        // and the plot starts 2 px below the Y strip's top.
        var yAxisStrip = new SKRect(left, top, left + yAxisW, bottom - xAxisH);
        var xAxisStrip = new SKRect(left + yAxisW, bottom - xAxisH, right - 6, bottom);
        var plotRect = new SKRect(yAxisStrip.Right, top + 2, right - 6, xAxisStrip.Top);

        return new ChartLayoutResult
        {
            PlotRect = plotRect,
            XAxisStrip = xAxisStrip,
            YAxisStrip = yAxisStrip,
            TitleRect = titleRect,
            ContentLeft = left,
        };
    }

    /// <summary>Estimated plot height for the given bounds and surface mode.</summary>
    public static float EstimatePlotHeight(
        SKRect bounds,
        ChartSurfaceMode surface,
        CompactCellOptions compact,
        float xAxisHeight = 0f)
    {
        // A non-positive height returns a fixed 80 instead of a clamped negative value.
        if (bounds.Height <= 0)
            return 80;

        // A positive explicit xAxisHeight overrides the option's XAxisHeight.
        float xAxisH = xAxisHeight > 0f ? xAxisHeight : compact.XAxisHeight;
        // Each non-Bare result is clamped to at least 8 px.
        return surface switch
        {
            ChartSurfaceMode.Bare => bounds.Height,
            ChartSurfaceMode.CompactCell => compact.ShowAxes
                ? Math.Max(8, bounds.Height - compact.ContentPadY * 2 - xAxisH - compact.PlotTopInset)
                : Math.Max(8, bounds.Height - compact.ContentPadY * 2),
            _ => Math.Max(8, bounds.Height * 0.65f),
        };
    }
}
