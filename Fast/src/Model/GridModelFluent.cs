/*
 * Extension methods that let any grid implementing IFluentGrid be set up in one chained
 * expression, each call writing to the grid's model and returning the same grid. Batch wraps a
 * group of such calls between BeginUpdate and EndUpdate and then refreshes once; the other methods
 * never call Refresh themselves.
 */
namespace Fast.Model;

/// <summary>Fluent set-up of any <see cref="IFluentGrid{T}"/>; every call returns the grid.</summary>
public static class GridModelFluent
{
    /// <summary>Runs <paramref name="configure"/> as one model update, then repaints once.</summary>
    public static T Batch<T>(this T grid, Action<T> configure) where T : class, IFluentGrid<T>
    {
        grid.Model.BeginUpdate();
        try { configure(grid); }
        finally { grid.Model.EndUpdate(); }
        // Runs only when configure returns normally, while the finally still closes the update if
        // it throws.
        grid.Refresh();
        return grid;
    }

    /// <summary>Stores each entry as a data entry that cells and columns can bind to.</summary>
    public static T Data<T>(this T grid, IReadOnlyDictionary<string, object?> data) where T : class, IFluentGrid<T>
    {
        // Entries are set in the dictionary's enumeration order, and null values are passed on
        // unchanged.
        foreach (var (key, value) in data)
            grid.Model.SetDataEntry(key, value);
        return grid;
    }

    public static T Dimensions<T>(this T grid, int rows, int cols) where T : class, IFluentGrid<T>
    {
        grid.Model.SetDimensions(rows, cols);
        return grid;
    }

    public static T Options<T>(this T grid, Action<ConfigBuilder> configure) where T : class, IFluentGrid<T>
    {
        // The builder is created over the model's current Config.
        configure(new ConfigBuilder(grid.Model.Config));
        return grid;
    }

    public static T Column<T>(this T grid, int index, Action<ColumnBuilder> configure) where T : class, IFluentGrid<T>
    {
        // A new builder is bound to the model and this column index on every call.
        configure(new ColumnBuilder(grid.Model, index));
        return grid;
    }

    public static T Cell<T>(this T grid, int row, int col, Action<CellBuilder> configure) where T : class, IFluentGrid<T>
    {
        configure(new CellBuilder(grid.Model, row, col));
        return grid;
    }

    public static T Merge<T>(this T grid, int row, int col, int rowSpan, int colSpan) where T : class, IFluentGrid<T>
    {
        grid.Model.AddMerge(row, col, rowSpan, colSpan);
        return grid;
    }

    public static T HideRowHeaders<T>(this T grid) where T : class, IFluentGrid<T>
    {
        // Setting the header column count to zero is how row headers are hidden.
        grid.Model.RowHeaderColumns = 0;
        return grid;
    }

    public static T HideColumnHeaders<T>(this T grid) where T : class, IFluentGrid<T>
    {
        grid.Model.ColumnHeaderRows = 0;
        return grid;
    }
}
