using System;
using System.Collections.Generic;

namespace Fast.Chart.Charts;

/// <summary>
/// Pure scaling-policy helpers for the shared-time-axis chart stack where one series per pane is on a
/// completely different scale (sleep state 0..4 next to BPM ~50..180).
///
/// These are deliberately free of any UI / sample / state type — they operate on plain doubles and the
/// chart library's own <see cref="ChartSeries"/>.
/// </summary>
public static class ChartStackScale
{
    /// <summary>
    /// Bounds the **X** axis of a visible window: if the window is at least as wide as <paramref name="limits"/>
    /// (or the limits are empty), <paramref name="limits"/> itself is returned; otherwise the window is shifted,
    /// keeping its width, to sit inside <paramref name="limits"/> (pan clamping). Touches X only, so pane links
    /// and Y scaling are unaffected.
    /// </summary>
    public static (double Min, double Max) Within((double Min, double Max) window, (double Min, double Max) limits)
    {
        double width = window.Max - window.Min;
        // An inverted or empty limits range, or a window too wide to fit, returns the whole
        // limits, so the result never extends past them.
        if (limits.Max <= limits.Min || width >= limits.Max - limits.Min)
        {
            return limits;
        }

        // Only one side can overflow here, because the window is narrower than the limits.
        if (window.Min < limits.Min)
        {
            return (limits.Min, limits.Min + width);
        }

        if (window.Max > limits.Max)
        {
            return (limits.Max - width, limits.Max);
        }

        return window;
    }

    /// <summary>
    /// Auto-fits the **Y** (value) axis to the (possibly negative or non-integer) values of <paramref name="series"/>
    /// that lie inside the X window [<paramref name="xMin"/>,<paramref name="xMax"/>] (skipping
    /// <see cref="ChartSeries.SkipWhenFittingY"/> series and any <paramref name="ignore"/> ranges), with padding proportional to the fitted range (<paramref name="bottomMargin"/>
    /// below the minimum value, <paramref name="topMargin"/> above the maximum). Returns <c>null</c> when nothing fits — no series,
    /// series without data, or values that do not land inside the window — so the caller keeps its previous
    /// window. A constant window gets a small floor so it never collapses to zero height.
    /// </summary>
    public static (double Min, double Max)? FitY(IEnumerable<ChartSeries> series, double xMin, double xMax,
        IReadOnlyList<(double Start, double End)>? ignore = null, double bottomMargin = 0.05, double topMargin = 0.2)
    {
        ArgumentNullException.ThrowIfNull(series);

        double lo = double.MaxValue;
        double hi = double.MinValue;
        foreach (ChartSeries s in series)
        {
            if (s.SkipWhenFittingY)
            {
                continue;
            }

            int n = s.Count;
            // BinarySearch needs s.X sorted ascending over its first Count entries; a miss returns
            // the complement of the insertion point, so the scan starts at the first X at or after
            // xMin.
            int i = Array.BinarySearch(s.X, 0, n, xMin);
            if (i < 0)
            {
                i = ~i;
            }

            // The scan stops at the first X past xMax, so the cost tracks the points inside the
            // window, not the series length.
            for (; i < n && s.X[i] <= xMax; i++)
            {
                if (ignore is not null && IsIgnored(s.X[i], ignore))
                {
                    continue;
                }

                double v = s.Y[i];
                if (double.IsNaN(v))
                {
                    continue;
                }

                if (v < lo)
                {
                    lo = v;
                }

                if (v > hi)
                {
                    hi = v;
                }
            }
        }

        // lo stays above hi only when no value was taken: every series skipped, empty, outside the
        // window, ignored or NaN.
        if (lo > hi)
        {
            return null;
        }

        double range = hi - lo;
        // All values equal: pad by 5% of the magnitude, but at least 0.5, e.g. a flat 60 BPM gives
        // 57..63 and a flat 0 gives -0.5..0.5.
        if (range <= 0)
        {
            double pad = Math.Max(Math.Abs(hi) * 0.05, 0.5);
            return (lo - pad, hi + pad);
        }

        // Example: values 50..150 (range 100) with the default margins give 45..170.
        return (lo - range * bottomMargin, hi + range * topMargin);
    }

    /// <summary>
    /// The X window after zooming its width to <paramref name="factor"/> × the current width about its center,
    /// clamped to <paramref name="limits"/> so it never exceeds the data. Every pane shares one X axis, so a
    /// zoom is the same whichever pane it is keyed over. Y stays auto-fitted (<see cref="FitY"/>).
    /// </summary>
    public static (double Min, double Max) Zoom((double Min, double Max) window, double factor, (double Min, double Max) limits)
    {
        // Both the factor and the width are floored at 1e-9, so a zero or negative factor cannot
        // make an empty or inverted window. Example: width 100 at factor 0.5 gives 50 about the
        // same center.
        double width = Math.Max(1e-9, (window.Max - window.Min) * Math.Max(1e-9, factor));
        double center = (window.Min + window.Max) / 2;
        return Within((center - width / 2, center + width / 2), limits);
    }

    /// <summary>
    /// The X window after a seek/scroll by <paramref name="fraction"/> of its current width (0.1 = +10% right),
    /// holding width and clamping to <paramref name="limits"/> so it never leaves the data. The same shared X
    /// axis is why every pane moves together.
    /// </summary>
    public static (double Min, double Max) Scroll((double Min, double Max) window, double fraction, (double Min, double Max) limits)
    {
        // A negative fraction moves left. Example: window 0..100 at 0.1 becomes 10..110 before
        // clamping.
        double delta = (window.Max - window.Min) * fraction;
        return Within((window.Min + delta, window.Max + delta), limits);
    }

    /// <summary>
    /// The X window after re-centering its width (unchanged) on the point <paramref name="x"/>,
    /// clamped to <paramref name="limits"/>. Every pane moves together.
    /// </summary>
    public static (double Min, double Max) Center((double Min, double Max) window, double x, (double Min, double Max) limits)
    {
        double half = (window.Max - window.Min) / 2;
        return Within((x - half, x + half), limits);
    }

    /// <summary>
    /// The first pane shown when a fixed number of panes (<paramref name="visiblePanes"/>, e.g. 3) are on screen
    /// of <paramref name="paneCount"/> total, clamped so the window neither runs past the last pane nor before
    /// the first.
    /// </summary>
    public static int FirstPane(int requested, int paneCount, int visiblePanes)
    {
        // visiblePanes below 1 counts as 1. When the panes all fit on screen the result is 0.
        // Example: 5 panes with 3 visible allows first panes 0..2.
        return Math.Clamp(requested, 0, Math.Max(0, paneCount - Math.Max(1, visiblePanes)));
    }

    private static bool IsIgnored(double x, IReadOnlyList<(double Start, double End)> ignore)
    {
        for (int i = 0; i < ignore.Count; i++)
        {
            // Both ends are inclusive, so a point exactly on Start or End is ignored.
            if (x >= ignore[i].Start && x <= ignore[i].End)
            {
                return true;
            }
        }

        return false;
    }
}
