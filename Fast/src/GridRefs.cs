namespace Fast;

/// <summary>A grid cell by row and column; negative parts mean "no cell".</summary>
public readonly record struct CellRef(int Row, int Column)
{
    public bool IsValid => Row >= 0 && Column >= 0;
}

/// <summary>An inclusive rectangle of cells.</summary>
public readonly record struct GridRange(int Top, int Left, int Bottom, int Right)
{
    public static GridRange Single(CellRef cell) => new(cell.Row, cell.Column, cell.Row, cell.Column);

    public bool Contains(int row, int col) => row >= Top && row <= Bottom && col >= Left && col <= Right;
}

/// <summary>A block of merged cells: its top-left cell and its size.</summary>
public readonly record struct MergedRange(int Row, int Column, int RowSpan, int ColSpan)
{
    public bool Contains(int row, int col) =>
        row >= Row && row < Row + RowSpan && col >= Column && col < Column + ColSpan;
}

/// <summary>One sort key of a grid: the column and its direction.</summary>
public sealed record SortDescriptor(int ColumnIndex, bool Ascending);
