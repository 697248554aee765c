/*
 * Draws a ColorSwatchCell as a centered square chip using the shared chip geometry and chrome
 * painter.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Fast.Model;
using Fast.Wpf;

namespace Fast.Grid.Viewers;

/// <summary>Renders a <see cref="ColorSwatchCell"/> as a pixel-precise color chip.</summary>
public sealed class ColorSwatchViewer : ICellViewer
{
    public bool CanRender(Type? valueType, object? value)
        => value is ColorSwatchCell || TypeUtil.Strip(valueType) == typeof(ColorSwatchCell);

    public void Render(DrawingContext dc, Rect bounds, CellRenderContext ctx)
    {
        if (ctx.Value is not ColorSwatchCell swatch) return;
        var color = ThemePalette.ToColor(swatch.Color);
        // Needs at least 6 units of chip side after the inset; smaller cells draw nothing.
        if (!ColorChipGeometry.TryCenteredSquare(bounds, ctx.Zoom, 6, out var chip)) return;
        ColorSwatchChrome.Paint(dc, color, chip, ctx.Zoom);
    }

    /// <summary>
    /// Fixed preferred cell size.
    /// </summary>
    public Size MeasureContent(CellRenderContext ctx) => new(28, 22);
}
