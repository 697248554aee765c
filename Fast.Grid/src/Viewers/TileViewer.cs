/*
 * Draws a CellTile as a small grid of slots inside the padded cell, layering an optional
 * background, an optional centred bar, coloured dots and text items, each placed through the
 * tile's own Slot calculation. Everything but the background is clipped to the padded inner
 * rectangle. Brushes for model colours are created frozen and cached in one shared dictionary
 * guarded by a lock.
 */
using System.Windows;
using System.Windows.Media;
using Fast.Model;
using Fast.Wpf;

namespace Fast.Grid.Viewers;

public sealed class TileViewer : ICellViewer
{
    /// <summary>
    /// Shared by all instances; read and written only inside BrushOf under its lock.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<FastColor, Brush> Brushes = [];

    private static readonly Pen DotOutline = Freeze(new Pen(new SolidColorBrush(Color.FromArgb(160, 211, 211, 211)), 1));

    public bool CanRender(Type valueType, object? value) =>
        value is CellTile || valueType == typeof(CellTile);

    public void Render(DrawingContext dc, Rect bounds, CellRenderContext ctx)
    {
        // A tile with no columns or rows draws nothing, not even its background.
        if (ctx.Value is not CellTile tile || tile.Columns < 1 || tile.Rows < 1)
        {
            return;
        }

        // The background fills the whole cell, padding included, before the inner clip is pushed.
        if (tile.Background is { } backgroundColor)
        {
            dc.DrawRectangle(BrushOf(backgroundColor), null, bounds);
        }

        var inner = new Rect(
            bounds.X + ctx.PaddingX,
            bounds.Y + ctx.PaddingY,
            Math.Max(0, bounds.Width - (2 * ctx.PaddingX)),
            Math.Max(0, bounds.Height - (2 * ctx.PaddingY)));
        // Inner areas under 4 units in either direction get no content.
        if (inner.Width < 4 || inner.Height < 4)
        {
            return;
        }

        dc.PushClip(new RectangleGeometry(inner));
        if (tile.Bar is { } bar)
        {
            var row = SlotRect(tile, inner, 0, bar.Row, tile.Columns);
            // The bar grows from the row's centre by half the row width times |Fraction| clamped
            // to 0..1; negative fractions extend left, others right. E.g. width 100 and Fraction
            // -0.4 give a bar 20 wide ending at the centre, one third of the row tall, in the
            // middle third.
            var halfWidth = (row.Width / 2) * Math.Clamp(Math.Abs(bar.Fraction), 0, 1);
            var center = row.X + (row.Width / 2);
            dc.DrawRectangle(
                BrushOf(bar.Color),
                null,
                new Rect(
                    bar.Fraction < 0 ? center - halfWidth : center,
                    row.Y + (row.Height / 3),
                    halfWidth,
                    row.Height / 3));
        }

        foreach (var dot in tile.Dots)
        {
            var slot = SlotRect(tile, inner, dot.Column, dot.Row, 1);
            // Diameter is the smaller slot side less 4 zoomed units, but at least 2.
            var diameter = Math.Max(2, Math.Min(slot.Height, slot.Width) - (4 * ctx.Zoom));
            // Position steps the dot right by whole diameters plus a 2-unit zoomed gap, so several
            // dots can sit side by side in one slot.
            var center = new Point(
                slot.X + (2 * ctx.Zoom) + (diameter / 2) + (dot.Position * (diameter + (2 * ctx.Zoom))),
                slot.Y + (slot.Height / 2));
            dc.DrawEllipse(BrushOf(dot.Color), DotOutline, center, diameter / 2, diameter / 2);
        }

        var bold = new Typeface(ctx.Typeface.FontFamily, ctx.Typeface.Style, FontWeights.SemiBold, ctx.Typeface.Stretch);
        foreach (var text in tile.Texts)
        {
            if (text.Text.Length == 0)
            {
                continue;
            }

            // Bold texts use the SemiBold typeface built above, Small ones 85% of the cell font
            // size, and texts without their own colour use the cell foreground.
            var spec = new TextSpec(
                text.Text,
                text.Bold ? bold : ctx.Typeface,
                text.Small ? ctx.FontSize * 0.85 : ctx.FontSize,
                text.Color is { } color ? BrushOf(color) : ctx.Foreground,
                text.Align,
                VAlign.Center,
                0,
                false,
                1.5 * ctx.Zoom,
                0,
                false);
            ctx.TextCache.Draw(dc, SlotRect(tile, inner, text.Column, text.Row, text.Span), spec);
        }

        dc.Pop();
    }

    public System.Windows.Size MeasureContent(CellRenderContext ctx)
    {
        if (ctx.Value is not CellTile tile)
        {
            // Values that are not tiles get a fixed default size.
            return new System.Windows.Size(120, 48);
        }

        var rowHeight = ctx.TextCache.Measure("Ag", ctx.Typeface, ctx.FontSize, wrap: false).Height;
        // Allows 40 units per column and one text line per row.
        return new System.Windows.Size(tile.Columns * 40, tile.Rows * rowHeight);
    }

    private static Rect SlotRect(CellTile tile, Rect inner, int column, int row, int span)
    {
        var (x, y, width, height) = tile.Slot(inner.X, inner.Y, inner.Width, inner.Height, column, row, span);
        return new Rect(x, y, width, height);
    }

    private static Brush BrushOf(FastColor color)
    {
        lock (Brushes)
        {
            if (Brushes.TryGetValue(color, out var brush))
            {
                return brush;
            }

            // Once more than 256 brushes are cached, the whole cache is emptied rather than
            // trimmed.
            if (Brushes.Count > 256)
            {
                Brushes.Clear();
            }

            brush = Freeze(new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B)));
            Brushes[color] = brush;
            return brush;
        }
    }

    private static T Freeze<T>(T freezable) where T : Freezable
    {
        // Frozen brushes and pens are immutable, which lets the cached and static instances be
        // shared across threads.
        freezable.Freeze();
        return freezable;
    }
}
