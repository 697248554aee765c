/*
 * Fluent setup for a grid's configuration: each method writes one or two settings into the
 * GridConfig passed to the constructor and returns the same builder, so calls can be chained, for
 * example Theme(...).Zoom(1.25).FixedRows(1). No state is kept apart from that config, and later
 * calls overwrite earlier ones for the same setting. Only a few setters adjust their input (zoom,
 * visible rows, frozen rows and columns); the others store the argument as given, and the Hide
 * shortcuts just pass false to the matching Show method.
 */
namespace Fast.Model;

public sealed class ConfigBuilder
{
    private GridConfig _config;

    /// <summary>
    /// Keeps the given config, and every later call writes into it; no validation or defaults are
    /// applied here.
    /// </summary>
    public ConfigBuilder(GridConfig config)
    {
        _config = config;
    }

    public ConfigBuilder Theme(string name)
    {
        _config.ThemeName = name;
        return this;
    }

    public ConfigBuilder Language(string code)
    {
        _config.LanguageCode = code;
        return this;
    }

    public ConfigBuilder Layout(string name)
    {
        _config.LayoutName = name;
        return this;
    }

    /// <summary>
    /// Zoom is clamped to the range 0.5 to 2.0, so Zoom(3) stores 2.0 and Zoom(0.1) stores 0.5.
    /// </summary>
    public ConfigBuilder Zoom(double zoom)
    {
        _config.Zoom = Math.Clamp(zoom, 0.5, 2.0);
        return this;
    }

    public ConfigBuilder RowHeightMode(RowHeightMode mode)
    {
        _config.RowHeightMode = mode;
        return this;
    }

    /// <summary>
    /// At least one row is kept visible: a count of 0 or a negative count stores 1.
    /// </summary>
    public ConfigBuilder MaxVisibleRows(int count)
    {
        _config.MaxVisibleRows = Math.Max(1, count);
        return this;
    }

    public ConfigBuilder SortIndicatorRight(bool right = true)
    {
        _config.SortIndicatorRight = right;
        return this;
    }

    public ConfigBuilder HostSort(bool enabled = true)
    {
        _config.HostSort = enabled;
        return this;
    }

    public ConfigBuilder ListBindingGroupMode(ListBindingGroupMode mode)
    {
        _config.ListBindingGroupMode = mode;
        return this;
    }

    /// <summary>Enables the initial auto-fit of the column header height.</summary>
    public ConfigBuilder InitialAutoFitColumnHeaderHeight(bool enabled = true)
    {
        _config.InitialAutoFitColumnHeaderHeight = enabled;
        return this;
    }

    public ConfigBuilder OpenUrlOnClick(bool enabled = true)
    {
        _config.OpenUrlOnClick = enabled;
        return this;
    }

    /// <summary>Shows row header numbers counted from <paramref name="start"/>.</summary>
    public ConfigBuilder RowHeaderNumbers(bool enabled = true, int start = 1)
    {
        _config.ShowRowHeaderNumbers = enabled;
        _config.RowHeaderNumberStart = start;
        return this;
    }

    /// <summary>
    /// Negative counts are stored as 0, for example FixedRows(-2) stores 0.
    /// </summary>
    public ConfigBuilder FixedRows(int rows)
    {
        _config.FixedRows = Math.Max(0, rows);
        return this;
    }

    /// <summary>
    /// Negative counts are stored as 0, the same as for FixedRows.
    /// </summary>
    public ConfigBuilder FixedColumns(int columns)
    {
        _config.FixedColumns = Math.Max(0, columns);
        return this;
    }

    /// <summary>
    /// Chains the two clamped setters, so FreezePanes(-1, 2) stores 0 frozen rows and 2 frozen
    /// columns.
    /// </summary>
    public ConfigBuilder FreezePanes(int rows, int columns) => FixedRows(rows).FixedColumns(columns);

    public ConfigBuilder ContextMenuRowColumnManipulation(bool enabled = true)
    {
        _config.ContextMenuRowColumnManipulation = enabled;
        return this;
    }

    /// <summary>Shows or hides the selection highlight.</summary>
    public ConfigBuilder ShowSelection(bool show = true)
    {
        _config.ShowSelection = show;
        return this;
    }

    public ConfigBuilder HideSelection() => ShowSelection(false);

    public ConfigBuilder ShowRowHeaderSelection(bool show = true)
    {
        _config.ShowRowHeaderSelection = show;
        return this;
    }

    public ConfigBuilder ShowColumnHeaderSelection(bool show = true)
    {
        _config.ShowColumnHeaderSelection = show;
        return this;
    }

    /// <summary>
    /// Writes a setting separate from the row-header and column-header flags above; this builder
    /// does not change those two when this one is set.
    /// </summary>
    public ConfigBuilder ShowHeaderSelection(bool show = true)
    {
        _config.ShowHeaderSelection = show;
        return this;
    }

    public ConfigBuilder HideHeaderSelection() => ShowHeaderSelection(false);

    public ConfigBuilder ShowAlternateRowColors(bool show = true)
    {
        _config.ShowAlternateRowColors = show;
        return this;
    }

    public ConfigBuilder HideAlternateRowColors() => ShowAlternateRowColors(false);

    public ConfigBuilder ShowCurrentCell(bool show = true)
    {
        _config.ShowCurrentCell = show;
        return this;
    }

    public ConfigBuilder HideCurrentCell() => ShowCurrentCell(false);

    public ConfigBuilder ShowEditBorder(bool show = true)
    {
        _config.ShowEditBorder = show;
        return this;
    }

    public ConfigBuilder HideEditBorder() => ShowEditBorder(false);

    public ConfigBuilder ShowCrosshairBorders(bool show = true)
    {
        _config.ShowCrosshairBorders = show;
        return this;
    }

    public ConfigBuilder HideCrosshairBorders() => ShowCrosshairBorders(false);

    /// <summary>
    /// Null is stored as given rather than replaced with a colour.
    /// </summary>
    public ConfigBuilder CrosshairBorderColor(FastColor? color)
    {
        _config.CrosshairBorderColor = color;
        return this;
    }

    public ConfigBuilder HideSelectionWhenInactive(bool hide = true)
    {
        _config.HideSelectionWhenInactive = hide;
        return this;
    }

    public ConfigBuilder ReadOnly(bool readOnly = true)
    {
        _config.IsReadOnly = readOnly;
        return this;
    }

    public ConfigBuilder AllowRowDragReorder(bool enabled = true)
    {
        _config.AllowRowDragReorder = enabled;
        return this;
    }

    public ConfigBuilder AllowColumnDragReorder(bool enabled = true)
    {
        _config.AllowColumnDragReorder = enabled;
        return this;
    }

    public ConfigBuilder AllowRowResize(bool enabled = true)
    {
        _config.AllowRowResize = enabled;
        return this;
    }

    public ConfigBuilder AllowColumnResize(bool enabled = true)
    {
        _config.AllowColumnResize = enabled;
        return this;
    }

    public ConfigBuilder AllowSort(bool enabled = true)
    {
        _config.AllowSort = enabled;
        return this;
    }

    public ConfigBuilder NaturalSort(bool enabled = true)
    {
        _config.NaturalSort = enabled;
        return this;
    }
}
