/*
 * Sizes a rounded box to the widest of the newline-split lines and places it relative to the
 * anchor, in one of two modes. Then it draws the text top-down with fixed padding. The caller's
 * paint is left in Fill style with the tooltip foreground colour.
 */
namespace Fast.Chart.Rendering;

using Fast.Chart.Core;

using SkiaSharp;

using System;
using System.Linq;

/// <summary>
/// Draws the hover tooltip from caller-supplied multi-line text, kept inside the given bounds.
/// </summary>
internal static class TooltipRenderer
{
    public static void Draw(IChartRenderContext ctx, SKCanvas canvas,
        SKFont font, SKPaint paint,
        SKRect bounds, SKPoint anchor, string text, TooltipPlacement placement = TooltipPlacement.NearPointer)
    {
        var theme = ctx.Theme;
        string[] lines = text.Split('\n');
        float width = 0, lineH = font.Spacing;
        foreach (string line in lines)
        {
            width = Math.Max(width, font.MeasureText(line));
        }
        // With three lines at a spacing of 16, the height is 56 and the width is the widest line
        // plus 14, giving 7 px each side of text drawn at x+7.
        float height = lines.Length * lineH + 8;
        float boxW = width + 14;
        float x;
        float y;
        if (placement == TooltipPlacement.BottomCenter)
        {
            // BottomCenter centres the box horizontally on the anchor, with its bottom edge on the
            // anchor's Y.
            x = anchor.X - (boxW * 0.5f);
            y = anchor.Y - height;
            if (x < bounds.Left)
            {
                x = bounds.Left;
            }
            if (x + boxW > bounds.Right)
            {
                x = bounds.Right - boxW;
            }
            if (y < bounds.Top)
            {
                // If there is no room above, the box flips to 8 px below the anchor, and that new
                // position is not checked against the bottom bound.
                y = anchor.Y + 8;
            }
        }
        else
        {
            // NearPointer starts 12 px right of and below the anchor, then flips left or up by the
            // box size plus 8 when it would leave the bounds.
            x = anchor.X + 12;
            y = anchor.Y + 12;
            if (x + boxW > bounds.Right)
            {
                x = anchor.X - boxW - 8;
            }
            if (y + height > bounds.Bottom)
            {
                y = anchor.Y - height - 8;
            }
            // These left and top clamps run last, so when the box is larger than the bounds it
            // stays pinned to the top-left and overflows right or down.
            if (x < bounds.Left)
            {
                x = bounds.Left;
            }
            if (y < bounds.Top)
            {
                y = bounds.Top;
            }
        }
        var box = new SKRect(x, y, x + boxW, y + height);
        paint.Style = SKPaintStyle.Fill;
        paint.Color = theme.TooltipBackground;
        canvas.DrawRoundRect(box, 4, 4, paint);

        paint.Style = SKPaintStyle.Fill;
        paint.Color = theme.TooltipForeground;
        // The first baseline puts the line's descent 4 px plus one spacing below the box top, and
        // each later line moves down by one spacing.
        float baseline = y + 4f + font.Spacing - font.Metrics.Descent;
        foreach (string line in lines)
        {
            canvas.DrawText(line, x + 7, baseline, SKTextAlign.Left, font, paint);
            baseline += lineH;
        }
    }
}
