namespace Fast.Grid;

/// <summary>
/// A snapshot of the crosshair's chrome and selection state. Two stamps are equal when
/// every captured value is equal, so comparing them shows whether anything changed.
/// </summary>
readonly record struct CrosshairChromeStamp(bool Enabled, bool ChromeVisible, bool Editing, FastColor? CustomColor, SelectionKind Kind, CellRef Anchor, CellRef Current, GridRange Effective, int RangeCount, GridRange SoleRange);
