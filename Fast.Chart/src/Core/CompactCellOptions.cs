namespace Fast.Chart.Core;

/// <summary>Layout padding when embedding in a batch mosaic cell.</summary>
public sealed class CompactCellOptions
{

    public float ContentPadX
    {
        get;
        set;
    }

    public float ContentPadY
    {
        get;
        set;
    }

    /// <summary>Space above plot inside compact bounds — value scaling + ▲ (chromatogram-like).</summary>
    public float PlotTopInset
    {
        get;
        set;
    }

    /// <summary>Space right of plot — compact X legend (e.g. min).</summary>
    public float PlotRightInset
    {
        get;
        set;
    }

    /// <summary>Compact axis tick font (null = derived from bounds height).</summary>
    public float? FontSize
    {
        get;
        set;
    }

    /// <summary>Show axis titles in compact cells.</summary>
    public bool ShowAxisTitles
    {
        get;
        set;
    }

    /// <summary>Show mini Y/X strips (chromatogram-like) instead of overlay legend only.</summary>
    public bool ShowAxes
    {
        get;
        set;
    } = true;

    /// <summary>Width of the mini Y-value strip when <see cref="ShowAxes"/> is true.</summary>
    public float YAxisWidth
    {
        get;
        set;
    } = 30;

    /// <summary>Height of the mini X-time strip at cell bottom.</summary>
    public float XAxisHeight
    {
        get;
        set;
    } = 14;

    /// <summary>Gap between Y tick labels and numeric column.</summary>
    public float YLabelGap
    {
        get;
        set;
    } = 3;

    public float ResolveFontSize(float boundsHeight)
    {
        if (FontSize.HasValue)
            return FontSize.Value;
        // Derived size stays within 7..8: a 60 px cell gives 7, a 200 px cell gives 8.
        return Math.Max(7f, Math.Min(8f, boundsHeight * 0.1f));
    }

    public float MeasureYAxisWidth(
        SkiaSharp.SKFont font,
        AxisOptions yAxis,
        double yMin,
        double yMax,
        ChartLocalization loc)
    {
        if (!yAxis.Visible)
            return 0f;
        // Width is that of the wider of two sample labels, plus the gap and 2 px margin; the
        // result is at least 14.
        float labelW = Math.Max(font.MeasureText("999"), font.MeasureText("-9.9")) + YLabelGap + 2;
        if (ShowAxisTitles && yAxis.TitleWithUnit != null)
        {
            float titleH = Math.Max(font.Metrics.CapHeight, font.Size * 0.85f) + 2;
            return Math.Max(14, labelW + titleH);
        }
        return Math.Max(14, labelW);
    }

    public float MeasureXAxisHeight(SkiaSharp.SKFont font, AxisOptions xAxis)
    {
        if (!xAxis.Visible)
            return 0f;
        var m = font.Metrics;
        // Adds 0.2 em of space above the glyph height; Ascent is negative in Skia, so subtracting
        // it adds height.
        float tickH = 0.2f * font.Size - m.Ascent + m.Descent + 1;
        if (ShowAxisTitles && xAxis.TitleWithUnit != null)
        {
            float titleH = 1.45f * font.Size - m.Ascent + m.Descent + 1;
            // With a title the strip is at least 2.5 font sizes tall so that the title and tick
            // row both fit.
            return Math.Max(2.5f * font.Size, Math.Max(tickH, titleH));
        }
        return Math.Max(font.Size, tickH);
    }

    public static float XAxisLineOffset(float fontSize) => fontSize * 2f;

    public static float XTickLabelDrop(float fontSize) => fontSize * 0.6f;
}
