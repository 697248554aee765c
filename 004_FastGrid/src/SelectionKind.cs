namespace Fast.Grid;

/// <summary>Kind of cell selection.</summary>
public enum SelectionKind
{
    /// <summary>
    /// Selection covers individual cells.
    /// </summary>
    Cells,
    Rows,
    Columns,
    All
}
