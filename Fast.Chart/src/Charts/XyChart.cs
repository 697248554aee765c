/*
 * Draws a general XY plot of lines and/or markers per series, with optional rings around chosen
 * points. `XyPoints.Range` supplies the full data range, and any fixed X or Y range replaces it
 * per axis. Tooltip, click and cursor hint all share one hit test, `XyPoints.Nearest` with a 7 px
 * radius, which returns a (series index, point index) reference. `PointClicked` hands that
 * reference to the caller, which can put it into `HighlightedPoints` to have it ringed on the next
 * draw.
 */
using Fast.Chart.Core;
using Fast.Chart.Rendering;
using SkiaSharp;

namespace Fast.Chart.Charts;

/// <summary>General-purpose XY plot: a data margin and custom formatting on top of a plain line plot,
/// plus click-to-select point highlighting for trend views.</summary>
public sealed class XyChart : ChartBase
{
    private const float HitRadius = 7f;
    private const float HighlightRadius = 7f;

    /// <summary>Decimal digits for X in the hover tip.</summary>
    public int XDecimals { get; set; } = 3;
    public int YDecimals { get; set; } = 1;
    /// <summary>
    /// Entries are plain indices into `Series`. Drawing skips any that no longer fit the current
    /// series, so stale picks are ignored rather than throwing.
    /// </summary>
    public List<XyPointRef> HighlightedPoints { get; } = new();
    public event Action<XyPointRef>? PointClicked;

    public XyChart()
    {
        ShowLegend = true;
    }

    public (double x, double y)? DataMargin { get; set; }

    protected override (double x0, double x1, double y0, double y1) ComputeFullRange()
    {
        var (x0, x1, y0, y1) = XyPoints.Range(Series, DataMargin);
        // A fixed range overrides that axis completely, including any `DataMargin` padding.
        if (FixedXRange is var fx && fx is not null)
        {
            (x0, x1) = fx.Value;
        }
        if (FixedYRange is var fy && fy is not null)
        {
            (y0, y1) = fy.Value;
        }
        return (x0, x1, y0, y1);
    }

    protected override void DrawContent(SKCanvas canvas)
    {
        foreach (var s in Series!)
        {
            var color = ResolveSeriesColor(s);
            // The polyline starts at point 0 and needs a second point to form a segment. Series
            // with fewer points get markers only, when their kind allows markers.
            if (s.Kind != SeriesKind.Markers && s.Count > 1)
            {
                DrawPolyline(canvas, s, color);
            }
            if (s.Kind != SeriesKind.Line)
            {
                DrawMarkers(canvas, s, color, 3.5f);
            }
        }
        // Highlighting the nearest point makes a clicked sample visible in the overall picture.
        foreach (var pick in HighlightedPoints)
        {
            if (pick.Series < 0 || pick.Series >= Series!.Count
                    || pick.Point < 0 || pick.Point >= Series[pick.Series].Count)
            {
                continue;
            }
            var s = Series[pick.Series];
            canvas.DrawCircle(XToPx(s.X[pick.Point]), YToPx(s.Y[pick.Point]), HighlightRadius,
                PaintCache.Stroke(ResolveSeriesColor(s), 2f));
        }
    }

    protected override string? HitTest(SKPoint p)
    {
        if (Hit(p) is not { } pick)
        {
            return null;
        }
        var s = Series![pick.Series];
        // A missing axis title falls back to "X" or "Y". The series name becomes a first line only
        // when it is non-empty.
        var x = (XAxis.Title ?? "X") + ": " + Localization.Number(s.X[pick.Point], XDecimals);
        var y = (YAxis.Title ?? "Y") + ": " + Localization.Number(s.Y[pick.Point], YDecimals);
        return string.IsNullOrEmpty(s.Name) ? x + "\n" + y : s.Name + "\n" + x + "\n" + y;
    }

    protected override void OnPlotLeftDown(SKPoint p, bool ctrl)
    {
        // Fires on button press, with no drag or release check.
        if (Hit(p) is { } pick)
        {
            PointClicked?.Invoke(pick);
        }
    }

    protected override ChartCursor PlotCursorHint(SKPoint p)
        => Hit(p).HasValue ? ChartCursor.Hand : ChartCursor.Default;

    private XyPointRef? Hit(SKPoint p) => XyPoints.Nearest(
        Series!, p, XToPx, YToPx, HitRadius);

    private void DrawPolyline(SKCanvas canvas, ChartSeries s, SKColor color)
    {
        // The path is started from the paint cache and detached into a shape that the `using`
        // disposes after drawing.
        var path = PaintCache.Path();
        path.MoveTo(XToPx(s.X[0]), YToPx(s.Y[0]));
        for (var i = 1; i < s.Count; i++)
        {
            path.LineTo(XToPx(s.X[i]), YToPx(s.Y[i]));
        }
        using var shape = path.Detach();
        canvas.DrawPath(shape, PaintCache.Stroke(color, s.StrokeWidth, s.Dashed));
    }
}

/// <summary>Shared coordinate maths for the XY chart family.</summary>
public static class XyPoints
{
    /// <summary>Data range over every point; an absent margin pads by 5% per axis, at least 0.5 units when an
    /// axis is degenerate — a flat series keeps a visible domain without a source hint.</summary>
    public static (double x0, double x1, double y0, double y1) Range(
        IEnumerable<ChartSeries> series,
        (double x, double y)? margin = null)
    {
        ArgumentNullException.ThrowIfNull(series);
        // These sentinels stay crossed when there are no points, which triggers the 0..1 fallback
        // below.
        var x0 = double.MaxValue;
        var x1 = double.MinValue;
        var y0 = double.MaxValue;
        var y1 = double.MinValue;
        foreach (var s in series)
        {
            for (var i = 0; i < s.Count; i++)
            {
                x0 = Math.Min(x0, s.X[i]);
                x1 = Math.Max(x1, s.X[i]);
                y0 = Math.Min(y0, s.Y[i]);
                y1 = Math.Max(y1, s.Y[i]);
            }
        }
        if (x0 > x1)
        {
            x0 = 0;
            x1 = 1;
        }
        if (y0 > y1)
        {
            y0 = 0;
            y1 = 1;
        }
        // A supplied margin is applied as given, even zero. Otherwise, for example, x 10..20 pads
        // by 0.5 to give 9.5..20.5, and a flat y of 100 pads by 5 to give 95..105.
        var (mx, my) = margin ?? (Pad(x0, x1), Pad(y0, y1));
        return (x0 - mx, x1 + mx, y0 - my, y1 + my);
    }

    /// <summary>Nearest series point within <paramref name="radius"/>; the last point wins exact ties, so
    /// overlapping series resolve deterministically.</summary>
    public static XyPointRef? Nearest(
        IReadOnlyList<ChartSeries> series,
        SKPoint pointer,
        Func<double, float> xToPx,
        Func<double, float> yToPx,
        float radius)
    {
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(xToPx);
        ArgumentNullException.ThrowIfNull(yToPx);
        XyPointRef? hit = null;
        // Compares squared pixel distances, so radius 7 allows up to 49. Because the test is `<=`,
        // a later point at an equal distance replaces the earlier one.
        var best = radius * radius;
        for (var si = 0; si < series.Count; si++)
        {
            for (var i = 0; i < series[si].Count; i++)
            {
                var dx = xToPx(series[si].X[i]) - pointer.X;
                var dy = yToPx(series[si].Y[i]) - pointer.Y;
                var d = dx * dx + dy * dy;
                if (d <= best)
                {
                    best = d;
                    hit = new XyPointRef(si, i);
                }
            }
        }
        return hit;
    }

    /// <summary>
    /// A degenerate axis pads by 5% of its magnitude, but by at least 0.5. A flat series at 0
    /// therefore spans −0.5..0.5.
    /// </summary>
    private static double Pad(double min, double max) => max > min
        ? (max - min) * 0.05
        : Math.Max(Math.Abs(max) * 0.05, 0.5);
}
