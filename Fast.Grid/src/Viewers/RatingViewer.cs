/*
 * Renders a Rating as five star characters, filled up to the rating and hollow after it, in the
 * palette's "RatingColor" brush.
 */
using System.Windows;
using System.Windows.Media;
using Fast.Model;
using Fast.Wpf;

namespace Fast.Grid.Viewers;

public sealed class RatingViewer : ICellViewer
{
    public bool CanRender(Type valueType, object? value) =>
        value is Rating || TypeUtil.Strip(valueType) == typeof(Rating);

    public void Render(DrawingContext dc, Rect bounds, CellRenderContext ctx)
    {
        if (ctx.Value is not Rating rating)
        {
            return;
        }

        // Out-of-range values are clamped, so 7 shows five filled stars and -2 five hollow ones.
        var stars = Math.Clamp(rating.Stars, 0, 5);
        var text = new string('★', stars) + new string('☆', 5 - stars);
        var brush = ctx.Palette.Brush("RatingColor");
        ctx.TextCache.Draw(dc, bounds, ctx.TextSpec(text) with { Brush = brush });
    }

    /// <summary>
    /// Always sized for five filled stars, so the width does not change with the value.
    /// </summary>
    public System.Windows.Size MeasureContent(CellRenderContext ctx) =>
        ctx.TextCache.Measure("★★★★★", ctx.Typeface, ctx.FontSize, wrap: false);
}
