/*
 * Carries one cell's rendering inputs as an init-only value type that viewers read during layout
 * and drawing. FormatValue turns the value into the grid's default display text, and TextSpec
 * copies the shared text settings into a draw request so each viewer changes only what it needs.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Fast.Grid.Viewers;
using Fast.Model;
using Fast.Wpf;

namespace Fast.Grid;

/// <summary>
/// Immutable bundle of per-cell rendering inputs passed to viewers.
/// </summary>
public readonly struct CellRenderContext
{
    /// <summary>
    /// Because a constructor is declared, the initializers for Zoom, RasterScale, ViewRow and
    /// Column run on new CellRenderContext(); default(CellRenderContext) skips them and leaves Zoom
    /// at 0 and ViewRow and Column at 0.
    /// </summary>
    public CellRenderContext()
    {
    }

    public object? Value { get; init; }
    public Type? ValueType { get; init; }
    public CellStyle? Style { get; init; }
    public IReadOnlyList<object>? SourceList { get; init; }
    public required ThemePalette Palette { get; init; }
    public required TextRenderCache TextCache { get; init; }
    public required Typeface Typeface { get; init; }
    public double FontSize { get; init; }
    public required Brush Foreground { get; init; }
    public HAlign HAlign { get; init; }
    public VAlign VAlign { get; init; }
    public double Rotation { get; init; }
    public bool Wrap { get; init; }
    public double PaddingX { get; init; }
    public double PaddingY { get; init; }
    public double Zoom { get; init; } = 1.0;
    /// <summary>
    /// Extra bitmap scale when DPI rasterization is always on; may be 1.0 when auto-enhanced.
    /// </summary>
    public double RasterScale { get; init; } = 1.0;
    /// <summary>
    /// Defaults to -1 unless the caller supplies a row; Column works the same way.
    /// </summary>
    public int ViewRow { get; init; } = -1;
    public GridControl? Grid { get; init; }
    public int Column { get; init; } = -1;

    /// <summary>Text used by reference cards for auto columns (matches grid default formatting).</summary>
    public string FormatValue()
    {
        if (Value == null)
            return string.Empty;
        // Non-finite numbers such as NaN or infinity show as an empty cell instead of symbols.
        if (Value is double dv && !double.IsFinite(dv))
            return string.Empty;
        if (Value is float fv && !float.IsFinite(fv))
            return string.Empty;
        // Colors are handled before the style format, so Style.Format never changes how a color
        // reads.
        if (Value is FastColor or System.Windows.Media.Color)
            return ColorViewer.FormatHex(Value);

        var fmt = Style?.Format;
        if (fmt != null && Value is IFormattable f)
            return f.ToString(fmt, System.Globalization.CultureInfo.CurrentCulture);

        // Without a style format, 3.14159265 shows as "3.1416": at most four decimals, and
        // trailing zeros are dropped.
        return Value switch
        {
            double d => d.ToString("0.####"),
            DateTime dt => dt.ToString("g"),
            _ => Value.ToString() ?? string.Empty
        };
    }

    /// <summary>
    /// Copies the context's font, brush, alignment, rotation, wrap and padding, so callers pass
    /// only the text and an optional underline.
    /// </summary>
    public TextSpec TextSpec(string text, bool underline = false)
        => new()
        {
            Text = text,
            Typeface = Typeface,
            FontSize = FontSize,
            Brush = Foreground,
            HAlign = HAlign,
            VAlign = VAlign,
            Rotation = Rotation,
            Wrap = Wrap,
            PaddingX = PaddingX,
            PaddingY = PaddingY,
            Underline = underline
        };
}
