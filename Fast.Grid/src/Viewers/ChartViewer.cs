/*
 * Draws ChartData as a small bar or line chart inside the padded cell, clipped to that area and
 * scaled to the values' range.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Fast.Model;
using Fast.Wpf;

namespace Fast.Grid.Viewers;

public sealed class ChartViewer : ICellViewer
{
    public bool CanRender(Type? valueType, object? value)
        => value is ChartData || valueType == typeof(ChartData);

    public void Render(DrawingContext dc, Rect bounds, CellRenderContext ctx)
    {
        if (ctx.Value is not ChartData data || data.Values.Count == 0) return;
        var chart = new Rect(bounds.X + ctx.PaddingX, bounds.Y + ctx.PaddingY,
            Math.Max(0, bounds.Width - 2 * ctx.PaddingX), Math.Max(0, bounds.Height - 2 * ctx.PaddingY));
        // Skips drawing when the padded area is under 4 in either direction.
        if (chart.Width < 4 || chart.Height < 4) return;
        // Zero is always inside the range, so bars grow from a zero baseline. Values 2 and 5 give
        // min 0 and max 5.
        double min = Math.Min(0, data.Values.Min());
        double max = Math.Max(0, data.Values.Max());
        // All-zero data would give a range of 0; the 1e-9 floor prevents division by zero.
        double range = Math.Max(1e-9, max - min);
        var brush = ctx.Palette.Brush("CurrentCellColor");
        // The clip pushed here is popped after both branches; without that Pop, later drawing in
        // the cell would stay clipped.
        dc.PushClip(new RectangleGeometry(chart));
        if (data.Bars)
        {
            int n = data.Values.Count;
            // The gap is 20% of the bar slot, capped at 2. For width 100 and 5 values: 100/5 × 0.2
            // = 4, capped to 2, so each bar is (100 − 8)/5 = 18.4 wide.
            double gap = Math.Min(2, chart.Width / n * 0.2);
            double barW = (chart.Width - gap * (n - 1)) / n;
            for (int i = 0; i < n; i++)
            {
                // The y position of value zero, which is the bottom when all values are positive.
                double baseY = chart.Bottom - (0 - min) / range * chart.Height;
                double yv = chart.Bottom - (data.Values[i] - min) / range * chart.Height;
                double top = Math.Min(baseY, yv);
                // Bars are at least 1 tall, so zero values still show.
                double hh = Math.Max(1, Math.Abs(baseY - yv));
                dc.DrawRectangle(brush, null, new Rect(chart.X + i * (barW + gap), top, Math.Max(1, barW), hh));
            }
        }
        else
        {
            var geom = new StreamGeometry();
            using (var gc = geom.Open())
            {
                for (int i = 0; i < data.Values.Count; i++)
                {
                    // Points spread evenly from left edge to right edge. With one value, Max(1, …)
                    // avoids dividing by zero and puts the point at the left edge.
                    var p = new Point(chart.X + chart.Width * i / Math.Max(1, data.Values.Count - 1),
                        chart.Bottom - (data.Values[i] - min) / range * chart.Height);
                    if (i == 0) gc.BeginFigure(p, false, false);
                    else gc.LineTo(p, true, true);
                }
            }
            geom.Freeze();
            dc.DrawGeometry(null, new Pen(brush, 1.4 * ctx.Zoom), geom);
        }
        dc.Pop();
    }

    /// <summary>
    /// Fixed preferred size that does not depend on the data.
    /// </summary>
    public Size MeasureContent(CellRenderContext ctx) => new(80, 20);
}
