/*
 * Paints a spreadsheet-style grid. It draws four body quadrants: the scrolling area, the frozen
 * top rows, the frozen left columns and the frozen corner. On top of those it draws column and row
 * headers, the corner cell, the current-cell border, freeze lines, drag drop lines and a zoom
 * badge. TryCaptureFrame turns the zoom, header sizes, frozen counts and scroll offsets into one
 * ViewportFrame that every pass reads. Each region is drawn through PushRegion, so renderers work
 * in logical engine units, and PopRegion undoes those three pushes. When only the crosshair moves,
 * TryRepaintCrosshairMove compares a snapshot of selection state with the one taken at the last
 * full paint. It then repaints only the affected row or column strips into a child overlay visual,
 * which InvalidateFull throws away.
 */
using System.Windows;
using System.Windows.Media;
using Fast.Model;
using Fast.Wpf;
using Fast.Grid.Viewers;

namespace Fast.Grid;

/// <summary>Paints the grid model directly into the drawing context.</summary>
public sealed class GridViewport : FrameworkElement
{
    /// <summary>
    /// Upper bound on distinct strips the overlay may hold between full paints; a move that would
    /// exceed it makes TryRepaintCrosshairMove return false without growing the overlay.
    /// </summary>
    private const int MaxCrosshairStrips = 8;

    private readonly GridControl _grid;
    /// <summary>
    /// Reused by each RenderBody call and cleared at its start, so every merged range is painted
    /// once per call even though many of its cells are visited.
    /// </summary>
    private readonly HashSet<MergedRange> _drawnMerges = new();
    /// <summary>
    /// Shared by both header renderers and cleared at the start of each; column headers key it by
    /// (header row, start column), row headers by (start view row, start column).
    /// </summary>
    private readonly HashSet<(int, int)> _drawnHeaderCells = new();
    /// <summary>
    /// Caches IsColumnEditableWhenActive results for one column header pass; cleared at the start
    /// of RenderColumnHeaders so answers never carry over between paints.
    /// </summary>
    private readonly Dictionary<int, bool> _editableColumnCache = new();
    /// <summary>
    /// Full copy of the selection ranges taken with the last remembered stamp; the stamp itself
    /// keeps only the count and a lone range, so RangesMatchStamp compares against this list.
    /// </summary>
    private readonly List<GridRange> _crosshairStampRanges = new();
    /// <summary>
    /// Strips already painted into the overlay since the last full paint; RedrawCrosshairOverlay
    /// repaints all of them each time, and full paints and discards clear it.
    /// </summary>
    private readonly List<CrosshairBands.Strip> _crosshairStrips = new();
    /// <summary>
    /// Set only after a full Paint that captured a frame; a failed frame, DiscardCrosshairOverlay
    /// and DropCrosshairFrame clear it, and while false the incremental crosshair path is refused.
    /// </summary>
    private bool _hasCrosshairFrame;
    /// <summary>
    /// Snapshot of the selection and crosshair settings as last painted, compared with a fresh
    /// capture to plan which strips need repainting.
    /// </summary>
    private CrosshairChromeStamp _crosshairStamp;
    /// <summary>
    /// Child visual holding the incrementally repainted strips; created on first use and removed by
    /// DiscardCrosshairOverlay.
    /// </summary>
    private OverlayVisual? _crosshairOverlay;
    /// <summary>
    /// Frozen pen for a custom crosshair color, rebuilt only when the configured color or the
    /// requested thickness changes.
    /// </summary>
    private Pen? _customCrosshairPen;
    private FastColor _customCrosshairColor;
    private double _customCrosshairThickness;
    /// <summary>
    /// True while Paint runs; OnRender ignores nested calls and OnRenderSizeChanged defers its
    /// refresh while it is set.
    /// </summary>
    private bool _rendering;

    /// <summary>
    /// The viewport reads all model, engine, selection and palette state through the owning grid
    /// and keeps only paint caches of its own.
    /// </summary>
    public GridViewport(GridControl grid)
    {
        _grid = grid;
        // Painting routinely extends past the element, for example strip rectangles padded by a
        // pixel, so clipping keeps it inside the element's bounds.
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        Focusable = false;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // When the grid rejects the new size or invalidation is already suppressed, arrange
        // proceeds under suppression and a resume is scheduled instead of refreshing now.
        if (!_grid.NoteViewportSize(finalSize) || LayoutInvalidation.IsSuppressed)
        {
            _grid.ScheduleResumeAfterStorm();
            // Suppression covers the base arrange so layout invalidations raised during it do not
            // start another cycle.
            using (LayoutInvalidation.Suppress())
            {
                return base.ArrangeOverride(finalSize);
            }
        }

        var arranged = base.ArrangeOverride(finalSize);
        // A refresh deferred earlier, by a size change during suppression or painting, is now
        // queued.
        if (_grid.HasDeferredViewportRefresh)
        {
            QueueViewportRefresh();
        }
        return arranged;
    }

    /// <summary>
    /// Size changes refresh the grid asynchronously; in any unsettled state (mid-paint, suppressed,
    /// suspended, scrollbars parked) the refresh is only marked deferred and picked up later
    /// through ArrangeOverride.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        if (_rendering || LayoutInvalidation.IsSuppressed
            || _grid.IsViewportUpdateSuspended
            || _grid.ScrollBarsParked)
        {
            _grid.MarkViewportRefreshDeferred();
            _grid.ScheduleResumeAfterStorm();
            return;
        }
        QueueViewportRefresh();
    }

    /// <summary>
    /// Coalesces size-change refreshes so several changes before the dispatcher runs produce a
    /// single OnViewportSizeChanged call.
    /// </summary>
    private bool _sizeChangedQueued;

    private void QueueViewportRefresh()
    {
        if (_sizeChangedQueued)
        {
            return;
        }

        _sizeChangedQueued = true;
        // Loaded priority runs the refresh after the layout pass in progress has completed.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Cleared before calling the grid so a size change raised inside OnViewportSizeChanged
            // can queue one more refresh.
            _sizeChangedQueued = false;
            _grid.OnViewportSizeChanged();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // A nested render request while painting draws nothing rather than recursing into Paint.
        if (_rendering)
        {
            return;
        }

        // When painting is skipped, the refresh is recorded as deferred so the view catches up
        // once the grid resumes.
        if (_grid.SkipViewportPaint)
        {
            _grid.MarkViewportRefreshDeferred();
            _grid.ScheduleResumeAfterStorm();
            return;
        }

        _rendering = true;
        try
        {
            Paint(dc);
        }
        finally
        {
            _rendering = false;
        }
    }

    /// <summary>
    /// Order matters: body quadrants first, headers and corner over them, then current-cell
    /// borders, freeze lines, drop lines and the zoom badge last so each draws above the previous
    /// layers.
    /// </summary>
    private void Paint(DrawingContext dc)
    {
        var theme = _grid.Palette;
        // The background is filled even when no frame can be captured, so a zero-size or bad-zoom
        // state still shows a plain grid colour.
        dc.DrawRectangle(theme.Brush("GridBackground"), null,
            new Rect(0, 0, ActualWidth, ActualHeight));
        if (!TryCaptureFrame(out ViewportFrame frame))
        {
            // A failed frame leaves no valid crosshair baseline, so the incremental path stays off
            // until a full paint succeeds.
            NoteCrosshairFrame(false);
            return;
        }

        _grid.ClearModelPaintPending();
        // One origin for every quadrant: the scaling transform's translate.
        var origin = frame.Origin;

        // Scroll offsets apply per quadrant: frozen rows ignore ScrollY and frozen columns ignore
        // ScrollX. For example, with 2 fixed rows the top quadrant draws rows 0 to 1 with only
        // ScrollX applied.
        RenderBody(dc, origin, frame.ScrollClip, _grid.ScrollX, _grid.ScrollY,
            frame.FirstRow, frame.LastRow, frame.FirstCol, frame.LastCol);
        if (frame.FixedRows > 0)
        {
            RenderBody(dc, origin, frame.TopClip, _grid.ScrollX, 0,
                0, frame.FixedRows - 1, frame.FirstCol, frame.LastCol);
        }
        if (frame.FixedCols > 0)
        {
            RenderBody(dc, origin, frame.LeftClip, 0, _grid.ScrollY,
                frame.FirstRow, frame.LastRow, 0, frame.FixedCols - 1);
        }
        if (frame.FixedRows > 0 && frame.FixedCols > 0)
        {
            RenderBody(dc, origin, frame.CornerClip, 0, 0, 0, frame.FixedRows - 1, 0, frame.FixedCols - 1);
        }

        // The column header band is split the same way as the body: the frozen part at offset 0,
        // the scrolling part shifted by ScrollX and starting after FrozenWidth.
        if (frame.FixedCols > 0)
        {
            RenderColumnHeaders(dc,
                new Rect(frame.RowHeaderWidth, 0, frame.FrozenWidth, frame.HeaderHeight), 0,
                0, frame.FixedCols - 1);
        }
        RenderColumnHeaders(dc,
            new Rect(frame.RowHeaderWidth + frame.FrozenWidth, 0,
                Math.Max(0, frame.Body.Width - frame.FrozenWidth), frame.HeaderHeight),
            _grid.ScrollX, frame.FirstCol, frame.LastCol);

        if (frame.FixedRows > 0)
        {
            RenderRowHeaders(dc,
                new Rect(0, frame.HeaderHeight, frame.RowHeaderWidth, frame.FrozenHeight), 0,
                0, frame.FixedRows - 1);
        }
        RenderRowHeaders(dc,
            new Rect(0, frame.HeaderHeight + frame.FrozenHeight, frame.RowHeaderWidth,
                Math.Max(0, frame.Body.Height - frame.FrozenHeight)),
            _grid.ScrollY, frame.FirstRow, frame.LastRow);

        // The corner is drawn after both header bands so it covers where they would meet.
        RenderCorner(dc, new Rect(0, 0, frame.RowHeaderWidth, frame.HeaderHeight));

        // The current-cell border is drawn once per quadrant with that quadrant's clip, so a
        // current cell lying across the freeze edge is outlined in each visible piece.
        RenderCurrentCellBorder(dc, origin, frame.ScrollClip, _grid.ScrollX, _grid.ScrollY);
        if (frame.FixedRows > 0)
        {
            RenderCurrentCellBorder(dc, origin, frame.TopClip, _grid.ScrollX, 0);
        }
        if (frame.FixedCols > 0)
        {
            RenderCurrentCellBorder(dc, origin, frame.LeftClip, 0, _grid.ScrollY);
        }
        if (frame.FixedRows > 0 && frame.FixedCols > 0)
        {
            RenderCurrentCellBorder(dc, origin, frame.CornerClip, 0, 0);
        }

        RenderFreezeLines(dc, frame.Body, frame.FrozenWidth, frame.FrozenHeight, frame.FixedRows, frame.FixedCols);
        RenderRowDropLine(dc);
        RenderColDropLine(dc);
        RenderZoomOverlay(dc);
        // Records the stamp this full paint reflects and clears overlay strips, making this paint
        // the new baseline for crosshair moves.
        NoteCrosshairFrame(true);
    }

    /// <summary>
    /// The drop line is given in device coordinates, so it is drawn without a region transform and
    /// skipped when it falls outside the element.
    /// </summary>
    private void RenderRowDropLine(DrawingContext dc)
    {
        if (_grid.GetRowDropLineDeviceY() is not { } y)
        {
            return;
        }

        if (y < 0 || y > ActualHeight)
        {
            return;
        }

        var pen = _grid.Palette.Pen("SelectionColor", 2);
        dc.DrawLine(pen, new Point(0, y), new Point(ActualWidth, y));
    }

    /// <summary>
    /// Same as the row drop line, but vertical, using a device X coordinate checked against
    /// ActualWidth.
    /// </summary>
    private void RenderColDropLine(DrawingContext dc)
    {
        if (_grid.GetColDropLineDeviceX() is not { } x)
        {
            return;
        }

        if (x < 0 || x > ActualWidth)
        {
            return;
        }

        var pen = _grid.Palette.Pen("SelectionColor", 2);
        dc.DrawLine(pen, new Point(x, 0), new Point(x, ActualHeight));
    }

    /// <summary>
    /// Requests a complete repaint, or records it as deferred while painting is skipped or a storm
    /// blocks it.
    /// </summary>
    internal void InvalidateFull()
    {
        if (_grid.SkipViewportPaint)
        {
            _grid.MarkViewportRefreshDeferred();
            _grid.ScheduleResumeAfterStorm();
            return;
        }

        // During a storm a repaint happens only when TakeStormModelPaint grants one; otherwise it
        // is deferred like a skipped paint.
        if (_grid.BlockPaintDuringStorm && !_grid.TakeStormModelPaint())
        {
            _grid.MarkViewportRefreshDeferred();
            _grid.ScheduleResumeAfterStorm();
            return;
        }

        // The overlay is dropped before invalidating so its strips do not remain above the new
        // paint; the next successful Paint re-arms the crosshair baseline.
        DiscardCrosshairOverlay();
        InvalidateVisual();
    }

    internal void DropCrosshairFrame() => _hasCrosshairFrame = false;

    /// <summary>
    /// Attempts to show a crosshair or selection move without a full repaint. It returns true when
    /// the change has been absorbed and the new stamp remembered, and false on any gate below.
    /// </summary>
    internal bool TryRepaintCrosshairMove()
    {
        // The checks below decline when a model repaint is pending, layout is suppressed or
        // updates are suspended, or there is no baseline frame. They also decline when the element
        // is under one unit in size, when the zoom badge is visible, when a text block is active,
        // or when any drop line is shown.
        if (_grid.ModelPaintPending)
        {
            return false;
        }

        if (LayoutInvalidation.IsSuppressed || _grid.IsViewportUpdateSuspended)
        {
            return false;
        }

        if (!_hasCrosshairFrame)
        {
            return false;
        }

        if (ActualWidth < 1d || ActualHeight < 1d)
        {
            return false;
        }

        if (_grid.ZoomOverlayOpacity > 0.01)
        {
            return false;
        }

        if (_grid.TextBlock != null)
        {
            return false;
        }

        if (_grid.GetRowDropLineDeviceY() is not null || _grid.GetColDropLineDeviceX() is not null)
        {
            return false;
        }

        var next = CaptureCrosshairStamp();
        // TryPlan compares the remembered stamp with the fresh one plus the ranges check; a false
        // result means the change cannot be expressed as strips.
        if (!CrosshairInvalidation.TryPlan(_crosshairStamp, next, RangesMatchStamp(), out var plan))
        {
            return false;
        }

        // An empty plan means nothing visible moved; only the stamp is updated.
        if (!plan.IsEmpty)
        {
            var added = plan.Strips().ToList();
            // Repainting a strip alone would cut through any merged area reaching past it, so such
            // strips decline the incremental path.
            if (StripsBlocked(added))
            {
                return false;
            }

            // The count of new distinct strips is taken before any are added, so a declined move
            // leaves the list untouched. For example, with 6 held and 3 planned of which 1 is
            // already held, 6 + 2 = 8 passes, but 3 new would give 9 and fail.
            int pending = 0;
            foreach (var strip in added)
            {
                if (!_crosshairStrips.Contains(strip))
                {
                    pending++;
                }
            }

            if (_crosshairStrips.Count + pending > MaxCrosshairStrips)
            {
                return false;
            }

            foreach (var strip in added)
            {
                if (!_crosshairStrips.Contains(strip))
                {
                    _crosshairStrips.Add(strip);
                }
            }

            // RenderOpen replaces the overlay's whole content, which is why every accumulated
            // strip is repainted, not just the new ones.
            if (!RedrawCrosshairOverlay())
            {
                return false;
            }
        }

        RememberCrosshairStamp(next);
        return true;
    }

    /// <summary>
    /// Removing the visual child also drops VisualChildrenCount to zero, so the overlay stops
    /// appearing until recreated.
    /// </summary>
    private void DiscardCrosshairOverlay()
    {
        _hasCrosshairFrame = false;
        _crosshairStrips.Clear();
        if (_crosshairOverlay is null)
        {
            return;
        }

        RemoveVisualChild(_crosshairOverlay);
        _crosshairOverlay = null;
    }

    /// <summary>
    /// Called at the end of Paint; a valid frame resets the strip list and snapshots the state just
    /// painted as the baseline.
    /// </summary>
    private void NoteCrosshairFrame(bool valid)
    {
        if (!valid)
        {
            _hasCrosshairFrame = false;
            return;
        }

        _crosshairStrips.Clear();
        RememberCrosshairStamp(CaptureCrosshairStamp());
        _hasCrosshairFrame = true;
    }

    /// <summary>
    /// Recaptures the frame from current state, so strips are drawn with the present scroll and
    /// zoom rather than those of the last full paint.
    /// </summary>
    private bool RedrawCrosshairOverlay()
    {
        if (!TryCaptureFrame(out ViewportFrame frame))
        {
            return false;
        }

        _crosshairOverlay ??= new OverlayVisual();
        // The overlay object survives between redraws but is attached only when it has no parent,
        // because DiscardCrosshairOverlay detaches it.
        if (VisualTreeHelper.GetParent(_crosshairOverlay) is null)
        {
            AddVisualChild(_crosshairOverlay);
        }

        using var dc = _crosshairOverlay.RenderOpen();
        foreach (var strip in _crosshairStrips)
        {
            if (strip.IsRow)
            {
                PaintRowStrip(dc, frame, strip.Start, strip.End);
            }
            else
            {
                PaintColumnStrip(dc, frame, strip.Start, strip.End);
            }
        }
        return true;
    }

    /// <summary>
    /// The overlay is the only visual child; WPF uses this count and GetVisualChild to render it
    /// over OnRender content.
    /// </summary>
    protected override int VisualChildrenCount => _crosshairOverlay != null ? 1 : 0;

    protected override Visual GetVisualChild(int index)
    {
        if (_crosshairOverlay is null || index != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        return _crosshairOverlay;
    }

    /// <summary>
    /// Converts element size, zoom and engine metrics into device rectangles and visible index
    /// ranges. It returns false for an element under one unit in either dimension or an unusable
    /// zoom.
    /// </summary>
    private bool TryCaptureFrame(out ViewportFrame frame)
    {
        frame = default;
        double width = RenderBounds.ClampViewportExtent(ActualWidth);
        double height = RenderBounds.ClampViewportExtent(ActualHeight);
        if (width < 1d || height < 1d)
        {
            return false;
        }

        var model = _grid.Model;
        var engine = _grid.Engine;
        double zoom = _grid.Zoom;
        // Everything below divides by zoom, so a non-finite or non-positive value rejects the
        // frame.
        if (!RenderBounds.IsFinite(zoom) || zoom <= 0d)
        {
            return false;
        }

        // Header sizes are logical and scaled to device units. For example, RowHeaderTotalWidth 40
        // at zoom 2 gives 80, and a 500-wide element leaves a body 420 wide.
        double rowHeaderWidth = engine.RowHeaderTotalWidth * zoom;
        double headerHeight = engine.HeaderHeight * zoom;
        var body = new Rect(rowHeaderWidth, headerHeight,
            Math.Max(0, width - rowHeaderWidth), Math.Max(0, height - headerHeight));

        // Side effect: the engine's logical viewport size is updated here, for example 420 / 2 =
        // 210, before visible ranges are computed.
        engine.SetViewportWidthLogical(body.Width / zoom);
        engine.SetViewportHeightLogical(body.Height / zoom);

        int fixedRows = model.EffectiveFixedRows;
        int fixedCols = model.EffectiveFixedColumns;

        double frozenWidthLogical = engine.GetColX(fixedCols);
        double frozenHeightLogical = engine.GetRowY(fixedRows);
        // Frozen sizes are clamped to the body so freezing more than fits never yields clips wider
        // than the viewport.
        double frozenWidth = Math.Min(frozenWidthLogical * zoom, body.Width);
        double frozenHeight = Math.Min(frozenHeightLogical * zoom, body.Height);

        double drawableWidthLogical = Math.Max(0, body.Width / zoom - frozenWidthLogical);
        double drawableHeightLogical = Math.Max(0, body.Height / zoom - frozenHeightLogical);
        // The visible query starts after the frozen area, shifted by scroll, and covers only the
        // space left beside it, so scrolled cells never sit under frozen ones.
        var (first, last, firstCol, lastCol) = engine.GetVisibleRange(
            _grid.ScrollX + frozenWidthLogical, _grid.ScrollY + frozenHeightLogical,
            drawableWidthLogical, drawableHeightLogical);
        // Clamping to the fixed counts keeps the scrolling quadrant from repeating frozen rows or
        // columns.
        first = Math.Max(first, fixedRows);
        firstCol = Math.Max(firstCol, fixedCols);
        (first, last) = RenderBounds.CapInclusiveRange(first, last);
        (firstCol, lastCol) = RenderBounds.CapInclusiveRange(firstCol, lastCol);

        // All four clips tile the body: ScrollClip below and right of the freeze edges, TopClip
        // above it, LeftClip beside it, CornerClip in the overlap; sizes are clamped so none go
        // negative.
        frame = new ViewportFrame
        {
            FixedRows = fixedRows,
            FixedCols = fixedCols,
            FrozenWidth = frozenWidth,
            FrozenHeight = frozenHeight,
            RowHeaderWidth = rowHeaderWidth,
            HeaderHeight = headerHeight,
            Body = body,
            Origin = body.TopLeft,
            ScrollClip = new Rect(body.X + frozenWidth, body.Y + frozenHeight,
                Math.Max(0, body.Width - frozenWidth), Math.Max(0, body.Height - frozenHeight)),
            TopClip = new Rect(body.X + frozenWidth, body.Y,
                Math.Max(0, body.Width - frozenWidth), frozenHeight),
            LeftClip = new Rect(body.X, body.Y + frozenHeight, frozenWidth,
                Math.Max(0, body.Height - frozenHeight)),
            CornerClip = new Rect(body.X, body.Y, frozenWidth, frozenHeight),
            FirstRow = first,
            LastRow = last,
            FirstCol = firstCol,
            LastCol = lastCol,
        };
        return true;
    }

    /// <summary>
    /// Runs inside a pushed region, so coordinates are logical. A pen of 1/zoom becomes one device
    /// unit after the scale transform.
    /// </summary>
    private void RenderCrosshairBorders(DrawingContext dc,
                                        int firstRow, int lastRow,
                                        int firstCol, int lastCol)
    {
        if (!TryGetCrosshairAxes(out var axes))
        {
            return;
        }

        var engine = _grid.Engine;
        double zoom = _grid.Zoom;
        var pen = CrosshairPen(1 / zoom);

        double yTop = engine.GetRowY(firstRow);
        double yBot = engine.GetRowY(lastRow) + engine.GetRowHeight(lastRow);
        double xLeft = engine.GetColX(firstCol);
        double xRight = engine.GetColX(lastCol) + engine.GetColWidth(lastCol);

        // Boundaries run from axes.Left through axes.Right + 1, limited to the visible columns
        // plus their right edge. For example, Left 3, Right 5 and visible 0 to 4 give boundaries
        // 3, 4 and 5.
        int from = Math.Max(axes.Left, firstCol);
        int to = Math.Min(axes.Right + 1, lastCol + 1);
        for (int boundary = from; boundary <= to; boundary++)
        {
            if (boundary < axes.Left || boundary > axes.Right + 1) continue;
            DrawVerticalCrosshair(dc, pen, engine.GetColX(boundary), boundary,
                firstRow, lastRow, yTop, yBot);
        }

        // Horizontal boundaries follow the same rule with axes.Top and axes.Bottom against the
        // visible rows.
        from = Math.Max(axes.Top, firstRow);
        to = Math.Min(axes.Bottom + 1, lastRow + 1);
        for (int boundary = from; boundary <= to; boundary++)
        {
            if (boundary < axes.Top || boundary > axes.Bottom + 1) continue;
            DrawHorizontalCrosshair(dc, pen, engine.GetRowY(boundary), boundary,
                firstCol, lastCol, xLeft, xRight);
        }
    }

    /// <summary>
    /// Succeeds only when selection chrome is shown, crosshair borders are enabled, the model has
    /// rows and columns, and the current cell is inside them; axes come from the current cell's
    /// effective range.
    /// </summary>
    private bool TryGetCrosshairAxes(out CrosshairBands.Axes axes)
    {
        axes = default;
        if (!_grid.ShouldDrawSelectionChrome)
        {
            return false;
        }

        if (!_grid.Model.Config.ShowCrosshairBorders)
        {
            return false;
        }

        var model = _grid.Model;
        if (model.RowCount == 0 || model.ColumnCount == 0)
        {
            return false;
        }

        var current = _grid.Selection.Current;
        if (current.Row < 0 || current.Row >= model.RowCount ||
            current.Column < 0 || current.Column >= model.ColumnCount)
        {
            return false;
        }

        axes = CrosshairBands.Axes.FromEffective(_grid.GetEffectiveRange(current));
        return true;
    }

    /// <summary>
    /// A configured color gets a locally cached frozen pen. Thickness is compared with a 1e-9
    /// tolerance since it comes from 1/zoom, and without a custom color the palette pen is keyed by
    /// editing state.
    /// </summary>
    private Pen CrosshairPen(double thickness)
    {
        if (_grid.Model.Config.CrosshairBorderColor is { } custom)
        {
            if (_customCrosshairPen is null ||
                _customCrosshairColor != custom ||
                Math.Abs(_customCrosshairThickness - thickness) > 1e-9)
            {
                var pen = new Pen(_grid.Palette.BrushOf(custom), thickness);
                if (pen.CanFreeze)
                {
                    pen.Freeze();
                }

                _customCrosshairPen = pen;
                _customCrosshairColor = custom;
                _customCrosshairThickness = thickness;
            }

            return _customCrosshairPen;
        }

        return _grid.Palette.Pen(
            CrosshairBands.StrokeThemeKey(_grid.IsEditing), thickness);
    }

    /// <summary>
    /// Draws the vertical line at boundary from y0 to y1, leaving gaps on rows where a merge spans
    /// across it. Without merges it draws one straight segment.
    /// </summary>
    private void DrawVerticalCrosshair(DrawingContext dc, Pen pen,
                                       double x, int boundary,
                                       int firstRow, int lastRow,
                                       double y0, double y1)
    {
        var model = _grid.Model;
        var engine = _grid.Engine;

        if (model.Merges.Count == 0)
        {
            dc.DrawLine(pen, new Point(x, y0), new Point(x, y1));
            return;
        }

        double gapStart = y0;
        // A row is interior when the merge at column boundary - 1 also contains column boundary.
        // The line so far ends at that row's top and restarts at its bottom, and after the loop
        // the remaining run reaches y1.
        for (int viewRow = firstRow; viewRow <= lastRow; viewRow++)
        {
            int modelRow = model.ViewToModelRow(viewRow);
            bool interior = boundary > 0 && boundary < model.ColumnCount &&
                            model.GetMergeAt(modelRow, boundary - 1) is MergedRange merge &&
                            merge.Contains(modelRow, boundary);
            double rowY = engine.GetRowY(viewRow);
            double rowBottom = rowY + engine.GetRowHeight(viewRow);

            if (interior)
            {
                if (rowY > gapStart)
                {
                    dc.DrawLine(pen, new Point(x, gapStart), new Point(x, rowY));
                }
                gapStart = rowBottom;
            }
        }

        if (y1 > gapStart)
        {
            dc.DrawLine(pen, new Point(x, gapStart), new Point(x, y1));
        }
    }

    /// <summary>
    /// Horizontal counterpart: the line at boundary lies between view rows boundary - 1 and
    /// boundary, and a column is skipped where the merge above also contains the row below.
    /// </summary>
    private void DrawHorizontalCrosshair(DrawingContext dc, Pen pen,
                                         double y, int boundary,
                                         int firstCol, int lastCol,
                                         double x0, double x1)
    {
        var model = _grid.Model;
        var engine = _grid.Engine;

        if (model.Merges.Count == 0)
        {
            dc.DrawLine(pen, new Point(x0, y), new Point(x1, y));
            return;
        }

        double gapStart = x0;
        for (int col = firstCol; col <= lastCol; col++)
        {
            bool interior = false;
            // Boundary 0 and RowCount are the table's outer edges and cannot be inside a merge, so
            // only inner boundaries look up merges, mapping both view rows to model rows.
            if (boundary > 0 && boundary < model.RowCount)
            {
                int aboveModel = model.ViewToModelRow(boundary - 1);
                interior = model.GetMergeAt(aboveModel, col) is MergedRange merge &&
                           merge.Contains(model.ViewToModelRow(boundary), col);
            }

            double colX = engine.GetColX(col);
            double colRight = colX + engine.GetColWidth(col);

            if (interior)
            {
                if (colX > gapStart)
                {
                    dc.DrawLine(pen, new Point(gapStart, y), new Point(colX, y));
                }
                gapStart = colRight;
            }
        }

        if (x1 > gapStart)
        {
            dc.DrawLine(pen, new Point(gapStart, y), new Point(x1, y));
        }
    }

    /// <summary>
    /// Extends crosshair lines into the column header band, which is drawn in logical units from y
    /// 0 to HeaderHeight; CrosshairBands.StrokesColumnEdge picks which boundaries get a line.
    /// </summary>
    private void RenderColumnHeaderCrosshair(DrawingContext dc, int firstCol, int lastCol)
    {
        if (lastCol < firstCol)
        {
            return;
        }

        if (!TryGetCrosshairAxes(out var axes))
        {
            return;
        }

        var engine = _grid.Engine;
        double bandHeight = engine.HeaderHeight;
        if (bandHeight <= 0 || _grid.Model.ColumnHeaderRows <= 0)
        {
            return;
        }

        var pen = CrosshairPen(1 / _grid.Zoom);
        int from = Math.Max(axes.Left, firstCol);
        int to = Math.Min(axes.Right + 1, lastCol + 1);
        for (int boundary = from; boundary <= to; boundary++)
        {
            if (!CrosshairBands.StrokesColumnEdge(axes, boundary))
            {
                continue;
            }

            DrawVerticalHeaderCrosshair(dc, pen, engine.GetColX(boundary),
                boundary, bandHeight);
        }
    }

    /// <summary>
    /// Row header counterpart: lines span the logical row header width and
    /// CrosshairBands.StrokesRowEdge picks the boundaries.
    /// </summary>
    private void RenderRowHeaderCrosshair(DrawingContext dc, int firstRow, int lastRow)
    {
        if (lastRow < firstRow)
        {
            return;
        }

        if (!TryGetCrosshairAxes(out var axes))
        {
            return;
        }

        var engine = _grid.Engine;
        double stripWidth = engine.RowHeaderTotalWidth;
        if (stripWidth <= 0 || _grid.Model.RowHeaderColumns <= 0)
        {
            return;
        }

        var pen = CrosshairPen(1 / _grid.Zoom);
        int from = Math.Max(axes.Top, firstRow);
        int to = Math.Min(axes.Bottom + 1, lastRow + 1);
        for (int boundary = from; boundary <= to; boundary++)
        {
            if (!CrosshairBands.StrokesRowEdge(axes, boundary))
            {
                continue;
            }

            DrawHorizontalHeaderCrosshair(dc, pen, engine.GetRowY(boundary),
                boundary, stripWidth);
        }
    }

    /// <summary>
    /// Same gap logic as DrawVerticalCrosshair, but walking header rows and asking
    /// ColumnHeaderEdgeIsInterior whether a merged header spans the boundary.
    /// </summary>
    private void DrawVerticalHeaderCrosshair(DrawingContext dc, Pen pen,
                                             double x, int boundary, double y1)
    {
        var model = _grid.Model;
        var engine = _grid.Engine;

        double gapStart = 0;
        for (int headerRow = 0; headerRow < model.ColumnHeaderRows; headerRow++)
        {
            double rowY = engine.HeaderRowY(headerRow);
            double rowBottom = rowY + engine.GetHeaderRowHeight(headerRow);
            bool interior = ColumnHeaderEdgeIsInterior(model, headerRow, boundary);

            if (interior)
            {
                if (rowY > gapStart)
                {
                    dc.DrawLine(pen, new Point(x, gapStart), new Point(x, rowY));
                }
                gapStart = rowBottom;
            }
        }

        if (y1 > gapStart)
        {
            dc.DrawLine(pen, new Point(x, gapStart), new Point(x, y1));
        }
    }

    /// <summary>
    /// Outer boundaries are drawn across the whole strip; inner ones leave gaps over header columns
    /// whose merged row header covers both neighbouring rows.
    /// </summary>
    private void DrawHorizontalHeaderCrosshair(DrawingContext dc, Pen pen,
                                               double y, int boundary, double x1)
    {
        var model = _grid.Model;
        var engine = _grid.Engine;

        if (boundary <= 0 || boundary >= model.RowCount)
        {
            dc.DrawLine(pen, new Point(0, y), new Point(x1, y));
            return;
        }

        int aboveViewRow = boundary - 1;
        int belowViewRow = boundary;
        int aboveModelRow = model.ViewToModelRow(aboveViewRow);
        int belowModelRow = model.ViewToModelRow(belowViewRow);

        double gapStart = 0;
        for (int headerCol = 0; headerCol < model.RowHeaderColumns; headerCol++)
        {
            double colX = engine.RowHeaderColX(headerCol);
            double colRight = colX + engine.GetRowHeaderColWidth(headerCol);
            bool interior = RowHeaderEdgeIsInterior(model, aboveModelRow, belowModelRow,
                headerCol);

            if (interior)
            {
                if (colX > gapStart)
                {
                    dc.DrawLine(pen, new Point(gapStart, y), new Point(colX, y));
                }
                gapStart = colRight;
            }
        }

        if (x1 > gapStart)
        {
            dc.DrawLine(pen, new Point(gapStart, y), new Point(x1, y));
        }
    }

    /// <summary>
    /// True when the header merge covering column boundary - 1 starts before boundary and ends
    /// after it. For example, start 2 with span 3 covers 2 to 4: boundary 4 is interior and
    /// boundary 5 is not.
    /// </summary>
    private static bool ColumnHeaderEdgeIsInterior(GridModel model, int headerRow, int boundary)
    {
        if (boundary <= 0 || boundary >= model.ColumnCount)
        {
            return false;
        }

        return model.GetColumnHeaderMergeAt(headerRow, boundary - 1) is var (_, startCol, _, colSpan) &&
               startCol < boundary && startCol + colSpan > boundary;
    }

    /// <summary>
    /// Row header merges are keyed by model rows; the edge is interior when the merge found at the
    /// upper row also covers the lower row and this header column.
    /// </summary>
    private static bool RowHeaderEdgeIsInterior(GridModel model, int aboveModelRow,
                                                int belowModelRow, int headerCol)
    {
        if (model.GetRowHeaderMergeAt(aboveModelRow, headerCol) is not var (startRow, startCol, rowSpan, colSpan))
        {
            return false;
        }

        return belowModelRow >= startRow && belowModelRow < startRow + rowSpan &&
               headerCol >= startCol && headerCol < startCol + colSpan;
    }

    /// <summary>
    /// Splits a column strip at the freeze edge. For example, with 2 fixed columns, strip 1 to 3
    /// paints 1 to 1 as frozen and 2 to 3 as scrolling. Freeze lines are then redrawn, clipped to
    /// the strip, because the slices painted over them.
    /// </summary>
    private void PaintColumnStrip(DrawingContext dc, ViewportFrame frame, int col0, int col1)
    {
        if (col0 < frame.FixedCols)
        {
            PaintColumnSlice(dc, frame, col0, Math.Min(col1, frame.FixedCols - 1), frozenCols: true);
        }

        if (col1 >= frame.FixedCols)
        {
            PaintColumnSlice(dc, frame, Math.Max(col0, frame.FixedCols), col1, frozenCols: false);
        }

        PaintFreezeClipped(dc, frame, ColumnStripBounds(frame, col0, col1));
    }

    /// <summary>
    /// Row counterpart of PaintColumnStrip, splitting at FixedRows and restoring freeze lines over
    /// the union of both parts.
    /// </summary>
    private void PaintRowStrip(DrawingContext dc, ViewportFrame frame, int row0, int row1)
    {
        if (row0 < frame.FixedRows)
        {
            PaintRowSlice(dc, frame, row0, Math.Min(row1, frame.FixedRows - 1), frozenRows: true);
        }

        if (row1 >= frame.FixedRows)
        {
            PaintRowSlice(dc, frame, Math.Max(row0, frame.FixedRows), row1, frozenRows: false);
        }

        PaintFreezeClipped(dc, frame, RowStripBounds(frame, row0, row1));
    }

    /// <summary>
    /// Repaints the cells, current-cell border and column headers that a column slice covers, each
    /// limited to the intersection of the strip with the matching quadrant clip.
    /// </summary>
    private void PaintColumnSlice(DrawingContext dc, ViewportFrame frame,
                                  int col0, int col1, bool frozenCols)
    {
        if (col1 < col0)
        {
            return;
        }

        // Frozen columns do not scroll horizontally, so their offset is 0; scrolling columns use
        // ScrollX just as Paint does.
        double offX = frozenCols ? 0 : _grid.ScrollX;
        var stripRect = VerticalStripRect(frame, col0, col1, offX);

        if (frame.FixedRows > 0)
        {
            var bodyClip = frozenCols ? frame.CornerClip : frame.TopClip;
            if (TryIntersect(bodyClip, stripRect, out Rect bodyHit))
            {
                RenderBody(dc, frame.Origin, bodyHit, offX, 0,
                    0, frame.FixedRows - 1, col0, col1);
                RenderCurrentCellBorder(dc, frame.Origin, bodyHit, offX, 0);
            }
        }

        if (frame.LastRow >= frame.FirstRow)
        {
            var bodyClip = frozenCols ? frame.LeftClip : frame.ScrollClip;
            int sliceFirst = col0;
            int sliceLast = col1;
            if (!frozenCols)
            {
                // Scrolling columns outside the visible range have no on-screen cells, so the
                // slice is trimmed to FirstCol through LastCol.
                sliceFirst = Math.Max(col0, frame.FirstCol);
                sliceLast = Math.Min(col1, frame.LastCol);
            }

            if (sliceLast >= sliceFirst &&
                TryIntersect(bodyClip, stripRect, out Rect scrollHit))
            {
                RenderBody(dc, frame.Origin, scrollHit, offX, _grid.ScrollY,
                    frame.FirstRow, frame.LastRow, sliceFirst, sliceLast);
                RenderCurrentCellBorder(dc, frame.Origin, scrollHit, offX, _grid.ScrollY);
            }
        }

        double headerHeight = frame.HeaderHeight;
        if (headerHeight <= 0)
        {
            return;
        }

        Rect headerBand = frozenCols
            ? new Rect(frame.RowHeaderWidth, 0, frame.FrozenWidth, headerHeight)
            : new Rect(frame.RowHeaderWidth + frame.FrozenWidth, 0,
                Math.Max(0, frame.Body.Width - frame.FrozenWidth), headerHeight);
        // The header hit takes the strip's horizontal extent over the full header height, since
        // the strip rectangle itself spans the whole element.
        if (TryIntersect(headerBand, new Rect(stripRect.X, 0, stripRect.Width, headerHeight),
                out Rect headerHit))
        {
            RenderColumnHeaders(dc, headerHit, offX, col0, col1);
        }
    }

    /// <summary>
    /// Row counterpart of PaintColumnSlice; rows of a scrolling slice are trimmed to the visible
    /// range, and nothing is drawn when that leaves no rows.
    /// </summary>
    private void PaintRowSlice(DrawingContext dc, ViewportFrame frame,
                               int row0, int row1, bool frozenRows)
    {
        if (row1 < row0)
        {
            return;
        }

        double offY = frozenRows ? 0 : _grid.ScrollY;
        var stripRect = HorizontalStripRect(frame, row0, row1, offY);

        // Frozen rows are always on screen, so only the scrolling slice is clamped to FirstRow
        // through LastRow.
        int bodyFirst = frozenRows ? row0 : Math.Max(row0, frame.FirstRow);
        int bodyLast = frozenRows ? row1 : Math.Min(row1, frame.LastRow);

        if (frame.FixedCols > 0 && bodyLast >= bodyFirst)
        {
            var bodyClip = frozenRows ? frame.CornerClip : frame.LeftClip;
            if (TryIntersect(bodyClip, stripRect, out Rect bodyHit))
            {
                RenderBody(dc, frame.Origin, bodyHit, 0, offY,
                    bodyFirst, bodyLast, 0, frame.FixedCols - 1);
                RenderCurrentCellBorder(dc, frame.Origin, bodyHit, 0, offY);
            }
        }

        if (frame.LastCol >= frame.FirstCol && bodyLast >= bodyFirst)
        {
            var bodyClip = frozenRows ? frame.TopClip : frame.ScrollClip;
            if (TryIntersect(bodyClip, stripRect, out Rect scrollHit))
            {
                RenderBody(dc, frame.Origin, scrollHit, _grid.ScrollX, offY,
                    bodyFirst, bodyLast, frame.FirstCol, frame.LastCol);
                RenderCurrentCellBorder(dc, frame.Origin, scrollHit, _grid.ScrollX, offY);
            }
        }

        double rowHeaderWidth = frame.RowHeaderWidth;
        if (rowHeaderWidth <= 0 || bodyLast < bodyFirst)
        {
            return;
        }

        Rect headerBand = frozenRows
            ? new Rect(0, frame.HeaderHeight, rowHeaderWidth, frame.FrozenHeight)
            : new Rect(0, frame.HeaderHeight + frame.FrozenHeight, rowHeaderWidth,
                Math.Max(0, frame.Body.Height - frame.FrozenHeight));
        if (TryIntersect(headerBand, new Rect(0, stripRect.Y, rowHeaderWidth, stripRect.Height),
                out Rect headerHit))
        {
            RenderRowHeaders(dc, headerHit, offY, bodyFirst, bodyLast);
        }
    }

    /// <summary>
    /// Device rectangle covering both the frozen and scrolling parts of a column strip; it starts
    /// empty and a part whose range is empty contributes nothing.
    /// </summary>
    private Rect ColumnStripBounds(ViewportFrame frame, int col0, int col1)
    {
        Rect acc = Rect.Empty;
        void Add(int a, int b, double offX)
        {
            if (b < a)
            {
                return;
            }
            var rect = VerticalStripRect(frame, a, b, offX);
            acc = acc.IsEmpty ? rect : Rect.Union(acc, rect);
        }

        if (col0 < frame.FixedCols)
        {
            Add(col0, Math.Min(col1, frame.FixedCols - 1), 0);
        }

        if (col1 >= frame.FixedCols)
        {
            Add(Math.Max(col0, frame.FixedCols), col1, _grid.ScrollX);
        }

        return acc;
    }

    /// <summary>
    /// Row counterpart of ColumnStripBounds, splitting at FixedRows and offsetting the scrolling
    /// part by ScrollY.
    /// </summary>
    private Rect RowStripBounds(ViewportFrame frame, int row0, int row1)
    {
        Rect acc = Rect.Empty;
        void Add(int a, int b, double offY)
        {
            if (b < a)
            {
                return;
            }
            var rect = HorizontalStripRect(frame, a, b, offY);
            acc = acc.IsEmpty ? rect : Rect.Union(acc, rect);
        }

        if (row0 < frame.FixedRows)
        {
            Add(row0, Math.Min(row1, frame.FixedRows - 1), 0);
        }

        if (row1 >= frame.FixedRows)
        {
            Add(Math.Max(row0, frame.FixedRows), row1, _grid.ScrollY);
        }

        return acc;
    }

    /// <summary>
    /// Converts a column span to a device rectangle spanning the full height, padded one unit on
    /// each side so edge strokes are covered. For example, origin 80, colA 100, offX 30 and zoom 2
    /// give left 80 + 140 - 1 = 219.
    /// </summary>
    private Rect VerticalStripRect(ViewportFrame frame, int col0, int col1, double offX)
    {
        double zoom = _grid.Zoom;
        var engine = _grid.Engine;
        double colA = engine.GetColX(col0);
        double colB = engine.GetColX(col1) + engine.GetColWidth(col1);
        double left = frame.Origin.X + (colA - offX) * zoom - 1;
        double width = Math.Max(0, (colB - colA) * zoom + 2);
        return new Rect(left, -1, width, ActualHeight + 2);
    }

    /// <summary>
    /// Row counterpart: a full-width device band for rows row0 to row1, padded one unit above and
    /// below.
    /// </summary>
    private Rect HorizontalStripRect(ViewportFrame frame, int row0, int row1, double offY)
    {
        double zoom = _grid.Zoom;
        var engine = _grid.Engine;
        double rowA = engine.GetRowY(row0);
        double rowB = engine.GetRowY(row1) + engine.GetRowHeight(row1);
        double top = frame.Origin.Y + (rowA - offY) * zoom - 1;
        double height = Math.Max(0, (rowB - rowA) * zoom + 2);
        return new Rect(-1, top, ActualWidth + 2, height);
    }

    /// <summary>
    /// Freeze lines are drawn in device space, so a device-space clip limits them to the repainted
    /// strip; an empty or zero-area clip draws nothing.
    /// </summary>
    private void PaintFreezeClipped(DrawingContext dc, ViewportFrame frame, Rect clip)
    {
        if (clip.IsEmpty || clip.Width <= 0 || clip.Height <= 0)
        {
            return;
        }

        var geometry = new RectangleGeometry(clip);
        if (geometry.CanFreeze)
        {
            geometry.Freeze();
        }

        dc.PushClip(geometry);
        RenderFreezeLines(dc, frame.Body, frame.FrozenWidth, frame.FrozenHeight,
            frame.FixedRows, frame.FixedCols);
        dc.Pop();
    }

    /// <summary>
    /// Treats touching or empty intersections as misses so callers never push zero-area clips.
    /// </summary>
    private static bool TryIntersect(Rect a, Rect b, out Rect hit)
    {
        hit = Rect.Intersect(a, b);
        return !hit.IsEmpty && hit.Width > 0 && hit.Height > 0;
    }

    /// <summary>
    /// A strip is blocked when any body merge, or a merged header along the strip's axis, satisfies
    /// CrosshairBands.SticksOut against its span.
    /// </summary>
    private bool StripsBlocked(List<CrosshairBands.Strip> strips)
    {
        foreach (var strip in strips)
        {
            if (strip.IsRow)
            {
                if (BodyMergeSticks(rows: true, strip.Start, strip.End))
                {
                    return true;
                }
                if (RowHeaderMergeSticks(strip.Start, strip.End))
                {
                    return true;
                }
            }
            else
            {
                if (BodyMergeSticks(rows: false, strip.Start, strip.End))
                {
                    return true;
                }
                if (ColumnHeaderMergeSticks(strip.Start, strip.End))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Merges that have no view range are skipped; the rest are tested by their view bounds along
    /// the strip's axis.
    /// </summary>
    private bool BodyMergeSticks(bool rows, int start, int end)
    {
        var model = _grid.Model;
        foreach (var merge in model.Merges)
        {
            if (!model.TryGetMergeViewRange(merge, out GridRange mr))
            {
                continue;
            }

            if (rows)
            {
                if (CrosshairBands.SticksOut(mr.Top, mr.Bottom, start, end))
                {
                    return true;
                }
            }
            else if (CrosshairBands.SticksOut(mr.Left, mr.Right, start, end))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only header cells spanning more than one column are tested. For example, key column 4 with
    /// ColSpan 3 covers columns 4 to 6.
    /// </summary>
    private bool ColumnHeaderMergeSticks(int left, int right)
    {
        foreach (var pair in _grid.Model.ColumnHeaderCells)
        {
            var def = pair.Value;
            if (def.ColSpan <= 1)
            {
                continue;
            }

            int mergeLeft = pair.Key.Col;
            int mergeRight = mergeLeft + def.ColSpan - 1;
            if (CrosshairBands.SticksOut(mergeLeft, mergeRight, left, right))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// With sorting active, any multi-row header cell blocks without a position test; otherwise the
    /// key row and its span are compared directly with the strip's rows.
    /// </summary>
    private bool RowHeaderMergeSticks(int top, int bottom)
    {
        var model = _grid.Model;
        if (model.SortDescriptors.Count > 0)
        {
            foreach (var pair in model.RowHeaderCells)
            {
                if (pair.Value.RowSpan > 1)
                {
                    return true;
                }
            }

            return false;
        }

        foreach (var pair in model.RowHeaderCells)
        {
            var def = pair.Value;
            if (def.RowSpan <= 1)
            {
                continue;
            }

            int mergeTop = pair.Key.Row;
            int mergeBottom = mergeTop + def.RowSpan - 1;
            if (CrosshairBands.SticksOut(mergeTop, mergeBottom, top, bottom))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Captures everything that changes how the crosshair and selection chrome look. The effective
    /// range is computed only when the current cell is within the model and is left default
    /// otherwise.
    /// </summary>
    private CrosshairChromeStamp CaptureCrosshairStamp()
    {
        var model = _grid.Model;
        var selection = _grid.Selection;
        var current = selection.Current;
        GridRange effective = model.RowCount > 0 && model.ColumnCount > 0 &&
                              current.Row >= 0 && current.Row < model.RowCount &&
                              current.Column >= 0 && current.Column < model.ColumnCount
            ? _grid.GetEffectiveRange(current)
            : default;

        // Only the range count and a lone range go into the stamp; multi-range changes are
        // detected through RangesMatchStamp.
        var ranges = selection.Ranges;
        var config = model.Config;
        return new CrosshairChromeStamp(
            config.ShowCrosshairBorders,
            _grid.ShouldDrawSelectionChrome,
            _grid.IsEditing,
            config.CrosshairBorderColor,
            selection.Kind,
            selection.Anchor,
            current,
            effective,
            ranges.Count,
            ranges.Count == 1 ? ranges[0] : default);
    }

    /// <summary>
    /// Stores the stamp together with a copy of the current ranges so the two always describe the
    /// same moment.
    /// </summary>
    private void RememberCrosshairStamp(CrosshairChromeStamp stamp)
    {
        _crosshairStamp = stamp;
        _crosshairStampRanges.Clear();
        foreach (var range in _grid.Selection.Ranges)
        {
            _crosshairStampRanges.Add(range);
        }
    }

    /// <summary>
    /// Order-sensitive element comparison against the ranges stored with the last stamp.
    /// </summary>
    private bool RangesMatchStamp()
    {
        var ranges = _grid.Selection.Ranges;
        if (ranges.Count != _crosshairStampRanges.Count)
        {
            return false;
        }

        for (int i = 0; i < ranges.Count; i++)
        {
            if (ranges[i] != _crosshairStampRanges[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Paints one body region in logical coordinates under PushRegion: cell fills and values,
    /// merge-aware grid lines, selection fills, text block highlight and crosshair lines, in that
    /// order.
    /// </summary>
    private void RenderBody(DrawingContext dc, Point origin, Rect clipRect,
        double offX, double offY, int firstRow, int lastRow, int firstCol, int lastCol)
    {
        if (lastRow < firstRow || lastCol < firstCol)
        {
            return;
        }

        if (!RenderBounds.IsFinite(clipRect) || clipRect.Width <= 0 || clipRect.Height <= 0)
        {
            return;
        }

        var model = _grid.Model;
        var engine = _grid.Engine;
        var theme = _grid.Palette;
        var sel = _grid.Selection;
        double z = _grid.Zoom;

        // Each early return above happens before the push, so push and pop stay paired.
        PushRegion(dc, origin, clipRect, offX, offY);
        // Row banding: alternate even rows only when enabled; otherwise fall back to
        // the base background so the grid is visually uniform.
        var baseColor = theme.GridColorOf("Background");
        var altColor = model.Config.ShowAlternateRowColors
            ? theme.GridColorOf("AlternateRowBackground")
            : baseColor;
        if (model.Config.ShowAlternateRowColors && altColor == baseColor)
        {
            // No theme band: derive one from the background so the
            // alternate-row toggle still shows a stripe.
            altColor = baseColor.Luminance < 0.45
                ? baseColor.Lighten(0.08)
                : baseColor.Darken(0.04);
        }
        var bgBrush = theme.BrushOf(baseColor);
        var altBrush = theme.BrushOf(altColor);
        var findRowBrush = theme.Brush("FindRowBackground");
        // The find-row colour at alpha 90 is laid over cells whose own fill would hide the
        // find-row brush.
        var findRowTint = theme.BrushOf(theme.GridColorOf("FindRowBackground") with { A = 90 });
        // A 1/z thickness becomes one device unit after the zoom scale.
        var gridPen = theme.Pen("BorderColor", 1 / z);

        // cells + grid lines, merge-aware
        var drawnMerges = _drawnMerges;
        drawnMerges.Clear();
        for (int vr = firstRow; vr <= lastRow; vr++) // viewport-visible rows only
        {
            int r = model.ViewToModelRow(vr);
            for (int c = firstCol; c <= lastCol; c++)
            {
                int cellRow = r;
                int cellCol = c;
                int bandRow = vr;
                Rect rect;
                var merge = model.GetMergeAt(r, c);
                // A merge with a view range is drawn once, at its first visible cell, using the
                // whole range's rectangle, its anchor cell's value and its top view row for
                // banding; otherwise the plain cell is drawn.
                if (merge != null && model.TryGetMergeViewRange(merge.Value, out GridRange viewRange))
                {
                    if (!drawnMerges.Add(merge.Value))
                    {
                        continue;
                    }

                    rect = engine.GetRangeRect(viewRange);
                    cellRow = merge.Value.Row;
                    cellCol = merge.Value.Column;
                    bandRow = viewRange.Top;
                }
                else
                {
                    rect = engine.GetCellRect(vr, c);
                }

                var look = model.Look(cellRow, cellCol);
                bool isFindRow = _grid.IsFindMatchViewRow(bandRow);
                var fill = Viewers.IdentityColorPaint.FillBrush(
                    look.Style, theme, look.ValueType, look.Value);
                // Precedence: a style fill first, then the find-row brush, then banding, where
                // even view rows get the base brush and odd rows the alternate.
                System.Windows.Media.Brush? resolvedBg = fill != null
                    ? fill
                    : isFindRow
                        ? findRowBrush
                        : (bandRow % 2 == 0 ? bgBrush : altBrush);
                dc.DrawRectangle(resolvedBg, null, rect);
                // Cells whose fill is not the find-row brush still get a tint when their row
                // matches a find, so style fills remain visible beneath it.
                if (isFindRow && resolvedBg != findRowBrush)
                {
                    dc.DrawRectangle(findRowTint, null, rect);
                }
                // Only non-null values go to a viewer, chosen from the registry by value type and
                // value.
                if (look.Value != null)
                {
                    var rctx = _grid.CreateRenderContext(cellRow, cellCol, look, vr);
                    _grid.Registry.ResolveViewer(rctx.ValueType, look.Value).Render(dc, rect, rctx);
                }
            }
        }

        // table grid: full body rectangle (vertical + horizontal lines)
        double tableLeft = engine.GetColX(firstCol);
        double tableRight = engine.GetColX(lastCol) + engine.GetColWidth(lastCol);
        double tableTop = engine.GetRowY(firstRow);
        double tableBottom = engine.GetRowY(lastRow) + engine.GetRowHeight(lastRow);
        // Runs to lastCol + 1 so the right edge of the last visible column is drawn too.
        for (int c = firstCol; c <= lastCol + 1; c++)
        {
            double x = engine.GetColX(c);
            if (model.Merges.Count == 0)
            {
                dc.DrawLine(gridPen, new Point(x, tableTop), new Point(x, tableBottom));
                continue;
            }

            // Each vertical line is broken across rows where a merge spans the boundary: the run
            // is flushed up to that row's top and resumes at its bottom.
            double gapTop = tableTop;
            for (int vr = firstRow; vr <= lastRow; vr++)
            {
                int r = model.ViewToModelRow(vr);
                bool interiorMerge = false;
                if (c > 0 && c < model.ColumnCount &&
                    model.GetMergeAt(r, c - 1) is { } merge)
                {
                    bool mergedWithNext = merge.Contains(r, c);
                    interiorMerge = mergedWithNext;
                }

                double y = engine.GetRowY(vr);
                double yBottom = y + engine.GetRowHeight(vr);
                if (!interiorMerge)
                {
                    continue;
                }

                if (y > gapTop)
                {
                    dc.DrawLine(gridPen, new Point(x, gapTop), new Point(x, y));
                }

                gapTop = yBottom;
            }

            if (tableBottom > gapTop)
            {
                dc.DrawLine(gridPen, new Point(x, gapTop), new Point(x, tableBottom));
            }
        }

        // Runs to lastRow + 1 for the bottom edge; each line is broken over columns where the
        // merge above also covers the row below.
        for (int r = firstRow; r <= lastRow + 1; r++)
        {
            double y = engine.GetRowY(r);
            if (model.Merges.Count == 0)
            {
                dc.DrawLine(gridPen, new Point(tableLeft, y), new Point(tableRight, y));
                continue;
            }

            double gapLeft = tableLeft;
            for (int c = firstCol; c <= lastCol; c++)
            {
                bool interiorMerge = false;
                if (r > 0 && r < model.RowCount)
                {
                    int aboveModel = model.ViewToModelRow(r - 1);
                    interiorMerge = model.GetMergeAt(aboveModel, c) is { } merge &&
                                    merge.Contains(model.ViewToModelRow(r), c);
                }

                double x = engine.GetColX(c);
                double xRight = x + engine.GetColWidth(c);
                if (!interiorMerge)
                {
                    continue;
                }

                if (x > gapLeft)
                {
                    // The start point simplifies to gapLeft.
                    dc.DrawLine(gridPen, new Point(tableLeft + (gapLeft - tableLeft), y),
                        new Point(x, y));
                }

                gapLeft = xRight;
            }

            if (tableRight > gapLeft)
            {
                dc.DrawLine(gridPen, new Point(gapLeft, y), new Point(tableRight, y));
            }
        }

        // merged-cell selection: rectangle with hole
        if (model.Config.ShowSelection && _grid.ShouldDrawSelectionChrome)
        {
            var selBrush = theme.SelectionRangeBrush;
            var anchorBrush = theme.SelectionAnchorBrush;
            var effective = _grid.GetEffectiveRange(sel.Current);
            var anchorEff = _grid.GetEffectiveRange(sel.Anchor);
            bool showCurrent = _grid.IsEditing ? model.Config.ShowEditBorder : model.Config.ShowCurrentCell;
            // The current cell's effective rectangle is cut out of the range containing it, so the
            // current cell is not covered by the range fill.
            var currentGeometry = showCurrent ? new RectangleGeometry(engine.GetRangeRect(effective)) : null;
            foreach (var range in sel.Ranges)
            {
                // Ranges entirely outside the visible rows or columns are skipped.
                if (range.Bottom < firstRow || range.Top > lastRow || range.Right < firstCol || range.Left > lastCol)
                {
                    continue;
                }

                var r = engine.GetRangeRect(range);
                if (currentGeometry != null && range.Contains(sel.Current.Row, sel.Current.Column))
                {
                    var selGeom = Geometry.Combine(new RectangleGeometry(r), currentGeometry,
                        GeometryCombineMode.Exclude, null);
                    dc.DrawGeometry(selBrush, null, selGeom);
                }
                else
                {
                    dc.DrawRectangle(selBrush, null, r);
                }
            }

            // The anchor cell gets its own fill only when it differs from the current cell and is
            // at least partly visible.
            if (anchorEff != effective && anchorEff.Bottom >= firstRow && anchorEff.Top <= lastRow &&
                anchorEff.Right >= firstCol && anchorEff.Left <= lastCol)
            {
                dc.DrawRectangle(anchorBrush, null, engine.GetRangeRect(anchorEff));
            }
        }

        RenderTextBlockSelection(dc, firstRow, lastRow, firstCol, lastCol);
        RenderCrosshairBorders(dc, firstRow, lastRow, firstCol, lastCol);
        PopRegion(dc);
    }

    /// <summary>
    /// Highlights the selected text span in each visible row of the active text block, using the
    /// layout's rectangle for that row's displayed text; empty rectangles are skipped.
    /// </summary>
    private void RenderTextBlockSelection(DrawingContext dc, int firstRow, int lastRow,
        int firstCol, int lastCol)
    {
        if (!_grid.ShouldDrawSelectionChrome)
        {
            return;
        }

        var tb = _grid.TextBlock;
        if (tb == null)
        {
            return;
        }

        if (tb.Column < firstCol || tb.Column > lastCol)
        {
            return;
        }

        if (tb.BottomRow < firstRow || tb.TopRow > lastRow)
        {
            return;
        }

        var theme = _grid.Palette;
        // Selection colour at alpha 120 so the cell text stays readable under the highlight.
        var brush = theme.BrushOf(_grid.Palette.GridColorOf("SelectionColor") with { A = 120 });
        int from = Math.Max(tb.TopRow, firstRow);
        int to = Math.Min(tb.BottomRow, lastRow);
        for (int row = from; row <= to; row++)
        {
            string text = TextBlockLayout.DisplayText(_grid, row, tb.Column);
            var span = tb.SpanFor(text);
            var rect = TextBlockLayout.HighlightRect(_grid, row, tb.Column, span.Start, span.Length);
            if (rect is { } r && r.Width > 0 && r.Height > 0)
            {
                dc.DrawRectangle(brush, null, r);
            }
        }
    }

    /// <summary>
    /// Draws header cells for a column range within areaRect. The origin is placed right of the row
    /// headers so logical column X values line up with the body above.
    /// </summary>
    private void RenderColumnHeaders(DrawingContext dc, Rect areaRect, double offX,
        int firstCol, int lastCol)
    {
        var model = _grid.Model;
        var engine = _grid.Engine;
        var theme = _grid.Palette;
        double z = _grid.Zoom;
        if (areaRect.Width <= 0 || areaRect.Height <= 0 || lastCol < firstCol)
        {
            return;
        }

        var origin = new Point(engine.RowHeaderTotalWidth * z, 0);
        PushRegion(dc, origin, areaRect, offX, 0);

        var baseBrush = theme.Brush("HeaderBackground");
        var gridPen = theme.Pen("BorderColor", 1 / z);
        var colSelHeaderBrush = theme.SelectionHeaderBrush;
        _drawnHeaderCells.Clear();

        _editableColumnCache.Clear();
        for (int headerRow = 0; headerRow < model.ColumnHeaderRows; headerRow++)
        {
            for (int c = firstCol; c <= lastCol; c++)
            {
                int startRow = headerRow;
                int startCol = c;
                int rowSpan = 1;
                int colSpan = 1;

                // A merged header is painted once, at its top-left cell, with its full span; plain
                // cells still go through the set so each is drawn only once.
                if (model.GetColumnHeaderMergeAt(headerRow, c) is var (mergeRow, mergeCol, mergeRowSpan, mergeColSpan))
                {
                    startRow = mergeRow;
                    startCol = mergeCol;
                    rowSpan = mergeRowSpan;
                    colSpan = mergeColSpan;

                    if (!_drawnHeaderCells.Add((startRow, startCol)))
                    {
                        continue; // paint merged header group just once
                    }
                }
                else if (!_drawnHeaderCells.Add((headerRow, c)))
                {
                    continue;
                }

                double cellX = engine.GetColX(startCol);
                // Width comes from the X of the column after the span, so merged widths include
                // every spanned column.
                double cellWidth = engine.GetColX(startCol + colSpan) - cellX;
                var cr = new Rect(cellX, engine.HeaderRowY(startRow),
                    cellWidth, engine.GetHeaderRowsSpanHeight(startRow, rowSpan));
                model.ColumnHeaderCells.TryGetValue((startRow, startCol), out var headerDef);
                // The column's own HeaderStyle is merged in only when this cell reaches the bottom
                // header row; upper group headers use just their cell style.
                var headerStyle = CellStyle.Merge(headerDef?.Style,
                    startRow + rowSpan - 1 == model.ColumnHeaderRows - 1
                        ? model.GetColumn(startCol)?.HeaderStyle
                        : null);
                var hBrush = Viewers.IdentityColorPaint.FillBrush(headerStyle, theme, null, null) ?? baseBrush;
                dc.DrawRectangle(hBrush, null, cr);
                // Header highlight applies only for these selection kinds and when any column
                // under the header is selected.
                bool selKindEligible = _grid.Selection.Kind is SelectionKind.None or SelectionKind.Columns
                    or SelectionKind.Range;
                bool headerSelectedCol = _grid.ShouldDrawSelectionChrome &&
                                         selKindEligible &&
                                         AnySelectedColumn(startCol, colSpan);
                if (model.Config.ShowColumnHeaderSelection && headerSelectedCol)
                {
                    dc.DrawRectangle(colSelHeaderBrush, null, cr);
                }

                // Sort indicators go only on cells ending at the bottom header row; they reserve
                // 16 logical units on the side set by SortIndicatorRight.
                var sortInfo = startRow + rowSpan == model.ColumnHeaderRows
                    ? model.GetSortInfo(startCol)
                    : null;
                double indicatorWidth = sortInfo.HasValue ? 16 : 0;
                var textRect = cr;
                if (indicatorWidth > 0)
                {
                    textRect = model.Config.SortIndicatorRight
                        ? new Rect(cr.X, cr.Y, Math.Max(0, cr.Width - indicatorWidth), cr.Height)
                        : new Rect(cr.X + indicatorWidth, cr.Y, Math.Max(0, cr.Width - indicatorWidth), cr.Height);
                }

                string text = model.GetColumnHeaderText(startRow, startCol);
                // A header cell with a value is rendered by a viewer like a body cell; otherwise
                // non-empty header text is drawn, centred unless the style sets alignment.
                if (headerDef?.Value != null)
                {
                    var headerContext = _grid.CreateHeaderRenderContext(headerStyle, boldByDefault: false) with
                    {
                        Value = headerDef.Value,
                        ValueType = headerDef.Value.GetType(),
                        Style = headerStyle,
                        Column = startCol,
                    };
                    _grid.Registry.ResolveViewer(headerContext.ValueType, headerContext.Value)
                        .Render(dc, textRect, headerContext);
                }
                else if (!string.IsNullOrEmpty(text))
                {
                    // Header is never hot-tracked, so its editable tint follows
                    // interaction gating alone.
                    bool hoverWritable = _grid.IsInteractionActive &&
                                         AnyEditableColumn(startCol, colSpan);
                    var hctx = _grid.CreateHeaderRenderContext(headerStyle, hoverWritable);
                    // literal color identity is data, not chrome
                    textRect = Viewers.IdentityColorPaint.ApplyHeaderSwatch(dc, textRect, hctx);
                    hctx.TextCache.Draw(dc, textRect, hctx.TextSpec(text) with
                    {
                        HAlign = headerStyle?.HAlign ?? HAlign.Center,
                        VAlign = headerStyle?.VAlign ?? VAlign.Center,
                    });
                }

                if (sortInfo is var (priority, descriptor))
                {
                    var sortZone = model.Config.SortIndicatorRight
                        ? new Rect(cr.Right - indicatorWidth, cr.Y, indicatorWidth, cr.Height)
                        : new Rect(cr.X, cr.Y, indicatorWidth, cr.Height);
                    DrawSortIndicator(dc, sortZone, descriptor.Ascending,
                        model.SortDescriptors.Count > 1 ? priority : null);
                }
                // The border is drawn after the fill, text and glyph so nothing covers it.
                dc.DrawRectangle(null, gridPen, cr);
            }
        }

        RenderColumnHeaderCrosshair(dc, firstCol, lastCol);
        PopRegion(dc);
    }

    /// <summary>
    /// Draws a filled triangle pointing up for ascending and down for descending, 7 units wide.
    /// When a priority is shown the triangle moves up 3 units to make room for the number below it.
    /// </summary>
    private void DrawSortIndicator(DrawingContext dc, Rect zone, bool ascending, int? priority)
    {
        var theme = _grid.Palette;
        double centerX = zone.X + zone.Width / 2;
        double centerY = zone.Y + zone.Height / 2 - (priority.HasValue ? 3 : 0);
        double s = 3.5;
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            if (ascending)
            {
                ctx.BeginFigure(new Point(centerX - s, centerY + s / 1.5), isFilled: true, isClosed: true);
                ctx.LineTo(new Point(centerX + s, centerY + s / 1.5), isStroked: true, isSmoothJoin: true);
                ctx.LineTo(new Point(centerX, centerY - s), isStroked: true, isSmoothJoin: true);
            }
            else
            {
                ctx.BeginFigure(new Point(centerX - s, centerY - s / 1.5), isFilled: true, isClosed: true);
                ctx.LineTo(new Point(centerX + s, centerY - s / 1.5), isStroked: true, isSmoothJoin: true);
                ctx.LineTo(new Point(centerX, centerY + s), isStroked: true, isSmoothJoin: true);
            }
        }
        geo.Freeze();
        dc.DrawGeometry(theme.Brush("SortGlyphColor"), null, geo);

        if (priority is int p)
        {
            var typeface = theme.GetTypeface();
            // sort-priority digit, not user text: shared tiny cache, no disk spec
            var text = _grid.TextCache.Get(p.ToString(), typeface, 8,
                theme.Brush("SortNumberColor"), double.PositiveInfinity, false, false);
            dc.DrawText(text, new Point(centerX - text.Width / 2, centerY + s + 1));
        }
    }

    /// <summary>
    /// Draws row header cells for a view-row range within areaRect, offset down by the header
    /// height. Merges keyed by model rows are converted to their start view row before
    /// deduplication.
    /// </summary>
    private void RenderRowHeaders(DrawingContext dc, Rect areaRect, double offY,
        int firstRow, int lastRow)
    {
        var model = _grid.Model;
        var engine = _grid.Engine;
        var theme = _grid.Palette;
        double z = _grid.Zoom;
        if (areaRect.Width <= 0 || areaRect.Height <= 0 || lastRow < firstRow)
        {
            return;
        }

        var origin = new Point(0, engine.HeaderHeight * z);
        PushRegion(dc, origin, areaRect, 0, offY);

        var baseBrush = theme.Brush("HeaderBackground");
        var gridPen = theme.Pen("BorderColor", 1 / z);
        var rowSelHeaderBrush = theme.SelectionHeaderBrush;
        // find-match tint for header cells of matching rows
        var findHeaderTint = theme.BrushOf(
            theme.GridColorOf("FindRowBackground") with { A = 110 });
        _drawnHeaderCells.Clear();
        for (int vr = firstRow; vr <= lastRow; vr++)
        {
            int mr = model.ViewToModelRow(vr);
            for (int c = 0; c < model.RowHeaderColumns; c++)
            {
                int startViewRow = vr;
                int startCol = c;
                int rowSpan = 1;
                int colSpan = 1;

                // A merge whose top row is above firstRow still gets drawn, from its start view
                // row, the first time any of its visible rows is reached.
                if (model.GetRowHeaderMergeAt(mr, c) is var (startModelRow, mergeCol, mergeRowSpan, mergeColSpan))
                {
                    startViewRow = model.ModelToViewRow(startModelRow);
                    startCol = mergeCol;
                    rowSpan = mergeRowSpan;
                    colSpan = mergeColSpan;

                    if (!_drawnHeaderCells.Add((startViewRow, startCol)))
                    {
                        continue; // merged header range already painted
                    }
                }
                else if (!_drawnHeaderCells.Add((vr, c)))
                {
                    continue;
                }

                double cellX = engine.RowHeaderColX(startCol);
                double cellY = engine.GetRowY(startViewRow);
                var cr = new Rect(cellX, cellY,
                    engine.GetRowHeaderColsSpanWidth(startCol, colSpan),
                    engine.GetRowY(startViewRow + rowSpan) - cellY);
                model.RowHeaderCells.TryGetValue((model.ViewToModelRow(startViewRow), startCol), out var headerDef);
                var hBrush = Viewers.IdentityColorPaint.FillBrush(headerDef?.Style, theme, null, null) ?? baseBrush;
                dc.DrawRectangle(hBrush, null, cr);
                // find-match row tint over the header cell too
                if (_grid.IsFindMatchViewRow(startViewRow))
                {
                    dc.DrawRectangle(findHeaderTint, null, cr);
                }
                // header highlight only when the current selection includes this row
                bool headerSelectedRow = AnySelectedRow(startViewRow, rowSpan);
                if (model.Config.ShowRowHeaderSelection &&
                    _grid.ShouldDrawSelectionChrome &&
                    headerSelectedRow)
                {
                    dc.DrawRectangle(rowSelHeaderBrush, null, cr);
                }

                // line-number cells render through the viewer pipeline;
                // merged rows and custom header cells keep the text path.
                int modelRow = model.ViewToModelRow(startViewRow);
                // Single-row number cells render through the registry's row number viewer; merged
                // rows and other cells use the text path below.
                if (model.IsRowHeaderNumberCell(startCol, modelRow) && rowSpan == 1)
                {
                    var nctx = _grid.CreateRowHeaderNumberContext(startViewRow, headerDef?.Style);
                    _grid.Registry.ResolveViewer(typeof(RowNumber), nctx.Value).Render(dc, cr, nctx);
                    dc.DrawRectangle(null, gridPen, cr);
                    continue;
                }

                string text = model.GetRowHeaderText(modelRow, startCol);
                if (!string.IsNullOrEmpty(text))
                {
                    var hctx = _grid.CreateHeaderRenderContext(headerDef?.Style, boldByDefault: true);
                    var textRect = Viewers.IdentityColorPaint.ApplyHeaderSwatch(dc, cr, hctx);
                    hctx.TextCache.Draw(dc, textRect, hctx.TextSpec(text) with
                    {
                        HAlign = headerDef?.Style?.HAlign ?? HAlign.Center,
                        VAlign = headerDef?.Style?.VAlign ?? VAlign.Center,
                    });
                }
                dc.DrawRectangle(null, gridPen, cr);
            }
        }

        RenderRowHeaderCrosshair(dc, firstRow, lastRow);
        PopRegion(dc);
    }

    /// <summary>
    /// Drawn directly in device coordinates, without PushRegion, so the border is one device unit
    /// and the triangle is 8 units in the bottom-right corner.
    /// </summary>
    private void RenderCorner(DrawingContext dc, Rect rect)
    {
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        var theme = _grid.Palette;
        dc.DrawRectangle(theme.Brush("HeaderBackground"), theme.Pen("BorderColor", 1), rect);
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(new Point(rect.Right - 4, rect.Bottom - 12), isFilled: true, isClosed: true);
            ctx.LineTo(new Point(rect.Right - 4, rect.Bottom - 4), isStroked: true, isSmoothJoin: true);
            ctx.LineTo(new Point(rect.Right - 12, rect.Bottom - 4), isStroked: true, isSmoothJoin: true);
        }
        geo.Freeze();
        dc.DrawGeometry(theme.Brush("HeaderForeground"), null, geo);
    }

    /// <summary>
    /// Outlines the current cell's effective range in one region, using the edit border or
    /// current-cell setting according to editing state.
    /// </summary>
    private void RenderCurrentCellBorder(DrawingContext dc, Point origin, Rect clipRect,
        double offX, double offY)
    {
        if (!_grid.ShouldDrawSelectionChrome)
        {
            return;
        }

        var sel = _grid.Selection;
        var model = _grid.Model;
        if (model.RowCount == 0 || model.ColumnCount == 0)
        {
            return;
        }

        if (clipRect.Width <= 0 || clipRect.Height <= 0)
        {
            return;
        }

        var cfg = model.Config;
        if (_grid.IsEditing)
        {
            if (!cfg.ShowEditBorder)
            {
                return;
            }
        }
        else if (!cfg.ShowCurrentCell)
        {
            return;
        }

        double z = _grid.Zoom;
        var effective = _grid.GetEffectiveRange(sel.Current);
        var rect = _grid.Engine.GetRangeRect(effective);
        PushRegion(dc, origin, clipRect, offX, offY);
        var key = _grid.IsEditing ? "EditBorderColor" : "CurrentCellColor";
        var pen = _grid.Palette.Pen(key, 1 / z);
        dc.DrawRectangle(null, pen, InsetCurrentCellRect(rect, pen.Thickness, origin, offX, offY, z));
        PopRegion(dc);
    }

    /// <summary>
    /// Insets the outline by half the pen so the stroke stays inside the cell. Edges that land
    /// within one unit of the element's outer chrome get extra inset. For example, at zoom 2 with
    /// chrome 2, half is 0.25 and a top edge gets 0.25 + 1 = 1.25.
    /// </summary>
    private Rect InsetCurrentCellRect(Rect rect, double penThickness, Point origin,
        double offX, double offY, double z)
    {
        double half = penThickness / 2;
        double outerInsetLogical = z > 0 ? _grid.OuterChromeDeviceThickness / z : 0;
        double insetLeft = half;
        double insetTop = half;
        double insetRight = half;
        double insetBottom = half;
        // Edges are converted to device coordinates with the same mapping PushRegion uses, so they
        // can be compared with ActualWidth and ActualHeight.
        double left = origin.X + (rect.X - offX) * z;
        double top = origin.Y + (rect.Y - offY) * z;
        double right = origin.X + (rect.Right - offX) * z;
        double bottom = origin.Y + (rect.Bottom - offY) * z;
        double outerChrome = _grid.OuterChromeDeviceThickness;
        if (top < outerChrome + 1)
        {
            insetTop = half + outerInsetLogical;
        }

        if (left < outerChrome + 1)
        {
            insetLeft = half + outerInsetLogical;
        }

        if (bottom > ActualHeight - outerChrome - 1)
        {
            insetBottom = half + outerInsetLogical;
        }

        if (right > ActualWidth - outerChrome - 1)
        {
            insetRight = half + outerInsetLogical;
        }

        double innerWidth = Math.Max(0, rect.Width - insetLeft - insetRight);
        double innerHeight = Math.Max(0, rect.Height - insetTop - insetBottom);
        return new Rect(rect.X + insetLeft, rect.Y + insetTop, innerWidth, innerHeight);
    }

    /// <summary>
    /// Drawn in device coordinates with a 1.5 pen. A line is skipped when its frozen size is zero
    /// or fills the whole body, because then no scrolling area lies beyond it.
    /// </summary>
    private void RenderFreezeLines(DrawingContext dc, Rect bodyRect,
        double fw, double fh, int fixedRows, int fixedCols)
    {
        var pen = _grid.Palette.Pen("HeaderForeground", 1.5);
        if (fixedCols > 0 && fw > 0 && fw < bodyRect.Width)
        {
            double x = bodyRect.X + fw;
            dc.DrawLine(pen, new Point(x, 0), new Point(x, bodyRect.Bottom));
        }

        if (fixedRows > 0 && fh > 0 && fh < bodyRect.Height)
        {
            double y = bodyRect.Y + fh;
            dc.DrawLine(pen, new Point(0, y), new Point(bodyRect.Right, y));
        }
    }

    /// <summary>
    /// Three pushes: a device-space clip, then a translate, then a zoom scale, so a logical point p
    /// lands at origin + (p - offset) * zoom. Every call must be matched by PopRegion.
    /// </summary>
    private void PushRegion(DrawingContext dc, Point origin, Rect clipRect,
        double logicalOffsetX, double logicalOffsetY)
    {
        double z = _grid.Zoom;
        dc.PushClip(new RectangleGeometry(clipRect));
        dc.PushTransform(new TranslateTransform(origin.X - logicalOffsetX * z,
            origin.Y - logicalOffsetY * z));
        dc.PushTransform(new ScaleTransform(z, z));
    }

    /// <summary>
    /// Pops exactly the three entries PushRegion pushed; other pushes between the two would break
    /// the pairing.
    /// </summary>
    private static void PopRegion(DrawingContext dc)
    {
        dc.Pop();
        dc.Pop();
        dc.Pop();
    }

    /// <summary>
    /// True when any of count columns from start is in the selection; a count of 0 returns false.
    /// </summary>
    private bool AnySelectedColumn(int start, int count)
    {
        for (int i = 0; i < count; i++)
        {
            if (_grid.Selection.IsColInSelection(start + i))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when any of count view rows from start is in the selection; used so a merged row header
    /// lights up if any of its rows is selected.
    /// </summary>
    private bool AnySelectedRow(int start, int count)
    {
        for (int i = 0; i < count; i++)
        {
            if (_grid.Selection.IsRowInSelection(start + i))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks the spanned columns through the per-pass cache, stopping at the first editable one.
    /// </summary>
    private bool AnyEditableColumn(int start, int count)
    {
        for (int i = 0; i < count; i++)
        {
            int col = start + i;
            if (!_editableColumnCache.TryGetValue(col, out bool editable))
            {
                editable = _grid.IsColumnEditableWhenActive(col);
                _editableColumnCache[col] = editable;
            }

            if (editable)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Shows the zoom as a rounded percentage, so zoom 1.25 gives "125%". It is skipped while copy
    /// chrome is suppressed or the opacity is at most 0.01.
    /// </summary>
    private void RenderZoomOverlay(DrawingContext dc)
    {
        if (_grid.SuppressCopyChrome)
        {
            return;
        }

        if (_grid.ZoomOverlayOpacity <= 0.01)
        {
            return;
        }

        string text = $"{Math.Round(_grid.Zoom * 100)}%";
        var theme = _grid.Palette;
        var typeface = theme.GetTypeface(bold: true);
        var formatted = _grid.TextCache.Get(text, typeface, ZoomBadgeMetrics.FontSize, theme.Brush("OverlayForeground"),
            double.PositiveInfinity, false, false);
        var box = ZoomBadgeMetrics.PlaceBottom(ActualWidth, ActualHeight, formatted.Width, formatted.Height);
        var overlayRect = new Rect(box.X, box.Y, box.Width, box.Height);
        dc.PushOpacity(_grid.ZoomOverlayOpacity);
        var overlayBackground = theme.Brush("OverlayBackground");
        dc.DrawRoundedRectangle(overlayBackground, null, overlayRect, ZoomBadgeMetrics.Radius, ZoomBadgeMetrics.Radius);
        dc.DrawText(formatted, new Point(box.TextX, box.TextY));
        dc.Pop();
    }

    /// <summary>
    /// Device-space geometry and index ranges for one paint; all values are derived from the same
    /// zoom and scroll state in TryCaptureFrame.
    /// </summary>
    private readonly struct ViewportFrame
    {
        public int FixedRows { get; init; }

        public int FixedCols { get; init; }

        public double FrozenWidth { get; init; }

        public double FrozenHeight { get; init; }

        public double RowHeaderWidth { get; init; }

        public double HeaderHeight { get; init; }

        public Rect Body { get; init; }

        public Point Origin { get; init; }

        public Rect ScrollClip { get; init; }

        public Rect TopClip { get; init; }

        public Rect LeftClip { get; init; }

        public Rect CornerClip { get; init; }

        public int FirstRow { get; init; }

        public int LastRow { get; init; }

        public int FirstCol { get; init; }

        public int LastCol { get; init; }
    }

    /// <summary>
    /// Visual used as the crosshair strip overlay; it draws like any DrawingVisual.
    /// </summary>
    private sealed class OverlayVisual : DrawingVisual
    {
        // The overlay must never intercept pointer input.
        protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters) => null;

        protected override GeometryHitTestResult? HitTestCore(GeometryHitTestParameters hitTestParameters) => null;
    }
}
