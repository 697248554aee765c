/*
 * Maps a sorted series through the context's XToPx and YToPx and strokes it with the shared paint
 * and path builder from PaintCache. Lines are drawn only over the visible X window. When there are
 * more than two samples per pixel of plot width and the line is solid, AppendColumn collapses them
 * into one vertical run per pixel column. Otherwise plain point-to-point segments are drawn.
 * Markers use a linear scan of all samples instead.
 */
namespace Fast.Chart.Rendering;

using Fast.Chart.Core;

using SkiaSharp;

using System;
using System.Linq;

/// <summary>
/// Draws one series' line and markers into the plot in a caller-supplied color. Dense solid
/// lines are reduced to a per-pixel-column envelope.
/// </summary>
internal static class SeriesRenderer
{
    public static void DrawLine(IChartRenderContext ctx, SKCanvas canvas, ChartSeries s,
        SKColor color, float strokeWidth, bool dashed)
    {
        int n = s.Count;
        if (n < 2)
        {
            return;
        }

        // Binary-search the visible window, padded by one neighbour each side.
        int i0 = SortedSearch.LowerBound(s.X, n, ctx.ViewXMin) - 1;
        // One extra point on each side lets the segments run out to the plot edges. With
        // X=[0,1,2,3,4] and a view of 1.5..2.5, LowerBound gives 2 and UpperBound gives 3, so
        // points 1 through 4 are drawn.
        int i1 = SortedSearch.UpperBound(s.X, n, ctx.ViewXMax) + 1;
        i0 = Math.Max(0, i0);
        i1 = Math.Min(n - 1, i1);
        // After clamping, fewer than two points remain and no segment can be formed.
        if (i1 - i0 < 1)
        {
            return;
        }

        var path = PaintCache.Path();
        int visible = i1 - i0 + 1;
        float plotWidth = ctx.PlotRect.Width;
        // With a plot 500 px wide, 1001 or more visible samples take the envelope path. A dashed
        // line always takes the plain path.
        if (visible > plotWidth * 2 && !dashed)
        {
            // Per-pixel envelope: at most one vertical segment per pixel column, preserving the
            // min/max excursions while keeping the path tiny.
            int curCol = -1;
            float colMin = 0, colMax = 0, colFirst = 0, colLast = 0;
            bool started = false;
            for (int i = i0; i <= i1; i++)
            {
                float px = ctx.XToPx(s.X[i]);
                float py = ctx.YToPx(s.Y[i]);
                // Samples are grouped by the truncated pixel X, so every sample with px between
                // 120.0 and 120.99 falls into column 120.
                int col = (int)px;
                if (col != curCol)
                {
                    if (curCol >= 0)
                    {
                        // A change of column flushes the finished column's first, min, max and
                        // last values before the new column starts.
                        AppendColumn(path, curCol, colMin, colMax, colFirst, colLast, ref started);
                    }
                    curCol = col;
                    colMin = colMax = colFirst = py;
                }
                else
                {
                    if (py < colMin)
                    {
                        colMin = py;
                    }
                    if (py > colMax)
                    {
                        colMax = py;
                    }
                }
                // The last value is updated on every sample, so it ends as the column's final Y,
                // which is what the next column connects from.
                colLast = py;
            }
            if (curCol >= 0)
            {
                AppendColumn(path, curCol, colMin, colMax, colFirst, colLast, ref started);
            }
        }
        else
        {
            path.MoveTo(ctx.XToPx(s.X[i0]), ctx.YToPx(s.Y[i0]));
            for (int i = i0 + 1; i <= i1; i++)
            {
                path.LineTo(ctx.XToPx(s.X[i]), ctx.YToPx(s.Y[i]));
            }
        }

        using SKPath skPath = path.Detach();
        canvas.DrawPath(skPath, PaintCache.Stroke(color, strokeWidth, dashed));
    }

    /// <summary>
    /// Small filled-circle markers at each sample inside the visible X range, ringed in the
    /// theme's background color.
    /// </summary>
    public static void DrawMarkers(IChartRenderContext ctx, SKCanvas canvas, ChartSeries s,
        SKColor color, float radius = 3.5f)
    {
        // The fill and the ring come from separate cached instances, so getting the stroke does
        // not overwrite the fill's colour.
        var fill = PaintCache.Fill(color);
        var ring = PaintCache.Stroke(ctx.Theme.Background, 1.2f);
        int n = s.Count;
        for (int i = 0; i < n; i++)
        {
            // Samples outside the view are skipped, but every sample is still visited.
            if (s.X[i] < ctx.ViewXMin || s.X[i] > ctx.ViewXMax)
                continue;
            float px = ctx.XToPx(s.X[i]);
            float py = ctx.YToPx(s.Y[i]);
            canvas.DrawCircle(px, py, radius, fill);
            // The ring is drawn after the fill, so its background-coloured outline sits on top of
            // the dot's edge.
            canvas.DrawCircle(px, py, radius, ring);
        }
    }

    internal static void AppendColumn(
                SKPathBuilder path, int col, float minY, float maxY,
                float firstY, float lastY, ref bool started)
    {
        // Each column is drawn at its pixel centre, so all of column 120's points share x=120.5.
        float x = col + 0.5f;
        // The started flag is passed by reference so that only the first column in the path issues
        // MoveTo and every later column joins with LineTo.
        if (!started)
        {
            path.MoveTo(x, firstY);
            started = true;
        }
        else
        {
            path.LineTo(x, firstY);
        }
        // A vertical min-to-max run is added only when the column spans more than half a pixel, so
        // flat columns add just their entry and exit points.
        if (maxY - minY > 0.5f)
        {
            path.LineTo(x, minY);
            path.LineTo(x, maxY);
        }
        path.LineTo(x, lastY);
    }
}
