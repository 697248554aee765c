using Fast.Chart;
using Fast.Chart.Core;
using SkiaSharp;

namespace LibraryEditor2.Tests.Chart;

/// <summary>Draws a chart through ChartBase.Draw into a white bitmap and reads its pixels.</summary>
internal static class ChartPixels
{
    public static SKBitmap Render(ChartBase chart, int width = 600, int height = 400)
    {
        var bitmap = new SKBitmap(width, height);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.White);
        chart.Draw(canvas, SKRect.Create(0, 0, width, height));
        return bitmap;
    }

    public static SKRect Plot(ChartBase chart) => ((IChartRenderContext)chart).PlotRect;

    public static SKRect XAxisStrip(ChartBase chart) => ((IChartRenderContext)chart).XAxisStrip;

    /// <summary>True when a pixel within <paramref name="radius"/> of (x, y) is close to <paramref name="color"/>.</summary>
    public static bool HasColorNear(SKBitmap bitmap, float x, float y, SKColor color, int radius = 1, int tolerance = 100)
    {
        for (int dx = -radius; dx <= radius; dx++)
            for (int dy = -radius; dy <= radius; dy++)
            {
                int px = (int)MathF.Round(x) + dx, py = (int)MathF.Round(y) + dy;
                if (px < 0 || py < 0 || px >= bitmap.Width || py >= bitmap.Height) continue;
                var c = bitmap.GetPixel(px, py);
                if (Math.Abs(c.Red - color.Red) + Math.Abs(c.Green - color.Green) + Math.Abs(c.Blue - color.Blue) <= tolerance)
                    return true;
            }
        return false;
    }

    /// <summary>Counts the pixels in a rectangle that are not (near) white.</summary>
    public static int InkIn(SKBitmap bitmap, SKRect r)
    {
        int n = 0;
        for (int x = Math.Max(0, (int)r.Left); x < Math.Min(bitmap.Width, (int)r.Right); x++)
            for (int y = Math.Max(0, (int)r.Top); y < Math.Min(bitmap.Height, (int)r.Bottom); y++)
            {
                var c = bitmap.GetPixel(x, y);
                if (c.Red + c.Green + c.Blue < 3 * 235) n++;
            }
        return n;
    }
}
