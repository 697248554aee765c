/*
 * Turns pointer and wheel events into viewport changes for an IInteractiveChart. PointerDown picks
 * a drag mode from the button and the region hit (plot, X strip or Y strip), and snapshots the
 * viewport range. PointerMove recomputes pan or zoom from that snapshot through
 * SetXSilent/SetYSilent. PointerUp either applies a rubber band with Set or calls NotifyChanged
 * once if the silent edits left HasSilentChanges, then clears the mode. Left drags on the plot go
 * to the chart's PlotLeft* hooks instead. Wheel zoom and right double-click resets change the
 * viewport at once.
 */
using SkiaSharp;
using Fast.Chart.Core;

namespace Fast.Chart.Interaction;

/// <summary>
/// Mouse / wheel viewport interaction for an <see cref="IInteractiveChart"/>.
/// </summary>
internal sealed class ChartInteraction
{
    private readonly IInteractiveChart _chart;
    /// <summary>
    /// The active gesture; it is None between PointerUp and the next PointerDown.
    /// </summary>
    private DragMode _drag;
    /// <summary>
    /// Every pan and zoom delta is measured from this point, not from the previous move, so
    /// repeated moves do not accumulate error.
    /// </summary>
    private SKPoint _dragStart;
    private SKPoint _dragCurrent;
    /// <summary>
    /// Viewport range captured at PointerDown. Each move rebuilds the view from it.
    /// </summary>
    private (double x0, double x1, double y0, double y1) _dragView;

    public ChartInteraction(IInteractiveChart chart) => _chart = chart;

    /// <summary>Last pointer position inside the plot area (for crosshair rendering).</summary>
    public SKPoint? HoverPoint { get; private set; }

    /// <summary>Cursor hint for the host view.</summary>
    public ChartCursor CursorHint { get; private set; }

    public bool IsDragging => _drag != DragMode.None;

    /// <summary>Active rubber-band selection rectangle during a right-drag, else <c>null</c>.</summary>
    public SKRect? RubberBandRect => _drag == DragMode.RubberBand
        ? SKRect.Create(
            Math.Min(_dragStart.X, _dragCurrent.X),
            Math.Min(_dragStart.Y, _dragCurrent.Y),
            Math.Abs(_dragCurrent.X - _dragStart.X),
            Math.Abs(_dragCurrent.Y - _dragStart.Y))
        : null;

    /// <summary>Left = pan (axis strips) / plot drag; Right = rubber-band zoom (plot) / scale (axis strips).</summary>
    public void PointerDown(SKPoint p, ChartPointerButton button, bool ctrl)
    {
        var v = _chart.Viewport;
        // Runs before XMin..YMax are read for the snapshot.
        v.EnsureView();
        v.BeginPointerGesture();
        _dragStart = p;
        _dragCurrent = p;
        _dragView = (v.XMin, v.XMax, v.YMin, v.YMax);

        // The right button zooms: a rubber band on the plot, or a scale on a strip. Other buttons
        // pan on a strip or are forwarded when on the plot. The right branch tests the plot first,
        // while the other branch tests the strips first.
        if (button == ChartPointerButton.Right)
        {
            if (_chart.PlotRect.Contains(p))
                _drag = DragMode.RubberBand;
            else if (_chart.XAxisStrip.Contains(p))
                _drag = DragMode.ZoomX;
            else if (_chart.YAxisStrip.Contains(p))
                _drag = DragMode.ZoomY;
            else
                _drag = DragMode.None;
        }
        else if (_chart.XAxisStrip.Contains(p))
            _drag = DragMode.PanX;
        else if (_chart.YAxisStrip.Contains(p))
            _drag = DragMode.PanY;
        else if (_chart.PlotRect.Contains(p))
        {
            _drag = DragMode.PlotLeft;
            _chart.PlotLeftDown(p, ctrl);
        }
        else
            _drag = DragMode.None;

        _chart.RequestRepaint();
    }

    public void PointerMove(SKPoint p, bool ctrl = false)
    {
        _dragCurrent = p;
        var plot = _chart.PlotRect;
        // Hover is cleared whenever the pointer leaves the plot, even during a drag.
        HoverPoint = plot.Contains(p) ? p : null;

        // During a drag the cursor follows the drag mode wherever the pointer is. Otherwise it
        // follows the region, and inside the plot the chart chooses it.
        CursorHint = _drag switch
        {
            DragMode.RubberBand => ChartCursor.Cross,
            DragMode.PanX or DragMode.ZoomX => ChartCursor.SizeWE,
            DragMode.PanY or DragMode.ZoomY => ChartCursor.SizeNS,
            _ => _chart.XAxisStrip.Contains(p)
               ? ChartCursor.SizeWE
               : _chart.YAxisStrip.Contains(p)
                 ? ChartCursor.SizeNS
                 : plot.Contains(p)
                   ? _chart.PlotCursor(p)
                   : ChartCursor.Default,
        };

        var v = _chart.Viewport;
        switch (_drag)
        {
            case DragMode.PanX:
            {
                // The pixel delta is converted to data units using the snapshot range, then
                // subtracted so the content follows the pointer. For example, width 500, range
                // 0–10 and +50 px give dx 1, so the view becomes −1..9.
                double dx = (p.X - _dragStart.X) / plot.Width * (_dragView.x1 - _dragView.x0);
                v.SetXSilent(_dragView.x0 - dx, _dragView.x1 - dx);
                break;
            }
            case DragMode.PanY:
            {
                // The delta is added because screen Y grows downward, so dragging down shows
                // higher values.
                double dy = (p.Y - _dragStart.Y) / plot.Height * (_dragView.y1 - _dragView.y0);
                v.SetYSilent(_dragView.y0 + dy, _dragView.y1 + dy);
                break;
            }

            case DragMode.ZoomX:
            {
                // Each 150 px to the right halves the range, and to the left doubles it. The data
                // value under the drag start stays fixed. For example, range 0–10 with the start
                // at mid-plot and a drag of +150 gives 2.5..7.5.
                double factor = Math.Pow(2, -(p.X - _dragStart.X) / 150.0);
                double pivot  = _dragView.x0
                    + (_dragStart.X - plot.Left) / plot.Width * (_dragView.x1 - _dragView.x0);
                v.SetXSilent(
                    pivot - (pivot - _dragView.x0) * factor,
                    pivot + (_dragView.x1 - pivot) * factor);
                break;
            }

            case DragMode.ZoomY:
            {
                // Dragging down widens the Y range. The pivot is the view minimum when the chart
                // anchors there; otherwise it is the value under the start point, measured up from
                // the plot bottom.
                bool pivotBottom = _chart.AnchorZoomYAtViewMin;
                double factor = Math.Pow(2, (p.Y - _dragStart.Y) / 150.0);
                double pivot  = pivotBottom
                    ? _dragView.y0
                    : _dragView.y0
                      + (plot.Bottom - _dragStart.Y) / plot.Height * (_dragView.y1 - _dragView.y0);
                v.SetYSilent(
                    pivot - (pivot - _dragView.y0) * factor,
                    pivot + (_dragView.y1 - pivot) * factor);
                break;
            }

            case DragMode.PlotLeft:
                _chart.PlotLeftMove(p);
                break;
        }

        _chart.RequestRepaint();
    }

    public void PointerUp(SKPoint p, ChartPointerButton button)
    {
        var previousDrag = _drag;
        if (_drag == DragMode.RubberBand)
        {
            var band = SKRect.Create(
                Math.Min(_dragStart.X, p.X),
                Math.Min(_dragStart.Y, p.Y),
                Math.Abs(p.X - _dragStart.X),
                Math.Abs(p.Y - _dragStart.Y));
            // Bands of 6 px or less on either side are ignored, so a plain right-click leaves the
            // view unchanged.
            if (band.Width > 6f && band.Height > 6f)
            {
                double x0 = _chart.PxToX(band.Left);
                double x1 = _chart.PxToX(band.Right);
                double yBot = _chart.PxToY(band.Bottom);
                double yTop = _chart.PxToY(band.Top);
                // A zero or inverted Y span gets 5% of the snapshot Y range as its height, but
                // never less than 1e-9.
                if (yTop <= yBot)
                    yTop = yBot + Math.Max((_dragView.y1 - _dragView.y0) * 0.05, 1e-9);
                _chart.Viewport.Set(x0, x1, yBot, yTop);
            }
        }
        else if (_drag == DragMode.PlotLeft)
            _chart.PlotLeftUp(p);

        _drag = DragMode.None;
        // Only pan and zoom drags notify here. A rubber band already went through Set.
        if (previousDrag is DragMode.PanX or DragMode.PanY or DragMode.ZoomX or DragMode.ZoomY
            && _chart.Viewport.HasSilentChanges)
        {
            _chart.Viewport.NotifyChanged();
        }
        _chart.RequestRepaint();
    }

    /// <summary>Double left = forwarded to the chart; right = reset axis(es).</summary>
    public void PointerDoubleClick(SKPoint p, ChartPointerButton button)
    {
        // A non-right double-click outside the plot does nothing.
        if (button != ChartPointerButton.Right)
        {
            if (_chart.PlotRect.Contains(p))
                _chart.PlotLeftDoubleClick(p);
            return;
        }

        _drag = DragMode.None;
        if (_chart.YAxisStrip.Contains(p))
            _chart.Viewport.Reset(ChartViewAxes.Y);
        else if (_chart.XAxisStrip.Contains(p))
            _chart.Viewport.Reset(ChartViewAxes.X);
        else
            _chart.Viewport.Reset();
    }

    public void PointerLeave()
    {
        HoverPoint = null;
        _chart.RequestRepaint();
    }

    /// <summary>Wheel = zoom; Shift+wheel = Y only; Ctrl+wheel = X only.</summary>
    public void MouseWheel(SKPoint p, int delta, bool ctrl, bool shift)
    {
        var v = _chart.Viewport;
        v.EnsureView();

        // A positive delta narrows the range to 0.8×; zero or negative widens it by 1.25×.
        double factor = delta > 0 ? 0.8 : 1.25;
        var plot = _chart.PlotRect;
        // Over the plot both axes zoom, except that Shift limits it to Y and Ctrl to X. Over a
        // strip only its own axis zooms. With Ctrl+Shift over the plot, only X zooms.
        bool zoomX = (plot.Contains(p) && !shift) || _chart.XAxisStrip.Contains(p);
        bool zoomY = (plot.Contains(p) && !ctrl) || _chart.YAxisStrip.Contains(p);
        if (ctrl && plot.Contains(p)) zoomX = true;
        if (!zoomX && !zoomY) return;

        double x0 = v.XMin, x1 = v.XMax, ymin = v.YMin, ymax = v.YMax;

        if (zoomX)
        {
            // The pivot is the data value under the pointer, clamped into the plot, so it stays
            // fixed while zooming.
            double pivot = plot.Contains(p) || _chart.XAxisStrip.Contains(p)
                ? _chart.PxToX(Math.Clamp(p.X, plot.Left, plot.Right))
                : (v.XMin + v.XMax) / 2;
            x0 = pivot - (pivot - v.XMin) * factor;
            x1 = pivot + (v.XMax - pivot) * factor;
        }

        if (zoomY)
        {
            bool pivotBottom = _chart.AnchorZoomYAtViewMin;
            double pivot = pivotBottom
                ? v.YMin
                : plot.Contains(p) || _chart.YAxisStrip.Contains(p)
                    ? _chart.PxToY(Math.Clamp(p.Y, plot.Top, plot.Bottom))
                    : (v.YMin + v.YMax) / 2;
            ymin = pivot - (pivot - v.YMin) * factor;
            ymax = pivot + (v.YMax - pivot) * factor;
        }

        // Both axes are set together; an axis that is not zoomed keeps its current values.
        v.Set(x0, x1, ymin, ymax);
    }

    private enum DragMode
    {
        None,
        RubberBand,
        PanX,
        PanY,
        ZoomX,
        ZoomY,
        /// <summary>Left drag on the plot surface, forwarded to the chart.</summary>
        PlotLeft,
    }
}
