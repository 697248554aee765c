using System;

namespace Fast;

/// Maps a parallel grid's rows onto the height of its overview strip and
/// back (a single canonical mapping): a row to its mark's vertical
/// band, a visible range to the viewport band, and a drag's height back to
/// a row to scroll to. A pure function of two plain numbers -- the strip
/// half of the feature must agree with the view half, and a renderer
/// querying parts of a widget has no other way to get that agreement.
public readonly record struct OverviewScale(int RowCount, double Height)
{
    public const double MinMarkHeight = 3;
    public const double MinViewHeight = 5;

    /// The vertical band (y, height) a single row's mark occupies: the
    /// row's natural slice, floored at MinMarkHeight so any row matching a
    /// find stays discoverable however many rows there are.
    public (double Y, double Height) Mark(int row) => Band(row, row, MinMarkHeight);

    /// The vertical band a scroll viewport showing rows first..last
    /// occupies, same floor as a mark.
    public (double Y, double Height) View(int first, int last) => Band(first, last, MinViewHeight);

    /// The row under a strip height -- the drag-to-scroll mapping, clamped
    /// into 0..RowCount so a press past either end reads as the start or
    /// the end of the rows.
    public double RowAt(double y) =>
        RowCount <= 0 || Height <= 0 ? 0
            : Math.Clamp(y / Height * RowCount, 0, RowCount);

    private (double Y, double Height) Band(int first, int last, double minHeight)
    {
        // An empty grid or a zero-height strip has no band, which also avoids dividing by zero.
        if (RowCount <= 0 || Height <= 0)
        {
            return (0, 0);
        }
        // This is each row's share of the strip; for example, a 300 px strip over 1000 rows gives
        // 0.3 px per row.
        double rowHeight = Height / RowCount;
        // A scroll viewport gone stale after a row removal can reach past
        // the end, and a backwards range below the start -- clamp both back
        // into range, in that order.
        int clampedFirst = Math.Clamp(first, 0, RowCount - 1);
        // Raising last up to first turns a backwards range into a single row.
        int clampedLast = Math.Clamp(Math.Max(last, clampedFirst), 0, RowCount - 1);
        double y = clampedFirst * rowHeight;
        double height = (clampedLast - clampedFirst + 1) * rowHeight;
        if (height >= minHeight)
        {
            return (y, height);
        }
        // A slice thinner than minHeight is floored to minHeight (or the
        // whole strip, if shorter), centered on that same band -- a clicked
        // row stays locatable.
        double floored = Math.Min(minHeight, Height);
        // The floored band is centered, then clamped to stay inside the strip. For example, row
        // 500 of 1000 on 300 px gives y 148.65 and height 3.
        return (Math.Clamp(y + height / 2 - floored / 2, 0, Height - floored), floored);
    }
}
