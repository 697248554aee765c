namespace Fast.Grid;

/// <summary>Kind of cell selection.</summary>
public enum SelectionKind
{
    /// <summary>Nothing is selected.</summary>
    None,
    /// <summary>
    /// Selection covers individual cells.
    /// </summary>
    Cells,
    /// <summary>One or more rectangles of cells.</summary>
    Range,
    Rows,
    Columns,
    All
}
