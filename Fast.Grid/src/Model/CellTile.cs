namespace Fast.Model;

/// <summary>
/// A cell laid out as a small table of <see cref="Columns"/> × <see cref="Rows"/> equal slots, holding
/// an optional centred bar, dots and texts, over an optional background.
/// </summary>
public sealed record CellTile
{
    public int Columns { get; init; } = 1;
    public int Rows { get; init; } = 1;
    public FastColor? Background { get; init; }
    public TileBar? Bar { get; init; }
    public IReadOnlyList<TileDot> Dots { get; init; } = [];
    public IReadOnlyList<TileText> Texts { get; init; } = [];

    /// <summary>
    /// The rectangle of the slot at (<paramref name="column"/>, <paramref name="row"/>) spanning
    /// <paramref name="span"/> columns, inside the area (x, y, w, h). The span is cut at the last column.
    /// </summary>
    public (double X, double Y, double Width, double Height) Slot(double x, double y, double w, double h, int column, int row, int span)
    {
        double slotWidth = w / Math.Max(1, Columns);
        double slotHeight = h / Math.Max(1, Rows);
        span = Math.Clamp(span, 1, Math.Max(1, Columns - column));
        return (x + column * slotWidth, y + row * slotHeight, span * slotWidth, slotHeight);
    }

    public override string ToString() => string.Join(" ", Texts.Select(t => t.Text).Where(t => t.Length > 0));
}

/// <summary>A bar across a whole tile row, growing from the row's centre: right for a positive fraction, left for a negative one.</summary>
public readonly record struct TileBar(int Row, double Fraction, FastColor Color);

/// <summary>A dot in a slot; <see cref="Position"/> steps it right by one dot width.</summary>
public readonly record struct TileDot(int Column, int Row, int Position, FastColor Color);

/// <summary>A text in a slot, spanning <see cref="Span"/> columns.</summary>
public readonly record struct TileText(
    string Text,
    int Column = 0,
    int Row = 0,
    int Span = 1,
    HAlign Align = HAlign.Left,
    bool Bold = false,
    bool Small = false,
    FastColor? Color = null);
