/*
 * Draws ActionCell values as centered, underlined link-style text in the palette's sort-glyph
 * color and sizes the cell from that label.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Fast.Model;
using Fast.Wpf;

namespace Fast.Grid.Viewers;

public sealed class ActionViewer : ICellViewer
{
    public bool CanRender(Type? valueType, object? value)
        => value is ActionCell || valueType == typeof(ActionCell);

    public void Render(DrawingContext dc, Rect bounds, CellRenderContext ctx)
    {
        var brush = ctx.Palette.Brush("SortGlyphColor");
        ctx.TextCache.Draw(dc, bounds, new TextSpec
        {
            Text = Label(ctx), Typeface = ctx.Typeface, FontSize = ctx.FontSize,
            Brush = brush, HAlign = HAlign.Center, VAlign = VAlign.Middle, Underline = true
        });
    }

    public Size MeasureContent(CellRenderContext ctx)
    {
        var sz = ctx.TextCache.Measure(Label(ctx), ctx.Typeface, ctx.FontSize, false);
        // A 40 × 14 label measures 48 × 16: the width gets 8 of margin, and the height is at least
        // 16.
        return sz.IsEmpty ? Size.Empty : new Size(sz.Width + 8d, Math.Max(16d, sz.Height + 2d));
    }

    /// <summary>
    /// Shows "Action" when only the declared type is ActionCell and the value is not one.
    /// </summary>
    private static string Label(CellRenderContext ctx) => ctx.Value is ActionCell a ? a.Label : "Action";
}
