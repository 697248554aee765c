namespace Fast.Model;

using System.Collections;

public sealed class CellBuilder
{
    private GridModel _model;
    private int _row;
    private int _col;
    private readonly CellDef _def;

    public CellBuilder(GridModel model, int row, int col)
    {
        _model = model;
        _row = row;
        _col = col;
        // Every setter below writes into this one definition.
        _def = _model.GetOrCreateCell(_row, _col);
    }

    /// <summary>Sets a fixed value for this cell.</summary>
    public CellBuilder Value(object? value)
    {
        _def.Value = value;
        _def.HasValue = true;
        return this;
    }

    /// <summary>Stores a value under a data key, shows it in this cell and clears any binding of the cell.</summary>
    public CellBuilder Data(string key, object? value)
    {
        _model.SetDataEntry(key, value);
        // Clearing the binding leaves the stored value as the cell's only source.
        _def.Binding = null;
        _def.Value = value;
        _def.HasValue = true;
        return this;
    }

    /// <summary>Binds this cell to a property of the data entry under <paramref name="key"/>, optionally at an index.</summary>
    public CellBuilder Bind(string key, string propertyName, int? index = null)
    {
        // Any fixed Value set earlier is kept alongside the binding.
        _def.Binding = new CellBinding(key, propertyName, index);
        return this;
    }

    /// <summary>Overload with the index before the property name.</summary>
    public CellBuilder Bind(string key, int index, string propertyName) => Bind(key, propertyName, index);

    public CellBuilder Style(Action<StyleBuilder> configure)
    {
        var sb = new StyleBuilder();
        configure(sb);
        // Repeated Style calls accumulate through Merge instead of replacing the earlier style.
        _def.Style = CellStyle.Merge(sb.Result, _def.Style);
        return this;
    }

    /// <summary>Shortcut: rotate cell text without writing <c>c.Style(s => s.Rotation(...))</c>.</summary>
    public CellBuilder Rotation(double degrees) => Style(s => s.Rotation(degrees));

    public CellBuilder Span(int rowSpan, int colSpan)
    {
        // This cell is the merge origin. The spans are passed on unchecked.
        _model.AddMerge(_row, _col, rowSpan, colSpan);
        return this;
    }

    /// <summary>Applies a list-of-values selector to this cell.</summary>
    public CellBuilder SourceList(IEnumerable<object?> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // A list that is already read-only-indexable is kept by reference, so later changes to it
        // stay visible. Any other sequence is copied once.
        _def.SourceList = items is IReadOnlyList<object?> list ? list : new List<object?>(items).AsReadOnly();
        return this;
    }

    /// <summary>Convenience for value-typed source items.</summary>
    public CellBuilder SourceList<T>(IEnumerable<T> items) =>
        SourceList(items.Cast<object?>());

    /// <summary>Marks this cell read-only or editable.</summary>
    public CellBuilder ReadOnly(bool readOnly = true)
    {
        _def.IsReadOnly = readOnly;
        return this;
    }
}
