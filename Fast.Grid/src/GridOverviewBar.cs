/*
 * A narrow strip beside the grid that scales every mark and the visible row range to its full
 * height. Clicking or dragging scrolls the grid. Marks hold model rows and are mapped to view rows
 * on each paint, so sorting and filtering move them. The grid's ViewportChanged event repaints the
 * strip so the outline follows scrolling.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Fast.Grid;
// Scrollbar-neighbor overview: every mark placed proportionally across the full pixel height,
// with the visible row range outlined.
public sealed class GridOverviewBar : FrameworkElement {
    private readonly GridControl _grid;
    private IReadOnlyList<OverviewMark> _marks = Array.Empty<OverviewMark>();

    public GridOverviewBar(GridControl grid) {
        ArgumentNullException.ThrowIfNull(grid);
        _grid = grid;
        Width = 14;
        ClipToBounds = true;
        Cursor = Cursors.Hand;
        grid.ViewportChanged += InvalidateVisual;
    }

    public IReadOnlyList<OverviewMark> Marks {
        get => _marks;
        set {
            // Null becomes an empty list, so OnRender never needs a null check. Any assignment
            // triggers a repaint.
            _marks = value ?? Array.Empty<OverviewMark>();
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext dc) {
        var palette = _grid.Palette;
        var r = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRectangle(palette.Brush("HeaderBackground"), null, r);
        int rows = _grid.Model.RowCount;
        // The background is still painted when there are no rows or the strip is too small for
        // marks.
        if (rows == 0 || r.Width < 4 || r.Height < 4)
            return;
        var scale = new OverviewScale(rows, r.Height);
        foreach (OverviewMark mark in _marks) {
            // A mark whose row is out of view range after mapping, such as a filtered-out row, is
            // skipped.
            int row = _grid.Model.ModelToViewRow(mark.ModelRow);
            if (row < 0 || row >= rows)
                continue;
            var (mt, mh) = scale.Mark(row);
            dc.DrawRectangle(palette.BrushOf(mark.Color), null, new Rect(2, mt, r.Width - 4, mh));
        }

        var (first, last, _, _) = _grid.GetVisibleRange();
        if (last >= first) {
            var (vt, vh) = scale.View(first, last);
            // The 0.75 inset is half the 1.5 pen width, which keeps the outline stroke inside the
            // strip.
            dc.DrawRectangle(null, palette.Pen("CurrentCellColor", 1.5), new Rect(0.75, vt + 0.75, r.Width - 1.5, Math.Max(0, vh - 1.5)));
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
        base.OnMouseLeftButtonDown(e);
        // Capturing the mouse lets a drag keep scrolling even when the pointer leaves the strip,
        // until the button is released.
        CaptureMouse();
        ScrollTo(e.GetPosition(this).Y);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (IsMouseCaptured)
            ScrollTo(e.GetPosition(this).Y);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
        base.OnMouseLeftButtonUp(e);
        if (IsMouseCaptured)
            ReleaseMouseCapture();
    }

    // Centers the viewport on the clicked point: the inverse of the pixel transform, with the
    // fractional position inside the row preserved.
    private void ScrollTo(double y) {
        int rows = _grid.Model.RowCount;
        if (rows == 0 || ActualHeight <= 0)
            return;
        GridLayoutEngine engine = _grid.Engine;
        // The integer part of fraction is the row and the remainder is the offset within it. For
        // example, with uniform 20px rows, a fraction of 10.5 gives contentY 210. With one fixed
        // row and 15 visible rows (300px), the scroll is 210 - 20 - 150 = 40.
        double fraction = new OverviewScale(rows, ActualHeight).RowAt(y);
        int row = Math.Min((int)fraction, rows - 1);
        double contentY = engine.GetRowY(row) + (fraction - row) * engine.GetRowHeight(row);
        var (first, last, _, _) = _grid.GetVisibleRange();
        double viewPx = last >= first ? engine.GetRowY(last + 1) - engine.GetRowY(first) : 0d;
        // The fixed rows' height is subtracted because the scroll offset starts below them. Half
        // the visible span is subtracted to center the viewport on the clicked point.
        _grid.ApplyUserScroll(_grid.ScrollX, contentY - engine.GetRowY(_grid.Model.EffectiveFixedRows) - viewPx / 2);
    }
}
