/*
 * Shows a row number computed from the cell's view row rather than a stored value; a RowNumber
 * value only supplies the starting number. Render and MeasureContent share Format so drawn and
 * measured text match.
 */
using System.Windows;
using System.Windows.Media;
using Fast.Model;

namespace Fast.Grid.Viewers;

public sealed class RowNumberViewer : ICellViewer
{
    public bool CanRender(Type valueType, object? value) =>
        value is RowNumber || TypeUtil.Strip(valueType) == typeof(RowNumber);

    private static string Format(CellRenderContext ctx)
    {
        // Any other value falls back to a start of 1.
        var start = ctx.Value is RowNumber rn ? rn.Start : 1;
        return RowNumber.FormatDisplay(ctx.ViewRow, start);
    }

    public void Render(DrawingContext dc, Rect bounds, CellRenderContext ctx)
    {
        ctx.TextCache.Draw(dc, bounds, ctx.TextSpec(Format(ctx)));
    }

    public System.Windows.Size MeasureContent(CellRenderContext ctx) =>
        ctx.TextCache.Measure(Format(ctx), ctx.Typeface, ctx.FontSize, wrap: false);
}
