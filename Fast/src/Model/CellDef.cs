namespace Fast.Model;

/// <summary>
/// One cell's own settings: a fixed value or a binding, a style, a list of values to choose from
/// and a read-only flag. Body cells, column-header cells and row-header cells all use it; only
/// header cells use the spans (body merges are <see cref="GridModel.Merges"/>).
/// </summary>
public sealed class CellDef
{
    public object? Value { get; set; }
    /// <summary>True when <see cref="Value"/> was set, so a null value still counts as set.</summary>
    public bool HasValue { get; set; }
    /// <summary>Binding to a property of a data entry; it wins over <see cref="Value"/>.</summary>
    public CellBinding? Binding { get; set; }
    public CellStyle? Style { get; set; }
    public IReadOnlyList<object?>? SourceList { get; set; }
    /// <summary>Null takes the column's setting.</summary>
    public bool? IsReadOnly { get; set; }
    public int RowSpan { get; set; } = 1;
    public int ColSpan { get; set; } = 1;
}

/// <summary>One model row's own settings.</summary>
public sealed class GridRow
{
    /// <summary>Null uses the default row height.</summary>
    public double? Height { get; set; }
    public CellStyle? Style { get; set; }
}

/// <summary>
/// Binds a cell or column to the property <see cref="PropertyName"/> of the data entry stored
/// under <see cref="Key"/>; for a column the entry is a list and each row reads its own item.
/// With an <see cref="Index"/> the property holds a list and the binding reads its item at that index.
/// </summary>
public sealed record CellBinding(string Key, string PropertyName, int? Index);

/// <summary>Value of a row-number cell: the number shown is the view row plus <see cref="Start"/>.</summary>
public readonly record struct RowNumber(int Start)
{
    public static string FormatDisplay(int viewRow, int start) =>
        (viewRow + start).ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>A file path cell value; a pinned one shows a pin glyph that the grid reports when it is clicked.</summary>
public sealed record FileName(string Path, bool IsPinned)
{
    public override string ToString() => Path;
}

/// <summary>How columns bound to one list are grouped (set through the grid options).</summary>
public enum ListBindingGroupMode
{
    None,
}
