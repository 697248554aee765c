/*
 * Plots one response value per injection with horizontal guide lines for the mean and ±1, ±2 and
 * ±3 standard deviations. All the statistics come from the first series only, and `Stats` is
 * recomputed in each of range computation, band drawing and hit testing rather than cached. The y
 * range is widened so the ±3σ lines fit, and can optionally be pulled down to zero. Drawing puts
 * the bands behind the series lines and markers, and the hover text gives each point's distance
 * from the mean in σ.
 */
using Fast.Chart.Rendering;
using SkiaSharp;

namespace Fast.Chart.Charts;

/// <summary>Response per injection with mean/SD guide bands.</summary>
public sealed class StabilityCurveChart : ChartBase
{
    public bool ShowStdDevLines { get; set; } = true;
    public bool ShowMeanLine { get; set; } = true;
    public bool AutoZoomFromZero { get; set; } = true;

    public StabilityCurveChart()
    {
        XAxis.Title = "Injection";
        YAxis.Title = "Response";
        YAxis.LabelStyle = AxisLabelStyle.ScientificMantissa;
    }

    /// <summary>
    /// Gives the mean and the sample standard deviation (n − 1 divisor) of the first series' Y
    /// values. The divisor is clamped to at least 1, so a single point gives SD 0. Example: Y = 2,
    /// 4, 6 gives mean 4, squared deviations summing to 8, and SD √(8/2) = 2. With no series or no
    /// points it returns (0, 0).
    /// </summary>
    private (double Mean, double Sd) Stats()
    {
        var s = Series.FirstOrDefault();
        if (s is null || s.Count == 0)
        {
            return (0, 0);
        }
        var n = s.Count;
        var mean = 0.0;
        for (var i = 0; i < n; i++)
        {
            mean += s.Y[i];
        }
        mean /= n;
        var sq = 0.0;
        for (var i = 0; i < n; i++)
        {
            var d = s.Y[i] - mean;
            sq += d * d;
        }
        return (mean, Math.Sqrt(sq / Math.Max(1, n - 1)));
    }

    protected override (double x0, double x1, double y0, double y1) ComputeFullRange()
    {
        var r = base.ComputeFullRange();
        var x0 = r.x0;
        var x1 = r.x1;
        var y0 = r.y0;
        var y1 = r.y1;
        // A fixed Y range bypasses both adjustments, so guide lines outside it are simply not
        // drawn.
        if (FixedYRange is null)
        {
            if (ShowStdDevLines)
            {
                var (mean, sd) = Stats();
                // ±3.4 SD keeps the outermost ±3σ lines inside the range with some room to spare,
                // since `Band` skips any line that maps outside the plot rectangle.
                y0 = Math.Min(y0, mean - 3.4 * sd);
                y1 = Math.Max(y1, mean + 3.4 * sd);
            }
            if (AutoZoomFromZero)
            {
                // This only lowers the bottom bound to 0. Data that already goes negative keeps
                // its own lower bound.
                y0 = Math.Min(0, y0);
            }
        }
        return (x0, x1, y0, y1);
    }

    protected override void DrawContent(SKCanvas canvas)
    {
        if (ShowStdDevLines || ShowMeanLine)
        {
            DrawBands(canvas);
        }
        foreach (var s in Series!)
        {
            var color = ResolveSeriesColor(s);
            if (s.Kind != SeriesKind.Markers)
            {
                DrawSeriesLine(canvas, s, color, s.StrokeWidth, s.Dashed);
            }
            if (s.Kind != SeriesKind.Line)
            {
                DrawMarkers(canvas, s, color, 3.5f);
            }
        }
    }

    private void DrawBands(SKCanvas canvas)
    {
        var (mean, sd) = Stats();
        // With no spread and no mean line there is nothing to draw, so the font and paints are
        // never created.
        if (sd <= 0 && !ShowMeanLine)
        {
            return;
        }
        using var font = new SKFont(SKTypeface.Default, FontSize - 2);
        using var line = new SKPaint { IsAntialias = false, Style = SKPaintStyle.Stroke, StrokeWidth = 1 };
        using var text = new SKPaint { IsAntialias = true };
        // Reuses the shared line and text paints for every band. Each label is right-aligned 4 px
        // inside the plot's right edge and 3 px above its line.
        void Band(double y, SKColor color, string label, bool dashed)
        {
            var py = YToPx(y);
            if (py < PlotRect.Top || py > PlotRect.Bottom)
            {
                return;
            }
            line.Color = color;
            line.PathEffect = dashed ? PaintCache.Dash : null;
            canvas.DrawLine(PlotRect.Left, py, PlotRect.Right, py, line);
            text.Color = color;
            canvas.DrawText(label, PlotRect.Right - 4, py - 3, SKTextAlign.Right, font, text);
        }
        if (ShowMeanLine)
        {
            Band(mean, Theme.MutedForeground, "x̄", dashed: false);
        }
        if (ShowStdDevLines && sd > 0)
        {
            var cPos = Theme.PositiveIndicator;
            // The ±2σ lines use the halfway blend of the positive and negative indicator colours,
            // between the ±1σ and ±3σ colours.
            var cMid = ChartTheme.Blend(Theme.PositiveIndicator, Theme.NegativeIndicator, 0.5);
            var cNeg = Theme.NegativeIndicator;
            Band(mean + sd, cPos, "+1σ", dashed: true);
            Band(mean - sd, cPos, "-1σ", dashed: true);
            Band(mean + 2 * sd, cMid, "+2σ", dashed: true);
            Band(mean - 2 * sd, cMid, "-2σ", dashed: true);
            Band(mean + 3 * sd, cNeg, "+3σ", dashed: true);
            Band(mean - 3 * sd, cNeg, "-3σ", dashed: true);
        }
    }

    protected override string? HitTest(SKPoint hp)
    {
        var s = Series.FirstOrDefault();
        if (s is null)
        {
            return null;
        }
        for (var i = 0; i < s.Count; i++)
        {
            var px = XToPx(s.X[i]);
            var py = YToPx(s.Y[i]);
            // Uses a 6 px square box rather than a distance, and the first point in index order
            // wins. When SD is 0 the z value is reported as 0 instead of dividing by zero.
            if (Math.Abs(hp.X - px) <= 6f && Math.Abs(hp.Y - py) <= 6f)
            {
                var (mean, sd) = Stats();
                var z = sd > 0 ? (s.Y[i] - mean) / sd : 0;
                return $"{Localization.Translate("Injection", LocalizedField.Label)} {Localization.Number(s.X[i], 0)}\nY: {Localization.AxisNumber(s.Y[i], 2)}\n{Localization.Number(z, 2)} σ";
            }
        }
        return null;
    }
}
