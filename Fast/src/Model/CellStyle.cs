namespace Fast.Model;

/// <summary>
/// How a cell, row, column or header cell is drawn. Every member is optional: null means "not set
/// here", so a style laid over another only replaces what it sets (see <see cref="Merge"/>).
/// </summary>
public sealed record CellStyle
{
    public FastColor? Background { get; init; }
    public FastColor? Foreground { get; init; }
    /// <summary>Identity colour shown as a swatch beside the text.</summary>
    public FastColor? Swatch { get; init; }
    public string? FontFamily { get; init; }
    public double? FontSize { get; init; }
    public bool? Bold { get; init; }
    public bool? Italic { get; init; }
    public HAlign? HAlign { get; init; }
    public VAlign? VAlign { get; init; }
    public double? Rotation { get; init; }
    public bool? WrapText { get; init; }
    public string? Format { get; init; }

    /// <summary>
    /// Lays <paramref name="over"/> on <paramref name="under"/>: each member comes from
    /// <paramref name="over"/> when set there, else from <paramref name="under"/>. Null when both are null.
    /// </summary>
    public static CellStyle? Merge(CellStyle? over, CellStyle? under)
    {
        if (over is null) return under;
        if (under is null) return over;
        return new CellStyle
        {
            Background = over.Background ?? under.Background,
            Foreground = over.Foreground ?? under.Foreground,
            Swatch = over.Swatch ?? under.Swatch,
            FontFamily = over.FontFamily ?? under.FontFamily,
            FontSize = over.FontSize ?? under.FontSize,
            Bold = over.Bold ?? under.Bold,
            Italic = over.Italic ?? under.Italic,
            HAlign = over.HAlign ?? under.HAlign,
            VAlign = over.VAlign ?? under.VAlign,
            Rotation = over.Rotation ?? under.Rotation,
            WrapText = over.WrapText ?? under.WrapText,
            Format = over.Format ?? under.Format,
        };
    }
}

/// <summary>Builds a <see cref="CellStyle"/> for the Style callbacks of the column and cell builders.</summary>
public sealed class StyleBuilder
{
    public CellStyle Result { get; private set; } = new();

    public StyleBuilder Alignment(HAlign align)
    {
        Result = Result with { HAlign = align };
        return this;
    }

    /// <summary>A .NET format string for the cell's value, e.g. "0.##".</summary>
    public StyleBuilder Format(string format)
    {
        Result = Result with { Format = format };
        return this;
    }

    /// <summary>Text rotation in degrees.</summary>
    public StyleBuilder Rotation(double degrees)
    {
        Result = Result with { Rotation = degrees };
        return this;
    }

    public StyleBuilder Bold(bool bold = true)
    {
        Result = Result with { Bold = bold };
        return this;
    }
}
