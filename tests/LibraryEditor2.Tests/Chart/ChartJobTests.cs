using Fast.Chart;
using Fast.Chart.Charts;
using Fast.Chart.Core;
using SkiaSharp;
using static LibraryEditor2.Tests.Chart.ChartPixels;

namespace LibraryEditor2.Tests.Chart;

/// <summary>One test per chart job, each drawn through ChartBase.Draw and checked by pixels.</summary>
[Collection("Fast singletons")]
public class ChartJobTests
{
    [Fact]
    public void Spectrum_draws_sticks_mirrored_reference_sticks_and_the_selected_peak()
    {
        var chart = new SpectrumChart { MzLabelCount = 12, SelectedMz = 91, StickWidth = 3 }
            .WithTitle("spectrum")
            .AddSticks([41, 91, 120], [300, 999, 500])
            .AddReferenceSticks([65, 91], [1000, 400], SignalRole.Secondary);
        using var bmp = Render(chart);

        // 41 is a main stick at 30 %: drawn upward in the quant colour, nothing under the zero line.
        Assert.True(HasColorNear(bmp, chart.XToPx(41), chart.YToPx(15), chart.Theme.QuantTrace));
        Assert.False(HasColorNear(bmp, chart.XToPx(41), chart.YToPx(-15), chart.Theme.QuantTrace, radius: 3));
        // 65 is only a reference stick: drawn downward in the Secondary (second palette) colour.
        Assert.True(HasColorNear(bmp, chart.XToPx(65), chart.YToPx(-50), chart.Theme.Series(1)));
        Assert.False(HasColorNear(bmp, chart.XToPx(65), chart.YToPx(50), chart.Theme.Series(1), radius: 3));
        // The selected base peak (999 → 100 %) is drawn again in the selection colour, up to the top.
        Assert.True(HasColorNear(bmp, chart.XToPx(91), chart.YToPx(95), chart.Theme.SelectedPeakFill, radius: 0));
    }

    [Fact]
    public void Xy_chart_draws_lines_and_markers_as_each_series_kind_says()
    {
        var chart = new XyChart();
        chart.Series.Add(new ChartSeries { X = [0, 5, 10], Y = [0, 0, 0], Color = SKColors.Green, Kind = SeriesKind.Line, StrokeWidth = 3 });
        chart.Series.Add(new ChartSeries { X = [2, 8], Y = [10, 10], Color = SKColors.Blue, Kind = SeriesKind.Markers });
        chart.Series.Add(new ChartSeries { X = [1, 9], Y = [5, 5], Color = SKColors.Red, Kind = SeriesKind.LineAndMarkers, StrokeWidth = 3 });
        using var bmp = Render(chart);

        Assert.True(HasColorNear(bmp, chart.XToPx(2.5), chart.YToPx(0), SKColors.Green));
        Assert.False(HasColorNear(bmp, chart.XToPx(5), chart.YToPx(0) - 3, SKColors.Green, radius: 0));
        Assert.True(HasColorNear(bmp, chart.XToPx(2), chart.YToPx(10), SKColors.Blue));
        Assert.False(HasColorNear(bmp, chart.XToPx(5), chart.YToPx(10), SKColors.Blue, radius: 3));
        Assert.True(HasColorNear(bmp, chart.XToPx(5), chart.YToPx(5), SKColors.Red));
        Assert.True(HasColorNear(bmp, chart.XToPx(1), chart.YToPx(5) - 2.5f, SKColors.Red, radius: 0));
    }

    [Fact]
    public void Stability_curve_draws_mean_and_sigma_bands_from_zero()
    {
        var chart = new StabilityCurveChart();
        chart.Series.Add(new ChartSeries { X = [1, 2, 3, 4, 5, 6], Y = [100, 110, 90, 105, 95, 100], Kind = SeriesKind.LineAndMarkers });
        using var bmp = Render(chart);

        double sd = Math.Sqrt(50);
        Assert.True(chart.ViewYMin <= 0);
        Assert.True(chart.ViewYMax >= 100 + 3 * sd);
        float x = chart.XToPx(3.5);
        Assert.True(HasColorNear(bmp, x, chart.YToPx(100), chart.Theme.MutedForeground, tolerance: 30));
        // The σ lines are dashed: a window wider than one dash period always meets ink.
        Assert.True(HasColorNear(bmp, x, chart.YToPx(100 + sd), chart.Theme.PositiveIndicator, radius: 5, tolerance: 30));
        Assert.True(HasColorNear(bmp, x, chart.YToPx(100 - 3 * sd), chart.Theme.NegativeIndicator, radius: 5, tolerance: 30));
    }

    [Fact]
    public void Sample_chromatogram_fills_its_integrated_peak_and_labels_it()
    {
        var x = Enumerable.Range(0, 201).Select(i => i * 0.05).ToArray();
        var y = x.Select(v => 1000 * Math.Exp(-Math.Pow((v - 5) / 0.4, 2))).ToArray();
        var chart = new SampleChromatogramChart { ShowPeakFills = true, ShowPeakLabels = true };
        chart.Series.Add(new ChartSeries { X = x, Y = y, Role = SignalRole.Quant });
        chart.Peaks.Add(new PeakIntegration
        {
            BegX = 4, EndX = 6, BegBaseline = 0, EndBaseline = 0, Fill = PeakFillKind.Accepted, SeriesIndex = 0,
        });
        using var bmp = Render(chart);

        var inside = bmp.GetPixel((int)chart.XToPx(5), (int)chart.YToPx(300));
        Assert.True(inside.Green > inside.Red + 40 && inside.Green > inside.Blue + 40);
        var outside = bmp.GetPixel((int)chart.XToPx(1.5), (int)chart.YToPx(300));
        Assert.Equal(SKColors.White, outside);
        // The baseline of the automatic integration runs under the peak.
        Assert.True(HasColorNear(bmp, chart.XToPx(4.5), chart.YToPx(0), chart.Theme.AutoIntegration, radius: 2));
        // The label sits above the apex, in the plot's headroom.
        float apexY = chart.YToPx(1000);
        var plot = Plot(chart);
        Assert.True(apexY > plot.Top + 10);
        Assert.True(InkIn(bmp, new SKRect(chart.XToPx(5) - 80, plot.Top, chart.XToPx(5) + 80, apexY - 3)) > 20);
    }

    [Fact]
    public void Pointer_pan_rubber_band_wheel_and_double_click_change_the_view_and_the_drawing()
    {
        var chart = new XyChart();
        chart.Series.Add(new ChartSeries { X = [2, 5, 8], Y = [2, 5, 8], Color = SKColors.Blue, Kind = SeriesKind.Markers });
        Render(chart).Dispose();
        var plot = Plot(chart);
        var (x0, x1) = (chart.ViewXMin, chart.ViewXMax);
        int changes = 0;
        chart.Viewport.Changed += () => changes++;

        // Left drag on the X axis strip pans; the view notifies once, on release.
        var strip = XAxisStrip(chart);
        var start = new SKPoint(strip.MidX, strip.MidY);
        chart.OnPointerDown(start, ChartPointerButton.Left, false);
        chart.OnPointerMove(new SKPoint(start.X + 60, start.Y));
        Assert.Equal(0, changes);
        chart.OnPointerUp(new SKPoint(start.X + 60, start.Y), ChartPointerButton.Left);
        Assert.Equal(1, changes);
        double shift = 60 / plot.Width * (x1 - x0);
        Assert.Equal(x0 - shift, chart.ViewXMin, 6);
        using (var bmp = Render(chart))
            Assert.True(HasColorNear(bmp, chart.XToPx(5), chart.YToPx(5), SKColors.Blue));

        // Right drag on the plot zooms to the band.
        var a = new SKPoint(chart.XToPx(4), chart.YToPx(6));
        var b = new SKPoint(chart.XToPx(6), chart.YToPx(4));
        chart.OnPointerDown(a, ChartPointerButton.Right, false);
        chart.OnPointerMove(b);
        chart.OnPointerUp(b, ChartPointerButton.Right);
        Assert.True(chart.IsZoomed);
        Assert.Equal(4, chart.ViewXMin, 3);
        Assert.Equal(6, chart.ViewXMax, 3);
        using (var bmp = Render(chart))
        {
            Assert.True(HasColorNear(bmp, Plot(chart).MidX, Plot(chart).MidY, SKColors.Blue));
            Assert.False(HasColorNear(bmp, chart.XToPx(2), chart.YToPx(2), SKColors.Blue, radius: 3));
        }

        // Wheel up over the plot narrows both spans to 80 %.
        var center = new SKPoint(Plot(chart).MidX, Plot(chart).MidY);
        chart.OnMouseWheel(center, 120);
        Assert.Equal(1.6, chart.ViewXMax - chart.ViewXMin, 3);

        // A right double-click returns to the full range.
        chart.OnPointerDoubleClick(center, ChartPointerButton.Right);
        Assert.False(chart.IsZoomed);
        Assert.Equal((x0, x1), (chart.ViewXMin, chart.ViewXMax));
    }

    [Fact]
    public void Stack_shares_x_through_x_only_changes_and_fits_y_to_the_window()
    {
        // ChartStack itself is WPF; this is the WPF-free path it runs on: which axes a change
        // touched, the reset state, and the shared X zoom, scroll and Y fit.
        var chart = new XyChart();
        var series = new ChartSeries { X = [0, 2, 4, 6, 8, 10], Y = [0, 50, 10, 20, 30, 100] };
        chart.Series.Add(series);
        Render(chart).Dispose();
        var center = new SKPoint(Plot(chart).MidX, Plot(chart).MidY);
        var seen = new List<ChartViewAxes>();
        chart.Viewport.Changed += () => seen.Add(chart.Viewport.LastChangedAxes);

        chart.OnMouseWheel(center, 120, ctrl: true);
        chart.OnMouseWheel(center, 120);
        chart.OnPointerDoubleClick(center, ChartPointerButton.Right);
        Assert.Equal([ChartViewAxes.X, ChartViewAxes.Both, ChartViewAxes.Both], seen);
        Assert.False(chart.IsZoomed);

        Assert.Equal((2.5, 7.5), ChartStackScale.Zoom((0, 10), 0.5, (0, 10)));
        Assert.Equal((5, 10), ChartStackScale.Scroll((2.5, 7.5), 1, (0, 10)));
        // Only the points inside 3..7 (10 and 20) set Y: 5 % under, 20 % over.
        Assert.Equal((9.5, 22), ChartStackScale.FitY([series], 3, 7));
    }

    [Fact]
    public void Empty_charts_draw_their_frame_without_throwing()
    {
        ChartBase[] charts = [new SpectrumChart(), new XyChart(), new StabilityCurveChart(),
            new SampleChromatogramChart(), new AnalyteChromatogramChart()];
        foreach (var chart in charts)
        {
            using var bmp = Render(chart);
            var plot = Plot(chart);
            Assert.True(plot.Width > 100 && plot.Height > 100);
            Assert.True(InkIn(bmp, new SKRect(plot.Left, plot.Top - 1, plot.Right, plot.Top + 1)) >= plot.Width - 2);
            Render(chart, 4, 4).Dispose();
        }
    }
}
