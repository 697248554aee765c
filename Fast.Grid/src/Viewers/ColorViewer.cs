/*
 * Shows FastColor and WPF Color values as a centered swatch chip. It also formats colors as hex,
 * which CellRenderContext.FormatValue uses for the text of color cells.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Fast.Wpf;

namespace Fast.Grid.Viewers;

/// <summary>
/// Displays a color value as a swatch.
/// </summary>
public sealed class ColorViewer : ICellViewer
{
    /// <summary>
    /// Matches a color value directly, or a declared color type after TypeUtil.Strip, so a column
    /// can qualify even when the current value is null.
    /// </summary>
    public static bool IsColorValue(Type? valueType, object? value)
        => value is FastColor or Color || TypeUtil.Strip(valueType) == typeof(FastColor) || TypeUtil.Strip(valueType) == typeof(Color);

    public bool CanRender(Type? valueType, object? value) => IsColorValue(valueType, value);

    /// <summary>
    /// Values that are not colors fall back to ToString, and null gives an empty string.
    /// </summary>
    public static string FormatHex(object? value) =>
        value switch
        {
            FastColor fc => fc.ToHex(),
            System.Windows.Media.Color mc => Fast.ColorPicker.ColorFormatting.FormatHexArgb(mc),
            _ => value?.ToString() ?? string.Empty
        };

    /// <summary>
    /// Returns null for anything that is not a color, so Render draws nothing for it.
    /// </summary>
    private static Color? Resolve(object? value) =>
        value switch
        {
            FastColor fc => ThemePalette.ToColor(fc),
            System.Windows.Media.Color mc => mc,
            _ => null
        };

    public void Render(DrawingContext dc, Rect bounds, CellRenderContext ctx)
    {
        if (Resolve(ctx.Value) is not { } color) return;
        // Accepts a smaller chip than ColorSwatchViewer: a side of 4 instead of 6.
        if (!ColorChipGeometry.TryCenteredSquare(bounds, ctx.Zoom, 4, out var chip)) return;
        ColorSwatchChrome.Paint(dc, color, chip, ctx.Zoom);
    }

    public Size MeasureContent(CellRenderContext ctx)
    {
        // Never below 16: zoom 0.5 gives 16 × 16, and zoom 2 gives 32 × 32.
        var side = 16 * Math.Max(1, ctx.Zoom);
        return new Size(side, side);
    }
}
