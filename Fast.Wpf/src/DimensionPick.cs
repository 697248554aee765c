namespace Fast.Wpf;

/// <summary>The arithmetic of the <see cref="DimensionPicker"/> grid: 1-based cells of a fixed size and gap.</summary>
public static class DimensionPick
{
    /// <summary>
    /// The 1-based (column, row) of the cell under (x, y) in a grid of cols × rows cells laid
    /// out at cell + gap pitch; a point in a gap belongs to the cell before it. (0, 0) when the
    /// point is off the grid.
    /// </summary>
    public static (int Columns, int Rows) HitTest(double x, double y, int cols, int rows, double cell = 20, double gap = 1)
    {
        double pitch = cell + gap;
        if (cols <= 0 || rows <= 0 || pitch <= 0 || !(x >= 0) || !(y >= 0))
            return (0, 0);
        int c = (int)(x / pitch) + 1;
        int r = (int)(y / pitch) + 1;
        return c > cols || r > rows ? (0, 0) : (c, r);
    }

    public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));

    /// <summary>"columns × rows", e.g. "3 × 2".</summary>
    public static string Format(int cols, int rows) => $"{cols} × {rows}";

    /// <summary>
    /// Cells shown along one axis: the larger of the hovered and committed count plus a margin of
    /// empty cells, capped at the axis maximum.
    /// </summary>
    public static int PreviewExtent(int hover, int committed, int margin, int max) =>
        Math.Max(1, Math.Min(max, Math.Max(hover, committed) + margin));

    /// <summary>A usable inclusive range: the minimum is at least 1 and the maximum at least the minimum.</summary>
    public static (int Min, int Max) NormalizeRange(int min, int max)
    {
        min = Math.Max(1, min);
        return (min, Math.Max(min, max));
    }
}
