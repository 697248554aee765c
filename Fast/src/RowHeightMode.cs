namespace Fast;

/// <summary>
/// How a grid sizes its rows. The grid's files name its three modes differently (the layout
/// engine, the divider drag and the auto-fit each use their own names), so those names are
/// aliases of one value each.
/// </summary>
public enum RowHeightMode
{
    /// <summary>All rows share one height (the default); a divider drag or an auto-fit sets it.</summary>
    Identical,
    /// <summary>Each row keeps its own height.</summary>
    VariableHeight,
    /// <summary>Rows share the viewport's height, at most <c>GridConfig.MaxVisibleRows</c> of them.</summary>
    SelectMax,
    FixedDefault = Identical,
    FixedRowsPerPage = Identical,
    Freeze = Identical,
    FitViewport = SelectMax,
    FixedHeightVariableCount = SelectMax,
}
