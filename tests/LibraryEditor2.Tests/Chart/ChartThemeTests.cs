/*
 * Checks that a chart takes its colours from the theme workbook of a temporary FastServices, and
 * that it changes after a switch to Dark followed by Theme.Apply again.
 */
using Fast.Chart.Charts;
using LibraryEditor2.Tests.Config;
using SkiaSharp;
using static LibraryEditor2.Tests.Chart.ChartPixels;

namespace LibraryEditor2.Tests.Chart;

[Collection("Fast singletons")]
public class ChartThemeTests
{
    [Fact]
    public void Chart_takes_the_theme_workbook_colours_and_follows_a_theme_switch()
    {
        using var config = new TempConfig();
        var fast = config.Create();
        var chart = new SpectrumChart { StickWidth = 3 }.AddSticks([50], [999]);

        // ChartControl.Attach hands the services' themes to its chart the same way.
        chart.Theme.Apply(fast.Themes);
        using (var light = Render(chart))
            Assert.True(HasColorNear(light, chart.XToPx(50), chart.YToPx(60), SKColors.Black, radius: 0, tolerance: 10));

        fast.Themes.SetTheme("Dark");
        // Apply is called again after the switch, just as before the first render.
        chart.Theme.Apply(fast.Themes);
        using var dark = Render(chart);
        Assert.True(chart.Theme.IsDarkPlot);
        // m/z 70 has no stick, so this pixel is plot background: 1F2937, the Dark Background that
        // FastServicesTests also expects.
        Assert.Equal(new SKColor(0x1F, 0x29, 0x37), dark.GetPixel((int)chart.XToPx(70), (int)chart.YToPx(60)));
    }
}
