using System.Windows;
using Fast.Grid.Viewers;

namespace Fast.Grid;

/// <summary>
/// Where a text block's characters sit: the displayed text of a cell, the body rectangle of a
/// character span in it, the character under a point, and the block's text for the clipboard.
/// Positions are logical body coordinates, as the viewport paints them.
/// </summary>
internal static class TextBlockLayout
{
    /// <summary>The cell's text as displayed (empty for an empty or missing cell).</summary>
    public static string DisplayText(GridControl grid, int viewRow, int col)
    {
        var model = grid.Model;
        if (viewRow < 0 || viewRow >= model.RowCount || col < 0 || col >= model.ColumnCount)
            return string.Empty;
        int modelRow = model.ViewToModelRow(viewRow);
        var look = model.Look(modelRow, col);
        return look.Value is null ? string.Empty : grid.CreateRenderContext(modelRow, col, look, viewRow).FormatValue();
    }

    /// <summary>The rectangle over a span of the cell's text; an empty span is a one-unit caret.</summary>
    public static Rect? HighlightRect(GridControl grid, int viewRow, int col, int start, int length)
    {
        if (!TryLayout(grid, viewRow, col, out var ctx, out var bounds, out string text, out double x0))
            return null;
        start = Math.Clamp(start, 0, text.Length);
        int end = Math.Clamp(start + length, start, text.Length);
        double before = Width(grid, ctx, text[..start]);
        double width = Width(grid, ctx, text[..end]) - before;
        return new Rect(x0 + before, bounds.Y, Math.Max(width, end == start ? 1 : 0), bounds.Height);
    }

    /// <summary>The character boundary nearest to a logical body x in the cell's text.</summary>
    public static int CharIndexAt(GridControl grid, int viewRow, int col, double x)
    {
        if (!TryLayout(grid, viewRow, col, out var ctx, out _, out string text, out double x0))
            return 0;
        double previous = 0;
        for (int i = 1; i <= text.Length; i++)
        {
            double w = Width(grid, ctx, text[..i]);
            if (x < x0 + (previous + w) / 2)
                return i - 1;
            previous = w;
        }
        return text.Length;
    }

    /// <summary>The block's span of every row, one line per row.</summary>
    public static string BuildClipboardText(GridControl grid, TextBlockSelection sel)
    {
        var lines = new List<string>();
        for (int row = sel.TopRow; row <= sel.BottomRow; row++)
        {
            string text = DisplayText(grid, row, sel.Column);
            var (start, length) = sel.SpanFor(text);
            lines.Add(text.Substring(start, length));
        }
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>The cell's render context, content bounds, text and the x where its text starts, aligned as TextRenderCache draws it.</summary>
    private static bool TryLayout(GridControl grid, int viewRow, int col, out CellRenderContext ctx, out Rect bounds,
        out string text, out double x0)
    {
        ctx = default;
        bounds = Rect.Empty;
        x0 = 0;
        text = DisplayText(grid, viewRow, col);
        var model = grid.Model;
        if (viewRow < 0 || viewRow >= model.RowCount || col < 0 || col >= model.ColumnCount)
            return false;
        int modelRow = model.ViewToModelRow(viewRow);
        ctx = grid.CreateRenderContext(modelRow, col, model.Look(modelRow, col), viewRow);
        var cell = grid.Engine.GetRangeRect(grid.GetEffectiveRange(new CellRef(viewRow, col)));
        bounds = IdentityColorPaint.ContentBounds(cell, ctx);
        double inner = Math.Max(0, bounds.Width - 2 * ctx.PaddingX);
        double drawn = Math.Min(Width(grid, ctx, text), inner);
        x0 = ctx.HAlign switch
        {
            HAlign.Center => bounds.X + ctx.PaddingX + (inner - drawn) / 2,
            HAlign.Right => bounds.X + ctx.PaddingX + inner - drawn,
            _ => bounds.X + ctx.PaddingX,
        };
        return true;
    }

    private static double Width(GridControl grid, CellRenderContext ctx, string text) =>
        text.Length == 0 ? 0 : grid.TextCache.Measure(text, ctx.Typeface, ctx.FontSize).Width;
}
