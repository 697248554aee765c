namespace Fast.Model;

using System.Collections;

public sealed class ColumnBuilder
{
    private GridModel _model;
    private int _index;
    private readonly ColumnDef _def;

    public ColumnBuilder(GridModel model, int index)
    {
        _model = model;
        _index = index;
        _def = _model.GetOrCreateColumn(_index);
    }

    public int Index => _index;

    public ColumnBuilder Key(string key)
    {
        _def.Key = key;
        return this;
    }

    public ColumnBuilder Title(string text)
    {
        _def.Title = text;
        // A short title is derived only when none is set, so an explicit ShortTitle call is not
        // overwritten. An abbreviation that equals the title is stored as null.
        if (Fast.Caption.NonBlank(_def.ShortTitle) == null)
        {
            var derived = Fast.Caption.Abbreviate(text, 10);
            _def.ShortTitle = string.Equals(derived, text, System.StringComparison.Ordinal) ? null : derived;
        }
        return this;
    }

    /// <summary>Explicit compact header text; blank text clears it.</summary>
    public ColumnBuilder ShortTitle(string? text)
    {
        // Blank text becomes null.
        _def.ShortTitle = Fast.Caption.NonBlank(text);
        return this;
    }

    public ColumnBuilder Tooltip(string? text)
    {
        _def.Tooltip = Fast.Caption.NonBlank(text);
        return this;
    }

    public ColumnBuilder Caption(string title, string? shortTitle = null, string? tooltip = null)
    {
        // With only a title, Caption.Complete fills the rest. Otherwise a missing short title is
        // abbreviated with a limit of 10, and a missing tooltip falls back to the title.
        _def.Caption = shortTitle is null && tooltip is null
            ? Fast.Caption.Complete(title)
            : new Caption(
                title,
                shortTitle ?? Fast.Caption.Abbreviate(title, 10),
                tooltip ?? title);
        // Ordinal comparison: a ShortTitle identical to Title is dropped.
        if (string.Equals(_def.ShortTitle, _def.Title, System.StringComparison.Ordinal))
            _def.ShortTitle = null;
        return this;
    }

    public ColumnBuilder Caption(Caption caption)
    {
        _def.Caption = caption;
        return this;
    }

    /// <summary>Sets the caption from localized text.</summary>
    public ColumnBuilder Caption(LocalizedText text) =>
        this.Caption(Fast.Caption.FromLocalized(text));

    public ColumnBuilder CaptionKey(string key)
    {
        _def.CaptionKey = key;
        return this;
    }

    public ColumnBuilder SharedSizeGroup(string group)
    {
        // Blank clears the group. Otherwise the group name is trimmed.
        _def.SharedSizeGroup = Fast.Caption.NonBlank(group)?.Trim();
        return this;
    }

    /// <summary>
    /// Sets an explicit fixed pixel width and clears any relative width. The same width is applied to every
    /// other column of this column's shared size group.
    /// </summary>
    public ColumnBuilder Width(double width)
    {
        _def.Width = width;
        _def.RelativeWidth = null;
        // Group members are read at this call. Columns that join the group later are not updated
        // by this call.
        foreach (var member in _model.GetSharedGroupColumns(_index))
        {
            if (member == _index)
                continue;
            var m = _model.GetOrCreateColumn(member);
            m.Width = width;
            m.RelativeWidth = null;
        }
        return this;
    }

    /// <summary>
    /// Marks this column for proportional remainder sizing. <paramref name="weight"/> is the share of the free
    /// space, <paramref name="minWidth"/> the floor in pixels, stored as the column's width.
    /// Other columns of the shared size group get the same settings.
    /// </summary>
    public ColumnBuilder RelativeWidth(double weight = 1, double minWidth = 4)
    {
        // Weight is floored at 0.0001 and the minimum at 4 px, so RelativeWidth(0, 0) stores
        // weight 0.0001 and width 4.
        _def.RelativeWidth = System.Math.Max(0.0001, weight);
        _def.Width = System.Math.Max(4, minWidth);
        foreach (var member in _model.GetSharedGroupColumns(_index))
        {
            if (member == _index)
                continue;
            var m = _model.GetOrCreateColumn(member);
            m.RelativeWidth = _def.RelativeWidth;
            m.Width = _def.Width;
        }
        return this;
    }

    public ColumnBuilder Type(System.Type valueType)
    {
        _def.ValueType = valueType;
        // An alignment already set explicitly wins over the type-based one. An Auto result leaves
        // the style untouched.
        bool alignment = _def.Style?.HAlign is not null;
        if (!alignment)
        {
            // Without an explicit alignment, align by the value type.
            HAlign align = CellAlign.For(valueType);
            if (align != HAlign.Auto)
                Style(s => s.Alignment(align));
        }
        return this;
    }

    public ColumnBuilder Type<T>() => Type(typeof(T));

    public ColumnBuilder RowNumber(int start = 1)
    {
        _def.ValueType = typeof(RowNumber);
        _def.RowNumberStart = start;
        _def.IsReadOnly = true;
        // The value type is set first. Right alignment is added only when no alignment exists.
        if (_def.Style?.HAlign is null)
            AlignRight();
        return this;
    }

    public ColumnBuilder ReadOnly(bool readOnly = true)
    {
        _def.IsReadOnly = readOnly;
        return this;
    }

    /// <summary>Enables/disables the editable indicator for this column's cells. Null uses the default.</summary>
    public ColumnBuilder EditableIndicator(bool? editable)
    {
        _def.EditableIndicator = editable;
        return this;
    }

    /// <summary>Binds this column to a property of the data entry under <paramref name="key"/>, optionally at an index.</summary>
    public ColumnBuilder Bind(string key, string propertyName, int? index = null)
    {
        _def.Binding = new CellBinding(key, propertyName, index);
        return this;
    }

    public ColumnBuilder Bind(string key, int index, string propertyName) => Bind(key, propertyName, index);

    public ColumnBuilder Style(Action<StyleBuilder> configure)
    {
        var sb = new StyleBuilder();
        configure(sb);
        _def.Style = CellStyle.Merge(sb.Result, _def.Style);
        // Only the newly built settings, not the merged style, are pushed to shared-group columns.
        _model.ApplySharedColumnStyle(_index, sb.Result);
        return this;
    }

    /// <summary>Applies overlay style only to this column's top header cell.</summary>
    public ColumnBuilder HeaderStyle(Action<StyleBuilder> configure)
    {
        var sb = new StyleBuilder();
        configure(sb);
        // Header style stays on this column and is not shared with the group.
        _def.HeaderStyle = CellStyle.Merge(sb.Result, _def.HeaderStyle);
        return this;
    }

    /// <summary>Shortcut: rotate this column's content text without writing <c>c.Style(s => s.Rotation(...))</c>.</summary>
    public ColumnBuilder Rotation(double degrees) => Style(s => s.Rotation(degrees));

    /// <summary>Rotates only this column's header text without changing data-cell painting.</summary>
    public ColumnBuilder HeaderRotation(double degrees) => HeaderStyle(s => s.Rotation(degrees));

    /// <summary>
    /// These shortcuts go through Style, so they also apply to the shared size group.
    /// </summary>
    public ColumnBuilder AlignLeft() => Style(s => s.Alignment(HAlign.Left));
    public ColumnBuilder AlignCenter() => Style(s => s.Alignment(HAlign.Center));
    public ColumnBuilder AlignRight() => Style(s => s.Alignment(HAlign.Right));
    public ColumnBuilder Format(string format) => Style(s => s.Format(format));

    /// <summary>Applies a list-of-values selector to this column.</summary>
    public ColumnBuilder SourceList(IEnumerable<object?> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Same storage rule as CellBuilder.SourceList: read-only-indexable lists by reference,
        // anything else copied.
        _def.SourceList = items is IReadOnlyList<object?> list ? list : new List<object?>(items).AsReadOnly();
        return this;
    }

    /// <summary>Convenience for value-typed source items.</summary>
    public ColumnBuilder SourceList<T>(IEnumerable<T> items) =>
        SourceList(items.Cast<object?>());

    /// <summary>Custom value source for a spin column; null clears it.</summary>
    public ColumnBuilder SpinValues(Func<int, IReadOnlyList<double>?>? values)
    {
        // Null removes the custom source.
        _def.SpinValues = values;
        return this;
    }
}
