using System.Runtime.CompilerServices;
using System.Windows.Input;
using Fast.Chart.Core;
using Fast.Chart.Rendering;
using SkiaSharp;

namespace Fast.Chart.Charts;

/// <summary>
/// Chromatogram chart: identified signals with integrated peak fills and baselines,
/// retention-time guides, an area threshold line and selected-analyte markers.
/// Ctrl+drag or plain drag creates a manual integration; dragging the begin/end ticks
/// adjusts an existing integration; double-click restores the automatic integration.
/// The original auto integration is shown as a dashed overlay when
/// <see cref="ShowOriginalAutoOverlay"/> is enabled.
/// </summary>
public abstract class ChromatogramChart : ChartBase
{
    public const double AcceptedPeakYMultiple = 2d;

    List<PeakIntegration> _peaks = new();
    List<TimeBand> _timeBands = new();
    bool _showIntegration = true;
    bool _showIntegrationEndpointMarkers = true;
    bool _showOriginalAutoOverlay = true;
    bool _controlStartsBaseline = true; // analyte baseline: Ctrl+drag then End adjust before box select
    bool _showPeakFills = true;         // hide auto/alternates/unselected during algorithm-test playback
    bool _avoidPeakLabelOverlap = true;
    PeakLabelContent _peakLabelFields = PeakLabelContent.Area | PeakLabelContent.Rt;
    List<double> _selectedAnalyteMarkerRts = new();
    bool _allowManualIntegration = true;
    object? _highlightedTag;
    readonly List<(PeakIntegration Peak, SKRect Rect)> _peakLabelHits = new();

    // Active editing state.
    enum EditMode { None, NewBaseline, MoveBegin, MoveEnd }
    EditMode _edit = EditMode.None;
    int _editPeak = -1;                 // PeakIntegration index being edited
    double _newBegX, _newBegY, _newEndX, _newEndY; // new baseline gesture endpoints
    bool _ctrlGesture;                  // gesture started from ctrl+drag (split on single click)
    bool _boxGesture;                   // Ctrl+drag escaped auto-snap (Int Set points)
    double? _ctrlSplitPreviewX;         // Ctrl+hover preview in plot coordinates
    PeakIntegration[]? _autoSnapshot;   // auto peaks before manual edits (double-click reset)
    const float MarkerHitTolerancePx = 6f;

    readonly record struct PlacedPeakLabel(
        PeakIntegration Peak,
        SKRect Rect,
        string[] Lines,
        float ApexPx,
        float ApexPy,
        bool NeedsLeader,
        float ContentW,
        float ContentH,
        float AttachPx,
        float AttachPy);

    readonly record struct PeakLabelCandidate(
        PeakIntegration Peak,
        ChartSeries Series,
        double ApexX,
        double ApexY,
        float Px,
        float Py,
        double Area);

    protected ChromatogramChart()
    {
        YAxis.LabelStyle = AxisLabelStyle.ScientificMantissa;
    }

    protected override bool AnchorZoomYAtViewMin => true;

    /// <summary>Integrated peak overlays (fill + baseline). Assigned by the owning chart.</summary>
    public List<PeakIntegration> Peaks => _peaks;
    public List<TimeBand> TimeBands => _timeBands;
    public bool ShowIntegration { get => _showIntegration; set => _showIntegration = value; }

    /// <summary>
    /// When false, the begin/end tick markers of an integration are hidden. The fill and
    /// baseline still render so the user can see the integration extents.
    /// </summary>
    public bool ShowIntegrationEndpointMarkers { get => _showIntegrationEndpointMarkers; set => _showIntegrationEndpointMarkers = value; }

    /// <summary>
    /// When false, the dashed original auto-integration overlay is suppressed. The
    /// manual integration uses a separate path and is unaffected.
    /// </summary>
    public bool ShowOriginalAutoOverlay { get => _showOriginalAutoOverlay; set => _showOriginalAutoOverlay = value; }

    /// <summary>
    /// When true (default), Result chromatograms start a new manual baseline on Ctrl+click
    /// before box selection. When false, plain drag and Shift+drag select; Ctrl+drag does not.
    /// </summary>
    public bool ControlStartsBaseline { get => _controlStartsBaseline; set => _controlStartsBaseline = value; }

    /// <summary>
    /// When false, filled peak rectangles are not drawn (algorithm-test playback); integration
    /// edges can still show if enabled.
    /// </summary>
    public bool ShowPeakFills { get => _showPeakFills; set => _showPeakFills = value; }

    /// <summary>
    /// When true, peak text that would overlap other labels, apex markers or the trace is
    /// moved to alternative positions. When false, labels may overlap in dense RT windows.
    /// </summary>
    public bool AvoidPeakLabelOverlap { get => _avoidPeakLabelOverlap; set => _avoidPeakLabelOverlap = value; }

    /// <summary>
    /// Which fields (checkbox style) appear in the peak text above each peak. Default
    /// is Area + RT. Drive from the chart attributes popup.
    /// </summary>
    public PeakLabelContent PeakLabelFields { get => _peakLabelFields; set => _peakLabelFields = value; }

    /// <summary>
    /// Optional peak label builder. An empty label falls back to <see cref="PeakLabelFields"/>.
    /// </summary>
    public Func<PeakIntegration, string>? PeakLabelResolver { get; set; }

    /// <summary>
    /// Selected analyte RT markers. Rendered as small triangles on the X axis plus per-RT
    /// guide lines. Independent from <see cref="ShowPeakLabels"/> because these describe the
    /// selected analyte rather than every peak's text metric.
    /// </summary>
    public List<double> SelectedAnalyteMarkerRts => _selectedAnalyteMarkerRts;

    /// <summary>
    /// When false, result/detail chromatograms do not expose manual integration gestures
    /// (Ctrl+drag, peak time selection, etc.). Analyte Edit keeps them on.
    /// </summary>
    public bool AllowManualIntegration { get => _allowManualIntegration; set => _allowManualIntegration = value; }

    public bool ZoomAcceptedPeak { get; set; }
    public bool RangeSelectionMode { get; set; }
    public bool ShowPeakLabels { get; set; }
    public bool LabelSelectedPeakOnly { get; set; }
    public int PeakLabelRotation { get; set; }
    public bool ShowExpectedRtLine { get; set; }
    public bool ShowAreaThresholdLine { get; set; }
    public double? AreaThresholdY { get; set; }
    public bool IgnoreAreaThresholdForZoom { get; set; }
    public bool ShowRtRecognitionWindow { get; set; }
    public double? CorrectedExpectedRt { get; set; }
    public double? RtRecognitionWindow { get; set; }
    public bool ShowSelectedAnalyteArrow { get; set; }
    public bool ShowSelectedAnalyteRtLine { get; set; }
    public bool HighlightPeakOnHover { get; set; }

    /// <summary>Tag of a peak to highlight from outside (e.g. a mirrored cursor in another cell).</summary>
    public object? HighlightedTag
    {
        get => _highlightedTag;
        set
        {
            if (_highlightedTag == value) return;
            _highlightedTag = value;
            Invalidate();
        }
    }

    public bool SelectionWasBox { get; private set; }
    public bool SelectionAdds { get; private set; }
    public IntegrationGesture LastGesture { get; private set; }

    /// <summary>Fired when a manual integration is committed (created or moved), for syncing with results.</summary>
    public event Action<PeakIntegration>? ManualIntegrationCommitted;

    /// <summary>Fired when a blank Ctrl+click splits the chromatogram into two selected peaks.</summary>
    public event Action<double>? PeakSplitCommitted;

    /// <summary>Fired on double-click; consumer re-runs the algorithm to restore auto integration.</summary>
    public event Action? IntegrationResetCommitted;

    /// <summary>
    /// Fired when the user plain-clicks inside the peak-selection band at the top of the
    /// plot, or clicks a peak without dragging. Receives an X in data units; Analyte
    /// Edit uses this to move the selection marker to the peak whose RT is closest.
    /// </summary>
    public event Action<double>? PeakSelectCommitted;

    /// <summary>Fired on a plain click without a drag, with the clicked RT.</summary>
    public event Action<double>? TimePicked;

    /// <summary>
    /// Restores the auto baseline if edits are in progress. Call when switching peaks/channels
    /// during algorithm tests so the next drag does not snap to a stale manual snapshot.
    /// </summary>
    public void ResetIntegrationEditSession()
    {
        _autoSnapshot = null;
        _edit = EditMode.None;
        _editPeak = -1;
        _ctrlSplitPreviewX = null;
    }

    public void RefreshPeakLabel(PeakIntegration peak)
    {
        if (PeakLabelResolver is null) return;
        peak.Label = PeakLabelResolver(peak);
    }

    /// <summary>
    /// Full range: X spans the first and last sample of every series (or FixedXRange), and Y covers
    /// signals and peak apexes inside that X window, plus padding, label headroom and the threshold
    /// line.
    /// </summary>
    protected override (double x0, double x1, double y0, double y1) ComputeFullRange()
    {
        double xMin = double.MaxValue, xMax = double.MinValue;
        foreach (var s in Series)
        {
            int n = s.Count;
            if (n == 0) continue;
            xMin = Math.Min(xMin, s.X[0]);
            xMax = Math.Max(xMax, s.X[n - 1]);
        }
        // No series has any samples, so fall back to a unit X span instead of leaving
        // MaxValue/MinValue.
        if (xMin > xMax) { xMin = 0; xMax = 1; }

        // The fixed X range overrides the data extent before Y is scanned, so only samples inside
        // the fixed window shape the Y span.
        if (FixedXRange is { } fx) { xMin = fx.min; xMax = fx.max; }

        double yMin = double.MaxValue, yMax = double.MinValue;
        foreach (var s in Series)
        {
            int n = s.Count;
            for (int i = 0; i < n; i++)
            {
                double x = s.X[i]; if (x < xMin || x > xMax) continue;
                if (s.Y[i] < yMin) yMin = s.Y[i];
                if (s.Y[i] > yMax) yMax = s.Y[i];
            }
        }
        foreach (var p in _peaks)
        {
            // Original auto integration may extend beyond the fixed retention window but
            // must never stretch the chromatogram Y span itself.
            if (p.IsOriginalAutoOverlay) continue;
            // A peak completely outside the X window contributes nothing; a peak that only partly
            // overlaps still contributes its baseline and apex.
            if (p.EndX < xMin || p.BegX > xMax) continue;
            // Baselines can sit below the trace minimum in view, so they widen yMin to keep
            // baseline lines visible.
            yMin = Math.Min(yMin, Math.Min(p.BegBaseline, p.EndBaseline));
            var s = PeakSeries(p);
            if (s is not null)
            {
                var (_, apexY) = FindApex(s, p);
                yMax = Math.Max(yMax, apexY);
            }
        }
        // Nothing contributed a Y value, so use a 0..1 span.
        if (yMin > yMax) { yMax = 1; yMin = 0; }
        // The threshold is folded in here so the padding below is computed from a span that
        // already contains it; it is applied again at the end because padding and FixedYRange can
        // move the limits.
        IncludeAreaThresholdInYRange(ref yMin, ref yMax);
        if (FixedYRange is { } fy) { yMin = fy.min; yMax = fy.max; }
        else
        {
            // Normal views end slightly above the apex. The accepted-peak zoom stops
            // exactly at the accepted-peak headroom cap.
            if (ZoomAcceptedPeak &&
                TryGetAcceptedPeakYWindow(xMin, xMax, out var acceptedPeak, out double acceptedLowest, out double acceptedApex) &&
                TryAcceptedPeakYRange(acceptedLowest, acceptedApex, out _, out double acceptedYMax) &&
                HasOtherSignalYAbove(acceptedPeak!, xMin, xMax, acceptedYMax))
            {
                // Reserve 5% of the final span below the lowest point. Example: lowest 0, cap 200
                // gives span 210.53, yMin -10.53 and yMax 200.
                double acceptedSpan = (acceptedYMax - acceptedLowest) / 0.95;
                yMin = acceptedLowest - 0.05 * acceptedSpan;
                yMax = acceptedYMax;
            }
            else
            {
                double baseYMin = yMin;
                double baseYMax = yMax;
                // Compact cells get more headroom (8% instead of 5%).
                double padFactor = IsCompactCell ? 0.08 : 0.05;
                double headroom = (baseYMax - baseYMin) * padFactor;
                // A flat signal gives a zero span, so pad by 5% of |yMax| with a floor of 0.5.
                // Example: a constant 0 signal gives yMax 0.5.
                if (headroom <= 0) headroom = Math.Max(Math.Abs(baseYMax) * 0.05, 0.5);
                yMax = baseYMax + headroom;
                // Include peak text before converting vertical headroom into
                // the bottom-anchored Y span, so tall labels cannot fall outside the plot.
                if (ShowPeakLabels)
                {
                    double plotHeight = EstimatePlotHeight();
                    float fontSize = ResolvePeakLabelFontSize();
                    double baseSpan = yMax - baseYMin;
                    foreach (var p in _peaks)
                    {
                        if (p.IsOriginalAutoOverlay) continue;
                        if (p.EndX < xMin || p.BegX > xMax) continue;
                        var s = PeakSeries(p);
                        if (s is null) continue;
                        var (_, apexY) = FindApex(s, p);
                        // Headroom for two label lines. It depends on plot height and font size
                        // because the label height is fixed in pixels and has to be converted to
                        // data units.
                        double labelHeadroom = PeakMetrics.LabelMarginY(baseSpan, plotHeight, fontSize, 2, 1.15, 6.0);
                        if (IsCompactCell)
                        {
                            // Compact cells add one extra line's margin and then scale the total
                            // by 15%, because labels there take up a larger share of the small
                            // plot.
                            labelHeadroom += PeakMetrics.LabelMarginY(baseSpan, plotHeight, fontSize, 1, 1.15, 2.0);
                            labelHeadroom *= 1.15;
                        }
                        yMax = Math.Max(yMax, apexY + labelHeadroom);
                    }
                }
                // The plot is anchored at the bottom: the upper part is 95% of the span and 5% is
                // inset below baseYMin. Example: baseYMin 0 and yMax 95 give span 100, yMin -5 and
                // yMax 95.
                double lower = baseYMin;
                double upper = (yMax - lower) / 0.95;
                double bottomInset = 0.05 * upper;
                yMin = lower - bottomInset;
                yMax = yMin + upper;
            }
        }
        IncludeAreaThresholdInYRange(ref yMin, ref yMax);
        // A single sample or a zero-width fixed range would make the X axis degenerate, so widen
        // it to one unit.
        if (xMax - xMin < 1e-12) { xMin -= 0.5; xMax += 0.5; }
        return (xMin, xMax, yMin, yMax);
    }

    /// <summary>
    /// Extends the Y limits to include the threshold line, but only when the line is shown, not
    /// excluded from zoom, and finite.
    /// </summary>
    void IncludeAreaThresholdInYRange(ref double yMin, ref double yMax)
    {
        if (IgnoreAreaThresholdForZoom) return;
        if (!ShowAreaThresholdLine) return;
        if (AreaThresholdY is not { } threshold || !double.IsFinite(threshold))
            return;
        if (threshold > yMax) yMax = threshold;
        if (threshold < yMin) yMin = threshold;
    }

    // Baseline/peak editing acts on the analyte series (Quant). Fall back to first.
    int TargetSeriesIndex()
    {
        for (int i = 0; i < Series.Count; i++)
            if (Series[i].Role == SignalRole.Quant || Series[i].Role == SignalRole.Total) return i;
        return Series.Count > 0 ? 0 : -1;
    }

    ChartSeries? TargetSeries()
    {
        int i = TargetSeriesIndex();
        return i < 0 ? null : Series[i];
    }

    /// <summary>
    /// A baseline point is never placed above the trace at that X; the pointer Y is capped at the
    /// interpolated signal value.
    /// </summary>
    double ClampBaselineY(ChartSeries s, double x, double pointerY)
        => Math.Min(pointerY, InterpolateY(s, x));

    bool ValidPeak(int i) => i >= 0 && i < _peaks.Count;

    // ---------------------- hit-testing ----------------------

    void EnsureSnapshot()
    {
        if (_autoSnapshot is null)
            _autoSnapshot = _peaks.Select(ClonePeak).ToArray();
    }

    /// <summary>
    /// Deep copy of the persisted fields. MarkerColor is not copied, so clones carry no apex
    /// marker.
    /// </summary>
    static PeakIntegration ClonePeak(PeakIntegration s) => new()
    {
        BegX = s.BegX, EndX = s.EndX, BegBaseline = s.BegBaseline, EndBaseline = s.EndBaseline,
        Kind = s.Kind, Fill = s.Fill, FillColor = s.FillColor, IsOriginalAutoOverlay = s.IsOriginalAutoOverlay,
        SeriesIndex = s.SeriesIndex, Label = s.Label, Tag = s.Tag
    };

    /// <summary>
    /// After dragging a begin past an end, swap both X and baseline so BegX &lt;= EndX while each
    /// baseline stays with its X.
    /// </summary>
    static void NormalizePeak(PeakIntegration pk)
    {
        if (pk.BegX > pk.EndX)
        {
            (pk.BegX, pk.EndX) = (pk.EndX, pk.BegX);
            (pk.BegBaseline, pk.EndBaseline) = (pk.EndBaseline, pk.BegBaseline);
        }
    }

    /// <summary>Returns (peakIndex, isBeginMarker) for a draggable tick near the pointer.</summary>
    (int peak, bool isBegin)? FindMarker(SKPoint p)
    {
        // bestD starts above the tolerance so the first marker within tolerance always wins. best
        // -1 means no hit.
        float tol = MarkerHitTolerancePx, bestD = tol + 1; int best = -1; bool isBegin = false;
        int bestRank = int.MinValue;
        double cursorX = PxToX(p.X);

        // A Begin marker and its shared End marker may coincide at this zoom.
        // Rank inclusive-to-exclusive intervals so a Begin point between two
        // coincident markers selects Begin while the next segment edit selects End.
        for (int i = 0; i < _peaks.Count; i++)
        {
            var pk = _peaks[i];
            if (pk.IsOriginalAutoOverlay) continue;
            if (!IsEditablePeak(pk)) continue;
            float dLead = Dist(p, XToPx(pk.BegX), YToPx(pk.BegBaseline));
            if (dLead <= tol)
            {
                int rank = MarkerOwnershipRank(cursorX, pk.BegX, pk.EndX, true);
                // Distances within 0.75 px count as a tie and are decided by ownership rank, then
                // by distance. A clearly closer marker (by more than 0.75 px) always wins.
                if (best < 0 || dLead < bestD - 0.75f ||
                    (dLead <= bestD + 0.75f && (rank > bestRank || (rank == bestRank && dLead < bestD))))
                {
                    best = i; isBegin = true; bestD = dLead; bestRank = rank;
                }
            }
            float dTrail = Dist(p, XToPx(pk.EndX), YToPx(pk.EndBaseline));
            if (dTrail <= tol)
            {
                int rank = MarkerOwnershipRank(cursorX, pk.BegX, pk.EndX, false);
                if (best < 0 || dTrail < bestD - 0.75f ||
                    (dTrail <= bestD + 0.75f && (rank > bestRank || (rank == bestRank && dTrail < bestD))))
                {
                    best = i; isBegin = false; bestD = dTrail; bestRank = rank;
                }
            }
        }
        // Index into _peaks and whether the begin tick was hit, or null when no editable tick lies
        // within MarkerHitTolerancePx.
        return best < 0 ? null : (best, isBegin);

        static float Dist(SKPoint q, float x, float y)
        {
            float dx = q.X - x;
            float dy = q.Y - y;
            return MathF.Sqrt(dx * dx + dy * dy);
        }
    }

    /// <summary>
    /// Rank 3 means the cursor is inside [beg, end). Exactly on beg ranks 2 for a begin marker, and
    /// exactly on end ranks 1 for an end marker, so a cursor at a shared boundary picks the begin
    /// of the right-hand peak over the end of the left-hand one.
    /// </summary>
    static int MarkerOwnershipRank(double cursorX, double begX, double endX, bool isBegin)
    {
        bool inside = cursorX >= begX && cursorX < endX;
        if (isBegin)
        {
            if (inside) return 3;
            if (cursorX == begX && cursorX <= endX) return 2;
            if (cursorX >= begX && cursorX <= endX) return 1;
            return 0;
        }

        if (inside) return 3;
        if (cursorX == endX && cursorX >= begX) return 1;
        if (cursorX >= begX && cursorX <= endX) return 1;
        return 0;
    }

    /// <summary>
    /// Fraction of the plot height under the top edge that counts as the peak-select
    /// band: a click here selects the peak under the pointer rather than re-integrating.
    /// </summary>
    const float PeakSelectTopFraction = 0.1f;

    /// <summary>
    /// Topmost slice of the plot where a click selects a nearby peak rather than
    /// integrating a band. See <see cref="PeakSelectTopFraction"/>.
    /// </summary>
    bool IsInPeakSelectBand(SKPoint p)
    {
        // A plot with no height has no band.
        if (PlotRect.Height <= 0) return false;
        if (p.Y < PlotRect.Top) return false;
        return p.Y <= PlotRect.Top + PlotRect.Height * PeakSelectTopFraction;
    }

    /// <summary>
    /// Resolves a click inside the peak-select band into the peak it should select:
    /// the tallest editable, not yet selected peak whose X range covers the click.
    /// Returns -1 to fall through to normal integration handling.
    /// </summary>
    int FindSelectablePeakIndex(SKPoint p)
    {
        if (!IsInPeakSelectBand(p)) return -1;
        // A draggable tick takes priority over peak selection, even inside the band.
        if (FindMarker(p) is not null) return -1;

        double clickX = PxToX(p.X);
        int best = -1;
        double bestHeight = -1;

        for (int i = 0; i < _peaks.Count; i++)
        {
            var peak = _peaks[i];
            if (peak.IsOriginalAutoOverlay) continue;
            if (!IsEditablePeak(peak)) continue;
            // Both ends inclusive, so a click on a shared boundary can match either adjacent peak.
            if (clickX < peak.BegX || clickX > peak.EndX) continue;
            // The peak that is already selected is not offered again.
            if (peak.Fill == PeakFillKind.SelectedRt) continue;
            var s = PeakSeries(peak) ?? TargetSeries();
            if (s is null) continue;
            // Compares height above the baseline at the click X, not absolute apex Y, so a tall
            // peak on a low baseline beats a short peak on a high one.
            double height = FindApex(s, peak).y - peak.BaselineAt(clickX);
            if (height > bestHeight) { bestHeight = height; best = i; }
        }
        return best;
    }

    bool TryGetPeakSelectHover(out PeakIntegration peak, out SKPoint hover)
    {
        peak = null!;
        hover = default;
        // There is no select hover while editing or while the Ctrl split preview is active, so the
        // two indicators never show together.
        if (!AllowManualIntegration || _edit != EditMode.None || _ctrlSplitPreviewX is not null)
            return false;
        if (HoverPoint is not { } h) return false;
        int idx = FindSelectablePeakIndex(h);
        if (!ValidPeak(idx)) return false;
        peak = _peaks[idx];
        hover = h;
        return true;
    }

    /// <summary>
    /// First editable, non-overlay peak whose inclusive [BegX, EndX] holds x, in list order; -1
    /// when none does.
    /// </summary>
    int FindPeakContaining(double x)
    {
        for (int i = 0; i < _peaks.Count; i++)
        {
            var p = _peaks[i];
            if (p.IsOriginalAutoOverlay) continue;
            if (!IsEditablePeak(p)) continue;
            if (x >= p.BegX && x <= p.EndX) return i;
        }
        return -1;
    }

    /// <summary>
    /// Peaks on an Overlay series are not editable. A peak without a valid series counts as
    /// editable only when its index equals the target series index, which includes the -1 case.
    /// </summary>
    bool IsEditablePeak(PeakIntegration pk)
    {
        var s = PeakSeries(pk);
        return s is not null ? s.Role != SignalRole.Overlay : pk.SeriesIndex == TargetSeriesIndex();
    }

    // ---------------------- Y range (accepted-peak zoom) ----------------------

    /// <summary>
    /// Lower/upper bounds for high-zoom accepted-RT views: lowest plotted signal or
    /// baseline at <paramref name="yMin"/>, upper bound at
    /// <see cref="AcceptedPeakYMultiple"/> times the peak height above it.
    /// </summary>
    public static bool TryAcceptedPeakYRange(double lowestY, double peakTopY, out double yMin, out double yMax)
    {
        yMin = lowestY;
        // Example: lowest 10 and top 60 give a cap of 10 + 2*50 = 110.
        yMax = lowestY + AcceptedPeakYMultiple * (peakTopY - lowestY);
        // A NaN input or a top at or below the lowest point gives no valid range; callers then
        // fall back to normal padding.
        if (!double.IsFinite(yMin) || !double.IsFinite(yMax) || yMax <= yMin)
        {
            yMin = yMax = 0d;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Picks the peak that drives the accepted-peak zoom: the SelectedRt peak if any (the last one
    /// wins), otherwise the tallest Accepted peak in view.
    /// </summary>
    bool TryGetAcceptedPeakYWindow(
        double xMin, double xMax,
        out PeakIntegration? peak,
        out double lowestY, out double peakTop)
    {
        peak = null;
        lowestY = double.NaN;
        peakTop = double.NaN;
        PeakIntegration? selected = null, algorithm = null;
        double algorithmTop = double.NegativeInfinity;
        foreach (var p in _peaks)
        {
            if (p.IsOriginalAutoOverlay) continue;
            if (p.Fill is not (PeakFillKind.Accepted or PeakFillKind.SelectedRt)) continue;
            if (p.EndX < xMin || p.BegX > xMax) continue;
            var s = PeakSeries(p);
            if (s is null || s.Role == SignalRole.Overlay) continue;
            if (p.Fill == PeakFillKind.SelectedRt) selected = p;
            else
            {
                double apex = FindApex(s, p).y;
                if (apex > algorithmTop) { algorithmTop = apex; algorithm = p; }
            }
        }
        PeakIntegration? winner = selected ?? algorithm;
        if (winner is null) return false;
        var ws = PeakSeries(winner);
        if (ws is null) return false;
        peakTop = FindApex(ws, winner).y;
        if (!double.IsFinite(peakTop)) return false;

        // Lowest plotted point in view.
        lowestY = double.PositiveInfinity;
        foreach (var s in Series)
        {
            if (s.Role == SignalRole.Overlay) continue;
            for (int i = 0; i < s.Count; i++)
            {
                double x = s.X[i];
                if (x < xMin || x > xMax) continue;
                if (s.Y[i] < lowestY) lowestY = s.Y[i];
            }
        }
        // The winner's baseline is included so its baseline line stays inside the zoomed range.
        lowestY = Math.Min(lowestY, Math.Min(winner.BegBaseline, winner.EndBaseline));
        // An empty view leaves +Infinity, and an apex at or below the floor gives no usable
        // window.
        if (!double.IsFinite(lowestY) || peakTop <= lowestY) return false;

        peak = winner;
        return true;
    }

    /// <summary>Another signal reaches above the accepted-peak headroom cap.</summary>
    bool HasOtherSignalYAbove(PeakIntegration accepted, double xMin, double xMax, double threshold)
    {
        var apexSeries = PeakSeries(accepted);
        foreach (var s in Series)
        {
            if (s.Role == SignalRole.Overlay) continue;
            bool sameApexChannel = ReferenceEquals(s, apexSeries);
            for (int i = 0; i < s.Count; i++)
            {
                double x = s.X[i];
                if (x < xMin || x > xMax) continue;
                if (sameApexChannel && x >= accepted.BegX && x <= accepted.EndX) continue;
                if (s.Y[i] > threshold) return true;
            }
        }
        return false;
    }

    void DrawEditOverlay(SKCanvas canvas)
    {
        if (!AllowManualIntegration) return;
        // Hover/drag indicator: when the cursor is close to a peak's Begin or End
        // marker, or that marker is being dragged, the baseline and lateral lines
        // are redrawn in the indicator colour so the user can see which endpoint
        // the drag will pick up.
        int hoverPeak = ActiveIntegrationPeakIndex();
        // Covers both hovering over a tick and dragging one.
        if (ValidPeak(hoverPeak))
        {
            var pk = _peaks[hoverPeak];
            var indicatorColor = Theme.NegativeIndicator;
            float ox = XToPx(pk.BegX), nx = XToPx(pk.EndX);
            float oy = YToPx(pk.BegBaseline), ny = YToPx(pk.EndBaseline);
            using var p = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2, Color = indicatorColor };
            canvas.DrawLine(ox, oy, nx, ny, p);
            var s = PeakSeries(pk);
            if (s is not null)
            {
                canvas.DrawLine(ox, YToPx(InterpolateY(s, pk.BegX)), ox, oy, p);
                canvas.DrawLine(nx, YToPx(InterpolateY(s, pk.EndX)), nx, ny, p);
            }
        }
        // The gray band is drawn for range selection. For a Ctrl gesture it is drawn only when
        // Ctrl does not start a baseline, because a Ctrl baseline gesture draws the baseline line
        // instead.
        if (_edit == EditMode.NewBaseline && RangeSelectionMode &&
            (!_ctrlGesture || !ControlStartsBaseline))
        {
            // Range selection: the gray band frames the gesture (full height, or the
            // dragged box for a box gesture).
            float xL = XToPx(_newBegX), xR = XToPx(_newEndX);
            // The drag can go right to left, so order the edges before building the rect.
            if (xL > xR) (xL, xR) = (xR, xL);
            // Higher data Y maps to a smaller pixel Y, so the larger Y value gives the top edge.
            float yTop = _boxGesture
                ? YToPx(Math.Max(_newBegY, _newEndY))
                : PlotRect.Top;
            float yBot = _boxGesture
                ? YToPx(Math.Min(_newBegY, _newEndY))
                : PlotRect.Bottom;
            var band = new SKRect(xL, yTop, xR, yBot);
            using var bandFill = new SKPaint
            {
                IsAntialias = false,
                Style = SKPaintStyle.Fill,
                Color = new SKColor(128, 128, 128, 64)
            };
            using var bandStroke = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1f,
                Color = new SKColor(96, 96, 96, 160)
            };
            canvas.DrawRect(band, bandFill);
            canvas.DrawRect(band, bandStroke);
        }
        else if (_edit == EditMode.NewBaseline)
        {
            float ox = XToPx(_newBegX), oy = YToPx(_newBegY);
            float nx = XToPx(_newEndX), ny = YToPx(_newEndY);
            using var p = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.8f, Color = Theme.ManualIntegration };
            canvas.DrawLine(ox, oy, nx, ny, p);
            var s = TargetSeries();
            if (s is not null)
            {
                // Vertical leaves from each baseline end up to the trace.
                using var leaf = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f, Color = Theme.ManualIntegration };
                canvas.DrawLine(ox, YToPx(InterpolateY(s, _newBegX)), ox, oy, leaf);
                canvas.DrawLine(nx, YToPx(InterpolateY(s, _newEndX)), nx, ny, leaf);
            }
            using var handleFill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = Theme.ManualIntegration };
            using var handleRing = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, Color = Theme.Background };
            DrawHandle(canvas, handleFill, handleRing, ox, oy);
            DrawHandle(canvas, handleFill, handleRing, nx, ny);
        }
        // The split preview is drawn only while its X maps inside the plot.
        if (_ctrlSplitPreviewX is double previewX &&
            XToPx(previewX) is float px && px >= PlotRect.Left && px <= PlotRect.Right)
        {
            using var preview = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1f,
                Color = Theme.ManualIntegration,
                PathEffect = SKPathEffect.CreateDash(new[] { 4f, 2f }, 0)
            };
            canvas.DrawLine(px, PlotRect.Top, px, PlotRect.Bottom, preview);
        }
        if (TryGetPeakSelectHover(out var selectPeak, out var selectHover))
        {
            float x = selectHover.X;
            if (x >= PlotRect.Left && x <= PlotRect.Right)
            {
                byte a = Theme.IsDarkPlot ? (byte)110 : (byte)80;
                using var line = new SKPaint
                {
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = 1.5f,
                    Color = Theme.Foreground.WithAlpha(a)
                };
                canvas.DrawLine(x, PlotRect.Top, x, PlotRect.Bottom, line);
            }
        }
    }

    void DrawTimeBands(SKCanvas canvas)
    {
        foreach (var band in _timeBands)
        {
            // Bands that are non-finite, empty or inverted are skipped.
            if (!double.IsFinite(band.Min) || !double.IsFinite(band.Max) || band.Max <= band.Min) continue;
            float x1 = XToPx(band.Min), x2 = XToPx(band.Max);
            if (x2 < PlotRect.Left || x1 > PlotRect.Right) continue;
            var rect = new SKRect(x1, PlotRect.Top, x2, PlotRect.Bottom);
            using var fill = new SKPaint { IsAntialias = false, Style = SKPaintStyle.Fill, Color = band.Fill };
            using var stroke = new SKPaint { IsAntialias = false, Style = SKPaintStyle.Stroke, StrokeWidth = 1f, Color = band.Stroke };
            canvas.DrawRect(rect, fill);
            canvas.DrawRect(rect, stroke);
        }
    }

    static void DrawHandle(SKCanvas c, SKPaint fill, SKPaint ring, float x, float y)
    {
        c.DrawCircle(x, y, 4.5f, fill);
        c.DrawCircle(x, y, 4.5f, ring);
    }

    // ---------------------- drawing ----------------------

    protected override void DrawContent(SKCanvas canvas)
    {
        DrawTimeBands(canvas);

        // Fills go first so traces and integration lines draw on top of them.
        if (_showPeakFills)
            foreach (var peak in _peaks)
            {
                if (peak.IsOriginalAutoOverlay) continue; // drawn separately after signals
                if (peak.Fill == PeakFillKind.None) continue;
                DrawPeakFill(canvas, peak);
            }

        // Draw overlays UNDER the main traces so target analytes/IS/CPS stay
        // legible when a degradation series sits nearly on top. Order classes:
        // overlay (background) -> supporting (IS/CPS) -> target (Quant/Total).
        for (int band = 0; band < 3; band++)
        foreach (var s in Series)
        {
            int bucket = s.Role switch
            {
                SignalRole.Overlay => 0,
                SignalRole.Quant or SignalRole.Total => 2,
                _ => 1
            };
            if (bucket != band) continue;
            var color = ResolveSeriesColor(s);
            if (s.Kind != SeriesKind.Markers && s.StrokeWidth > 0)
                DrawSeriesLine(canvas, s, color, s.StrokeWidth, s.Dashed);
            if (s.Kind != SeriesKind.Line && s.StrokeWidth > 0)
                DrawMarkers(canvas, s, color, 3.5f);
        }

        if (_showIntegration)
        {
            // The active peak's lines are hidden here because DrawEditOverlay draws them in the
            // indicator colour.
            int active = _allowManualIntegration ? ActiveIntegrationPeakIndex() : -1;
            for (int i = 0; i < _peaks.Count; i++)
            {
                var p = _peaks[i];
                if (p.IsOriginalAutoOverlay && !_showOriginalAutoOverlay) continue;
                // Non-editable (overlay-series) peaks draw no baseline; the original auto overlay
                // is the exception.
                if (!IsEditablePeak(p) && !p.IsOriginalAutoOverlay) continue;
                DrawIntegrationLines(canvas, p, i == active);
            }
        }
        DrawPeakMarkers(canvas);

        // An empty layout still feeds the guides, which then draw unbroken.
        var layout = ShowPeakLabels ? LayoutPeakLabels() : new List<PlacedPeakLabel>();
        // Rebuild the per-peak-text hit table backing peak-aware tooltips.
        // Cleared on every draw so a peak removed from _peaks immediately stops
        // matching cursors; empty when ShowPeakLabels is false.
        _peakLabelHits.Clear();
        foreach (var lab in layout)
            _peakLabelHits.Add((lab.Peak, lab.Rect));
        // The guides receive the layout so their lines break around placed labels; labels are
        // drawn afterwards on top.
        DrawRtGuides(canvas, layout);
        // Height (area) threshold is a horizontal guide; RT guides are vertical lines.
        DrawAreaThresholdLine(canvas, layout);
        DrawSelectedAnalyteMarkers(canvas, layout);
        if (ShowPeakLabels) DrawPeakLabels(canvas, layout);

        // The peak under the cursor gets a highlight on top of everything else.
        // Suppressed while the primary button is down so manual integration drags
        // do not produce ghost highlights.
        if (!IsPointerDragging)
        {
            var hoverPeak = ResolveHoverHighlightPeak();
            if (hoverPeak is not null)
                DrawPeakHoverHighlight(canvas, hoverPeak, layout);
        }
    }

    /// <summary>
    /// Pick the peak that should receive a hover highlight: the peak under the pointer
    /// when <see cref="HighlightPeakOnHover"/> is set, otherwise the peak tagged with
    /// <see cref="HighlightedTag"/>, otherwise the peak under the peak-select band hover.
    /// </summary>
    PeakIntegration? ResolveHoverHighlightPeak()
    {
        // Hovering the pointer has priority over an externally tagged peak, which has priority
        // over the select-band hover.
        if (HighlightPeakOnHover && HoverPoint is { } p && HitPeakOrLabel(p) is { } peak)
            return peak;
        PeakIntegration? forced = null;
        if (_highlightedTag is not null)
        {
            foreach (var pk in _peaks)
                if (ReferenceEquals(pk.Tag, _highlightedTag)) { forced = pk; break; }
            if (forced is not null) return forced;
        }
        if (TryGetPeakSelectHover(out var selectPeak, out _))
            return selectPeak;
        return null;
    }

    /// <summary>
    /// Draws the highlight for a peak: a stronger fill with an outline, a thicker trace
    /// and a halo around its placed label.
    /// </summary>
    void DrawPeakHoverHighlight(SKCanvas canvas, PeakIntegration peak, List<PlacedPeakLabel> labels)
    {
        DrawPeakFill(canvas, peak, highlight: true);

        var series = PeakSeries(peak);
        if (series is not null && series.Count > 1 && series.StrokeWidth > 0)
        {
            // Slightly thicker trace reads as "this peak's part of the chromatogram"
            // without obscuring neighbouring elements.
            var color = ResolveSeriesColor(series);
            float bump = Math.Max(series.StrokeWidth * 2.2f, 2.4f);
            DrawSeriesLine(canvas, series, color, bump, series.Dashed);
        }

        // Reuse the placed label rect so HitPeakOrLabel and the visual halo never
        // disagree, including for leaders and rotated placements.
        foreach (var lab in labels)
            if (ReferenceEquals(lab.Peak, peak))
            {
                DrawPeakLabelHighlight(canvas, lab, PeakSeries(peak));
                return;
            }
    }

    /// <summary>
    /// Return the peak whose rendered label text or whose fill area contains the given
    /// cursor position, or null when the cursor is outside any peak. The text path uses
    /// the label layout cached in <see cref="_peakLabelHits"/>.
    /// </summary>
    protected PeakIntegration? HitPeakOrLabel(SKPoint p)
    {
        EnsurePeakLabelHits();
        // Search from the last placed label backwards. Labels placed later were fitted around
        // earlier ones, so for overlapping forced labels the last one wins.
        for (int i = _peakLabelHits.Count - 1; i >= 0; i--)
            if (_peakLabelHits[i].Rect.Contains(p.X, p.Y))
                return _peakLabelHits[i].Peak;

        double x = PxToX(p.X);
        PeakIntegration? best = null;
        // When a tall peak and a short peak slightly overlap, pick the taller one
        // above its baseline at the cursor.
        double bestHeight = -1;
        foreach (var pk in _peaks)
        {
            if (pk.IsOriginalAutoOverlay) continue;
            if (x < pk.BegX || x > pk.EndX) continue;
            var s = PeakSeries(pk);
            if (s is null) continue;
            float yTop = YToPx(InterpolateY(s, x));
            float yBase = YToPx(pk.BaselineAt(x));
            float yLo = Math.Min(yTop, yBase);
            float yHi = Math.Max(yTop, yBase);
            const float yFudge = 4f;
            // Hit only between trace and baseline at the cursor X, with a 4 px allowance so thin
            // peaks remain hoverable.
            if (p.Y < yLo - yFudge || p.Y > yHi + yFudge) continue;
            double height = FindApex(s, pk).y - pk.BaselineAt(x);
            if (height > bestHeight) { bestHeight = height; best = pk; }
        }
        return best;
    }

    void EnsurePeakLabelHits()
    {
        // The cache is rebuilt only when empty. DrawContent clears and refills it every frame, so
        // between draws the previous frame's layout is used.
        if (_peakLabelHits.Count > 0) return;
        if (!ShowPeakLabels) return;
        // Compute the same placed layout DrawPeakLabels would use this frame,
        // so hit-testing works before any DrawContent pass has populated the cache.
        foreach (var lab in LayoutPeakLabels())
            _peakLabelHits.Add((lab.Peak, lab.Rect));
    }

    // ---------------------- label-overlap obstacles ----------------------

    /// <summary>
    /// Obstacles for other indicators: every placed peak label rectangle plus thin
    /// strips around the expected-RT line and the recognition-window edges.
    /// </summary>
    protected override void CollectContentIndicatorObstacles(List<SKRect> obstacles)
    {
        EnsurePeakLabelHits();
        foreach (var (_, rect) in _peakLabelHits) obstacles.Add(rect);

        // Without a finite expected RT neither the RT line nor the window edges are obstacles.
        if (CorrectedExpectedRt is not { } center || !double.IsFinite(center)) return;
        if (ShowExpectedRtLine && center >= ViewXMin && center <= ViewXMax)
            obstacles.Add(new SKRect(XToPx(center) - 3, PlotRect.Top,
                                     XToPx(center) + 3, PlotRect.Bottom));
        if (ShowRtRecognitionWindow && RtRecognitionWindow is { } window && window > 0)
        {
            double half = window * 0.5;
            float l = XToPx(center - half), r = XToPx(center + half);
            // The l/r order is not assumed, so Min/Max are used in case the X axis is reversed.
            obstacles.Add(new SKRect(Math.Min(l, r) - 2, PlotRect.Top, Math.Min(l, r) + 2, PlotRect.Bottom));
            obstacles.Add(new SKRect(Math.Max(l, r) - 2, PlotRect.Top, Math.Max(l, r) + 2, PlotRect.Bottom));
        }
    }

    // ---------------------- foreground ----------------------

    protected override void DrawForegroundOverlay(SKCanvas canvas)
    {
        // Drag handles paint over plot, leaders, and label boxes on purpose.
        DrawEditOverlay(canvas);
    }

    // ---------------------- integration overlay ----------------------

    ChartSeries? PeakSeries(PeakIntegration p)
        => (p.SeriesIndex >= 0 && p.SeriesIndex < Series.Count) ? Series[p.SeriesIndex] : null;

    void DrawPeakMarkers(SKCanvas canvas)
    {
        // Small colored dots with a light gray ring just above the apex of each marked peak.
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        using var ring = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1,
            Color = new SKColor(211, 211, 211, 200) // light gray #d3d3d3
        };
        foreach (var peak in _peaks)
        {
            if (peak.MarkerColor is not { } color) continue;
            var s = PeakSeries(peak);
            if (s is null || s.Count == 0) continue;
            var (apexX, apexY) = FindApex(s, peak);
            // The dot sits 7 px above the apex; apexes in the top 7 px of the plot get no dot.
            float cx = XToPx(apexX), cy = YToPx(apexY) - 7;
            if (cx < PlotRect.Left || cx > PlotRect.Right || cy < PlotRect.Top) continue;
            fill.Color = color;
            canvas.DrawCircle(cx, cy, 3.5f, fill);
            canvas.DrawCircle(cx, cy, 3.5f, ring);
        }
    }

    /// <summary>Integration line colour: manual or automatic theme colour.</summary>
    SKColor IntegrationColor(PeakIntegration p)
        => p.Kind == IntegrationKind.Manual ? Theme.ManualIntegration : Theme.AutoIntegration;

    /// <summary>
    /// Integrated peak fill: the area between the trace and the baseline, tinted by
    /// fill kind or the peak's own colour. In highlight mode the fill is stronger and
    /// outlined.
    /// </summary>
    void DrawPeakFill(SKCanvas canvas, PeakIntegration peak, bool highlight = false)
    {
        var s = PeakSeries(peak);
        // Peaks with zero or negative width are not filled.
        if (s is null || s.Count == 0 || peak.EndX <= peak.BegX) return;
        int n = s.Count;
        int lo = LowerBound(s.X, n, peak.BegX);
        // Samples strictly inside or on the peak window. The path starts and ends at interpolated
        // values so the fill edges line up with BegX and EndX exactly.
        int hi = UpperBound(s.X, n, peak.EndX) - 1;

        var path = new SKPathBuilder();
        path.MoveTo(XToPx(peak.BegX), YToPx(peak.BegBaseline));
        path.LineTo(XToPx(peak.BegX), YToPx(InterpolateY(s, peak.BegX)));
        for (int i = lo; i <= hi; i++)
            path.LineTo(XToPx(s.X[i]), YToPx(s.Y[i]));
        path.LineTo(XToPx(peak.EndX), YToPx(InterpolateY(s, peak.EndX)));
        path.LineTo(XToPx(peak.EndX), YToPx(peak.EndBaseline));
        path.Close();

        using var skPath = path.Detach();
        SKColor baseColor = peak.Fill switch
        {
            PeakFillKind.SelectedRt => Theme.SelectedPeakFill,
            PeakFillKind.Accepted => Theme.AcceptedPeakFill,
            _ => Theme.AlternatePeakFill
        };
        bool overlay = s.Role == SignalRole.Overlay;
        if (peak.FillColor is { } customFill)
            baseColor = Theme.AdaptPeakFill(customFill, overlay);
        else
            baseColor = Theme.AdaptPeakFill(baseColor, overlay);
        if (highlight)
        {
            // Hover: a stronger fill plus an outline in the peak's or series' colour.
            byte fillAlpha = Theme.IsDarkPlot ? (byte)210 : (byte)170;
            canvas.DrawPath(skPath, Fast.Chart.Rendering.PaintCache.Fill(baseColor.WithAlpha(fillAlpha), Theme.PeakFillBlendMode));
            var ringColor = peak.FillColor ?? ResolveSeriesColor(s);
            canvas.DrawPath(skPath, Fast.Chart.Rendering.PaintCache.Stroke(ringColor.WithAlpha(230), 1.8f, false));
            return;
        }
        canvas.DrawPath(skPath, Fast.Chart.Rendering.PaintCache.Fill(baseColor, Theme.PeakFillBlendMode));
    }

    /// <summary>Highlighted halo and ring around a peak label (same text metrics as the label).</summary>
    void DrawPeakLabelHighlight(SKCanvas canvas, PlacedPeakLabel lab, ChartSeries? series)
    {
        // The font is half a point larger than the normal label, to match the slightly larger
        // halo.
        float fs = ResolvePeakLabelFontSize() + 0.5f;
        using var font = new SKFont(SKTypeface.Default, fs);

        var c = series is not null ? ResolveSeriesColor(series) : Theme.Foreground;
        float rotation = PeakLabelRotation;
        bool rotated = Math.Abs(rotation % 360f) > 0.01f;

        using var halo = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Fill,
            Color = Theme.IsDarkPlot ? c.WithAlpha(70) : c.WithAlpha(45)
        };
        using var ring = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.2f, Color = c.WithAlpha(200)
        };
        using var text = new SKPaint { IsAntialias = true, Color = Theme.Foreground };
        using var leader = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.4f, Color = c.WithAlpha(180) };
        if (lab.NeedsLeader)
        {
            float ax = lab.AttachPx, ay = lab.AttachPy;
            var lp = new SKPathBuilder();
            lp.MoveTo(lab.ApexPx, lab.ApexPy);
            // The control point is pushed 6 px sideways so the leader curves; the side depends on
            // whether the label is below or above the apex.
            float midX = (lab.ApexPx + ax) / 2f + (ay > lab.ApexPy ? 6 : -6);
            float midY = (lab.ApexPy + ay) / 2f;
            lp.QuadTo(midX, midY, ax, ay);
            using var lpath = lp.Detach();
            canvas.DrawPath(lpath, leader);
        }
        if (rotated)
        {
            canvas.Save();
            canvas.Translate(lab.Rect.MidX, lab.Rect.MidY);
            canvas.RotateDegrees(rotation);
            var r = SKRect.Create(
                -lab.ContentW / 2f - 3f,
                -lab.ContentH / 2f - 2f,
                lab.ContentW + 6f,
                lab.ContentH + 4f);
            canvas.DrawRoundRect(r, 3f, 3f, halo);
            canvas.DrawRoundRect(r, 3f, 3f, ring);
            // The first baseline lies one line spacing below the box top, minus the descent (which
            // is negative for descenders) so the text sits inside the content box.
            float ty = -lab.ContentH / 2f + font.Spacing - font.Metrics.Descent;
            foreach (var line in lab.Lines)
            {
                canvas.DrawText(line, 0, ty, SKTextAlign.Center, font, text);
                ty += font.Spacing;
            }
            canvas.Restore();
        }
        else
        {
            var r = lab.Rect;
            r.Inflate(2f, 1f);
            canvas.DrawRoundRect(r, 3f, 3f, halo);
            canvas.DrawRoundRect(r, 3f, 3f, ring);
            float ty = lab.Rect.Top + 2f + font.Spacing;
            ty -= font.Metrics.Descent;
            foreach (var line in lab.Lines)
            {
                canvas.DrawText(line, lab.Rect.Left + 2f, ty, SKTextAlign.Left, font, text);
                ty += font.Spacing;
            }
        }
    }

    /// <summary>
    /// Draws an integration baseline with lateral lines up to the trace and, for
    /// non-overlay peaks, tick markers at both ends. Nothing is drawn for the peak whose
    /// endpoints are being edited; the edit overlay draws it instead.
    /// </summary>
    void DrawIntegrationLines(SKCanvas canvas, PeakIntegration peak, bool beingEdited = false)
    {
        static void DrawTick(SKCanvas c, SKPaint p, float x, float y)
        {
            var path = Fast.Chart.Rendering.PaintCache.Path();
            path.MoveTo(x, y - 3.5f);
            path.LineTo(x - 3f, y + 3f);
            path.LineTo(x + 3f, y + 3f);
            path.Close();
            using var skp = path.Detach();
            c.DrawPath(skp, p);
        }
        var s = PeakSeries(peak);
        float ax = XToPx(peak.BegX), bx = XToPx(peak.EndX);
        float ay = YToPx(peak.BegBaseline), by = YToPx(peak.EndBaseline);
        // Peaks that lie completely outside the plot horizontally are skipped.
        if (bx < PlotRect.Left || ax > PlotRect.Right) return;
        // When set, the whole integration is hidden, so the edit overlay alone
        // shows the active peak.
        if (beingEdited)
            return;

        var color = IntegrationColor(peak);
        // Original auto overlay is a faint dashed trace; manual / accepted-auto
        // path uses the solid base line + lateral ticks at the endpoints.
        var baseline = Fast.Chart.Rendering.PaintCache.Stroke(color, peak.IsOriginalAutoOverlay ? 1.1f : 1.5f, peak.IsOriginalAutoOverlay ? Fast.Chart.Rendering.PaintCache.ShortDash : null);
        canvas.DrawLine(ax, ay, bx, by, baseline);
        if (s is not null)
        {
            float ayt = YToPx(InterpolateY(s, peak.BegX)), byt = YToPx(InterpolateY(s, peak.EndX));
            canvas.DrawLine(ax, ayt, ax, ay, baseline);          // lateral line to trace
            canvas.DrawLine(bx, byt, bx, by, baseline);
            // End markers only for the manual / accepted-integration path; the automatic
            // dashed overlay reads more cleanly without them, and
            // ShowIntegrationEndpointMarkers lets hosts hide them altogether.
            if (!peak.IsOriginalAutoOverlay && ShowIntegrationEndpointMarkers)
            {
                var tickFill = Fast.Chart.Rendering.PaintCache.Fill(color, SKBlendMode.SrcOver);
                DrawTick(canvas, tickFill, ax, ay);                  // tick at integration start
                DrawTick(canvas, tickFill, bx, by);                  // tick at integration end
            }
        }

    }

    void DrawRtGuides(SKCanvas canvas, List<PlacedPeakLabel> labels)
    {
        if (!ShowExpectedRtLine && !ShowRtRecognitionWindow) return;
        if (CorrectedExpectedRt is not { } center || !double.IsFinite(center)) return;
        canvas.Save();
        canvas.ClipRect(PlotRect, SKClipOperation.Intersect);
        try
        {
            if (ShowExpectedRtLine)
                DrawVerticalGuide(canvas, center, PlotRect.Top, PlotRect.Bottom,
                    Theme.ExpectedRt, labels, true);
            if (ShowRtRecognitionWindow && RtRecognitionWindow is { } window && window > 0 && double.IsFinite(window))
            {
                // Recognition-window edges cover only the lower half of the plot, which keeps the
                // upper half clear for labels.
                float yTop = PlotRect.Top + PlotRect.Height * 0.5f;
                float yBottom = PlotRect.Bottom;
                double half = window * 0.5;
                DrawVerticalGuide(canvas, center - half, yTop, yBottom,
                    Theme.RtRecognitionWindow, labels, false);
                DrawVerticalGuide(canvas, center + half, yTop, yBottom,
                    Theme.RtRecognitionWindow, labels, false);
            }
        }
        finally
        {
            canvas.Restore();
        }
    }

    void DrawSelectedAnalyteMarkers(SKCanvas canvas, List<PlacedPeakLabel> labels)
    {
        // Nothing is drawn when both markers are off or there are no RTs.
        if ((!ShowSelectedAnalyteArrow && !ShowSelectedAnalyteRtLine) ||
            _selectedAnalyteMarkerRts.Count == 0) return;

        if (ShowSelectedAnalyteRtLine)
        {
            canvas.Save();
            canvas.ClipRect(PlotRect, SKClipOperation.Intersect);
            try
            {
                foreach (var rt in _selectedAnalyteMarkerRts)
                    DrawVerticalGuide(canvas, rt, PlotRect.Top, PlotRect.Bottom,
                        SelectedAnalyteMarkerBlue, labels, true);
            }
            finally
            {
                canvas.Restore();
            }
        }

        if (!ShowSelectedAnalyteArrow) return;

        using var arrow = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = SelectedAnalyteMarkerBlue };
        foreach (var rt in _selectedAnalyteMarkerRts)
        {
            if (!double.IsFinite(rt)) continue;
            float x = XToPx(rt);
            // A 1 px allowance keeps arrows exactly on the plot edge.
            if (x < PlotRect.Left - 1 || x > PlotRect.Right + 1) continue;
            DrawXAxisArrow(canvas, arrow, x, PlotRect.Bottom);
        }
    }

    static readonly SKColor SelectedAnalyteMarkerBlue = new(30, 144, 255);

    /// <summary>
    /// Small triangle on the x-axis at an RT: 9 px wide base flush on the axis line,
    /// tip 7 px above it.
    /// </summary>
    static void DrawXAxisArrow(SKCanvas canvas, SKPaint paint, float x, float axisY)
    {
        var path = new SKPathBuilder();
        path.MoveTo(x, axisY - 7);        // tip, 7 px above the axis line
        path.LineTo(x - 4.5f, axisY);     // base corners, flush on the axis
        path.LineTo(x + 4.5f, axisY);
        path.Close();
        using var skPath = path.Detach();
        canvas.DrawPath(skPath, paint);
    }

    /// <summary>
    /// Draws a full-width area-threshold reference line, clipped to the plot area
    /// and interrupted behind peak labels.
    /// </summary>
    void DrawAreaThresholdLine(SKCanvas canvas, List<PlacedPeakLabel> labels)
    {
        if (!ShowAreaThresholdLine) return;
        if (AreaThresholdY is not { } threshold || !double.IsFinite(threshold))
            return;
        // A threshold outside the current view is not drawn.
        if (threshold < ViewYMin || threshold > ViewYMax) return;

        canvas.Save();
        canvas.ClipRect(PlotRect, SKClipOperation.Intersect);
        try
        {
            DrawHorizontalGuide(canvas, threshold, PlotRect.Left, PlotRect.Right,
                Theme.AreaThreshold, labels);
        }
        finally
        {
            canvas.Restore();
        }
    }

    void DrawHorizontalGuide(SKCanvas canvas, double y, float xLeft, float xRight, SKColor color, List<PlacedPeakLabel> labels)
    {
        if (!double.IsFinite(y)) return;
        float py = YToPx(y);
        if (py < PlotRect.Top - 1 || py > PlotRect.Bottom + 1) return;
        if (xRight - xLeft < 0.5f) return;

        var paint = Fast.Chart.Rendering.PaintCache.Stroke(color, 1.15f, dashed: true);
        if (labels.Count == 0)
        {
            canvas.DrawLine(xLeft, py, xRight, py, paint);
            return;
        }

        // Collect the X spans of labels whose rect (with 2 px padding) crosses the line, merge
        // overlaps, and draw the gaps between them. Example: blocks 10-20 and 19-30 merge into
        // 10-30.
        var blocked = new List<(float Left, float Right)>();
        foreach (var lab in labels)
        {
            var r = lab.Rect;
            if (py < r.Top - 2 || py > r.Bottom + 2) continue;
            blocked.Add((r.Left - 2, r.Right + 2));
        }
        if (blocked.Count == 0)
        {
            canvas.DrawLine(xLeft, py, xRight, py, paint);
            return;
        }

        blocked.Sort((a, b) => a.Left.CompareTo(b.Left));
        var merged = new List<(float Left, float Right)>(blocked.Count);
        var cur = blocked[0];
        for (int i = 1; i < blocked.Count; i++)
        {
            var next = blocked[i];
            if (next.Left <= cur.Right + 0.5f)
                cur = (cur.Left, Math.Max(cur.Right, next.Right));
            else
            {
                merged.Add(cur);
                cur = next;
            }
        }
        merged.Add(cur);

        float drawFrom = xLeft;
        foreach (var b in merged)
        {
            float l = b.Left, r = b.Right;
            // Gaps of 0.5 px or less are not drawn, which avoids specks.
            if (l > drawFrom + 0.5f)
                canvas.DrawLine(drawFrom, py, Math.Min(l, xRight), py, paint);
            drawFrom = Math.Max(drawFrom, r);
            if (drawFrom >= xRight - 0.5f) break;
        }
        if (drawFrom < xRight - 0.5f)
            canvas.DrawLine(drawFrom, py, xRight, py, paint);
    }

    void DrawVerticalGuide(
        SKCanvas canvas,
        double x,
        float yTop,
        float yBottom,
        SKColor color,
        List<PlacedPeakLabel> labels,
        bool clipForLabels)
    {
        if (!double.IsFinite(x)) return;
        float px = XToPx(x);
        if (px < PlotRect.Left - 1 || px > PlotRect.Right + 1) return;
        if (yBottom - yTop < 0.5f) return;

        var paint = Fast.Chart.Rendering.PaintCache.Stroke(color, 1.15f, dashed: true);
        if (!clipForLabels || labels.Count == 0)
        {
            canvas.DrawLine(px, yTop, px, yBottom, paint);
            return;
        }

        // Same gap algorithm as the horizontal guide, along Y.
        var blocked = new List<(float Top, float Bottom)>();
        foreach (var lab in labels)
        {
            var r = lab.Rect;
            if (px < r.Left - 2 || px > r.Right + 2) continue;
            blocked.Add((r.Top - 2, r.Bottom + 2));
        }
        if (blocked.Count == 0)
        {
            canvas.DrawLine(px, yTop, px, yBottom, paint);
            return;
        }

        blocked.Sort((a, b) => a.Top.CompareTo(b.Top));
        var merged = new List<(float Top, float Bottom)>(blocked.Count);
        var cur = blocked[0];
        for (int i = 1; i < blocked.Count; i++)
        {
            var next = blocked[i];
            if (next.Top <= cur.Bottom + 0.5f)
                cur = (cur.Top, Math.Max(cur.Bottom, next.Bottom));
            else
            {
                merged.Add(cur);
                cur = next;
            }
        }
        merged.Add(cur);

        float drawFrom = yTop;
        foreach (var b in merged)
        {
            float l = b.Top, r = b.Bottom;
            if (l > drawFrom + 0.5f)
                canvas.DrawLine(px, drawFrom, px, Math.Min(l, yBottom), paint);
            drawFrom = Math.Max(drawFrom, r);
            if (drawFrom >= yBottom - 0.5f) break;
        }
        if (drawFrom < yBottom - 0.5f)
            canvas.DrawLine(px, drawFrom, px, yBottom, paint);
    }

    /// <summary>
    /// Computes placed label rectangles for every labelled peak, in the order given by
    /// <see cref="OrderPeaksForLabeling"/>. Each label is tried near the plot top when the
    /// apex is cramped, then at the apex, then at a set of offsets around it, and finally
    /// at a forced position for selected or cramped peaks.
    /// </summary>
    List<PlacedPeakLabel> LayoutPeakLabels()
    {
        float fs = ResolvePeakLabelFontSize();
        using var font = new SKFont(SKTypeface.Default, fs);

        var labels = new List<PlacedPeakLabel>();
        var placed = new List<SKRect>();

        // The label size is measured after rotation, so every fit and overlap test uses the
        // rotated bounding box.
        float rotation = PeakLabelRotation;
        bool rotated = Math.Abs(rotation % 360f) > 0.01f;
        SKFontMetrics metrics = font.Metrics;

        var peaks = OrderPeaksForLabeling(CollectPeakLabelCandidates());

        var apexRects = new SKRect[peaks.Count];
        for (int i = 0; i < peaks.Count; i++)
            apexRects[i] = SKRect.Create(peaks[i].Px - 5, peaks[i].Py - 5, 10, 10);

        (float dx, float dy)[] variants =
        {
            (8f, -8f), (8f, 12f), (-8f, -8f), (-8f, 12f),
            (14f, -20f), (-14f, -20f), (14f, 24f), (-14f, 24f),
            (26f, -34f), (-26f, -34f), (0f, -34f), (0f, 30f)
        };

        foreach (var (peak, s, apexX, apexY, px, py, area) in peaks)
        {
            // A host-set label wins; otherwise text is built from PeakLabelFields. Peaks with
            // blank text get no label and block nothing.
            string text = string.IsNullOrWhiteSpace(peak.Label)
                ? PeakMetrics.BuildLabel(PeakLabelFields, s.Name, apexX, apexY, area, Localization)
                : peak.Label;
            if (string.IsNullOrWhiteSpace(text)) continue;

            var lines = text.Split('\n');
            float rawW = 0f;
            foreach (var line in lines)
                rawW = Math.Max(rawW, font.MeasureText(line));
            float rawH = lines.Length * font.Spacing;
            var (w, h) = PeakMetrics.RotatedSize(rawW + 4f, rawH + 4f, rotation);

            bool hasPeakSelectionMarker = peak.Fill == PeakFillKind.SelectedRt;
            // The anchor point on the label is the middle of the left side of the last line, so
            // leaders attach at the text rather than at the box corner.
            var lowestCharSideCenter = rotated
                ? PeakLabelLowestCharSideCenterLocal(rawW, rawH, font.Spacing, metrics, rotation)
                : new SKPoint(0, h / 2f);
            SKRect? chosen = null;
            bool needsLeader = false;

            bool overlayChannel = s.Role == SignalRole.Overlay;
            float leaderGap = Math.Max(4f, fs * 0.35f);
            // Overlay labels sit directly on the baseline point. Other labels are lifted by the
            // leader gap above the apex.
            float apexClearBaseY = overlayChannel ? py : py - leaderGap;
            // Cramped means there is not enough room between the apex and the plot top for the
            // label plus the gap and 8 px.
            bool cramped = py - PlotRect.Top < h + leaderGap + 8f;

            if (cramped && !overlayChannel)
            {
                // Apex too close to the plot top: try positions along the top edge on
                // alternating sides of the apex, connected by a leader.
                float[] nudges = { 1f, -1f, 1.6f, -1.6f, 2.4f, -2.4f };
                foreach (float nx in nudges)
                {
                    // Nudges alternate right and left with growing distance, scaled by the label
                    // width. Example: w 40 gives offsets ±22, ±35.2 and ±52.8 px.
                    float nudgeX = px + nx * (8f + w * 0.35f);
                    float nudgeY = PlotRect.Top + 4f
                        + Math.Max(lowestCharSideCenter.Y + h / 2f, leaderGap);
                    var tryRect = RectFromCenter(nudgeX - lowestCharSideCenter.X, nudgeY - lowestCharSideCenter.Y, w, h);
                    ClampRectToPlot(ref tryRect);
                    if (!RectFitsPlot(tryRect, w, h)) continue;
                    if (AvoidPeakLabelOverlap && (Intersects(placed, tryRect) || OverlapsPeakApexMarker(tryRect, apexRects, peaks, peak)))
                        continue;
                    chosen = tryRect;
                    needsLeader = true;
                    break;
                }
            }

            if (chosen is null)
            {
                var tryRect = RectFromCenter(
                    px - lowestCharSideCenter.X,
                    apexClearBaseY - lowestCharSideCenter.Y,
                    w, h);
                ClampRectToPlot(ref tryRect);
                if (RectFitsPlot(tryRect, w, h) &&
                    (!AvoidPeakLabelOverlap ||
                     (!Intersects(placed, tryRect) &&
                      !OverlapsPeakApexMarker(tryRect, apexRects, peaks, peak) &&
                      (hasPeakSelectionMarker || overlayChannel || cramped ||
                       !SignalCrossesRect(s, tryRect)))))
                {
                    chosen = tryRect;
                    float joinedMidX = tryRect.MidX + lowestCharSideCenter.X;
                    float joinedMidY = tryRect.MidY + lowestCharSideCenter.Y;
                    // Clamping moved the label more than 2 px (Manhattan) from the apex, so a
                    // leader is drawn to connect it.
                    if (Math.Abs(joinedMidX - px) + Math.Abs(joinedMidY - apexClearBaseY) > 2f)
                        needsLeader = true;
                }
            }

            // With overlap avoidance off there is just one side placement; the variant search runs
            // only when avoidance is on.
            if (chosen is null && !AvoidPeakLabelOverlap)
            {
                var side = RectFromCenter(px + 8f + w / 2f, py - 8f, w, h);
                ClampRectToPlot(ref side);
                if (RectFitsPlot(side, w, h)) chosen = side;
            }
            else if (chosen is null)
            {
                for (int v = 0; v < variants.Length; v++)
                {
                    var (dx, dy) = variants[v];
                    var candidate = RectFromCenter(
                        px + dx - lowestCharSideCenter.X,
                        py + dy - lowestCharSideCenter.Y,
                        w, h);
                    // Variant rects are not clamped, so a variant that runs off the plot is
                    // rejected.
                    if (!RectFitsPlot(candidate, w, h)) continue;
                    if (Intersects(placed, candidate)) continue;
                    if (OverlapsPeakApexMarker(candidate, apexRects, peaks, peak)) continue;
                    if (!hasPeakSelectionMarker && !overlayChannel && !cramped &&
                        SignalCrossesRect(s, candidate)) continue;
                    chosen = candidate;
                    needsLeader = true;
                    break;
                }
            }

            // The selected analyte's peak must always get a label, even if it
            // overlaps a neighbour.
            if (chosen is null && hasPeakSelectionMarker)
                chosen = ForceSelectedPeakLabelRect(px, py, w, h, out needsLeader);

            // A cramped peak may use the forced position, but only if that does not overlap other
            // labels while avoidance is on.
            if (chosen is null && cramped)
            {
                var forcedTight = ForceSelectedPeakLabelRect(px, py, w, h, out bool forcedLeader);
                if (forcedTight is { } tight && (!AvoidPeakLabelOverlap || !Intersects(placed, tight)))
                {
                    chosen = tight;
                    needsLeader = forcedLeader;
                }
            }

            // A peak with no position gets no label and no hit rect.
            if (chosen is null) continue;

            var chosenRect = chosen.Value;
            float midX = chosenRect.MidX + lowestCharSideCenter.X;
            float midY = chosenRect.MidY + lowestCharSideCenter.Y;

            // Reserve the rect so labels placed later avoid it.
            placed.Add(chosenRect);
            labels.Add(new PlacedPeakLabel
            {
                Peak = peak, Rect = chosenRect, Lines = lines,
                ApexPx = px, ApexPy = py,
                NeedsLeader = needsLeader,
                ContentW = rawW, ContentH = rawH,
                AttachPx = midX, AttachPy = midY
            });
        }
        return labels;
    }

    /// <summary>
    /// Offset from the label box centre to the middle of the left edge of its last text
    /// line, rotated with the label.
    /// </summary>
    static SKPoint PeakLabelLowestCharSideCenterLocal(float w, float h, float fontSpacing, SKFontMetrics metrics, float rotationDegrees)
    {
        // Same baseline formula as the draw path, so the anchor matches the drawn text.
        float baselineY = -h / 2f + fontSpacing - metrics.Descent;
        float leftX = -w / 2f;
        // Some fonts report zero cap height; 70% of the line spacing is used instead.
        float capHeight = metrics.CapHeight > 1f ? metrics.CapHeight : Math.Max(fontSpacing * 0.7f, 1f);
        float centerY = baselineY - capHeight * 0.5f;
        float radians = rotationDegrees * MathF.PI / 180f;
        float cos = MathF.Cos(radians);
        float sin = MathF.Sin(radians);
        // Standard 2D rotation of (leftX, centerY) by the label angle.
        return new SKPoint(leftX * cos - centerY * sin, leftX * sin + centerY * cos);
    }

    static SKRect RectFromCenter(float midX, float midY, float boxW, float boxH)
        => SKRect.Create(midX - boxW / 2f, midY - boxH / 2f, boxW, boxH);

    bool RectFitsPlot(SKRect rect, float boxW, float boxH)
        => rect.Width >= boxW - 0.5f && rect.Height >= boxH - 0.5f &&
           rect.Left >= PlotRect.Left && rect.Right <= PlotRect.Right &&
           rect.Top >= PlotRect.Top && rect.Bottom <= PlotRect.Bottom;

    /// <summary>
    /// Shifts the rect into the plot without resizing it. A rect larger than the plot stays partly
    /// outside, and RectFitsPlot then rejects it.
    /// </summary>
    void ClampRectToPlot(ref SKRect rect)
    {
        if (rect.Left < PlotRect.Left) rect.Offset(PlotRect.Left - rect.Left, 0f);
        if (rect.Right > PlotRect.Right) rect.Offset(PlotRect.Right - rect.Right, 0f);
        if (rect.Top < PlotRect.Top) rect.Offset(0f, PlotRect.Top - rect.Top);
        if (rect.Bottom > PlotRect.Bottom) rect.Offset(0f, PlotRect.Bottom - rect.Bottom);
    }

    /// <summary>
    /// Final escape hatch for a peak label: tries left-above, right-above and below the
    /// apex and the plot's top-left corner, ignoring overlaps with other labels, and
    /// falls back to the top-left corner. Always needs a leader.
    /// </summary>
    SKRect? ForceSelectedPeakLabelRect(
        float apexPx, float apexPy, float boxW, float boxH,
        out bool needsLeader)
    {
        needsLeader = true;
        // Returns null only when the plot is smaller than 2 px in either direction; otherwise a
        // rect is always returned.
        if (PlotRect.Width < 2 || PlotRect.Height < 2) return null;
        // Shrinks the box to the plot, leaving a 1 px margin on each side.
        float w = Math.Min(boxW, PlotRect.Width - 2);
        float h = Math.Min(boxH, PlotRect.Height - 2);
        if (w < 1 || h < 1) return null;

        (float x, float y)[] candidates =
        {
            (apexPx - 8 - w / 2, apexPy - 8),
            (apexPx + 8 + w / 2, apexPy - 8),
            (apexPx,             apexPy + 12 + h / 2),
            (PlotRect.Left + 4 + w / 2, PlotRect.Top + 4 + h / 2),
        };
        foreach (var (cx, cy) in candidates)
        {
            var r = SKRect.Create(cx - w / 2, cy - h / 2, w, h);
            ClampRectToPlot(ref r);
            if (r.Width >= w - 0.5f && r.Height >= h - 0.5f &&
                r.Left >= PlotRect.Left && r.Right <= PlotRect.Right &&
                r.Top >= PlotRect.Top && r.Bottom <= PlotRect.Bottom)
                return r;
        }
        // Last resort: the top-left corner, 1 px inside.
        return SKRect.Create(PlotRect.Left + 1, PlotRect.Top + 1, w, h);
    }

    static bool Intersects(List<SKRect> rects, SKRect rect)
    {
        for (int j = 0; j < rects.Count; j++)
            if (rects[j].IntersectsWith(rect)) return true;
        return false;
    }

    List<PeakLabelCandidate> CollectPeakLabelCandidates()
    {
        var peaks = new List<PeakLabelCandidate>(_peaks.Count);
        foreach (var p in _peaks)
        {
            if (p.IsOriginalAutoOverlay) continue;
            var s = PeakSeries(p);
            if (s is null || s.Count < 2) continue;
            // Overlay peaks get text only when they carry an explicit label.
            if (s.Role == SignalRole.Overlay && string.IsNullOrWhiteSpace(p.Label)) continue;
            bool selectedPeak = p.Fill == PeakFillKind.SelectedRt;
            // With LabelSelectedPeakOnly only the selected peak (and labelled overlay
            // peaks) get text.
            if (LabelSelectedPeakOnly && !selectedPeak && s.Role != SignalRole.Overlay) continue;
            // Peaks whose apex lies outside the view are skipped, except the selected
            // one, which is anchored at the view edge.
            var (ax, ay) = FindApex(s, p);
            bool apexOffscreen = ax < ViewXMin || ax > ViewXMax;
            if (!selectedPeak && apexOffscreen) continue;
            // The anchor is clamped to the view, so a selected peak with an off-screen apex is
            // labelled at the view edge.
            double anchorX = Math.Clamp(ax, ViewXMin, ViewXMax);
            float px = XToPx(anchorX);
            // Overlay labels attach at the baseline. An off-screen selected apex attaches to the
            // trace at the clamped edge X.
            float py = s.Role == SignalRole.Overlay
                ? YToPx(p.BaselineAt(anchorX))
                : (selectedPeak && apexOffscreen)
                    ? YToPx(InterpolateY(s, anchorX))
                    : YToPx(ay);
            double area = PeakMetrics.Area(s.X, s.Y, p.BegX, p.EndX, p.BegBaseline, p.EndBaseline);
            peaks.Add(new PeakLabelCandidate(p, s, ax, ay, px, py, area));
        }
        return peaks;
    }

    /// <summary>
    /// Picks the order in which per-peak text positions are decided: selected-analyte
    /// peaks first, then the tallest peak inside the RT recognition window, then the peak
    /// closest to the expected RT, then all remaining peaks by height and area.
    /// </summary>
    List<PeakLabelCandidate> OrderPeaksForLabeling(List<PeakLabelCandidate> peaks)
    {
        // With zero or one peaks no ordering is needed.
        if (peaks.Count <= 1) return peaks;

        var ordered = new List<PeakLabelCandidate>(peaks.Count);
        var seen = new HashSet<PeakIntegration>();
        void Take(PeakLabelCandidate c)
        {
            // seen makes sure a peak taken by an earlier rule is not placed twice.
            if (!seen.Add(c.Peak)) return;
            ordered.Add(c);
        }

        foreach (var c in peaks.Where(c => c.Peak.Fill == PeakFillKind.SelectedRt)
                 .OrderByDescending(c => c.ApexY)
                 .ThenByDescending(c => c.Area))
            Take(c);

        double? center = CorrectedExpectedRt is { } rt && double.IsFinite(rt) ? rt : (double?)null;
        // Stores half the halfWindow, so the test below is center ± half.
        double? halfWindow = RtRecognitionWindow is { } w && w > 0 && double.IsFinite(w) ? w * 0.5 : (double?)null;

        if (center is { } c0 && halfWindow is { } half)
        {
            PeakLabelCandidate? central = null;
            foreach (var c in peaks)
            {
                if (seen.Contains(c.Peak)) continue;
                if (c.ApexX < c0 - half || c.ApexX > c0 + half) continue;
                if (central is null ||
                    c.ApexY > central.Value.ApexY ||
                    (c.ApexY == central.Value.ApexY && c.Area > central.Value.Area))
                    central = c;
            }
            if (central is { } pick) Take(pick);
        }

        if (center is { } c1)
        {
            PeakLabelCandidate? closest = null;
            double closestDist = double.PositiveInfinity;
            foreach (var c in peaks)
            {
                if (seen.Contains(c.Peak)) continue;
                double d = Math.Abs(c.ApexX - c1);
                if (d < closestDist ||
                    (d == closestDist &&
                     (closest is null ||
                      c.ApexY > closest.Value.ApexY ||
                      (c.ApexY == closest.Value.ApexY && c.Area > closest.Value.Area))))
                {
                    closestDist = d;
                    closest = c;
                }
            }
            if (closest is { } pick) Take(pick);
        }

        // The remaining peaks follow, tallest first, then by larger area; Take skips peaks already
        // ordered.
        foreach (var c in peaks.OrderByDescending(c => c.ApexY).ThenByDescending(c => c.Area))
            Take(c);

        return ordered;
    }

    /// <summary>
    /// True when <paramref name="r"/> overlaps the small apex rectangle of any peak
    /// other than <paramref name="current"/>.
    /// </summary>
    static bool OverlapsPeakApexMarker(SKRect r, SKRect[] apexRects, List<PeakLabelCandidate> peaks, PeakIntegration current)
    {
        for (int i = 0; i < apexRects.Length; i++)
        {
            // The peak's own apex box is excluded, so its label may sit against its own apex.
            if (ReferenceEquals(peaks[i].Peak, current)) continue;
            if (apexRects[i].IntersectsWith(r)) return true;
        }
        return false;
    }

    bool SignalCrossesRect(ChartSeries series, SKRect r)
    {
        if (series.Count < 2) return false;
        // Samples the trace every 3 px across the rect. A spike narrower than the step can be
        // missed.
        for (float x = r.Left; x <= r.Right; x += 3f)
        {
            double dataX = PxToX(x);
            float py = YToPx(InterpolateY(series, dataX));
            if (py >= r.Top && py <= r.Bottom) return true;
        }
        return false;
    }

    void DrawPeakLabels(SKCanvas canvas, List<PlacedPeakLabel> layout)
    {
        float fs = ResolvePeakLabelFontSize();
        using var font = new SKFont(SKTypeface.Default, fs);

        using var text = new SKPaint { IsAntialias = true, Color = Theme.Foreground };
        using var leader = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f, Color = Theme.MutedForeground.WithAlpha(128)
        };

        float rotation = PeakLabelRotation;
        bool rotated = Math.Abs(rotation % 360f) > 0.01f;

        foreach (var lab in layout)
        {
            if (lab.NeedsLeader)
            {
                float ax = lab.AttachPx, ay = lab.AttachPy;
                var lp = new SKPathBuilder();
                lp.MoveTo(lab.ApexPx, lab.ApexPy);
                float midX = (lab.ApexPx + ax) / 2f + (ay > lab.ApexPy ? 6 : -6);
                float midY = (lab.ApexPy + ay) / 2f;
                lp.QuadTo(midX, midY, ax, ay);
                using var path = lp.Detach();
                canvas.DrawPath(path, leader);
            }

            if (rotated)
            {
                // Text is drawn centered in the rotated box around the label rect's centre.
                canvas.Save();
                canvas.Translate(lab.Rect.MidX, lab.Rect.MidY);
                canvas.RotateDegrees(rotation);
                // Lines are centred horizontally in the rotated frame, with the same baseline
                // start as the content height.
                float ty = -lab.ContentH / 2f + font.Spacing - font.Metrics.Descent;
                foreach (var line in lab.Lines)
                {
                    canvas.DrawText(line, 0, ty, SKTextAlign.Center, font, text);
                    ty += font.Spacing;
                }
                canvas.Restore();
            }
            else
            {
                // Unrotated text starts 2 px inside the rect, matching the 4 px padding added in
                // the layout.
                float ty = lab.Rect.Top + 2f + font.Spacing;
                ty -= font.Metrics.Descent;
                foreach (var line in lab.Lines)
                {
                    canvas.DrawText(
                        line,
                        lab.Rect.Left + 2f,
                        ty,
                        SKTextAlign.Left,
                        font,
                        text);
                    ty += font.Spacing;
                }
            }
        }
    }

    // ---------------------- interpolation helpers ----------------------

    /// <summary>Highest peak (top of chromatogram signal) and its X within the peak window.</summary>
    protected static (double x, double y) FindApex(ChartSeries s, PeakIntegration peak)
    {
        int n = s.Count;
        // O(log n + window): bound the peak-window scan with binary search
        // against the series' ascending X.
        int lo = LowerBound(s.X, n, peak.BegX);
        int hi = UpperBound(s.X, n, peak.EndX) - 1;
        double bestX = peak.BegX;
        double bestY = double.MinValue;
        for (int i = Math.Max(0, lo); i <= Math.Min(n - 1, hi); i++)
        {
            if (s.Y[i] > bestY) { bestY = s.Y[i]; bestX = s.X[i]; }
        }
        // An empty window gives 0 instead of double.MinValue, so callers never get an extreme Y.
        return (bestX, bestY == double.MinValue ? 0 : bestY);
    }

    /// <summary>
    /// Linear interpolation of signal value at a given X (clamped to series ends).
    /// </summary>
    public static double InterpolateY(ChartSeries s, double x)
    {
        int n = s.Count;
        if (n == 0) return 0;
        // Assumes X is ascending. Values before the first sample or after the last are clamped to
        // the end values.
        int i = LowerBound(s.X, n, x);
        if (i <= 0) return s.Y[0];
        if (i >= n) return s.Y[n - 1];
        double dx = s.X[i] - s.X[i - 1];
        // Samples with (nearly) equal X would divide by zero, so the right sample is returned.
        if (dx < 1e-15) return s.Y[i];
        double t = (x - s.X[i - 1]) / dx;
        return s.Y[i - 1] + (s.Y[i] - s.Y[i - 1]) * t;
    }

    // ---------------------- editing interaction ----------------------

    protected override ChartCursor PlotCursorHint(SKPoint p)
    {
        if (!AllowManualIntegration) return ChartCursor.Default;
        if (_edit == EditMode.None && FindSelectablePeakIndex(p) >= 0)
            return ChartCursor.DownArrow;
        return ChartCursor.Cross;
    }

    protected override void OnPlotLeftDown(SKPoint p, bool ctrl)
    {
        if (!AllowManualIntegration) return; // Analyte Edit: charts display only
        var target = TargetSeries();
        if (target is null) return;
        double x = PxToX(p.X);

        // With Ctrl the gesture always starts without checking markers or the select band, so
        // Ctrl+drag on a tick begins a new baseline rather than moving the tick.
        if (ctrl)
        {
            // Ctrl+Shift starts a box gesture only when Ctrl does not start a baseline.
            bool box = !ControlStartsBaseline
                       && RangeSelectionMode
                       && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            BeginGesture(target, x, PxToY(p.Y), ctrlGesture: true, boxGesture: box);
            // The split preview starts at the press point and is cleared in OnPlotLeftMove once
            // the drag goes past 1% of the view.
            _ctrlSplitPreviewX = x;
            return;
        }

        // Grab a begin/end marker of an existing peak.
        if (FindMarker(p) is { } hit)
        {
            // The snapshot is taken before the first mutation, so a double-click can undo tick
            // moves too.
            EnsureSnapshot();
            _edit = hit.isBegin ? EditMode.MoveBegin : EditMode.MoveEnd;
            _editPeak = hit.peak;
            return;
        }

        // Plain click in the peak-select band selects the nearby peak — fires the
        // host callback so analyte Edit mode can move the selection marker
        // to the clicked peak without resizing its integration. The band is
        // the top 10% of the plot height; the click is consumed here.
        if (FindSelectablePeakIndex(p) >= 0)
        {
            PeakSelectCommitted?.Invoke(x);
            _edit = EditMode.None;
            return;
        }

        // Plain drag / single-click: new manual baseline. Shift forces box selection.
        bool plotBox = RangeSelectionMode && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        BeginGesture(target, x, PxToY(p.Y), ctrlGesture: false, boxGesture: plotBox);
    }

    void BeginGesture(ChartSeries target, double x, double pointerY, bool ctrlGesture, bool boxGesture)
    {
        EnsureSnapshot();
        _edit = EditMode.NewBaseline;
        _ctrlGesture = ctrlGesture;
        _boxGesture = boxGesture;
        _newBegX = _newEndX = x;
        // A box gesture keeps the raw pointer Y; baseline gestures are capped at the trace.
        _newBegY = _newEndY = boxGesture ? pointerY : ClampBaselineY(target, x, pointerY);
    }

    protected override void OnPlotLeftMove(SKPoint p)
    {
        if (_edit == EditMode.None) return;
        var s = TargetSeries();
        if (s is null) return;
        double x = PxToX(p.X);
        double y = _boxGesture ? PxToY(p.Y) : ClampBaselineY(s, x, PxToY(p.Y));
        switch (_edit)
        {
            case EditMode.NewBaseline:
                _newEndX = x; _newEndY = y;
                // A Ctrl gesture that moved more than 1 % of the visible X span is a drag,
                // not a split click: drop the split preview.
                if (_ctrlGesture && ControlStartsBaseline && Math.Abs(x - _newBegX) > (ViewXMax - ViewXMin) * IntegrationGestures.DragFraction)
                {
                    _ctrlSplitPreviewX = null;
                }
                break;
            case EditMode.MoveBegin:
                // Dragging can move BegX past EndX; NormalizePeak fixes that on release.
                if (ValidPeak(_editPeak)) { _peaks[_editPeak].BegX = x; _peaks[_editPeak].BegBaseline = y; RefreshPeakLabel(_peaks[_editPeak]); }
                break;
            case EditMode.MoveEnd:
                if (ValidPeak(_editPeak)) { _peaks[_editPeak].EndX = x; _peaks[_editPeak].EndBaseline = y; RefreshPeakLabel(_peaks[_editPeak]); }
                break;
        }
    }

    protected override void OnPlotLeftUp(SKPoint p)
    {
        if (_edit == EditMode.NewBaseline)
        {
            double xa = _newBegX, ya = _newBegY, xb = _newEndX, yb = _newEndY;
            // The endpoints are ordered so the peak always runs left to right whichever way the
            // drag went.
            if (xa > xb) { (xa, xb) = (xb, xa); (ya, yb) = (yb, ya); }
            // The gesture type depends on the modifiers, the mode and the dragged width relative
            // to the visible X span.
            var gesture = IntegrationGestures.Classify(
                _ctrlGesture, _boxGesture, RangeSelectionMode, ControlStartsBaseline,
                xb - xa, ViewXMax - ViewXMin);
            LastGesture = gesture;
            if (gesture == IntegrationGesture.Split)
            {
                SplitPeakAt((xa + xb) / 2);
            }
            else if (gesture != IntegrationGesture.None)
            {
                var pk = new PeakIntegration
                {
                    BegX = xa, EndX = xb, BegBaseline = ya, EndBaseline = yb,
                    Kind = IntegrationKind.Manual, Fill = PeakFillKind.SelectedRt, SeriesIndex = TargetSeriesIndex()
                };
                RefreshPeakLabel(pk);
                _peaks.Add(pk);
                SelectionWasBox = gesture == IntegrationGesture.Box;
                // Only Ctrl click-two or box gestures add to the selection; other gestures replace
                // it.
                SelectionAdds = _ctrlGesture
                                && gesture is IntegrationGesture.ClickTwo or IntegrationGesture.Box;
                ManualIntegrationCommitted?.Invoke(pk);
            }
            else
            {
                // A click with no integration reports the time, and also selects the peak under
                // the pointer, sending that peak's centre rather than the click X.
                TimePicked?.Invoke((xa + xb) / 2);
                if (HitPeakOrLabel(p) is { } hitPeak)
                    PeakSelectCommitted?.Invoke((hitPeak.BegX + hitPeak.EndX) / 2);
            }
        }
        else if (_edit is EditMode.MoveBegin or EditMode.MoveEnd && ValidPeak(_editPeak))
        {
            NormalizePeak(_peaks[_editPeak]);
            _peaks[_editPeak].Kind = IntegrationKind.Manual;
            RefreshPeakLabel(_peaks[_editPeak]);
            // The event receives a copy, so handlers cannot change the list entry through it.
            var moved = ClonePeak(_peaks[_editPeak]);
            SelectionWasBox = false;
            ManualIntegrationCommitted?.Invoke(moved);
        }

        // The gesture state is always reset, even for a gesture that produced nothing or an
        // invalid peak index.
        _edit = EditMode.None; _editPeak = -1; _ctrlGesture = false;
        _boxGesture = false;
        _ctrlSplitPreviewX = null;
    }

    protected override void OnPlotLeftDoubleClick(SKPoint p)
    {
        // Restore the integration from before this editing session (no-op if
        // nothing was changed), then fire so consumers re-run the algorithm.
        if (_autoSnapshot is not null)
        {
            // The snapshot is kept, so later edits still restore to the same pre-session state.
            _peaks.Clear();
            foreach (var pk in _autoSnapshot) _peaks.Add(ClonePeak(pk));
        }
        _edit = EditMode.None; _editPeak = -1;
        _ctrlSplitPreviewX = null;
        // Fired even without a snapshot, so the host can always re-run the automatic integration.
        IntegrationResetCommitted?.Invoke();
        Invalidate();
    }

    protected override void OnPlotPointerMove(SKPoint p, bool ctrl)
    {
        if (AllowManualIntegration && ctrl)
            _ctrlSplitPreviewX = PxToX(p.X);
        else
            _ctrlSplitPreviewX = null;
    }

    protected override void OnPlotPointerMoveOutside() => _ctrlSplitPreviewX = null;

    /// <summary>
    /// Splits the first editable peak containing x at its baseline point, so both halves meet on
    /// the original baseline. Nothing happens when no peak contains x.
    /// </summary>
    void SplitPeakAt(double x)
    {
        int i = FindPeakContaining(x);
        if (i < 0) return;
        EnsureSnapshot();
        var peak = _peaks[i];
        // The split keeps the baseline continuous: yMid is the old baseline value at x.
        double yMid = peak.BaselineAt(x);
        var left = new PeakIntegration
        {
            BegX = peak.BegX, EndX = x, BegBaseline = peak.BegBaseline,
            EndBaseline = yMid, Kind = IntegrationKind.Manual, Fill = PeakFillKind.SelectedRt,
            SeriesIndex = peak.SeriesIndex
        };
        var right = new PeakIntegration
        {
            BegX = x, EndX = peak.EndX, BegBaseline = yMid,
            EndBaseline = peak.EndBaseline, Kind = IntegrationKind.Manual,
            Fill = PeakFillKind.Alternate, SeriesIndex = peak.SeriesIndex
        };
        // Inserting right and then left at the same index leaves left before right, in the old
        // peak's place.
        _peaks.RemoveAt(i);
        _peaks.Insert(i, right);
        _peaks.Insert(i, left);
        PeakSplitCommitted?.Invoke(x);
    }

    /// <summary>Peak whose endpoint is being dragged, or whose marker is under the pointer.</summary>
    int ActiveIntegrationPeakIndex()
    {
        if (_edit is EditMode.MoveBegin or EditMode.MoveEnd) return _editPeak;
        if (HoverPoint is { } hover && FindMarker(hover) is { } hit) return hit.peak;
        return -1;
    }

    protected override string? HitTest(SKPoint p)
    {
        // Peak tooltip wins over raw signal hover.
        if (TryHitPeakTooltip(p, out var peakText, out _, out _)) return peakText;
        return TryHitSignalTooltip(p);
    }

    protected override bool TryGetHoverTooltip(SKPoint p, out string? text, out SKPoint anchor, out TooltipPlacement placement)
    {
        if (TryHitPeakTooltip(p, out text, out anchor, out placement)) return true;
        text = TryHitSignalTooltip(p);
        anchor = p;
        placement = TooltipPlacement.NearPointer;
        return text is not null;
    }

    bool TryHitPeakTooltip(SKPoint p, out string? text, out SKPoint anchor, out TooltipPlacement placement)
    {
        text = null;
        anchor = p;
        placement = TooltipPlacement.NearPointer;
        double x = PxToX(p.X);
        foreach (var pk in _peaks)
        {
            if (pk.IsOriginalAutoOverlay) continue;
            if (x < pk.BegX || x > pk.EndX) continue;
            var s = PeakSeries(pk);
            if (s is null) continue;
            float yTop = YToPx(InterpolateY(s, x));
            float yBase = YToPx(pk.BaselineAt(x));
            float yLo = Math.Min(yTop, yBase);
            float yHi = Math.Max(yTop, yBase);
            const float yFudge = 4f;
            if (p.Y < yLo - yFudge || p.Y > yHi + yFudge) continue;

            string kind = pk.Kind == IntegrationKind.Manual
                ? Localization.Translate("Manual", LocalizedField.Title)
                : Localization.Translate("Auto", LocalizedField.Title);
            string name = s.Role == SignalRole.Overlay && !string.IsNullOrEmpty(s.Name)
                ? s.Name
                : string.IsNullOrEmpty(pk.Label) ? s.Name : pk.Label;
            // The tooltip RT is the midpoint of the integration, not the apex.
            double rt = (pk.BegX + pk.EndX) * 0.5;
            text = $"{name}\n{Localization.Translate("RT", LocalizedField.Title)}: {Localization.Number(rt, 3)}\n{Localization.Translate("Integration", LocalizedField.Title)}: {kind}";
            if (s.Role == SignalRole.Overlay)
            {
                // Overlay peaks anchor the tooltip at the baseline under the peak centre.
                double anchorX = Math.Clamp(rt, ViewXMin, ViewXMax);
                anchor = new SKPoint(XToPx(anchorX), YToPx(pk.BaselineAt(anchorX)));
                placement = TooltipPlacement.BottomCenter;
            }
            return true;
        }
        return false;
    }

    string? TryHitSignalTooltip(SKPoint p)
    {
        double x = PxToX(p.X);
        ChartSeries? hit = null;
        // Only a series whose trace is within 7 px vertically at the cursor X gives a tooltip; the
        // nearest one wins.
        float best = 7f;
        foreach (var s in Series)
        {
            if (s.Count < 2) continue;
            float dist = Math.Abs(YToPx(InterpolateY(s, x)) - p.Y);
            if (dist < best) { best = dist; hit = s; }
        }
        if (hit is null) return null;
        double value = InterpolateY(hit, x);
        string name = string.IsNullOrEmpty(hit.Name)
                          ? Localization.Translate("Signal", LocalizedField.Title)
                          : hit.Name;
        return $"{name}\nX: {Localization.Number(x, 3)}\nY: {Localization.AxisNumber(value, 1)}";
    }
}
