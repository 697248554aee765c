/*
 * Formats DateTime, DateOnly and TimeOnly values as text, using the cell style's format or a short
 * default, and draws it after the identity-color swatch.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Fast.Wpf;

namespace Fast.Grid.Viewers;

public sealed class DateTimeViewer : ICellViewer
{
    /// <summary>
    /// Null values match only through the declared type after Strip. A non-null value must itself
    /// be a date or time type.
    /// </summary>
    public bool CanRender(Type? valueType, object? value)
        => value is DateTime or DateOnly or TimeOnly
            || (value == null && TypeUtil.Strip(valueType) is var t && (t == typeof(DateTime) || t == typeof(DateOnly) || t == typeof(TimeOnly)));

    /// <summary>
    /// With no style format, the defaults are "g", "d" and "t" (general, short date and short time)
    /// in the current culture.
    /// </summary>
    private static string Format(CellRenderContext ctx)
        => ctx.Value switch
        {
            DateTime dt => dt.ToString(ctx.Style?.Format ?? "g"),
            DateOnly d => d.ToString(ctx.Style?.Format ?? "d"),
            TimeOnly t => t.ToString(ctx.Style?.Format ?? "t"),
            string s => s,
            _ => string.Empty
        };

    public void Render(DrawingContext dc, Rect bounds, CellRenderContext ctx)
    {
        // The swatch painter returns the remaining bounds, so the text is laid out beside the
        // swatch instead of over it.
        bounds = IdentityColorPaint.ApplySwatch(dc, bounds, ctx);
        ctx.TextCache.Draw(dc, bounds, ctx.TextSpec(Format(ctx)));
    }

    public Size MeasureContent(CellRenderContext ctx)
        => IdentityColorPaint.Measure(ctx.TextCache.Measure(Format(ctx), ctx.Typeface, ctx.FontSize, false), ctx);
}
