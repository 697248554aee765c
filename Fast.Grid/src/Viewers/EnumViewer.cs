/*
 * Draws enum values as their ToString name, after the identity-color swatch, and measures the same
 * text.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Fast.Wpf;

namespace Fast.Grid.Viewers;

public sealed class EnumViewer : ICellViewer
{
    /// <summary>
    /// A declared enum type matches even when the value is null, in which case empty text is drawn.
    /// </summary>
    public bool CanRender(Type? valueType, object? value)
        => value is Enum || TypeUtil.Strip(valueType)?.IsEnum == true;

    public void Render(DrawingContext dc, Rect bounds, CellRenderContext ctx)
    {
        // Text goes into the bounds left after the swatch.
        bounds = IdentityColorPaint.ApplySwatch(dc, bounds, ctx);
        ctx.TextCache.Draw(dc, bounds, ctx.TextSpec(ctx.Value?.ToString() ?? string.Empty));
    }

    public Size MeasureContent(CellRenderContext ctx)
        => IdentityColorPaint.Measure(ctx.TextCache.Measure(ctx.Value?.ToString() ?? string.Empty, ctx.Typeface, ctx.FontSize, false), ctx);
}
