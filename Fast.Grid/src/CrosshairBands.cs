using System.Collections.Generic;

namespace Fast.Grid;

/// <summary>
/// Pure crosshair-band geometry.
/// </summary>
internal static class CrosshairBands
{
    /// <summary>
    /// Returns the edges of a visible cell that belongs to the focused row and column.
    /// The focused cell gets every edge because all edges meet there.
    /// </summary>
    public static Sides SidesForCell(Axes axes, int viewRow, int viewColumn)
    {
        // Inclusive ranges: with Left 2 and Right 4, columns 2, 3 and 4 are in the band.
        var inColumn = viewColumn >= axes.Left && viewColumn <= axes.Right;
        var inRow = viewRow >= axes.Top && viewRow <= axes.Bottom;
        // Column membership yields vertical edges and row membership horizontal ones, so the
        // focused cell, in both, gets all four.
        return new Sides(inColumn, inColumn, inRow, inRow);
    }

    /// <summary>
    /// Returns the focused-column edges belonging to this visible header cell.
    /// </summary>
    public static Sides SidesForColumnHeader(Axes axes, int viewColumn)
    {
        var focused = viewColumn >= axes.Left && viewColumn <= axes.Right;
        return new Sides(focused, focused, Top: false, Bottom: false);
    }

    /// <summary>
    /// Returns the focused-row edges belonging to this visible row-header cell.
    /// </summary>
    public static Sides SidesForRowHeader(Axes axes, int viewRow)
    {
        var focused = viewRow >= axes.Top && viewRow <= axes.Bottom;
        return new Sides(Left: false, Right: false, focused, focused);
    }

    /// <summary>
    /// Whether a focused column boundary should be stroked here.
    /// </summary>
    public static bool StrokesColumnEdge(Axes axes, int boundary)
        => boundary >= axes.Left && boundary <= axes.Right + 1;

    /// <summary>
    /// Whether a focused row boundary should be stroked here.
    /// </summary>
    public static bool StrokesRowEdge(Axes axes, int boundary)
        => boundary >= axes.Top && boundary <= axes.Bottom + 1;

    /// <summary>
    /// The resource key a band stroke resolves: <c>CurrentCellColor</c> while the cell
    /// content is unchanged, <c>EditBorderColor</c> while it has pending changes.
    /// </summary>
    public static string StrokeThemeKey(bool editing)
        => editing ? "EditBorderColor" : "CurrentCellColor";

    /// <summary>
    /// Whether a span along one axis extends past a strip along the orthogonal axis. Uses
    /// closed ranges on both sides, so a span sharing exactly one boundary with the strip
    /// still counts as overlapping.
    /// </summary>
    public static bool SticksOut(int spanStart, int spanEnd, int stripStart, int stripEnd)
        => spanEnd >= stripStart && spanStart <= stripEnd && (spanStart < stripStart || spanEnd > stripEnd);

    /// <summary>The focused and edited cells' effective intersection.</summary>
    public readonly record struct Axes(int Top, int Bottom, int Left, int Right)
    {
        /// <summary>
        /// Whether the row bands coincide.
        /// </summary>
        public bool SameRows(Axes other) => Top == other.Top && Bottom == other.Bottom;

        /// <summary>
        /// Whether the column bands coincide.
        /// </summary>
        public bool SameColumns(Axes other) => Left == other.Left && Right == other.Right;

        /// <summary>
        /// Builds axes from an effective range.
        /// </summary>
        public static Axes FromEffective(GridRange effective)
            => new(effective.Top, effective.Bottom, effective.Left, effective.Right);
    }

    /// <summary>Which of a cell's four edges belong to the focus.</summary>
    public readonly record struct Sides(bool Left, bool Right, bool Top, bool Bottom)
    {
        /// <summary>
        /// Whether any edge belongs to the focus.
        /// </summary>
        public bool Any => Left || Right || Top || Bottom;
    }

    /// <summary>
    /// A run of cells along one axis: a span of rows or a span of columns.
    /// </summary>
    public readonly record struct Strip(bool IsRow, int Start, int End);

    /// <summary>
    /// Decomposes the union of the focused and edited bands into strips during one
    /// partial overlap.
    /// </summary>
    public readonly record struct PartialPlan(Axes Previous, Axes Next)
    {
        /// <summary>
        /// Whether the bands already coincide, leaving no partial strips.
        /// </summary>
        public bool IsEmpty => Previous.SameRows(Next) && Previous.SameColumns(Next);

        /// <summary>
        /// Both cells' row strips when the row bands differ, then both cells' column strips
        /// when the column bands differ.
        /// </summary>
        public IEnumerable<Strip> Strips()
        {
            // Both old and new row strips are returned so the union of both bands is covered.
            if (!Previous.SameRows(Next))
            {
                yield return new Strip(true, Previous.Top, Previous.Bottom);
                yield return new Strip(true, Next.Top, Next.Bottom);
            }

            // Column strips follow row strips, independently of whether rows changed.
            if (!Previous.SameColumns(Next))
            {
                yield return new Strip(false, Previous.Left, Previous.Right);
                yield return new Strip(false, Next.Left, Next.Right);
            }
        }
    }
}
