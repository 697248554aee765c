/*
 * Draws boolean cells as a check box and adds the shared identity-color swatch on top.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Fast.Wpf;

namespace Fast.Grid.Viewers;

public sealed class BoolViewer : ICellViewer
{
    public bool CanRender(Type? valueType, object? value)
        => value is bool || TypeUtil.Strip(valueType) == typeof(bool);

    public void Render(DrawingContext dc, Rect bounds, CellRenderContext ctx)
    {
        // A value that is not a bool, such as null in a bool-typed column, draws nothing.
        if (ctx.Value is not bool b) return;
        BoolCheckRender.Render(dc, bounds, b,
            ctx.Palette.Brush("CheckBoxBorderColor"),
            ctx.Foreground, ctx.HAlign, ctx.PaddingX, ctx.Zoom,
            false, null, false, IdentityColorPaint.HaloBrush(ctx), false);
        IdentityColorPaint.ApplyCheckboxSwatch(dc, bounds, ctx);
    }

    /// <summary>
    /// Starts from a 16 × 16 check box; IdentityColorPaint adjusts that size for the swatch.
    /// </summary>
    public Size MeasureContent(CellRenderContext ctx) => IdentityColorPaint.Measure(new Size(16, 16), ctx);
}
