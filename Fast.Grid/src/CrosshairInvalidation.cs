namespace Fast.Grid;

/// <summary>
/// Decides whether a crosshair position change can be served by a partial band plan
/// instead of rebuilding full-frame bands.
/// </summary>
internal static class CrosshairInvalidation
{
    /// <summary>
    /// Returns true when only the highlighted cell moved within the same clip list,
    /// chrome mode, and range display — as it does while arrow-navigating a merged range
    /// or a single cell. <paramref name="rangesEqual"/> is the caller's range-comparison
    /// predicate (sets or dictionaries as appropriate).
    /// </summary>
    public static bool TryPlan(
        CrosshairChromeStamp previous,
        CrosshairChromeStamp next,
        bool rangesEqual,
        out CrosshairBands.PartialPlan plan)
    {
        plan = default;
        if (!previous.Enabled || !next.Enabled)
            return false;

        if (!previous.ChromeVisible || !next.ChromeVisible)
            return false;

        if (previous.Editing != next.Editing)
            return false;

        if (previous.CustomColor != next.CustomColor)
            return false;

        // Equal ranges alone are not enough; the anchor must also match, or the partial plan would
        // leave the old anchor mark drawn.
        var sameRanges = rangesEqual && previous.Anchor == next.Anchor;
        // A lone single-cell range whose anchor is its current cell may move freely, since nothing
        // but that one cell's bands changes.
        var singleToSingle = previous.Kind == SelectionKind.Cells
            && next.Kind == SelectionKind.Cells
            && previous.RangeCount == 1 && next.RangeCount == 1
            && previous.SoleRange == previous.Effective
            && next.SoleRange == next.Effective
            && previous.Anchor == previous.Current
            && next.Anchor == next.Current;

        if (!singleToSingle && !sameRanges)
            return false;

        // Checked after the range tests so that either path still requires both stamps to have the
        // same kind.
        if (previous.Kind != next.Kind)
            return false;

        var previousAxes = CrosshairBands.Axes.FromEffective(previous.Effective);
        var nextAxes = CrosshairBands.Axes.FromEffective(next.Effective);
        // Axes come from the effective range, so a merged block yields its full row and column
        // span rather than the single cell.
        plan = new CrosshairBands.PartialPlan(previousAxes, nextAxes);
        return true;
    }
}
