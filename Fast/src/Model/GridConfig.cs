namespace Fast.Model;

/// <summary>
/// Grid behavioral configuration.
/// </summary>
public sealed class GridConfig
{
    // =================================================================
    // Theme / Appearance (Fast-specific settings)
    // =================================================================

    /// <summary>
    /// Gets or sets the name of the color theme to apply.
    /// </summary>
    public string? ThemeName { get; set; }

    /// <summary>
    /// Gets or sets the language/culture code for localized strings.
    /// </summary>
    public string? LanguageCode { get; set; }

    // =================================================================
    // Display
    // =================================================================

    /// <summary>
    /// Gets or sets the name of the layout to apply.
    /// Layouts control presentation elements (borders, trees, fonts, inline grid colours)
    /// as opposed to themes which control style/background colours.
    /// </summary>
    public string? LayoutName { get; set; }

    /// <summary>
    /// Gets or sets how list bindings are grouped.
    /// </summary>
    public ListBindingGroupMode ListBindingGroupMode { get; set; }

    /// <summary>
    /// Zoom scale ratio (1.0 = 100%).
    /// </summary>
    public double Zoom { get; set; } = 1.0;

    /// <summary>
    /// How row heights are determined.
    /// </summary>
    public RowHeightMode RowHeightMode { get; set; } = RowHeightMode.Identical;

    /// <summary>
    /// Maximum visible rows when <see cref="RowHeightMode.SelectMax"/> is active.
    /// </summary>
    public int MaxVisibleRows { get; set; } = 20;

    /// <summary>
    /// When true, sort indicator appears on the right side of headers.
    /// </summary>
    public bool SortIndicatorRight { get; set; } = true;

    /// <summary>
    /// When true, the initial visible column header band auto-fits to any taller
    /// wrapped header labels before the first paint.
    /// </summary>
    public bool InitialAutoFitColumnHeaderHeight { get; set; } = true;

    /// <summary>
    /// When true, a default row header column shows record numbers.
    /// </summary>
    public bool ShowRowHeaderNumbers { get; set; } = true;

    /// <summary>
    /// First number shown by the default row header column.
    /// </summary>
    public int RowHeaderNumberStart { get; set; } = 1;

    /// <summary>
    /// When true, selected cells/rows are painted with a highlight.
    /// </summary>
    public bool ShowSelection { get; set; } = true;

    /// <summary>
    /// When true, selected row header cells are painted with selection highlight.
    /// When false, selected rows still paint data cells but row header color remains the static header colour.
    /// </summary>
    public bool ShowRowHeaderSelection { get; set; } = true;

    /// <summary>
    /// When true, selected column header cells are painted with selection highlight.
    /// When false, selected columns still paint data cells but column header color remains the static header colour.
    /// </summary>
    public bool ShowColumnHeaderSelection { get; set; } = true;

    /// <summary>
    /// Alias for <see cref="ShowRowHeaderSelection"/> and <see cref="ShowColumnHeaderSelection"/>.
    /// Setting this value updates both header-selection settings.
    /// </summary>
    public bool ShowHeaderSelection
    {
        // Reads true only when both header settings are true, so if one is on and the other off
        // this reads false even though one header still paints its selection.
        get => ShowRowHeaderSelection && ShowColumnHeaderSelection;
        // Writing is not the inverse of reading: assigning the value just read back can turn off a
        // header selection that was on, for example reading false while rows are true and columns
        // false, then writing false, clears both.
        set
        {
            // Both settings are written on every assignment, even when the value matches the
            // current getter result, so any separate row or column setting made earlier is
            // replaced.
            ShowRowHeaderSelection = value;
            // The column setting is written second; this property does not hold its own value, so
            // the two underlying properties remain the only record of header selection.
            ShowColumnHeaderSelection = value;
        }
    }

    /// <summary>
    /// When true, alternate rows use alternate background color.
    /// </summary>
    public bool ShowAlternateRowColors { get; set; } = true;

    /// <summary>
    /// When true, the current-cell border is painted.
    /// </summary>
    public bool ShowCurrentCell { get; set; } = true;

    /// <summary>
    /// When true, the edit border is painted during inline editing.
    /// </summary>
    public bool ShowEditBorder { get; set; } = true;

    /// <summary>
    /// When true, current-cell crosshair borders are painted.
    /// </summary>
    public bool ShowCrosshairBorders { get; set; }

    /// <summary>
    /// Optional crosshair border colour. When null, core uses its default.
    /// </summary>
    public FastColor? CrosshairBorderColor { get; set; }

    /// <summary>
    /// When true, the active selection is painted only while the grid owns focus.
    /// </summary>
    public bool HideSelectionWhenInactive { get; set; }

    // =================================================================
    // Behavior
    // =================================================================

    /// <summary>
    /// When true, the grid rejects editing.
    /// </summary>
    public bool IsReadOnly { get; set; }

    /// <summary>
    /// When true, user can drag-reorder columns.
    /// </summary>
    public bool AllowColumnDragReorder { get; set; } = true;

    /// <summary>
    /// When true, user can drag-reorder rows.
    /// </summary>
    public bool AllowRowDragReorder { get; set; }

    /// <summary>
    /// When true, user can drag-resize rows.
    /// </summary>
    public bool AllowRowResize { get; set; } = true;

    /// <summary>
    /// When true, user can drag-resize columns.
    /// </summary>
    public bool AllowColumnResize { get; set; } = true;

    /// <summary>
    /// When true, clicking a column header sorts the rows.
    /// </summary>
    public bool AllowSort { get; set; } = true;

    /// <summary>
    /// When true, content-area left-clicks open link-style cell targets in the host.
    /// </summary>
    public bool OpenUrlOnClick { get; set; }

    /// <summary>
    /// When true, sorting is performed by the host.
    /// </summary>
    public bool HostSort { get; set; }

    /// <summary>
    /// When true and sorting is active, string comparison uses natural number order and
    /// case-insensitive ordinal ties so <c>item 1</c>,<c>item 2</c>,<c>item 10</c> sort
    /// in human order. When false, ordinal string order is used.
    /// </summary>
    public bool NaturalSort { get; set; } = true;

    /// <summary>
    /// Number of rows that must remain visible when scrolling down.
    /// Set to 0 to disable row pinning.
    /// </summary>
    public int FixedRows { get; set; }

    /// <summary>
    /// Number of columns that must remain visible when scrolling right.
    /// Set to 0 to disable column pinning.
    /// </summary>
    public int FixedColumns { get; set; }

    /// <summary>
    /// When true, column and row header right-click menus include row/column write actions.
    /// </summary>
    public bool ContextMenuRowColumnManipulation { get; set; }
}
