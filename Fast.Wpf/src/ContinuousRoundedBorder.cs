using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Fast.Wpf;

/// <summary>
/// A rounded border where the <b>fill background</b> and the
/// <b>stroke</b> are built from the same rounded-rect geometry.
///
/// WHY this exists:
///   - The background is filled in <see cref="OnRender"/> from the full
///     rounded rect, while the stroke is drawn into a separate overlay
///     visual from the same rect inset by half the stroke thickness, with
///     the corner radii reduced by the same amount.  Every corner arc of
///     the stroke therefore stays concentric with the fill edge.
///   - The stroke is a single path widened to the brush thickness and
///     filled as one ribbon, so there are no seams along its length.
///   - <see cref="GetLayoutClip"/> clips the <b>children</b> to the same
///     rounded rect, so inner content can never paint past the border's
///     rounded outline.
///
/// THE GAP: one edge can be interrupted by a gap, by building the
/// outline as an open path that starts and ends at the gap and filling
/// it AS A SINGLE RIBBON.
///
/// Stroke-related property changes and arrange passes queue a redraw of
/// the stroke overlay, so the shape is regenerated as the size changes.
/// </summary>
public sealed class ContinuousRoundedBorder : Decorator
{
    // ── Dependency properties ─────────────────────────────────────────

    public static readonly DependencyProperty BackgroundProperty =
        DependencyProperty.Register(nameof(Background), typeof(Brush), typeof(ContinuousRoundedBorder),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>A MUST: if it stays null, no stroke will ever be drawn.</summary>
    public static readonly DependencyProperty BorderBrushProperty =
        DependencyProperty.Register(nameof(BorderBrush), typeof(Brush), typeof(ContinuousRoundedBorder),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnStrokeChanged));

    public static readonly DependencyProperty BorderThicknessProperty =
        DependencyProperty.Register(nameof(BorderThickness), typeof(double), typeof(ContinuousRoundedBorder),
            new FrameworkPropertyMetadata(1.0,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender,
                OnStrokeChanged));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(double), typeof(ContinuousRoundedBorder),
            new FrameworkPropertyMetadata(6.0,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnStrokeChanged));

    /// <summary>NaN = same as <see cref="CornerRadius"/>; 0 squares the top (tab-strip bar).</summary>
    public static readonly DependencyProperty TopCornerRadiusProperty =
        DependencyProperty.Register(nameof(TopCornerRadius), typeof(double), typeof(ContinuousRoundedBorder),
            new FrameworkPropertyMetadata(double.NaN,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnStrokeChanged));

    /// <summary>Edge that carries the gap — the edge the tab strip is
    /// docked to.  <see cref="TabStripPlacement.Top"/> = docked
    /// top, <see cref="TabStripPlacement.Bottom"/> = docked bottom,
    /// <see cref="TabStripPlacement.Left"/> = tab strip on the LEFT,
    /// so the gap opens on the left edge.</summary>
    public static readonly DependencyProperty GapEdgeProperty =
        DependencyProperty.Register(nameof(GapEdge), typeof(TabStripPlacement), typeof(ContinuousRoundedBorder),
            new FrameworkPropertyMetadata(TabStripPlacement.Top,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnStrokeChanged));

    /// <summary>NaN = no gap; otherwise the gap start along <see cref="GapEdge"/>.</summary>
    public static readonly DependencyProperty GapStartProperty =
        DependencyProperty.Register(nameof(GapStart), typeof(double), typeof(ContinuousRoundedBorder),
            new FrameworkPropertyMetadata(double.NaN,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnStrokeChanged));

    /// <summary>Length of the gap along <see cref="GapEdge"/>; 0 = none.</summary>
    public static readonly DependencyProperty GapLengthProperty =
        DependencyProperty.Register(nameof(GapLength), typeof(double), typeof(ContinuousRoundedBorder),
            new FrameworkPropertyMetadata(0d,
                FrameworkPropertyMetadataOptions.AffectsRender,
                OnStrokeChanged));

    private bool _renderingStroke;
    private bool _arranging;
    private bool _strokeOverlayQueued;
    private Size _pendingStrokeSize;
    private readonly DrawingVisual _strokeOverlay = new();
    private readonly LayoutUpdateGuard _layoutGuard = new();

    public ContinuousRoundedBorder()
    {
        // The overlay has to be registered as a visual child before it can render. It stays a
        // child for the whole lifetime of the border.
        AddVisualChild(_strokeOverlay);
    }

    private static void OnStrokeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ContinuousRoundedBorder border)
        {
            // RenderSize is zero before the first arrange, so a change made then queues an empty
            // draw. The next arrange queues the real size.
            border.QueueStrokeOverlay(border.RenderSize);
        }
    }

    // ── CLR wrappers ──────────────────────────────────────────────────

    public Brush Background
    {
        get => (Brush)GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }
    public Brush BorderBrush
    {
        get => (Brush)GetValue(BorderBrushProperty);
        set => SetValue(BorderBrushProperty, value);
    }
    public double BorderThickness
    {
        get => (double)GetValue(BorderThicknessProperty);
        set => SetValue(BorderThicknessProperty, value);
    }
    public double CornerRadius
    {
        get => (double)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }
    public double TopCornerRadius
    {
        get => (double)GetValue(TopCornerRadiusProperty);
        set => SetValue(TopCornerRadiusProperty, value);
    }
    public TabStripPlacement GapEdge
    {
        get => (TabStripPlacement)GetValue(GapEdgeProperty);
        set => SetValue(GapEdgeProperty, value);
    }
    public double GapStart
    {
        get => (double)GetValue(GapStartProperty);
        set => SetValue(GapStartProperty, value);
    }
    public double GapLength
    {
        get => (double)GetValue(GapLengthProperty);
        set => SetValue(GapLengthProperty, value);
    }

    // ── Coordinates the tabstrip uses to mask the rim line ────────────
    // These are the CENTRELINE coordinates of the ribbon in THIS
    // element's own space — so the tab strip can derive the exact
    // drawn stroke positions from RenderSize + BorderThickness.

    public double TopStrokeCenterY
        => Math.Max(0, BorderThickness) * 0.5;

    /// <summary>
    /// This mirrors TopStrokeCenterY: it is half the thickness, clamped so a negative thickness
    /// gives 0.
    /// </summary>
    public double LeftStrokeCenterX
        => Math.Max(0, BorderThickness) * 0.5;

    /// <summary>
    /// The value is clamped at zero, so a border narrower than half its thickness reports 0 rather
    /// than a negative position.
    /// </summary>
    public double RightStrokeCenterX
        => Math.Max(0, RenderSize.Width - Math.Max(0, BorderThickness) * 0.5);

    public double BottomStrokeCenterY
        => Math.Max(0, RenderSize.Height - Math.Max(0, BorderThickness) * 0.5);

    /// <summary>Clears the gap entirely; <see cref="TopCornerRadius"/> is
    /// left unchanged.</summary>
    public void ClearGap()
    {
        // A NaN start alone is enough for TryGetGap to report no gap. Length is reset as well so
        // that a later SetGap starts from a clean state.
        GapStart = double.NaN;
        GapLength = 0;
        // Do NOT reset TopCornerRadius here — the tab-strip needs to be able
        // to set it independently, and the Border itself should keep whatever
        // value was set until the tab strip explicitly clears it too.
    }

    /// <summary>
    /// Opens a gap on any of the four edges.  The edge selects which
    /// stroke segment is broken up; the corner arcs on that edge stay
    /// intact.
    /// </summary>
    public void SetGap(TabStripPlacement edge, double start, double length)
    {
        // Calls that differ by less than half a pixel in start and length are ignored, so a tab
        // strip reporting tiny layout jitter does not trigger a redraw of the stroke each time.
        if (GapEdge == edge && Nearly(GapStart, start) && Nearly(GapLength, length))
        {
            return;
        }

        GapEdge = edge;
        GapStart = start;
        GapLength = length;
        // TopCornerRadius is managed by the tab strip, not the gap functions.
    }

    private static bool Nearly(double a, double b)
    {
        // Two NaN values count as equal, so repeatedly setting the no-gap state is a no-op.
        if (double.IsNaN(a) && double.IsNaN(b)) return true;
        if (double.IsNaN(a) || double.IsNaN(b)) return false;
        return Math.Abs(a - b) < 0.5;
    }

    /// <summary>Back-compat alias: top-edge gap.</summary>
    public void ClearTopGap() => ClearGap();

    /// <summary>Back-compat alias: top-edge gap.</summary>
    public void SetTopGap(double start, double width) =>
        SetGap(TabStripPlacement.Top, start, width);

    protected override Size MeasureOverride(Size constraint)
    {
        // The child is inset by BorderThickness on every side. For example, a thickness of 1 with
        // a 100 by 40 constraint measures the child at 98 by 38.
        double thickness = Math.Max(0, BorderThickness);
        UIElement? child = Child;
        if (child is null)
        {
            // With no child and an unbounded axis, the desired size is just the space reserved for
            // the border on both sides.
            double w = double.IsInfinity(constraint.Width) ? thickness * 2 : constraint.Width;
            double h = double.IsInfinity(constraint.Height) ? thickness * 2 : constraint.Height;
            return new Size(Math.Max(0, w), Math.Max(0, h));
        }
        child.Measure(new Size(Math.Max(0, constraint.Width - thickness * 2),
                               Math.Max(0, constraint.Height - thickness * 2)));
        double desiredW = child.DesiredSize.Width + thickness * 2;
        double desiredH = child.DesiredSize.Height + thickness * 2;
        // A stretched border takes the whole finite constraint rather than only the child's size
        // plus the border, so its background fills the slot.
        if (!double.IsInfinity(constraint.Width) && HorizontalAlignment == HorizontalAlignment.Stretch)
            desiredW = constraint.Width;
        if (!double.IsInfinity(constraint.Height) && VerticalAlignment == VerticalAlignment.Stretch)
            desiredH = constraint.Height;
        return new Size(desiredW, desiredH);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // A nested arrange of this same element returns the slot unchanged, without arranging the
        // child again.
        if (_arranging)
        {
            return finalSize;
        }
        _arranging = true;
        try
        {
            // When invalidation is suppressed, or the guard rejects this size, the child is still
            // arranged but under suppression, and no stroke redraw is queued. This stops an
            // arrange from feeding back into another layout pass.
            if (LayoutInvalidation.IsSuppressed || !_layoutGuard.Observe(finalSize.Width, finalSize.Height))
            {
                using (LayoutInvalidation.Suppress())
                    ArrangeChild(finalSize);
                return finalSize;
            }
            ArrangeChild(finalSize);
            QueueStrokeOverlay(finalSize);
            return finalSize;
        }
        finally
        {
            // The flag is reset in finally, so an exception thrown by a child's arrange cannot
            // block every later arrange.
            _arranging = false;
        }
    }

    private void ArrangeChild(Size finalSize)
    {
        double thickness = Math.Max(0, BorderThickness);
        double childW = Math.Max(0, finalSize.Width - thickness * 2);
        double childH = Math.Max(0, finalSize.Height - thickness * 2);
        if (Child is null)
            return;
        // The child is placed at the same inset that was used for measuring it, so its origin
        // lands at (BorderThickness, BorderThickness).
        Child.Arrange(new Rect(thickness, thickness, childW, childH));
        // Children are clipped once — by the GetLayoutClip geometry below.
        if (Child.Clip is not null)
        {
            Child.Clip = null;
        }
    }

    /// <summary>
    /// The stroke overlay is added as one extra visual after the base children. It is therefore
    /// always last in z-order and paints over the child.
    /// </summary>
    protected override int VisualChildrenCount => base.VisualChildrenCount + 1;

    protected override Visual GetVisualChild(int index)
    {
        // This index must match the count from VisualChildrenCount; the overlay occupies the slot
        // just past the base children.
        if (index == base.VisualChildrenCount)
        {
            return _strokeOverlay;
        }
        return base.GetVisualChild(index);
    }

    private void QueueStrokeOverlay(Size size)
    {
        // While invalidation is suppressed, no redraw is queued and the pending size is left
        // untouched, so the overlay keeps its previous shape.
        if (LayoutInvalidation.IsSuppressed)
        {
            return;
        }

        _pendingStrokeSize = size;
        // A redraw is already pending. Only the size is updated, because the pending callback will
        // read it.
        if (_strokeOverlayQueued)
        {
            return;
        }

        _strokeOverlayQueued = true;
        // The redraw runs at Render priority, after the current layout pass, and reads
        // _pendingStrokeSize only when it executes. Several arrange passes or property changes in
        // one frame therefore produce a single redraw using the most recent size.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
        {
            _strokeOverlayQueued = false;
            RenderStrokeOverlay(_pendingStrokeSize);
        });
    }

    private void RenderStrokeOverlay(Size size)
    {
        if (_renderingStroke)
        {
            return;
        }
        _renderingStroke = true;
        try
        {
            double w = size.Width;
            double h = size.Height;
            using DrawingContext dc = _strokeOverlay.RenderOpen();
            // RenderOpen has already cleared the overlay at this point, so each early return below
            // leaves an empty stroke rather than a stale one from an earlier size or brush.
            if (w <= 0 || h <= 0)
            {
                return;
            }
            double t = Math.Max(0, BorderThickness);
            if (BorderBrush is null || t <= 0)
            {
                return;
            }
            double topR = ResolveTopRadius(w, h);
            double bottomR = ResolveBottomRadius(w, h);
            // Example: a thickness of 2 and a corner radius of 6 put the centreline 1 px in from
            // each edge with an arc radius of 5. The widened ribbon then spans 4 to 6 from the
            // corner centre, matching the fill edge.
            double inset = t * 0.5;
            double l = inset, tp = inset, r = w - inset, b = h - inset;
            // The stroke centreline is inset by half the thickness and the
            // corner radii shrink by the same amount, so every corner arc
            // stays concentric with the fill edge.
            double topArc = Math.Max(0, topR - inset);
            double bottomArc = Math.Max(0, bottomR - inset);
            // Round caps and joins matter where the open gapped path ends. Without them the ribbon
            // ends would be cut off square at the gap.
            // The pen only shapes the widening and the ribbon is filled with BorderBrush, so the pen
            // carries a frozen brush and freezing it leaves BorderBrush unfrozen.
            var sharedPen = new Pen(Brushes.Black, t)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
                MiterLimit = 2.0
            };
            sharedPen.Freeze();

            if (TryGetGap(l, tp, r, b, out TabStripPlacement edge, out double gapA, out double gapB))
            {
                DrawGappedStroke(dc, BorderBrush, sharedPen, l, tp, r, b, topArc, bottomArc, edge, gapA, gapB);
            }
            else
            {
                StreamGeometry outline = BuildRoundedRectOutline(l, tp, r - l, b - tp, topArc, bottomArc);
                DrawRibbon(dc, BorderBrush, sharedPen, outline);
            }

        }
        finally
        {
            _renderingStroke = false;
        }
    }

    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
    {
        var p = hitTestParameters.HitPoint;
        double w = RenderSize.Width, h = RenderSize.Height;
        // Points outside the render bounds miss outright. Points inside miss only in the cut-away
        // corners, so clicks there fall through to whatever lies behind.
        if (p.X < 0 || p.Y < 0 || p.X > w || p.Y > h) return null;
        double topR = ResolveTopRadius(w, h);
        double bottomR = ResolveBottomRadius(w, h);
        var shape = BuildRoundedRect(0, 0, w, h, topR, bottomR);
        return shape.FillContains(p) ? new PointHitTestResult(this, p) : null;
    }


    protected override Geometry? GetLayoutClip(Size layoutSlotSize)
    {
        double w = layoutSlotSize.Width, h = layoutSlotSize.Height;
        // With an empty slot there is no clip at all, rather than a degenerate geometry.
        if (w <= 0 || h <= 0) return null;
        double topR = ResolveTopRadius(w, h);
        double bottomR = ResolveBottomRadius(w, h);
        return BuildClipGeometry(w, h, topR, bottomR);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = RenderSize.Width, h = RenderSize.Height;
        if (w <= 0 || h <= 0) return;
        double topR = ResolveTopRadius(w, h);
        double bottomR = ResolveBottomRadius(w, h);
        if (Background is not null)
        {
            // The fill uses the full rect, not the inset one; the stroke overlay then covers its
            // outer band.
            dc.DrawGeometry(Background, null, BuildRoundedRect(0, 0, w, h, topR, bottomR));
        }
    }

    private double ResolveTopRadius(double w, double h)
    {
        double topSpec = double.IsNaN(TopCornerRadius) ? CornerRadius : TopCornerRadius;
        // The radius is capped at half the shorter side, so corners can never overlap. For
        // example, a 10 by 40 border with CornerRadius 8 draws radius 5, and a negative radius
        // draws square corners.
        return Math.Max(0, Math.Min(topSpec, Math.Min(w, h) * 0.5));
    }

    private double ResolveBottomRadius(double w, double h)
    {
        return Math.Max(0, Math.Min(CornerRadius, Math.Min(w, h) * 0.5));
    }

    private static Geometry BuildClipGeometry(double w, double h, double topR, double bottomR)
    {
        StreamGeometry g = BuildRoundedRect(0, 0, w, h, topR, bottomR);
        g.Freeze();
        return g;
    }


    /// <summary>
    /// Draws the stroke as ONE continuous path in the border's own stroke
    /// colour: the path is widened by the pen and filled.  This is the
    /// single painting code path for the stroke.
    /// </summary>
    private static void DrawRibbon(DrawingContext dc, Brush brush, Pen pen, Geometry path)
    {
        // Widening turns the stroke into an area, which is then filled with no pen, so the outline
        // is painted as one filled shape.
        var ribbon = path.GetWidenedPathGeometry(pen);
        ribbon.Freeze();
        dc.DrawGeometry(brush, null, ribbon);
    }

    // ── GAP helpers ───────────────────────────────────────────────────

    private bool TryGetGap(double left, double top, double right, double bottom,
        out TabStripPlacement edge, out double gapA, out double gapB)
    {
        edge = GapEdge;
        gapA = gapB = 0;
        if (!double.IsNaN(TopCornerRadius) && TopCornerRadius <= 0)
        {
            return false;
        }

        double start = GapStart;
        double len = GapLength;
        // Gaps of half a pixel or less count as no gap, matching the tolerance used by Nearly.
        if (double.IsNaN(start) || len <= 0.5)
        {
            return false;
        }

        switch (edge)
        {
            case TabStripPlacement.Top:
            case TabStripPlacement.Bottom:
                gapA = Math.Max(left, Math.Min(right, start));
                gapB = Math.Max(left, Math.Min(right, start + len));
                break;
            default:
                gapA = Math.Max(top, Math.Min(bottom, start));
                gapB = Math.Max(top, Math.Min(bottom, start + len));
                break;
        }
        // Clamping can collapse both ends onto the same side, and a negative length reverses them;
        // the swap keeps gapA at or before gapB. For example, start 10 and length -4 gives gapA 6
        // and gapB 10.
        if (gapB < gapA)
        {
            (gapA, gapB) = (gapB, gapA);
        }
        // After clamping to the edge, the gap must still be wider than half a pixel, so a gap
        // lying entirely outside the edge yields false.
        return gapB - gapA > 0.5;
    }

    /// <summary>Stroke outline for the geometry minus the gap on the edge
    /// the host tab strip is docked to.  Corner arcs on that edge stay.
    /// The outline is built as an open path that starts at one end of the
    /// gap and runs round the shape to the other end, then drawn as a
    /// single ribbon.  The left and right edges use the larger of the two
    /// corner radii for every corner.</summary>
    private static void DrawGappedStroke(DrawingContext dc, Brush brush, Pen pen, double left, double top, double right, double bottom, double topR, double bottomR, TabStripPlacement edge, double gapA, double gapB)
    {
        // The left and right gapped paths use this single radius for all four corners.
        double edgeR = Math.Max(topR, bottomR);

        StreamGeometry gapped = edge switch
        {
            TabStripPlacement.Top => BuildGappedTop(left, top, right, bottom, topR, bottomR, gapA, gapB),
            TabStripPlacement.Bottom => BuildGappedBottom(left, top, right, bottom, topR, bottomR, gapA, gapB),
            TabStripPlacement.Left => BuildGappedLeft(left, top, right, bottom, edgeR, gapA, gapB),
            _ => BuildGappedRight(left, top, right, bottom, edgeR, gapA, gapB),
        };
        DrawRibbon(dc, brush, pen, gapped);
    }

    /// <summary>Top edge with gap: same stroke layout as
    /// <see cref="BuildGappedBottom"/> but the gap runs along the TOP edge
    /// instead of the bottom.</summary>
    private static StreamGeometry BuildGappedTop(double left, double top, double right, double bottom, double topR, double bottomR, double gapA, double gapB)
    {
        // Gap ends are clamped to the straight part of the edge, between the two corner arcs, so a
        // gap never cuts into a corner. For example, with left 1, right 99 and topR 5, a gapA of 0
        // becomes 6.
        double x0 = Math.Max(left + topR, Math.Min(right - topR, gapA));
        double x1 = Math.Max(left + topR, Math.Min(right - topR, gapB));

        var g = new StreamGeometry();
        using (StreamGeometryContext ctx = g.Open())
        {
            // The figure is open and unfilled. It starts at one gap end and finishes at the other,
            // so the span between x0 and x1 is never stroked.
            ctx.BeginFigure(new Point(x0, top), false, false);
            ctx.LineTo(new Point(left + topR, top), true, false);
            if (topR > 0)
                ctx.ArcTo(new Point(left, top + topR),
                    new Size(topR, topR), 0, false, SweepDirection.Counterclockwise, true, false);
            ctx.LineTo(new Point(left, bottom - bottomR), true, false);
            if (bottomR > 0)
                ctx.ArcTo(new Point(left + bottomR, bottom),
                    new Size(bottomR, bottomR), 0, false, SweepDirection.Counterclockwise, true, false);
            ctx.LineTo(new Point(right - bottomR, bottom), true, false);
            if (bottomR > 0)
                ctx.ArcTo(new Point(right, bottom - bottomR),
                    new Size(bottomR, bottomR), 0, false, SweepDirection.Counterclockwise, true, false);
            ctx.LineTo(new Point(right, top + topR), true, false);
            if (topR > 0)
                ctx.ArcTo(new Point(right - topR, top),
                    new Size(topR, topR), 0, false, SweepDirection.Counterclockwise, true, false);
            ctx.LineTo(new Point(x1, top), true, false);
        }
        g.Freeze();
        return g;
    }

    /// <summary>Bottom edge with gap: long path from gap-start clockwise
    /// round to gap-end, opened at the bottom edge.  Used when the
    /// tab strip is docked to the BOTTOM of this content border.</summary>
    private static StreamGeometry BuildGappedBottom(double left, double top, double right, double bottom, double topR, double bottomR, double gapA, double gapB)
    {
        // The clamp keeps both gap ends on the straight part of the bottom edge, outside the
        // bottom corner arcs.
        double x0 = Math.Max(left + bottomR, Math.Min(right - bottomR, gapA));
        double x1 = Math.Max(left + bottomR, Math.Min(right - bottomR, gapB));

        var g = new StreamGeometry();
        using (StreamGeometryContext ctx = g.Open())
        {
            ctx.BeginFigure(new Point(x0, bottom), false, false);
            ctx.LineTo(new Point(left + bottomR, bottom), true, false);
            if (bottomR > 0)
                ctx.ArcTo(new Point(left, bottom - bottomR),
                    new Size(bottomR, bottomR), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new Point(left, top + topR), true, false);
            if (topR > 0)
                ctx.ArcTo(new Point(left + topR, top),
                    new Size(topR, topR), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new Point(right - topR, top), true, false);
            if (topR > 0)
                ctx.ArcTo(new Point(right, top + topR),
                    new Size(topR, topR), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new Point(right, bottom - bottomR), true, false);
            if (bottomR > 0)
                ctx.ArcTo(new Point(right - bottomR, bottom),
                    new Size(bottomR, bottomR), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new Point(x1, bottom), true, false);
        }
        g.Freeze();
        return g;
    }

    /// <summary>Left edge with gap: long path from gap-start clockwise
    /// round to gap-end, opened at the left edge.</summary>
    private static StreamGeometry BuildGappedLeft(double left, double top, double right, double bottom, double r, double gapA, double gapB)
    {
        // The vertical gap ends are clamped between the top and bottom arcs, using the shared
        // radius r.
        double y0 = Math.Max(top + r, Math.Min(bottom - r, gapA));
        double y1 = Math.Max(top + r, Math.Min(bottom - r, gapB));

        var g = new StreamGeometry();
        using (StreamGeometryContext ctx = g.Open())
        {
            ctx.BeginFigure(new Point(left, y0), false, false);
            ctx.LineTo(new Point(left, top + r), true, false);
            if (r > 0)
                ctx.ArcTo(new Point(left + r, top),
                    new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new Point(right - r, top), true, false);
            if (r > 0)
                ctx.ArcTo(new Point(right, top + r),
                    new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new Point(right, bottom - r), true, false);
            if (r > 0)
                ctx.ArcTo(new Point(right - r, bottom),
                    new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new Point(left + r, bottom), true, false);
            if (r > 0)
                ctx.ArcTo(new Point(left, bottom - r),
                    new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
            ctx.LineTo(new Point(left, y1), true, false);
        }
        g.Freeze();
        return g;
    }

    /// <summary>Right edge with gap: long path from gap-start
    /// counter-clockwise round to gap-end, opened at the right edge.</summary>
    private static StreamGeometry BuildGappedRight(double left, double top, double right, double bottom, double r, double gapA, double gapB)
    {
        // As for the left edge, clamping with r keeps the gap off the right-hand corners.
        double y0 = Math.Max(top + r, Math.Min(bottom - r, gapA));
        double y1 = Math.Max(top + r, Math.Min(bottom - r, gapB));

        var g = new StreamGeometry();
        using (StreamGeometryContext ctx = g.Open())
        {
            ctx.BeginFigure(new Point(right, y0), false, false);
            ctx.LineTo(new Point(right, top + r), true, false);
            if (r > 0)
                ctx.ArcTo(new Point(right - r, top),
                    new Size(r, r), 0, false, SweepDirection.Counterclockwise, true, false);
            ctx.LineTo(new Point(left + r, top), true, false);
            if (r > 0)
                ctx.ArcTo(new Point(left, top + r),
                    new Size(r, r), 0, false, SweepDirection.Counterclockwise, true, false);
            ctx.LineTo(new Point(left, bottom - r), true, false);
            if (r > 0)
                ctx.ArcTo(new Point(left + r, bottom),
                    new Size(r, r), 0, false, SweepDirection.Counterclockwise, true, false);
            ctx.LineTo(new Point(right - r, bottom), true, false);
            if (r > 0)
                ctx.ArcTo(new Point(right, bottom - r),
                    new Size(r, r), 0, false, SweepDirection.Counterclockwise, true, false);
            ctx.LineTo(new Point(right, y1), true, false);
        }
        g.Freeze();
        return g;
    }

    private static StreamGeometry BuildRoundedRect(double x, double y, double w, double h, double topR, double bottomR)
    {
        var g = new StreamGeometry();
        using (StreamGeometryContext ctx = g.Open())
        {
            AppendRoundedRect(ctx, x, y, w, h, topR, bottomR, closed: true);
        }
        g.Freeze();
        return g;
    }

    private static StreamGeometry BuildRoundedRectOutline(double x, double y, double w, double h, double topR, double bottomR)
    {
        var g = new StreamGeometry();
        using (StreamGeometryContext ctx = g.Open())
        {
            AppendRoundedRect(ctx, x, y, w, h, topR, bottomR, closed: true);
        }
        g.Freeze();
        return g;
    }

    private static void AppendRoundedRect(StreamGeometryContext ctx, double x, double y, double w, double h, double topR, double bottomR, bool closed)
    {
        // The radii are clamped again here because the inset outline is smaller than the fill. A
        // radius that fits the outer rect can exceed half the inner rect.
        topR = Math.Max(0, Math.Min(topR, Math.Min(w, h) * 0.5));
        bottomR = Math.Max(0, Math.Min(bottomR, Math.Min(w, h) * 0.5));
        // The figure starts just after the top-left arc, so the closing arc at the end meets the
        // start point exactly.
        ctx.BeginFigure(new Point(x + topR, y), isFilled: true, isClosed: closed);
        ctx.LineTo(new Point(x + w - topR, y), isStroked: true, isSmoothJoin: false);
        if (topR > 0) ctx.ArcTo(new Point(x + w, y + topR), new Size(topR, topR), 0, false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        else ctx.LineTo(new Point(x + w, y), true, false);
        ctx.LineTo(new Point(x + w, y + h - bottomR), true, false);
        if (bottomR > 0) ctx.ArcTo(new Point(x + w - bottomR, y + h), new Size(bottomR, bottomR), 0, false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        else ctx.LineTo(new Point(x + w, y + h), true, false);
        ctx.LineTo(new Point(x + bottomR, y + h), isStroked: true, isSmoothJoin: false);
        if (bottomR > 0) ctx.ArcTo(new Point(x, y + h - bottomR), new Size(bottomR, bottomR), 0, false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        else ctx.LineTo(new Point(x, y + h), true, false);
        // With topR of zero this line ends at the corner itself, and the closed figure supplies
        // the final top-left segment.
        ctx.LineTo(new Point(x, y + topR), true, false);
        if (topR > 0) ctx.ArcTo(new Point(x + topR, y), new Size(topR, topR), 0, false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
    }
}
