using System.Windows;
using System.Windows.Media;
using Fast.Wpf;

namespace Fast.Grid.Viewers;

public sealed class TextViewer : ICellViewer
{
    /// <summary>
    /// Renders any value except row numbers, which RowNumberViewer handles.
    /// </summary>
    public bool CanRender(Type valueType, object? value) =>
        value is not Fast.Model.RowNumber
        && TypeUtil.Strip(valueType) != typeof(Fast.Model.RowNumber);

    public void Render(DrawingContext dc, Rect bounds, CellRenderContext ctx)
    {
        var text = ctx.FormatValue();
        if (text.Length == 0)
        {
            return;
        }

        // Paint the identity swatch first, then inset.
        bounds = IdentityColorPaint.ApplySwatch(dc, bounds, ctx);
        // Wrapping can switch on per draw without the column's Wrap flag, when the text needs it
        // and the cell is tall enough.
        var wrap = ShouldAutoWrap(bounds, ctx, text);
        ctx.TextCache.Draw(dc, bounds, ctx.TextSpec(text) with { Wrap = wrap, VAlign = ctx.VAlign });
    }

    private static bool ShouldAutoWrap(Rect bounds, CellRenderContext ctx, string text)
    {
        if (ctx.Wrap)
        {
            return true;
        }

        if (text.Length == 0)
        {
            return false;
        }

        // Available text box (after decorative swatch inset and viewer padding).
        var avail = Math.Max(0, bounds.Width - (2 * ctx.PaddingX));
        var availH = Math.Max(0, bounds.Height - (2 * ctx.PaddingY));
        // A text box of 4 or less in either direction gets no wrap.
        if (avail <= 4 || availH <= 4)
        {
            return false;
        }

        var lineHeight = ctx.TextCache.Measure("Ag", ctx.Typeface, ctx.FontSize, wrap: false).Height;
        // Needs room for about 1.6 lines; a single-line-high cell keeps text on one line and
        // truncated.
        if (availH < (lineHeight * 1.6))
        {
            return false;
        }

        // Explicit line breaks always need the multi-line wrap path.
        if (text.IndexOf('\n') >= 0 || text.IndexOf('\r') >= 0)
        {
            return true;
        }

        // Single long line that won't fit horizontally in the cell: wrap this draw.
        var single = ctx.TextCache.Measure(text, ctx.Typeface, ctx.FontSize, wrap: false);
        // The 0.5 slack keeps rounding from wrapping text that just fits.
        return single.Width > avail + 0.5;
    }

    public System.Windows.Size MeasureContent(CellRenderContext ctx) =>
        IdentityColorPaint.Measure(
            ctx.TextCache.Measure(ctx.FormatValue(), ctx.Typeface, ctx.FontSize, wrap: false),
            ctx);
}
