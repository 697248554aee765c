using Fast.Chart.Core;
using SkiaSharp;

namespace Fast.Chart.Charts;

/// <summary>Sample workspace chromatogram: peak navigation on plot click.</summary>
public sealed class SampleChromatogramChart : ChromatogramChart
{
    public SampleChromatogramChart()
    {
        XAxis.Title = "Retention time";
        XAxis.Unit = "min";
        YAxis.Title = "Response";
        YAxis.Unit = "counts";
        ShowPeakFills = false;
        AllowManualIntegration = false;
        HighlightPeakOnHover = true;
    }

    /// <summary>Take the full X extent (min … max) from the first Total trace with more than one
    /// point; the Y extent still comes from all traces. Disable to let the full X range follow
    /// every trace.</summary>
    public bool FullXFromTotalSignal { get; set; } = true;

    /// <summary>When true, clicking a peak raises <see cref="PeakNavigated"/>.</summary>
    public bool AllowPeakNavigation { get; set; } = true;

    /// <summary>Raised when the user clicks a peak (or its label) that carries a tag.</summary>
    public event Action<PeakIntegration>? PeakNavigated;

    /// <summary>
    /// Ctrl-click and clicks away from tagged peaks go to the base handler. Navigation consumes the
    /// click.
    /// </summary>
    protected override void OnPlotLeftDown(SKPoint p, bool ctrl)
    {
        if (!ctrl && AllowPeakNavigation)
        {
            var peak = HitPeakOrLabel(p);
            if (peak is { Tag: not null })
            {
                PeakNavigated?.Invoke(peak);
                return;
            }
        }
        base.OnPlotLeftDown(p, ctrl);
    }

    protected override ChartCursor PlotCursorHint(SKPoint p)
    {
        // During a drag the cross cursor always wins, so hovering over a peak does not switch the
        // cursor mid-drag.
        if (IsPointerDragging) return ChartCursor.Cross;
        if (AllowPeakNavigation)
        {
            var peak = HitPeakOrLabel(p);
            if (peak is { Tag: not null }) return ChartCursor.Hand;
        }
        return base.PlotCursorHint(p);
    }

    protected override (double x0, double x1, double y0, double y1) ComputeFullRange()
    {
        var (x0, x1, y0, y1) = base.ComputeFullRange();
        // A fixed X range or a disabled option keeps the base extent unchanged.
        if (!FullXFromTotalSignal || FixedXRange is not null) return (x0, x1, y0, y1);

        ChartSeries? src = null;
        foreach (var s in Series)
        {
            if (s.Role == SignalRole.Total && s.Count > 1) { src = s; break; }
        }

        if (src is null) return (x0, x1, y0, y1);

        // Uses the first and last X values, which gives the extent only if X is in ascending
        // order.
        x0 = src.X[0];
        x1 = src.X[src.Count - 1];
        // A zero-width span is widened to a unit range around the value, so the axis keeps a
        // nonzero extent.
        if (x1 - x0 < 1e-12) { x0 -= 0.5; x1 += 0.5; }
        return (x0, x1, y0, y1);
    }
}
