namespace Fast.Chart.Rendering;

using Fast.Chart.Core;

using SkiaSharp;

using System;
using System.Collections.Generic;

/// <summary>
/// Draws the small badge chips inside the plot. They go where they overlap the least of the
/// supplied obstacle rectangles, which are typically the strips taken by the corner label.
/// </summary>
internal static class IndicatorRenderer
{
    public static void Draw(IChartRenderContext ctx, SKCanvas canvas, SKFont font, SKPaint paint,
        System.Collections.Generic.IReadOnlyList<QualityIndicator> indicators,
        System.Collections.Generic.IReadOnlyList<SKRect> obstacles,
        IndicatorEdge prefer = IndicatorEdge.Right)
    {
        // An empty list draws nothing; the gap subtraction below would otherwise leave stackH at
        // minus one gap.
        if (indicators.Count == 0)
            return;

        var theme = ctx.Theme;
        var plot = ctx.PlotRect;
        float pad = 4f;
        // Chip height is one text line plus 3 px above and below.
        float chipH = font.Spacing + 6f;
        float gap = 3f;

        // Natural chip sizes.
        var sizes = new List<(QualityIndicator Indicator, float W)>(indicators.Count);
        float maxChipW = 0f;
        float stackH = 0f; // vertical stack height if we stack
        foreach (var ind in indicators)
        {
            float textW = font.MeasureText(ind.Text);
            // 18 px covers the dot at 7 px from the left, the text start at 13 px, and a trailing
            // margin.
            float w = textW + 18f; // dot + text + padding
            sizes.Add((ind, w));
            maxChipW = Math.Max(maxChipW, w);
            stackH += chipH + gap;
        }
        // Every chip added a trailing gap; the last one has none, so three chips give 3 * chipH +
        // 2 * gap.
        stackH -= gap;

        // Stack vertically if the stack fits in the plot, else lay the chips out in a row.
        float totalW = 0;
        for (int i = 0; i < sizes.Count; i++)
        {
            totalW += sizes[i].W;
            if (i < sizes.Count - 1)
                totalW += gap;
        }
        // Vertical wins whenever the stack fits inside the padded plot height, even if the row
        // would be narrower.
        bool vertical = stackH <= plot.Height - pad * 2;
        float blockW = vertical ? maxChipW : totalW;
        float blockH = vertical ? stackH : chipH;
        // Clamp to the plot.
        blockW = Math.Min(blockW, Math.Max(20f, plot.Width - pad * 2));
        blockH = Math.Min(blockH, Math.Max(chipH, plot.Height - pad * 2));

        // Choose the position with the least overlap with the obstacles.
        var origin = FindBestOrigin(plot, blockW, blockH, pad, obstacles, prefer);

        // Draw once at the winning position.
        DrawChipsAt(canvas, font, paint, theme, sizes,
            origin, chipH, gap, vertical, plot);
    }

    /// <summary>
    /// Scores the corners, the edge midpoints and the centre of the plot by how much of the
    /// obstacles the block would cover, biased toward <paramref name="prefer"/> and away from
    /// the plot edges. If every candidate overlaps something, a coarse grid is tried too.
    /// </summary>
    private static SKPoint FindBestOrigin(
        SKRect plot,
        float blockW,
        float blockH,
        float pad,
        IReadOnlyList<SKRect> obstacles,
        IndicatorEdge prefer)
    {
        float minX = plot.Left + pad;
        float maxX = plot.Right - pad - blockW;
        float minY = plot.Top + pad;
        float maxY = plot.Bottom - pad - blockH;
        // A block wider or taller than the padded plot collapses the range to its minimum, so all
        // candidates pin to the top or left edge.
        if (maxX < minX)
            maxX = minX;
        if (maxY < minY)
            maxY = minY;

        Span<SKPoint> starts = stackalloc SKPoint[9];
        starts[0] = new SKPoint(minX, minY); // corners
        starts[1] = new SKPoint(maxX, minY);
        starts[2] = new SKPoint(minX, maxY);
        starts[3] = new SKPoint(maxX, maxY);
        starts[4] = new SKPoint((minX + maxX) * 0.5f, minY); // mid-edges
        starts[5] = new SKPoint((minX + maxX) * 0.5f, maxY);
        starts[6] = new SKPoint(minX, (minY + maxY) * 0.5f);
        starts[7] = new SKPoint(maxX, (minY + maxY) * 0.5f);
        starts[8] = new SKPoint((minX + maxX) * 0.5f, (minY + maxY) * 0.5f); // centre

        // Lower bias wins ties: the preferred top corner scores 0, the other top corner 2, the top
        // middle 1, and the centre 8, so an obstacle-free layout still settles at the preferred
        // corner.
        Span<float> bias = prefer == IndicatorEdge.TopLeft
            ? [0f, 2f, 6f, 4f, 1f, 5f, 3f, 3.5f, 8f]
            : [2f, 0f, 6f, 4f, 1f, 5f, 3.5f, 3f, 8f];

        float best = float.MaxValue;
        bool anyClear = false;
        SKPoint bestOrigin = starts[prefer == IndicatorEdge.TopLeft ? 0 : 1];
        for (int i = 0; i < starts.Length; i++)
        {
            var s = starts[i];
            s = new SKPoint(
                Math.Clamp(s.X, minX, maxX),
                Math.Clamp(s.Y, minY, maxY));
            var block = new SKRect(s.X, s.Y, s.X + blockW, s.Y + blockH);
            float overlap = OverlapScore(block, obstacles);
            anyClear |= overlap <= 0f;
            float score = overlap + bias[i];
            // Edge pressure is scaled down so a few pixels of closeness to the border never
            // outweigh a real overlap in square pixels.
            score += EdgePressure(block, plot) * 0.15f;
            if (score < best)
            {
                best = score;
                bestOrigin = s;
            }
        }

        // If every candidate overlaps something, rough-grid a few interior positions.
        if (!anyClear)
        {
            for (int gy = 0; gy <= 6; gy++)
            for (int gx = 0; gx <= 6; gx++)
            {
                float fx = minX + (maxX - minX) * (gx / 6f);
                float fy = minY + (maxY - minY) * (gy / 6f);
                var block = new SKRect(fx, fy, fx + blockW, fy + blockH);
                // Grid points carry a flat bias of 1, so one only replaces a candidate scoring
                // above 1; the early exit below therefore never triggers.
                float score = OverlapScore(block, obstacles) + 1f;
                if (score < best)
                {
                    best = score;
                    bestOrigin = new SKPoint(fx, fy);
                    if (score <= 0.01f)
                        return bestOrigin;
                }
            }
        }

        return bestOrigin;
    }

    private static float OverlapScore(SKRect block, System.Collections.Generic.IReadOnlyList<SKRect> obstacles)
    {
        float score = 0f;
        foreach (var ob in obstacles)
        {
            if (block.IntersectsWith(ob))
            {
                var inter = block;
                inter.Intersect(ob);
                // The score is the overlapped area in square pixels, summed over obstacles, so two
                // overlapping obstacles count their shared part twice.
                score += Math.Max(0f, inter.Width) * Math.Max(0f, inter.Height);
            }
        }
        return score;
    }

    /// <summary>A penalty for each side of the block that lies within 10 px of the plot edge.</summary>
    private static float EdgePressure(SKRect block, SKRect plot)
    {
        float p = 0f;
        // Each side adds up to 10 at contact; a block flush with a padded corner (4 px) gets 6
        // from each of two sides.
        if (block.Left - plot.Left < 10f) p += 10f - (block.Left - plot.Left);
        if (plot.Right - block.Right < 10f) p += 10f - (plot.Right - block.Right);
        if (block.Top - plot.Top < 10f) p += 10f - (block.Top - plot.Top);
        if (plot.Bottom - block.Bottom < 10f) p += 10f - (plot.Bottom - block.Bottom);
        return p;
    }

    private static void DrawChipsAt(SKCanvas canvas, SKFont font, SKPaint paint,
        ChartTheme theme,
        List<(QualityIndicator Indicator, float W)> sizes,
        SKPoint origin,
        float chipH,
        float gap,
        bool vertical,
        SKRect plot)
    {
        float x = origin.X, y = origin.Y;
        foreach (var (ind, rawW) in sizes)
        {
            // Chips are cut at 2 px short of the plot's right edge; once fewer than 12 px remain,
            // the remaining chips are dropped.
            float chipW = Math.Min(rawW, plot.Right - x - 2);
            if (chipW < 12)
                break;
            float bottomEdge = y + chipH;
            // A chip may poke half a pixel past the bottom before the rest are skipped, absorbing
            // rounding.
            if (bottomEdge > plot.Bottom + 0.5f)
                return;
            var box = new SKRect(x, y, x + chipW, y + chipH);
            DrawChip(canvas, font, paint, theme, ind, box);
            if (vertical)
                y += chipH + gap;
            else
                x += chipW + gap;
        }
    }

    private static void DrawChip(SKCanvas canvas, SKFont font, SKPaint paint,
        ChartTheme theme,
        QualityIndicator ind, SKRect box)
    {
        var baseColor = ColorFor(theme, ind.Tone);
        paint.Style = SKPaintStyle.Fill;
        // Faint translucent background so it reads on grid lines and overlapping colors.
        paint.Color = baseColor.WithAlpha(40);
        canvas.DrawRoundRect(box, 3, 3, paint);

        // Dot using the tone color.
        paint.Color = baseColor;
        canvas.DrawCircle(box.Left + 7, box.MidY, 3.2f, paint);

        paint.Color = theme.Foreground;
        // Half the cap height below the box middle centres capital letters vertically.
        float baseline = box.MidY + font.Metrics.CapHeight / 2f;
        canvas.DrawText(ind.Text, box.Left + 13, baseline, SKTextAlign.Left, font, paint);
    }

    /// <summary>
    /// Any tone other than the two named ones falls back to the negative colour.
    /// </summary>
    private static SKColor ColorFor(ChartTheme theme, IndicatorTone tone) => tone switch
    {
        IndicatorTone.WithinLimits => theme.PositiveIndicator,
        IndicatorTone.NegativeError => theme.LowIndicator,
        _ => theme.NegativeIndicator,
    };
}
