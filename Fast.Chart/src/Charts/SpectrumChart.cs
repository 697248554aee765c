using System.Runtime.InteropServices;
using Fast.Chart.Core;
using Fast.Chart.Rendering;
using SkiaSharp;

namespace Fast.Chart.Charts;

/// <summary>Mass spectrum: vertical sticks over m/z, abundance in percent.</summary>
public sealed partial class SpectrumChart : ChartBase
{
    private const float HitTolerancePx = 5f;
    private const float ClickSlopPx = 4f;
    private const float LabelGapPx = 2f;
    private const float SelectedExtraWidth = 2f;

    public List<SpectrumStick> Sticks { get; } = new();

    /// <summary>Mirror sticks below the zero line — the library spectrum of a two-panel (spectrum vs library) view.</summary>
    public List<SpectrumStick> ReferenceSticks { get; } = new();

    public float StickWidth { get; set; } = 1.1f;
    public SpectrumAbundance Abundance { get; set; }
    public double MinMzPad { get; set; } = 5.0;
    public int MzLabelCount { get; set; }
    /// <summary>m/z of the highlighted stick, or <c>null</c> for none.</summary>
    public double? SelectedMz { get; set; }

    public event Action<SpectrumStick>? StickClicked;

    public bool IsMirrored => ReferenceSticks.Count > 0;

    private SKPoint? _pressPoint;
    private readonly List<SKRect> _labelRects = new();

    public SpectrumChart()
    {
        XAxis.Title = "m/z";
        YAxis.Title = "Rel. %";
    }

    public void Clear()
    {
        Sticks.Clear();
        ReferenceSticks.Clear();
        Markers.Clear();
        Indicators.Clear();
        SelectedMz = null;
        Invalidate();
    }

    /// <summary>Stick nearest to pointer x — below zero the mirrored reference set, so library sticks are clickable too.</summary>
    public SpectrumStick? StickAt(SKPoint p)
    {
        // A plot narrower than one pixel would blow up the tolerance division below, so there is
        // no hit.
        if (!PlotRect.Contains(p) || PlotRect.Width < 1f)
        {
            return null;
        }
        // Below the zero line of a mirrored view the pointer picks from the reference set,
        // otherwise from the main set. The same test decides the tooltip's pool, so both must stay
        // in step.
        var pool = CollectionsMarshal.AsSpan(IsMirrored && p.Y > YToPx(0) ? ReferenceSticks : Sticks);
        // The pixel tolerance is converted to m/z units for the current zoom. For example, 5 px
        // over a 500 m/z view that is 1000 px wide gives 2.5 m/z.
        var tolerance = HitTolerancePx * (ViewXMax - ViewXMin) / PlotRect.Width;
        var index = SpectrumLayout.Nearest(pool, PxToX(p.X), tolerance);
        return index < 0 ? null : pool[index];
    }

    protected override (double x0, double x1, double y0, double y1) ComputeFullRange()
    {
        var main = CollectionsMarshal.AsSpan(Sticks);
        var reference = CollectionsMarshal.AsSpan(ReferenceSticks);
        var (x0, x1) = FixedXRange
                ?? SpectrumLayout.MzRange(main, reference, Markers, MinMzPad);
        var (y0, y1) = FixedYRange
                ?? SpectrumLayout.AbundanceRange(MaxPercent(main, reference), IsMirrored);
        return (x0, x1, y0, y1);
    }

    /// <summary>A mirrored view has its zero line in the middle, so anchoring the plot there would keep it glued to the bottom edge.</summary>
    protected override bool AnchorZoomYAtViewMin => !IsMirrored;

    protected override void DrawContent(SKCanvas canvas)
    {
        var main = CollectionsMarshal.AsSpan(Sticks);
        var reference = CollectionsMarshal.AsSpan(ReferenceSticks);
        // Main and reference sticks are each scaled against their own base peak, so both halves
        // reach 100 % independently.
        var scalePos = SpectrumLayout.Scale(Abundance, SpectrumLayout.BasePeak(main));
        var scaleNeg = SpectrumLayout.Scale(Abundance, SpectrumLayout.BasePeak(reference));
        var baseline = YToPx(0);
        if (IsMirrored)
        {
            canvas.DrawLine(PlotRect.Left, baseline, PlotRect.Right, baseline, PaintCache.Stroke(Theme.AxisLine));
        }

        // Three passes in role emphasis order (overlay, data, quant/total); reference and main sticks
        // interleave within each pass.
        for (var pass = 0; pass < 3; pass++)
        {
            // The reference sticks get a negated scale, so they are drawn downward from the
            // baseline.
            DrawSticks(canvas, reference, -scaleNeg, baseline, pass);
            DrawSticks(canvas, main, scalePos, baseline, pass);
        }

        if (SelectedMz is { } mz)
        {
            DrawSelected(canvas, main, scalePos, baseline, mz);
            DrawSelected(canvas, reference, -scaleNeg, baseline, mz);
        }

        // The label rectangles are rebuilt on every draw. Indicator obstacle collection and label
        // overlap checks read this list after the labels are drawn.
        _labelRects.Clear();
        if (MzLabelCount > 0)
        {
            var mzFormat = SpectrumLayout.MzFormat(main, reference);
            using var labelFont = new SKFont(SKTypeface.Default, ResolvePeakLabelFontSize());
            DrawLabels(canvas, labelFont, main, scalePos, mzFormat);
            DrawLabels(canvas, labelFont, reference, -scaleNeg, mzFormat);
        }
    }

    protected override void CollectContentIndicatorObstacles(List<SKRect> obstacles)
        => obstacles.AddRange(_labelRects);

    protected override void OnPlotLeftDown(SKPoint p, bool ctrl)
        => _pressPoint = p;

    protected override void OnPlotLeftUp(SKPoint p)
    {
        // The press point is consumed before any early return, so a release without a matching
        // press never fires a click.
        var pressPoint = _pressPoint;
        _pressPoint = null;
        // A drag larger than the slop in either axis counts as a pan or zoom gesture, not a click.
        // The stick is resolved at the press point, not the release point.
        if (pressPoint is not { } press || Math.Abs(p.X - press.X) > ClickSlopPx || Math.Abs(p.Y - press.Y) > ClickSlopPx)
        {
            return;
        }
        if (StickAt(press) is { } stick)
        {
            StickClicked?.Invoke(stick);
        }
    }

    protected override ChartCursor PlotCursorHint(SKPoint p)
        => StickClicked is not null && StickAt(p) is not null ? ChartCursor.Hand : ChartCursor.Default;

    protected override bool TryGetHoverTooltip(SKPoint p, out string text, out SKPoint anchor, out TooltipPlacement placement)
    {
        text = string.Empty;
        anchor = p;
        placement = TooltipPlacement.NearPointer;
        if (StickAt(p) is not { } stick)
        {
            return false;
        }
        var mirrored = IsMirrored && p.Y > YToPx(0);
        var pool = CollectionsMarshal.AsSpan(mirrored ? ReferenceSticks : Sticks);
        // The tooltip percent is recomputed with the same scale as the drawing, so it matches the
        // stick height.
        var percent = stick.Abundance * SpectrumLayout.Scale(Abundance, SpectrumLayout.BasePeak(pool));
        var mz = Localization.Number(stick.Mz, SpectrumLayout.MzFormat(pool, default));
        var detail = $"m/z {mz}   {Localization.Number(percent, 1)} %";
        text = string.IsNullOrWhiteSpace(stick.Label) ? detail : $"{stick.Label}\n{detail}";
        // A mirrored view's tip points at the zero line, not at a stick top, so it floats by the cursor instead.
        if (!mirrored)
        {
            // The anchor is the stick top in data units. This holds only for the upper half, where
            // percent is positive.
            anchor = new SKPoint(XToPx(stick.Mz), YToPx(percent));
            placement = TooltipPlacement.BottomCenter;
        }
        return true;
    }

    private bool Overlaps(SKRect rect)
    {
        foreach (var label in _labelRects)
        {
            if (label.IntersectsWith(rect))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Sticks with a non-finite value, a zero or negative abundance, a zero scale, or an m/z
    /// outside the visible x window are skipped.
    /// </summary>
    private bool IsDrawable(in SpectrumStick stick, double scale)
        => double.IsFinite(stick.Mz) && double.IsFinite(stick.Abundance) && stick.Abundance > 0
            && scale != 0 && stick.Mz >= ViewXMin && stick.Mz <= ViewXMax;

    /// <summary>
    /// In percent mode both stick sets are scaled to a base peak of 100, which is the top. Outside
    /// it the sticks are drawn as given, so the larger of the two base peaks sets the top.
    /// </summary>
    private double MaxPercent(ReadOnlySpan<SpectrumStick> sticks, ReadOnlySpan<SpectrumStick> reference)
        => Abundance == SpectrumAbundance.Percent
            ? SpectrumLayout.FullScale
            : Math.Max(SpectrumLayout.BasePeak(sticks), SpectrumLayout.BasePeak(reference));

    /// <summary>
    /// The pass order sets the draw order. Overlay sticks come first and quant or total sticks come
    /// last, so the emphasised roles land on top.
    /// </summary>
    private static int DrawPass(SignalRole role) => role switch
    {
        SignalRole.Overlay => 0,
        SignalRole.Quant or SignalRole.Total => 2,
        _ => 1,
    };
}

/// <summary>Pure mass-axis and abundance geometry shared by the renderer and its tests.</summary>
internal static partial class SpectrumLayout
{
    public const double FullScale = 100;
    public const double Headroom = 8;
    public const double MzPadFraction = 0.08;
    public const double SingleMzPadFraction = 0.05;

    public static double Scale(SpectrumAbundance mode, double basePeak)
        => mode == SpectrumAbundance.Percent ? basePeak > 0 ? FullScale / basePeak : 0 : 1;

    /// <summary>m/z bounds over the stick span — computed, never a fixed lower bound, so low-m/z peaks stay visible — plus reference markers and a padding that keeps a single-mass axis from collapsing.</summary>
    public static (double Min, double Max) MzRange(
            System.ReadOnlySpan<SpectrumStick> sticks,
            System.ReadOnlySpan<SpectrumStick> reference,
            IReadOnlyList<ChartMarker> markers,
            double minPad)
    {
        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        Include(sticks, ref min, ref max);
        Include(reference, ref min, ref max);
        for (var i = 0; i < markers.Count; i++)
        {
            var x = markers[i].X;
            if (double.IsFinite(x))
            {
                min = Math.Min(min, x);
                max = Math.Max(max, x);
            }
        }
        // When there are no finite sticks or markers, min stays above max and the axis falls back
        // to 0..1.
        if (min > max)
        {
            return (0, 1);
        }
        // The span is padded by 8 %, but never less than minPad. A single mass uses 5 % of its
        // value instead. For example, the span 50..450 with minPad 5 gives a pad of 32, so the
        // axis runs 18..482.
        var pad = max > min ? Math.Max(minPad, (max - min) * MzPadFraction) : Math.Max(minPad, Math.Abs(min) * SingleMzPadFraction);
        // With a non-positive minPad and a single mass at 0, the pad would be zero. The 0.5
        // fallback keeps the axis from collapsing.
        if (pad <= 0)
        {
            pad = 0.5;
        }
        return (min - pad, max + pad);
    }

    public static (double Min, double Max) AbundanceRange(double maxPercent, bool mirrored)
    {
        // The top is at least 100 plus 8 of headroom, for example 108. A larger or non-finite
        // maxPercent is handled here, and the mirrored view is symmetric, -108..108.
        var top = Math.Max(FullScale, double.IsFinite(maxPercent) ? maxPercent : 0) + Headroom;
        return (mirrored ? -top : 0, top);
    }

    /// <summary>Integer masses read as "691", fractional data with up to four decimals.</summary>
    public static string MzFormat(System.ReadOnlySpan<SpectrumStick> sticks, System.ReadOnlySpan<SpectrumStick> reference)
        => IsNominal(sticks) && IsNominal(reference) ? "0" : "0.####";
}
