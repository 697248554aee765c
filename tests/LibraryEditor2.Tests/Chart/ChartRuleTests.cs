/*
 * Pins down chart rules through the public chart API and through rendered pixels: the y range of
 * spectra in percent, raw and mirrored form, picking a stick by click, which sticks get m/z
 * labels, the scientific y axis, integration gestures, host bitmap sizing, colour overrides and
 * where indicator chips land. Most tests render once with ChartPixels.Render, which lays out the
 * plot so that XToPx, YToPx and the plot rectangle hold values, and then sample pixels at data
 * coordinates. The "Fast singletons" collection keeps these tests from running in parallel with
 * the other classes that share it, which matters because ChartChromeOverrides is static.
 */
using Fast.Chart;
using Fast.Chart.Charts;
using Fast.Chart.Core;
using SkiaSharp;
using static LibraryEditor2.Tests.Chart.ChartPixels;

namespace LibraryEditor2.Tests.Chart;

/// <summary>The rules and branches the chart jobs rest on.</summary>
[Collection("Fast singletons")]
public class ChartRuleTests
{
    [Fact]
    public void Spectrum_percent_mode_tops_at_108_and_raw_mode_follows_the_base_peak()
    {
        // Library spectra are normalised to 999; in percent mode they are drawn up to 100.
        var percent = new SpectrumChart().AddSticks([50, 60], [999, 400]);
        percent.Viewport.EnsureView();
        // Percent mode puts the 999 peak at 100 and leaves headroom: the top is 108.
        Assert.Equal((0d, 108d), (percent.ViewYMin, percent.ViewYMax));

        var raw = new SpectrumChart { Abundance = SpectrumAbundance.Raw }.AddSticks([50, 60], [999, 400]);
        raw.Viewport.EnsureView();
        // In raw mode the top follows the 999 base peak plus the same 8 units, which gives 1007.
        Assert.Equal(1007, raw.ViewYMax);

        var mirrored = new SpectrumChart().AddSticks([50], [999]).AddReferenceSticks([70], [5]);
        mirrored.Viewport.EnsureView();
        // Reference sticks are drawn below zero, so the range becomes symmetric: -108 to 108.
        Assert.Equal((-108d, 108d), (mirrored.ViewYMin, mirrored.ViewYMax));
    }

    [Fact]
    public void Clicking_a_stick_picks_it_from_the_half_under_the_pointer_and_a_drag_picks_nothing()
    {
        // m/z 100 carries a sample stick above the axis and a reference stick below it, so only
        // the half under the pointer decides which stick is picked.
        var chart = new SpectrumChart().AddSticks([50, 100], [500, 999]).AddReferenceSticks([100], [999]);
        var clicked = new List<SpectrumStick>();
        chart.StickClicked += clicked.Add;
        // One render lays out the plot, so that XToPx and YToPx hold values before any pointer
        // event.
        Render(chart).Dispose();

        // Down, move, then up with the left button; when the move goes somewhere other than the
        // down point, it is a drag.
        void Click(SKPoint down, SKPoint up)
        {
            chart.OnPointerDown(down, ChartPointerButton.Left, false);
            chart.OnPointerMove(up);
            chart.OnPointerUp(up, ChartPointerButton.Left);
        }
        // Two pixels right of the m/z 100 stick, at +50 in the upper half and -50 in the lower
        // half.
        var top = new SKPoint(chart.XToPx(100) + 2, chart.YToPx(50));
        var bottom = new SKPoint(chart.XToPx(100) + 2, chart.YToPx(-50));
        Click(top, top);
        Click(bottom, bottom);
        // A 20 px drag from the top point must pick nothing, so only two clicks count.
        Click(top, new SKPoint(top.X + 20, top.Y));
        Assert.Equal(2, clicked.Count);
        // The upper click yields Sticks[1], the m/z 100 sample stick; the lower click yields the
        // reference stick.
        Assert.Equal(chart.Sticks[1], clicked[0]);
        Assert.Equal(chart.ReferenceSticks[0], clicked[1]);
    }

    [Fact]
    public void Spectrum_labels_the_tallest_sticks_and_skips_overlapping_labels()
    {
        // Sticks at 100 and 100.3 stand almost on top of each other; 200 is the third-tallest
        // stick.
        SpectrumChart Make(int labels) => new SpectrumChart { MzLabelCount = labels }
            .AddSticks([100, 100.3, 200], [999, 990, 500]);
        var none = Make(0);
        using var bare = Render(none);
        var one = Make(1);
        using var first = Render(one);
        var all = Make(12);
        using var every = Render(all);

        // A box 40 px wide ending one pixel above the top of the stick, where its label is
        // expected.
        SKRect Above(SpectrumChart c, double mz, double pct)
            => new(c.XToPx(mz) - 20, c.YToPx(pct) - 18, c.XToPx(mz) + 20, c.YToPx(pct) - 1);
        Assert.Equal(0, InkIn(bare, Above(none, 100, 100)));
        // With one label, only the tallest stick (100, at 999) is labelled, and 200 stays bare.
        Assert.True(InkIn(first, Above(one, 100, 100)) > 5);
        Assert.Equal(0, InkIn(first, Above(one, 200, 50)));
        Assert.True(InkIn(every, Above(all, 200, 50)) > 5);
        // 100.3 stands right beside the base peak: its label would overlap, so it is left out.
        Assert.Equal(InkIn(first, Above(one, 100, 100)), InkIn(every, Above(all, 100, 100)));
    }

    [Fact]
    public void Scientific_y_axis_reserves_its_labels_and_draws_the_exponent_marker()
    {
        // With Y up to 2e6 and ScientificMantissa, the axis shows mantissas and a separate
        // exponent marker.
        var chart = new XyChart { ShowLegend = false };
        chart.YAxis.LabelStyle = AxisLabelStyle.ScientificMantissa;
        chart.Series.Add(new ChartSeries { X = [0, 1], Y = [0, 2e6] });
        using var bmp = Render(chart);
        var plot = Plot(chart);
        // Labels and ticks left of the plot; the ×10⁶ marker in the plot's top left corner.
        Assert.True(InkIn(bmp, new SKRect(0, plot.Top, plot.Left - 1, plot.Bottom)) > 20);
        Assert.True(InkIn(bmp, new SKRect(plot.Left + 2, plot.Top + 2, plot.Left + 40, plot.Top + 20)) > 5);
    }

    /// <summary>
    /// The columns are ctrl, shift, range mode, ctrlStartsBaseline and drag span, and 10 goes to
    /// Classify as the last argument. Ctrl with a tiny span splits, while ctrl with a wider span
    /// draws a baseline. In range mode a tiny span does nothing, shift gives a box and a wide span
    /// gives a time range.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, true, 0.001, IntegrationGesture.Split)]
    [InlineData(true, false, false, true, 5, IntegrationGesture.Baseline)]
    [InlineData(false, false, true, true, 0.001, IntegrationGesture.None)]
    [InlineData(false, true, true, true, 5, IntegrationGesture.Box)]
    [InlineData(false, false, true, true, 5, IntegrationGesture.TimeRange)]
    [InlineData(false, false, false, true, 5, IntegrationGesture.Baseline)]
    public void Integration_gestures_follow_modifiers_mode_and_drag_width(
        bool ctrl, bool shift, bool range, bool ctrlStartsBaseline, double span, IntegrationGesture expected)
        => Assert.Equal(expected, IntegrationGestures.Classify(ctrl, shift, range, ctrlStartsBaseline, span, 10));

    [Fact]
    public void Host_bitmap_size_follows_dpi_within_the_edge_and_byte_budget()
    {
        // 100.2 × 1.5 = 150.3 rounds up to 151, and 50 × 1.5 gives 75.
        Assert.True(ChartBitmapBudget.TryGetPixelSize(100.2, 50, 1.5, 1.5, out int w, out int h));
        Assert.Equal((151, 75), (w, h));
        // 20000 wide and 8192 tall both come out at 4096, with a NaN x scale as well.
        Assert.True(ChartBitmapBudget.TryGetPixelSize(20000, 8192, double.NaN, 1, out w, out h));
        Assert.Equal((4096, 4096), (w, h));
        // A width of 0.5 at scale 1 gives no size at all.
        Assert.False(ChartBitmapBudget.TryGetPixelSize(0.5, 100, 1, 1, out _, out _));
    }

    [Fact]
    public void Chrome_overrides_win_over_the_theme_until_cleared()
    {
        // A 3 px stick is wide enough that sampling at its centre hits it.
        var chart = new SpectrumChart { StickWidth = 3 }.AddSticks([50], [999]);
        try
        {
            // The override is static, so finally clears it even when the assertion fails;
            // otherwise it would carry into the next test.
            ChartChromeOverrides.QuantTrace = SKColors.Lime;
            using var bmp = Render(chart);
            // A height of 60 percent lies on the 999 stick, which reaches 100 percent.
            Assert.True(HasColorNear(bmp, chart.XToPx(50), chart.YToPx(60), SKColors.Lime));
        }
        finally
        {
            ChartChromeOverrides.Clear();
        }
        using var after = Render(chart);
        Assert.False(HasColorNear(after, chart.XToPx(50), chart.YToPx(60), SKColors.Lime));
    }

    [Fact]
    public void Indicator_chips_settle_at_the_preferred_corner_when_nothing_is_in_the_way()
    {
        foreach (var edge in new[] { IndicatorEdge.Right, IndicatorEdge.TopLeft })
        {
            var chart = new XyChart { IndicatorEdge = edge };
            chart.Indicators.Add(new QualityIndicator { Text = "OK", Tone = IndicatorTone.WithinLimits });
            using var bmp = Render(chart);
            var plot = Plot(chart);
            // These are the upper left and upper right quarters of the plot; the chip's colour
            // should prevail in the quarter of the chosen edge.
            var left = new SKRect(plot.Left, plot.Top, plot.MidX, plot.MidY);
            var right = new SKRect(plot.MidX, plot.Top, plot.Right, plot.MidY);
            bool InRight() => Count(bmp, right, chart.Theme.PositiveIndicator) > Count(bmp, left, chart.Theme.PositiveIndicator);
            Assert.Equal(edge == IndicatorEdge.Right, InRight());
        }

        // Counts the pixels within tolerance 30 of the colour, checking each pixel by itself
        // (radius 0).
        static int Count(SKBitmap bmp, SKRect r, SKColor c)
        {
            int n = 0;
            for (int x = (int)r.Left; x < (int)r.Right; x++)
                for (int y = (int)r.Top; y < (int)r.Bottom; y++)
                    if (HasColorNear(bmp, x, y, c, radius: 0, tolerance: 30)) n++;
            return n;
        }
    }
}
