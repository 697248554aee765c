using Fast.Chart.Rendering;
using SkiaSharp;

namespace Fast.Chart.Charts;

public sealed partial class SpectrumChart
{
    /// <summary>Appends one stick per (m/z, abundance) pair to <see cref="Sticks"/>.</summary>
    public SpectrumChart AddSticks(double[] mz, double[] abundance, SignalRole role = SignalRole.Quant)
    {
        Add(Sticks, mz, abundance, role);
        return this;
    }

    /// <summary>Appends mirrored sticks, drawn downward under the zero line.</summary>
    public SpectrumChart AddReferenceSticks(double[] mz, double[] abundance, SignalRole role = SignalRole.Quant)
    {
        Add(ReferenceSticks, mz, abundance, role);
        return this;
    }

    void Add(List<SpectrumStick> target, double[] mz, double[] abundance, SignalRole role)
    {
        ArgumentNullException.ThrowIfNull(mz);
        ArgumentNullException.ThrowIfNull(abundance);
        int n = Math.Min(mz.Length, abundance.Length);
        for (int i = 0; i < n; i++)
            // Primary and Secondary take the first and second palette colours; the other roles
            // have their own colour and ignore the cycle index.
            target.Add(new SpectrumStick(mz[i], abundance[i]) { Role = role, CycleIndex = (int)role });
        Invalidate();
    }

    /// <summary>The sticks whose role belongs to <paramref name="pass"/>, from the baseline to abundance × scale.</summary>
    void DrawSticks(SKCanvas canvas, ReadOnlySpan<SpectrumStick> sticks, double scale, float baseline, int pass)
    {
        foreach (ref readonly var s in sticks)
        {
            if (DrawPass(s.Role) != pass || !IsDrawable(s, scale)) continue;
            float x = XToPx(s.Mz);
            var color = ResolveRoleColor(s.Role, s.CycleIndex, s.Color);
            var width = s.StrokeWidth > 0 ? s.StrokeWidth : StickWidth;
            canvas.DrawLine(x, baseline, x, YToPx(s.Abundance * scale), PaintCache.Stroke(color, width, s.Dashed));
        }
    }

    /// <summary>The stick at <paramref name="mz"/> again, wider and in the selection colour.</summary>
    void DrawSelected(SKCanvas canvas, ReadOnlySpan<SpectrumStick> sticks, double scale, float baseline, double mz)
    {
        if (PlotRect.Width < 1f) return;
        var index = SpectrumLayout.Nearest(sticks, mz, HitTolerancePx * (ViewXMax - ViewXMin) / PlotRect.Width);
        if (index < 0 || !IsDrawable(sticks[index], scale)) return;
        var s = sticks[index];
        float x = XToPx(s.Mz);
        var width = (s.StrokeWidth > 0 ? s.StrokeWidth : StickWidth) + SelectedExtraWidth;
        canvas.DrawLine(x, baseline, x, YToPx(s.Abundance * scale), PaintCache.Stroke(Theme.SelectedPeakFill, width));
    }

    /// <summary>
    /// Labels the <see cref="MzLabelCount"/> tallest visible sticks, tallest first, above the stick
    /// (below it for the mirrored set); a label that would overlap one already placed or leave the
    /// plot is skipped. A stick's own label replaces its m/z.
    /// </summary>
    void DrawLabels(SKCanvas canvas, SKFont font, ReadOnlySpan<SpectrumStick> sticks, double scale, string mzFormat)
    {
        var order = new List<int>(sticks.Length);
        for (int i = 0; i < sticks.Length; i++)
            if (IsDrawable(sticks[i], scale)) order.Add(i);
        var copy = sticks.ToArray();
        order.Sort((a, b) => copy[b].Abundance.CompareTo(copy[a].Abundance));

        using var paint = new SKPaint { IsAntialias = true, Color = Theme.Foreground };
        var m = font.Metrics;
        int drawn = 0;
        foreach (var i in order)
        {
            if (drawn >= MzLabelCount) break;
            var s = copy[i];
            var text = string.IsNullOrWhiteSpace(s.Label) ? Localization.Number(s.Mz, mzFormat) : s.Label;
            float w = font.MeasureText(text), h = m.Descent - m.Ascent;
            float x = XToPx(s.Mz), tip = YToPx(s.Abundance * scale);
            float top = scale > 0 ? tip - LabelGapPx - h : tip + LabelGapPx;
            var rect = new SKRect(x - w / 2, top, x + w / 2, top + h);
            if (!PlotRect.Contains(rect) || Overlaps(rect)) continue;
            canvas.DrawText(text, x, top - m.Ascent, SKTextAlign.Center, font, paint);
            _labelRects.Add(rect);
            drawn++;
        }
    }
}

internal static partial class SpectrumLayout
{
    /// <summary>Index of the stick nearest to <paramref name="mz"/> within <paramref name="tol"/>, or −1.</summary>
    public static int Nearest(ReadOnlySpan<SpectrumStick> sticks, double mz, double tol)
    {
        int best = -1;
        double bestD = double.PositiveInfinity;
        for (int i = 0; i < sticks.Length; i++)
        {
            double d = Math.Abs(sticks[i].Mz - mz);
            if (d <= tol && d < bestD) { best = i; bestD = d; }
        }
        return best;
    }

    /// <summary>The largest finite abundance, or 0 for none.</summary>
    public static double BasePeak(ReadOnlySpan<SpectrumStick> sticks)
    {
        double max = 0;
        foreach (ref readonly var s in sticks)
            if (double.IsFinite(s.Abundance) && s.Abundance > max) max = s.Abundance;
        return max;
    }

    /// <summary>Widens [min, max] to every finite m/z.</summary>
    public static void Include(ReadOnlySpan<SpectrumStick> sticks, ref double min, ref double max)
    {
        foreach (ref readonly var s in sticks)
        {
            if (!double.IsFinite(s.Mz)) continue;
            min = Math.Min(min, s.Mz);
            max = Math.Max(max, s.Mz);
        }
    }

    /// <summary>True when every finite m/z is a whole number.</summary>
    public static bool IsNominal(ReadOnlySpan<SpectrumStick> sticks)
    {
        foreach (ref readonly var s in sticks)
            if (double.IsFinite(s.Mz) && Math.Abs(s.Mz - Math.Round(s.Mz)) > 1e-9) return false;
        return true;
    }
}
