namespace Fast.Model;

/// <summary>One column's settings: header captions, size, value type, binding and styles.</summary>
public sealed class ColumnDef
{
    public string? Key { get; set; }
    /// <summary>Full header text; also what a copy with headers writes.</summary>
    public string? Title { get; set; }
    /// <summary>Compact header text shown in the header; null shows <see cref="Title"/>.</summary>
    public string? ShortTitle { get; set; }
    public string? Tooltip { get; set; }

    /// <summary>The three caption texts together; setting it sets all three.</summary>
    public Caption Caption
    {
        get => new(Title ?? string.Empty, ShortTitle, Tooltip);
        set
        {
            Title = value.Title;
            ShortTitle = value.ShortTitle;
            Tooltip = value.Tooltip;
        }
    }

    /// <summary>Language key of the caption.</summary>
    public string? CaptionKey { get; set; }
    /// <summary>Columns with the same group name share their width and style changes.</summary>
    public string? SharedSizeGroup { get; set; }
    /// <summary>Width in logical pixels; with a <see cref="RelativeWidth"/> it is the minimum width.</summary>
    public double Width { get; set; } = 100;
    /// <summary>Share of the free width; null for a fixed width.</summary>
    public double? RelativeWidth { get; set; }
    public Type? ValueType { get; set; }
    /// <summary>First number of a <see cref="RowNumber"/> column.</summary>
    public int RowNumberStart { get; set; } = 1;
    public bool IsReadOnly { get; set; }
    public bool? EditableIndicator { get; set; }
    public CellBinding? Binding { get; set; }
    public CellStyle? Style { get; set; }
    public CellStyle? HeaderStyle { get; set; }
    public IReadOnlyList<object?>? SourceList { get; set; }
    /// <summary>Values offered by a spin editor for a model row.</summary>
    public Func<int, IReadOnlyList<double>?>? SpinValues { get; set; }
}
