/*
 * Provides the abstract base that every chart type extends: it owns the theme, localization, axis
 * options, series, markers and indicators, and a ChartViewport whose full range comes from
 * ComputeFullRange. Draw lays out the bounds through ChartLayoutEngine and stores PlotRect and the
 * axis strips. It then paints, in a fixed order: background, title, axes, the clipped DrawContent
 * output and markers, overlays, frame, legend, indicators and hover readouts. The XToPx/PxToX
 * helpers read the current view and the PlotRect from the last Draw, so they only give meaningful
 * pixels after a layout pass. Pointer input goes to a ChartInteraction built over this instance,
 * which calls back through the explicit IInteractiveChart members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using Fast.Chart.Core;
using Fast.Chart.Rendering;
using Fast.Chart.Interaction;
using Fast.Chart.Axes;

namespace Fast.Chart;

/// <summary>
/// Shared core: axis mapping, gridlines, ticks, viewport, zoom, hover.
/// Every chart type derives from this and supplies DrawContent/HitTest.
/// </summary>
public abstract class ChartBase : IChart, IChartRenderContext, IInteractiveChart
{
    /// <summary>
    /// Host views subscribe to this to learn when to redraw; Invoke uses a null-conditional call,
    /// so raising it with no subscribers does nothing.
    /// </summary>
    public event Action? NeedsRepaint;
    protected void Invalidate() => NeedsRepaint?.Invoke();

    /// <summary>
    /// Holds hover, drag and rubber-band state; it is created last in the constructor, once Theme,
    /// Localization and Viewport are set, and receives this instance so it can read the chart
    /// through IInteractiveChart.
    /// </summary>
    readonly ChartInteraction _interaction;

    public bool ShowTitle { get; set; } = true;
    public CursorReadoutCorner CursorReadoutCorner { get; set; } = CursorReadoutCorner.TopLeft;
    public CompactCellOptions Compact { get; } = new CompactCellOptions();
    /// <summary>Headless PDF uses false so page background stays white.</summary>
    public bool DrawChartBackground { get; set; } = true;
    /// <summary>
    /// Hooks theme, localization and viewport Changed events to Invalidate so edits to any of them
    /// request a repaint. The viewport's FullRangeProvider is a lambda over the virtual
    /// ComputeFullRange, so a derived override is used whenever the viewport asks for the full
    /// extent.
    /// </summary>
    protected ChartBase()
    {
        Theme = new ChartTheme();
        Localization = new ChartLocalization();
        Theme.Changed += Invalidate;
        Localization.Changed += Invalidate;
        Viewport = new ChartViewport
        {
            FullRangeProvider = () =>
            {
                var (xMin, xMax, yMin, yMax) = ComputeFullRange();
                return new ChartRange(xMin, xMax, yMin, yMax);
            }
        };
        Viewport.Changed += Invalidate;
        _interaction = new ChartInteraction(this);
    }

    public ChartTheme Theme { get; }
    public ChartLocalization Localization { get; }

    public AxisOptions XAxis { get; } = new AxisOptions();
    public AxisOptions YAxis { get; } = new AxisOptions();

    public string? Title { get; set; }
    public SKColor? TitleColor { get; set; }
    public float FontSize { get; set; } = 10f;
    public float TitleFontSize { get; set; } = 10f;

    public List<ChartSeries> Series { get; } = new List<ChartSeries>();

    /// <summary>Point/area highlight that survives zoom (drawn after DrawContent, inside the plot clip).</summary>
    public List<ChartMarker> Markers { get; } = new();

    /// <summary>Diagnostic overlays (saturation on overlapped fits, OOR warning flags, …).</summary>
    public List<QualityIndicator> Indicators { get; } = new();

    /// <summary>Master switch for the indicator overlay (defaults on).</summary>
    public bool ShowIndicators { get; set; } = true;

    // --- viewport (shared model) ---

    public ChartViewport Viewport { get; }
    public double ViewXMin => Viewport.XMin;
    public double ViewXMax => Viewport.XMax;
    public double ViewYMin => Viewport.YMin;
    public double ViewYMax => Viewport.YMax;
    public bool IsZoomed => Viewport.IsZoomed;

    /// <summary>Force X axis to this range regardless of data: while set, the full range uses
    /// it so only points inside are plotted (a lens over a huge data set). Null = data extent.</summary>
    public (double min, double max)? FixedXRange { get; set; }

    /// <summary>Absolute Y display range; while set, the full range ignores data Y extent.</summary>
    public (double min, double max)? FixedYRange { get; set; }

    public void SetView(double xMin, double xMax, double yMin, double yMax) =>
        Viewport.Set(xMin, xMax, yMin, yMax);

    public void ResetZoom() => Viewport.Reset();

    /// <summary>Full-data extent (used for Home and the scrollbar model).</summary>
    protected virtual (double x0, double x1, double y0, double y1) ComputeFullRange()
    {
        // Starts from inverted extremes so the first real sample replaces them; if no series has
        // points, min stays above max and the checks below fall back to 0..1.
        double xMin = double.MaxValue, xMax = double.MinValue, yMin = double.MaxValue, yMax = double.MinValue;
        foreach (var s in Series)
        {
            int n = s.Count;
            if (n == 0) continue;
            var x = s.X; var y = s.Y;
            // X extent is taken from the first and last sample only, so each series' X array must
            // be ascending; Y is scanned in full because it has no order.
            xMin = Math.Min(xMin, x[0]);
            xMax = Math.Max(xMax, x[n - 1]);
            for (int i = 0; i < n; i++)
            {
                double yv = y[i];
                if (yv < yMin) yMin = yv;
                if (yv > yMax) yMax = yv;
            }
        }
        if (xMin > xMax) { xMax = 1; xMin = 0; }
        if (yMin > yMax) { yMax = 1; yMin = 0; }

        // A fixed range replaces the data extent outright; only a data-derived Y range is padded,
        // never a fixed one.
        if (FixedXRange is { } fx) { xMin = fx.min; xMax = fx.max; }
        if (FixedYRange is { } fy) { yMin = fy.min; yMax = fy.max; }
        else
        {
            // Pads Y by 5% of its span on each side, e.g. data 10..30 gives pad 1 and range 9..31.
            // A flat series has span 0 and uses 5% of |yMax| with a floor of 0.5: y=4 everywhere
            // gives 3.5..4.5, and y=100 gives 95..105.
            double pad = (yMax - yMin) * 0.05;
            if (pad <= 0) pad = Math.Max(Math.Abs(yMax) * 0.05, 0.5);
            yMin -= pad; yMax += pad;
        }
        // A near-zero X span (a single point, or a fixed range with equal ends) is widened by 0.5
        // each way so the full range is never empty, e.g. 7..7 becomes 6.5..7.5.
        if (xMax - xMin < 1e-12) { xMin -= 0.5; xMax += 0.5; }
        return (xMin, xMax, yMin, yMax);
    }

    // --- drawing ---

    protected SKRect Bounds { get; private set; }
    /// <summary>
    /// Set on each Draw from the layout result and left at its default empty value before the first
    /// Draw, which EstimatePlotHeight checks for.
    /// </summary>
    protected SKRect PlotRect { get; private set; }
    SKRect _xAxisStrip, _yAxisStrip;

    // --- geometry (data <-> pixel mapping) ---

    public float XToPx(double x) =>
        (float)(PlotRect.Left + (x - ViewXMin) / (ViewXMax - ViewXMin) * PlotRect.Width);

    /// <summary>
    /// Data Y grows upward but screen Y grows downward, so the offset is subtracted from
    /// PlotRect.Bottom. With view 0..10 and a plot from 100 to 300 px, y=10 maps to 100 and y=0
    /// maps to 300.
    /// </summary>
    public float YToPx(double y) =>
        (float)(PlotRect.Bottom - (y - ViewYMin) / (ViewYMax - ViewYMin) * PlotRect.Height);

    /// <summary>
    /// Inverse of XToPx. Both divide by the view span and by the plot size, so they assume a
    /// non-empty view and a laid-out PlotRect.
    /// </summary>
    public double PxToX(float px) =>
        ViewXMin + (px - PlotRect.Left) / PlotRect.Width * (ViewXMax - ViewXMin);

    /// <summary>
    /// Inverse of YToPx: pixel 300 in the example above gives back 0 and pixel 100 gives back 10.
    /// </summary>
    public double PxToY(float py) =>
        ViewYMin + (PlotRect.Bottom - py) / PlotRect.Height * (ViewYMax - ViewYMin);

    /// <summary>Plot height before the first layout pass (falls back to the layout engine's estimate).</summary>
    protected float EstimatePlotHeight()
    {
        // Once a Draw has laid out the plot, its real height is used. Before that, compact cells
        // with axes measure the X-axis height with the same cell-scaled font size Draw uses, so
        // the estimate matches the later layout.
        if (PlotRect.Height > 0f) return PlotRect.Height;
        float xAxisHeight = 0f;
        if (IsCompactCell && Compact.ShowAxes)
        {
            using var font = new SKFont(SKTypeface.Default, Compact.ResolveFontSize(Bounds.Height));
            xAxisHeight = Compact.MeasureXAxisHeight(font, XAxis);
        }
        return ChartLayoutEngine.EstimatePlotHeight(Bounds, Surface, Compact, xAxisHeight);
    }

    protected float CompactPeakLabelFontSize() => Compact.ResolveFontSize(Bounds.Height);

    /// <summary>
    /// Compact cells always use the cell-scaled font. Otherwise a positive PeakLabelFontSize wins,
    /// or else one point below FontSize with an 8 px floor: FontSize 10 gives 9, and FontSize 8
    /// gives 8.
    /// </summary>
    protected float ResolvePeakLabelFontSize()
    {
        if (IsCompactCell) return CompactPeakLabelFontSize();
        if (PeakLabelFontSize > 0f) return PeakLabelFontSize;
        return Math.Max(8f, FontSize - 1f);
    }

    public Fast.Chart.Core.ChartSurfaceMode Surface { get; set; }

    /// <summary>Where the diagnostic overlays sit (title-strip sub-column vs beside the data).</summary>
    public IndicatorEdge IndicatorEdge { get; set; }

    /// <summary>Peak-label glyph size (px) INSIDE the plot; 0/negative = scale from
    /// <see cref="FontSize"/> (tighter in dense sweep cells).</summary>
    public float PeakLabelFontSize { get; set; }

    /// <summary>
    /// Draw builds compact axes for CompactCell only when Compact.ShowAxes is on, and full axes for
    /// Full; any other surface gets no axes, frame, corner label or legend.
    /// </summary>
    protected bool IsCompactCell => Surface == Fast.Chart.Core.ChartSurfaceMode.CompactCell;
    protected bool IsFullSurface => Surface == Fast.Chart.Core.ChartSurfaceMode.Full;

    public string? CornerLabel { get; set; }
    public bool ShowLegend { get; set; }

    protected abstract void DrawContent(SKCanvas canvas);

    /// <summary>
    /// Stores Bounds, PlotRect and the axis strips that the mapping helpers and renderers read, so
    /// those helpers follow whatever the last call laid out.
    /// </summary>
    public void Draw(SKCanvas canvas, SKRect bounds)
    {
        Bounds = bounds;
        // Makes sure the viewport holds a view before its limits are read for the axis
        // measurements below.
        Viewport.EnsureView();

        float baseFont = IsCompactCell ? Compact.ResolveFontSize(bounds.Height) : FontSize;
        using var font = new SKFont(SKTypeface.Default, baseFont);
        using var p = new SKPaint { IsAntialias = true };

        if (DrawChartBackground)
        {
            p.Style = SKPaintStyle.Fill;
            p.Color = Theme.PlotBackground;
            canvas.DrawRect(bounds, p);
        }

        bool hasTitle = ShowTitle && !string.IsNullOrWhiteSpace(Title);
        // Multi-line titles are split on '\n' and drawn one centred row each; a blank title or
        // ShowTitle off gives zero lines to the layout.
        var titleLines = hasTitle ? Title!.Split('\n') : Array.Empty<string>();
        using var titleFont = new SKFont(SKTypeface.Default,
            IsCompactCell ? Math.Max(8f, Compact.ResolveFontSize(bounds.Height)) : TitleFontSize) { Embolden = true };
        float compactYAxisW = 0f, compactXAxisH = 0f;
        if (IsCompactCell && Compact.ShowAxes)
        {
            Viewport.EnsureView();
            compactYAxisW = Compact.MeasureYAxisWidth(font, YAxis, ViewYMin, ViewYMax, Localization);
            compactXAxisH = Compact.MeasureXAxisHeight(font, XAxis);
        }

        bool compactXAxisTitled = IsCompactCell && Compact.ShowAxisTitles && XAxis.TitleWithUnit != null;
        bool compactYAxisTitled = IsCompactCell && Compact.ShowAxisTitles && YAxis.TitleWithUnit != null;

        var titleMetrics = titleFont.Metrics;
        float titleAscent = Math.Abs(titleMetrics.Ascent);
        float titleDescent = Math.Abs(titleMetrics.Descent);
        // Each title row is the larger of the font's spacing and ascent plus descent, plus 1 px,
        // so two lines need twice this height in the title band.
        float titleLineH = Math.Max(titleFont.Spacing, titleAscent + titleDescent) + 1f;

        // Full surfaces pass a measured Y tick-label width, while compact cells pass their
        // measured axis width and height instead. An axis counts as titled only when TitleWithUnit
        // is set, and in compact cells only if ShowAxisTitles is also on.
        var layout = ChartLayoutEngine.Arrange(new ChartLayoutRequest {
            Bounds = bounds,
            Surface = Surface,
            Compact = Compact,
            TitleLines = titleLines.Length,
            TitleLineHeight = titleLineH,
            TickLabelHeight = font.Spacing,
            XAxisVisible = XAxis.Visible,
            XAxisTitled = IsFullSurface ? XAxis.TitleWithUnit != null : compactXAxisTitled,
            YAxisVisible = YAxis.Visible,
            YAxisTitled = IsFullSurface ? YAxis.TitleWithUnit != null : compactYAxisTitled,
            YLabelsWidth = IsFullSurface && YAxis.Visible ? AxisRenderer.MeasureYLabelWidth(this, font, YAxis) : 0f,
            CompactYAxisWidth = compactYAxisW,
            CompactXAxisHeight = compactXAxisH,
        });
        PlotRect = layout.PlotRect;
        _xAxisStrip = layout.XAxisStrip;
        _yAxisStrip = layout.YAxisStrip;

        // Title region — centered above the plot as plain text, no background container.
        if (hasTitle && !layout.TitleRect.IsEmpty)
        {
            p.Style = SKPaintStyle.Fill;
            p.Color = TitleColor ?? Theme.Foreground;
            float ty = layout.TitleRect.Top;
            foreach (var ln in titleLines)
            {
                // DrawText places text on its baseline, so the ascent is added to the row top to
                // keep glyphs inside the band.
                canvas.DrawText(ln, layout.TitleRect.MidX, ty + titleAscent, SKTextAlign.Center, titleFont, p);
                ty += titleLineH;
            }
        }

        // A plot under 1 px in either direction ends drawing after the title, which also keeps the
        // mapping helpers from dividing by a zero plot size.
        if (PlotRect.Width < 1 || PlotRect.Height < 1) return;

        if (DrawChartBackground)
        {
            p.Style = SKPaintStyle.Fill;
            p.Color = Theme.PlotBackground;
            canvas.DrawRect(PlotRect, p);
        }

        bool compactAxis = IsCompactCell && Compact.ShowAxes;
        // Exponents returned by the axis renderers are kept for the exponent markers and indicator
        // obstacles drawn later; they stay null when no axes were drawn.
        int? yExp = null, xExp = null;
        float compactXAxisLineY = PlotRect.Bottom;
        if (compactAxis)
        {
            var compactLayout = AxisRenderer.DrawCompact(this, canvas, font, p, XAxis, YAxis, Compact);
            yExp = compactLayout.YExp;
            xExp = compactLayout.XExp;
            compactXAxisLineY = compactLayout.XAxisLineY;
        }
        else if (IsFullSurface)
        {
            var axisLayout = AxisRenderer.DrawFull(this, canvas, font, p, XAxis, YAxis);
            yExp = axisLayout.YExp;
            xExp = axisLayout.XExp;
        }

        // Content and markers are clipped to PlotRect. The clip is restored before the foreground
        // overlay, so overlays and the rubber band are not limited to the plot.
        canvas.Save();
        canvas.ClipRect(PlotRect);
        DrawContent(canvas);
        if (Markers.Count > 0)
            PlotMarkerRenderer.Draw(this, canvas, Markers);
        canvas.Restore();
        DrawForegroundOverlay(canvas);

        if (_interaction.RubberBandRect is { } band)
        {
            SelectionRectRenderer.Draw(Theme, canvas, band);
        }

        // plot box
        if (compactAxis)
        {
            // Frame and exponent markers come after the content so they sit on top of the traces;
            // compact frames use the measured X-axis line rather than the plot bottom.
            p.Color = Theme.MutedForeground;
            AxisRenderer.DrawCompactPlotFrame(canvas, p, PlotRect, compactXAxisLineY);
            p.Style = SKPaintStyle.Fill;
            AxisRenderer.DrawExponentMarkers(this, canvas, font, p, XAxis, YAxis, yExp, xExp, compactXAxisLineY);
        }
        else if (IsFullSurface)
        {
            p.Style = SKPaintStyle.Stroke; p.StrokeWidth = 1f; p.Color = Theme.AxisLine;
            canvas.DrawRect(PlotRect, p);
            p.Style = SKPaintStyle.Fill;
            AxisRenderer.DrawExponentMarkers(this, canvas, font, p, XAxis, YAxis, yExp, xExp);

            // A missing or zero exponent draws no ×10 mark, so the corner label is only told to
            // make room for one when it is actually shown.
            bool yExpShown = YAxis.Visible && yExp is not null and not 0;
            if (!string.IsNullOrWhiteSpace(CornerLabel))
                CornerLabelRenderer.Draw(this, canvas, font, p, CornerLabel!, yExpShown);

            if (ShowLegend)
                LegendRenderer.Draw(this, canvas, font, p, LegendEntries().ToList());
        }

        // Indicators are drawn after everything else and receive obstacle rectangles describing
        // what is already on screen.
        if (ShowIndicators && Indicators.Count > 0)
        {
            bool yExpShown = YAxis.Visible && yExp is not null and not 0;
            bool xExpShown = XAxis.Visible && xExp is not null and not 0;
            var obstacles = CollectIndicatorObstacles(font, yExpShown, xExpShown, compactXAxisLineY);
            IndicatorRenderer.Draw(this, canvas, font, p, Indicators, obstacles, IndicatorEdge);
        }

        if (HoverPoint is { } h)
        {
            // The X/Y cursor readout is hidden while a drag is in progress, as is the tooltip
            // below.
            if (!_interaction.IsDragging)
            {
                double hx = PxToX(h.X), hy = PxToY(h.Y);
                var text = $"X: {Localization.Number(hx, 3)}   Y: {Localization.AxisNumber(hy, 1)}";
                CursorReadoutRenderer.Draw(this, canvas, font, p, text, CursorReadoutCorner);
            }

            // The tooltip comes from TryGetHoverTooltip, which by default wraps HitTest and
            // anchors at the pointer.
            if (HoverPoint is { } hp && !_interaction.IsDragging && TryGetHoverTooltip(hp, out var tip, out var tipAnchor, out var placement))
                TooltipRenderer.Draw(this, canvas, font, p, bounds, tipAnchor, tip, placement);
        }
    }

    /// <summary>Draw above plot content (clipped) and axes — interactive overlays.</summary>
    protected virtual void DrawForegroundOverlay(SKCanvas canvas)
    {
    }

    protected virtual void CollectContentIndicatorObstacles(List<SKRect> obstacles)
    {
    }

    /// <summary>
    /// Builds pixel rectangles for the exponent marks, a top strip for the title, the corner label,
    /// the legend, a thin band along the plot bottom and a 2 px strip on its left edge, then lets
    /// derived charts append their own.
    /// </summary>
    List<SKRect> CollectIndicatorObstacles(SKFont font, bool yExpShown, bool xExpShown,
                                           float compactXAxisLineY)
    {
        var obstacles = new List<SKRect>(16);
        var r = PlotRect;
        if (yExpShown)
        {
            // The exponent box is the width of "×10" plus 1.2 font sizes plus 10 px; with a 10 px
            // font where "×10" measures 16 px, that is 16 + 12 + 10 = 38 px.
            float eh = font.Spacing * 1.2f;
            float ew = font.MeasureText("×10") + font.Size * 1.2f;
            obstacles.Add(new SKRect(r.Left, r.Top, r.Left + ew + 10f, r.Top + eh + 4f));
        }
        if (xExpShown)
        {
            // Compact cells can place the X axis line above the plot bottom, so the box starts
            // from that line there.
            float axisY = IsCompactCell ? compactXAxisLineY : r.Bottom;
            float ey = axisY - font.Spacing - 2f;
            float ew = font.MeasureText("×10") + font.Size * 1.2f;
            obstacles.Add(new SKRect(r.Left, ey, r.Left + ew + 10f, r.Bottom));
        }
        if (ShowTitle && !string.IsNullOrWhiteSpace(Title))
        {
            var lines = Title!.Split('\n');
            // Only a sliver of the plot top is reserved: 35% of the estimated title height, capped
            // at one line spacing. Two lines at spacing 12 give th = 32 and a strip of 11.2 px.
            float th = lines.Length * (font.Spacing + 2f) + 4f;
            obstacles.Add(new SKRect(r.Left, r.Top, r.Right, r.Top + Math.Min(th * 0.35f, font.Spacing)));
        }
        if (!string.IsNullOrWhiteSpace(CornerLabel))
            obstacles.Add(CornerLabelRenderer.Measure(this, font, CornerLabel!, yExpShown));
        if (ShowLegend)
        {
            var entries = LegendEntries().ToList();
            var legend = LegendRenderer.MeasureBox(this, font, entries);
            // MeasureBox can return null, in which case no legend obstacle is added.
            if (legend is { } legendRect)
                obstacles.Add(legendRect);
        }
        obstacles.Add(new SKRect(r.Left, r.Bottom - font.Spacing * 0.4f, r.Right, r.Bottom));
        obstacles.Add(new SKRect(r.Left, r.Top, r.Left + 2f, r.Bottom));
        // Derived charts add content-specific obstacles last, after all shared ones.
        CollectContentIndicatorObstacles(obstacles);
        return obstacles;
    }

    /// <summary>
    /// Only series with VisibleInLegend set and a non-empty name are listed, coloured by the same
    /// role rules used for drawing.
    /// </summary>
    protected virtual IEnumerable<(string Label, SKColor Color, bool Dashed)> LegendEntries()
    {
        foreach (var s in Series)
            if (s.VisibleInLegend && !string.IsNullOrEmpty(s.Name))
                yield return (s.Name, ResolveSeriesColor(s), s.Dashed);
    }

    /// <summary>Semantic resolution: an explicit colour always wins; otherwise the
    /// role's palette colour (Quant red, overlay translucent, total black), falling
    /// back to the cyclic palette for plain DIC traces.</summary>
    protected SKColor ResolveSeriesColor(ChartSeries s) => ResolveRoleColor(s.Role, s.CycleIndex, s.Color);

    /// <summary>
    /// Quant and Total ignore any series colour. Overlay keeps only the alpha of an explicit
    /// colour, or 110 without one, applied to the Quant colour. All other roles use the explicit
    /// colour, or the palette entry for cycleIndex.
    /// </summary>
    protected SKColor ResolveRoleColor(SignalRole role, int cycleIndex, SKColor? color) => role switch
    {
        SignalRole.Quant => Theme.QuantTrace,
        SignalRole.Overlay => Theme.QuantTrace.WithAlpha(color?.Alpha ?? 110),
        SignalRole.Total => Theme.IsDarkPlot ? SKColors.White : SKColors.Black,
        _ => color ?? Theme.Series(cycleIndex),
    };

    protected void DrawSeriesLine(SKCanvas canvas, ChartSeries s, SKColor color, float strokeWidth, bool dashed) =>
        SeriesRenderer.DrawLine(this, canvas, s, color, strokeWidth, dashed);

    protected void DrawMarkers(SKCanvas canvas, ChartSeries s, SKColor color, float radius = 3.5f) =>
        SeriesRenderer.DrawMarkers(this, canvas, s, color, radius);

    /// <summary>
    /// Binary-search helpers over the first n entries of a sorted array, for derived charts that
    /// need to locate visible X ranges.
    /// </summary>
    protected static int LowerBound(double[] a, int n, double v) => SortedSearch.LowerBound(a, n, v);

    protected static int UpperBound(double[] a, int n, double v) => SortedSearch.UpperBound(a, n, v);

    // --- hover ---
    protected SKPoint? HoverPoint => _interaction.HoverPoint;

    // --- interaction state (read by SkiaChartView) -------------------------

    public ChartCursor CursorHint => _interaction.CursorHint;

    public bool IsPointerDragging => _interaction.IsDragging;

    public SKRect? RubberBandOverlay => _interaction.RubberBandRect;

    /// <summary>
    /// Read by the interaction through IInteractiveChart; false here, and derived charts may
    /// override it.
    /// </summary>
    protected virtual bool AnchorZoomYAtViewMin => false;

    protected virtual void OnPlotLeftDown(SKPoint p, bool ctrl) { }

    protected virtual void OnPlotLeftMove(SKPoint p) { }

    protected virtual void OnPlotLeftUp(SKPoint p) { }

    protected virtual void OnPlotLeftDoubleClick(SKPoint p) { }

    protected virtual ChartCursor PlotCursorHint(SKPoint p) => ChartCursor.Default;

    /// <summary>Primary button on the plot rectangle (not on scroll/row strips).</summary>
    public void OnPointerDown(SKPoint p, ChartPointerButton button, bool ctrl)
        => _interaction.PointerDown(p, button, ctrl);

    /// <summary>
    /// Interaction state is updated first. Then the derived chart gets a plot-move or a
    /// move-outside callback, depending on whether the point lies inside the last PlotRect.
    /// </summary>
    public void OnPointerMove(SKPoint p, bool ctrl = false)
    {
        _interaction.PointerMove(p, ctrl);
        if (PlotRect.Contains(p))
            OnPlotPointerMove(p, ctrl);
        else
            OnPlotPointerMoveOutside();
    }

    protected virtual void OnPlotPointerMove(SKPoint p, bool ctrl) { }

    protected virtual void OnPlotPointerMoveOutside() { }

    public void OnPointerUp(SKPoint p, ChartPointerButton button)
        => _interaction.PointerUp(p, button);

    public void OnPointerDoubleClick(SKPoint p, ChartPointerButton button)
        => _interaction.PointerDoubleClick(p, button);

    public void OnMouseWheel(SKPoint p, int delta, bool ctrl = false, bool shift = false)
        => _interaction.MouseWheel(p, delta, ctrl, shift);

    public void OnMouseLeave() => _interaction.PointerLeave();

    /// <summary>Override: return tooltip text for the data point under p, or null.</summary>
    protected virtual string? HitTest(SKPoint p) => null;

    /// <summary>Tooltip text and placement (override when the series anchors outside the plot, e.g. TS price axis).</summary>
    protected virtual bool TryGetHoverTooltip(SKPoint p, out string text, out SKPoint anchor,
                                              out TooltipPlacement placement)
    {
        // A null HitTest result means no tooltip: text is then null despite the non-nullable out
        // parameter, so callers must check the return value before using it.
        var t = HitTest(p);
        text = t!;
        anchor = p;
        placement = TooltipPlacement.NearPointer;
        return t != null;
    }

    /// <summary>
    /// Explicit interface members hand the private strips and protected hooks to renderers and
    /// ChartInteraction without making them public on the chart.
    /// </summary>
    SKRect IChartRenderContext.PlotRect => PlotRect;
    SKRect IChartRenderContext.XAxisStrip => _xAxisStrip;
    SKRect IChartRenderContext.YAxisStrip => _yAxisStrip;
    SKRect IInteractiveChart.PlotRect => PlotRect;
    SKRect IInteractiveChart.XAxisStrip => _xAxisStrip;
    SKRect IInteractiveChart.YAxisStrip => _yAxisStrip;
    bool IInteractiveChart.AnchorZoomYAtViewMin => AnchorZoomYAtViewMin;
    void IInteractiveChart.PlotLeftDown(SKPoint p, bool ctrl) => OnPlotLeftDown(p, ctrl);
    void IInteractiveChart.PlotLeftMove(SKPoint p) => OnPlotLeftMove(p);
    void IInteractiveChart.PlotLeftUp(SKPoint p) => OnPlotLeftUp(p);
    void IInteractiveChart.PlotLeftDoubleClick(SKPoint p) => OnPlotLeftDoubleClick(p);
    ChartCursor IInteractiveChart.PlotCursor(SKPoint p) => PlotCursorHint(p);
    /// <summary>
    /// Lets the interaction request a redraw through the same NeedsRepaint event the host already
    /// listens to.
    /// </summary>
    void IInteractiveChart.RequestRepaint() => Invalidate();
}
