using System.Linq.Expressions;
using System.Reflection;
using Fast.Model;

namespace Fast.Grid;

/// <summary>Fluent, strongly-typed grid construction: bind a POCO list and configure columns via
/// lambda expressions instead of string keys/paths.</summary>
public static class GridFluent
{
    /// <summary>POCO list → grid.Model[dataKey] + matching dimensions (call before .Col/.Bind).</summary>
    public static BoundGrid<TItem> From<TItem>(this GridControl grid, IList<TItem> rows, string dataKey = "Items")
    {
        // A single batch covers the data swap and the row resize, so listeners never see a row
        // count that does not match the list.
        grid.Model.BeginUpdate();
        try
        {
            grid.Model.SetDataEntry(dataKey, rows);
            // A null list leaves zero rows, and the column count is kept.
            grid.Model.SetDimensions(rows?.Count ?? 0, grid.Model.ColumnCount);
        }
        finally { grid.Model.EndUpdate(); }
        return new BoundGrid<TItem>(grid, dataKey);
    }

    /// <summary>Appends a column bound to the item property, as the grid's <c>Col</c>; the item type and data key come from <see cref="From{TItem}"/>.</summary>
    public static BoundGrid<TItem> Col<TItem, TProp>(this BoundGrid<TItem> rows, Expression<Func<TItem, TProp>> propertySelector,
        Action<ColumnBuilder>? configure = null)
    {
        rows.Grid.Col(propertySelector, configure, rows.DataKey);
        return rows;
    }

    /// <summary>Append one column bound to p => p.Prop, complete with Key + Caption + type + width.</summary>
    public static GridControl Col<TItem, TProp>(this GridControl grid, Expression<Func<TItem, TProp>> propertySelector,
        Action<ColumnBuilder>? configure = null, string dataKey = "Items")
    {
        string propName = GetMemberName(propertySelector);
        // The new column goes at the current end, so chained Col calls add columns left to right.
        int idx = grid.Model.ColumnCount;
        var title = Caption.Humanize(propName);
        return grid.Batch(g =>
            g.Column(idx, c =>
            {
                c.Key(propName).Caption(Caption.Complete(title: title))
                 .Bind(dataKey, propName)
                 .Type(typeof(TProp))
                 .Width(EstimateWidth(typeof(TProp)));
                // Mark non-writable properties as ReadOnly so the user cannot edit them directly.
                if (typeof(TItem).GetProperty(propName) is { CanWrite: false })
                    c.ReadOnly(true);
                // configure runs last, so it can override the key, caption, type, width or
                // read-only setting chosen above.
                configure?.Invoke(c);
            }));
    }

    /// <summary>
    /// Bind the items and generate columns for all public readable properties of TItem, or only for
    /// the included ones, each bound to "Items" + property name.
    /// </summary>
    public static GridControl Bind<TItem>(this GridControl grid, IList<TItem> items,
        params Expression<Func<TItem, object?>>[] include)
    {
        grid.Model.BeginUpdate();
        try
        {
            // From opens its own nested batch inside this one. Columns are appended after any that
            // already exist.
            grid.From(items);
            var model = grid.Model;
            if (include.Length == 0)
            {
                var props = typeof(TItem).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                            .Where(p => p.CanRead);
                foreach (var p in props)
                {
                    int colIdx = model.ColumnCount;
                    var title = Caption.Humanize(p.Name);
                    grid.Column(colIdx, c =>
                    {
                        c.Key(p.Name)
                         .Caption(Caption.Complete(title: title))
                         .Bind("Items", p.Name)
                         .Type(p.PropertyType)
                         .Width(EstimateWidth(p.PropertyType));
                        // This runs once per property, so each column's lambda sees its own p.
                        if (!p.CanWrite) c.ReadOnly(true);
                    });
                }
            }
            else
            {
                foreach (var expr in include)
                {
                    // The boxing Convert() is stripped so the column gets the property's real type.
                    var type = expr.Body is UnaryExpression { NodeType: ExpressionType.Convert } ue ? ue.Operand.Type : expr.Body.Type;
                    grid.Col(expr, c => c.Type(type).Width(EstimateWidth(type)));
                }
            }
        }
        finally { grid.Model.EndUpdate(); }
        return grid;
    }

    /// <summary>Append a read-only action column whose every cell holds an action cell with the given
    /// label, invoking onAction with a row index.</summary>
    public static GridControl ActionColumn(this GridControl grid, string title = "Actions", Action<int>? onAction = null, string label = "Edit")
        => grid.Batch(g =>
        {
            int colIdx = g.Model.ColumnCount;
            g.Column(colIdx, c => c.Caption(Caption.Complete(title: title)).Width(92).Type(typeof(ActionCell)).ReadOnly(true));
            // Cells are filled only for rows that exist now. Rows added later get no action cell.
            for (int viewRow = 0; viewRow < g.Model.RowCount; viewRow++)
            {
                var cd = g.Model.GetOrCreateCell(viewRow, colIdx);
                // Every cell gets its own ActionCell holding the same label and callback.
                cd.Value = new ActionCell(label, onAction);
                cd.HasValue = true;
            }
        });

    /// <summary>Append a right-aligned row-number column counting from <paramref name="start"/>.</summary>
    public static GridControl RowNumberColumn(this GridControl grid, int start = 1, string title = "#")
        => grid.Batch(g =>
        {
            int colIdx = g.Model.ColumnCount;
            g.Column(colIdx, c => c.RowNumber(start).Caption(title, title, "Row number").Width(48).AlignRight());
        });

    private static string GetMemberName<TItem, TProp>(Expression<Func<TItem, TProp>> expr)
    {
        // Strips Convert() wrapper (e.g., when TProp is object and the body boxes a value type).
        var body = expr.Body is UnaryExpression { NodeType: ExpressionType.Convert } ue ? ue.Operand : expr.Body;
        // Only a direct member access is accepted. A nested path such as p => p.A.B returns "B",
        // and a method call throws.
        if (body is MemberExpression me) return me.Member.Name;
        throw new ArgumentException("Cannot get member name from expression");
    }

    private static double EstimateWidth(Type t)
    {
        // Nullable types are measured by their underlying type, so int? gets the same width as
        // int.
        var u = Nullable.GetUnderlyingType(t) ?? t;
        if (u == typeof(string)) return 140;
        if (u == typeof(DateTime)) return 108;
        if (u == typeof(double) || u == typeof(decimal) || u == typeof(int) || u == typeof(long)) return 82;
        if (u == typeof(bool)) return 58;
        if (u.IsEnum) return 100;
        return 100;
    }
}

/// <summary>A grid bound to a list of <typeparamref name="TItem"/> by <see cref="GridFluent.From{TItem}"/>, so <c>Col</c> knows the item type.</summary>
public readonly record struct BoundGrid<TItem>(GridControl Grid, string DataKey);
