namespace Fast;

/// <summary>How a grid sizes its rows.</summary>
public enum RowHeightMode
{
    Identical,
    VariableHeight,
    FitViewport,
    FixedDefault,
    FixedRowsPerPage,
    FixedHeightVariableCount,
    Freeze,
    SelectMax,
}
