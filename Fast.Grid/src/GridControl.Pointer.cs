/*
 * Handles the grid's pointer interactions: drag-reordering of rows and columns, right-click
 * selection and the context menu, mouse-wheel zoom and scrolling that snaps to row and column
 * edges, and resizing by dragging a divider. During a reorder drag, UpdateRowDropTarget and
 * UpdateColDropTarget store a nullable insert slot in a field. GetRowDropLineDeviceY and
 * GetColDropLineDeviceX read that field to place the marker line, and the Commit methods take it,
 * clear all drag state through the matching Cancel method, and then move rows or columns.
 * StartResize works out which indices resize together and which one is the anchor, then saves
 * their starting sizes in a ResizeDrag. On each pointer move, ApplyResize rebuilds the sizes from
 * that saved state, and PreserveResizeAnchor shifts the scroll offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Fast.Grid;

public partial class GridControl : System.Windows.Controls.Grid, Fast.Model.IFluentGrid<GridControl>, Fast.Config.IFastAttachable<GridControl>, Fast.Wpf.IEditingSurface
{
    /// <summary>Row at y, or insert slot (before/after rows). y==0 → before first row; y==TotalHeight → end.</summary>
    private void UpdateRowDropTarget(Point p)
    {
        // Any point above the body's logical origin snaps to slot 0, before the first row.
        double logicalY = LogicalBodyY(p.Y);
        if (logicalY < 0)
        {
            _rowDropInsertBefore = 0;
            return;
        }

        // With no rows the only slot is 0; this check comes before RowAtY, so the engine is never
        // asked about a row that does not exist.
        if (Model.RowCount == 0)
        {
            _rowDropInsertBefore = 0;
            return;
        }

        // At or below the bottom of the content, the slot is RowCount, which appends after the
        // last row.
        if (logicalY >= Engine.TotalHeight)
        {
            _rowDropInsertBefore = Model.RowCount;
            return;
        }

        // If no row is found at this Y, the drop falls back to the end slot.
        int viewRow = Engine.RowAtY(logicalY);
        if (viewRow < 0)
        {
            _rowDropInsertBefore = Model.RowCount;
            return;
        }

        double rowTop = Engine.GetRowY(viewRow);
        double rowBottom = Engine.GetRowY(viewRow + 1);
        // Snaps to whichever row edge is nearer. With row 3 spanning 60 to 80, the midpoint is 70:
        // Y 65 gives slot 3 (before row 3) and Y 75 gives slot 4 (after it).
        double mid = rowTop + (rowBottom - rowTop) * 0.5;
        _rowDropInsertBefore = logicalY < mid ? viewRow : viewRow + 1;
    }

    private void CommitRowReorder()
    {
        // Both values are read before CancelRowReorder nulls the fields. Reading them afterwards
        // would always find null and nothing would move.
        var sources = _rowReorderModelRows;
        var drop = _rowDropInsertBefore;
        // Clearing the drag state first means it is reset on every path below, including each
        // early return.
        CancelRowReorder();

        if (sources == null || sources.Length == 0 || drop == null)
            return;

        // Rows can't be reordered while the view is sorted.
        if (Model.SortDescriptors.Count > 0)
            return;

        // Translate the body-local drop index (0..RowCount) to a model-space
        // insertion point; a drop past the last view row is an end-append in
        // model space too.
        int insertModelBefore = drop.Value >= Model.RowCount ? Model.RowCount : Model.ViewToModelRow(drop.Value);
        // The result is treated as model row indices. An empty result means nothing moved, so the
        // selection, scroll position and layout event are left alone.
        var movedModelRows = Model.MoveRows(sources, insertModelBefore);
        if (movedModelRows.Count == 0)
            return;

        // Re-seat the selection at the moved rows' view positions so the
        // highlight stays on the rows the user picked up.
        var selectedViews = movedModelRows.Select(Model.ModelToViewRow).ToArray();
        // View positions are read after the move, so the selection follows the rows to where they
        // now sit.
        Selection.SetRowSelection(selectedViews);
        if (selectedViews.Length > 0)
            EnsureVisible(new CellRef(selectedViews[0], 0));
        // Raised only after rows actually moved.
        UserLayoutChanged?.Invoke();
    }

    private void CancelRowReorder()
    {
        // The flag is read before it is cleared. Only a reorder that had reached the dragging
        // state triggers a repaint; one that was merely pending does not.
        bool wasDragging = _draggingRowReorder;
        _pendingRowReorder = false;
        _draggingRowReorder = false;
        _rowReorderModelRows = null;
        _rowDropInsertBefore = null;
        if (wasDragging)
            Refresh();
    }

    /// <summary>Snap a body point to the nearest column *insert boundary* (0..ColumnCount) — vertical
    /// drop-marker counterpart to <see cref="UpdateRowDropTarget"/>.</summary>
    private void UpdateColDropTarget(Point p)
    {
        // Same slot rules as rows, along X: left of the body is slot 0, an empty model is slot 0,
        // and at or past TotalWidth the slot is ColumnCount.
        double logicalX = LogicalBodyX(p.X);
        if (logicalX < 0)
        {
            _colDropInsertBefore = 0;
            return;
        }

        if (Model.ColumnCount == 0)
        {
            _colDropInsertBefore = 0;
            return;
        }

        if (logicalX >= Engine.TotalWidth)
        {
            _colDropInsertBefore = Model.ColumnCount;
            return;
        }

        // A negative result from ColAtX falls back to the end slot, just as for rows.
        int viewCol = Engine.ColAtX(logicalX);
        if (viewCol < 0)
        {
            _colDropInsertBefore = Model.ColumnCount;
            return;
        }

        double colLeft = Engine.GetColX(viewCol);
        double colRight = Engine.GetColX(viewCol + 1);
        // Example: column 2 spans 100 to 180, so the midpoint is 140. X 130 gives slot 2 and X 150
        // gives slot 3.
        double mid = colLeft + (colRight - colLeft) * 0.5;
        _colDropInsertBefore = logicalX < mid ? viewCol : viewCol + 1;
    }

    private void CommitColReorder()
    {
        // Captured before CancelColReorder clears the fields, as in CommitRowReorder.
        var sources = _colReorderColumns;
        var drop = _colDropInsertBefore;
        CancelColReorder();

        if (sources == null || sources.Length == 0 || drop == null)
            return;
        // Columns, unlike rows, are unaffected by the data sort (it permutes
        // rows within the body, not columns), so no sort-descriptor guard here.
        var insertBefore = drop.Value;
        // The view slot is passed straight to MoveColumns with no model translation. The result is
        // used as the column indices to select and scroll to.
        var final = Model.MoveColumns(sources, insertBefore);
        if (final.Count == 0)
            return;
        // The selection moves to the columns at their new positions, and the first of them is
        // scrolled into view.
        Selection.SetColumnSelection(final);
        if (final.Count > 0)
            EnsureVisible(new CellRef(0, final[0]));
        UserLayoutChanged?.Invoke();
    }

    private void CancelColReorder()
    {
        bool wasDragging = _draggingColReorder;
        _pendingColReorder = false;
        _draggingColReorder = false;
        _colReorderColumns = null;
        _colDropInsertBefore = null;
        if (wasDragging)
            Refresh();
    }

    /// <summary>Device Y of the row drop line (drawn over the full grid width), or null when
    /// not row-dragging.</summary>
    internal double? GetRowDropLineDeviceY()
    {
        // The `is not { } idx` pattern both rejects a null slot and unwraps it. There is no line
        // unless a drag is active and has a target.
        if (!_draggingRowReorder || _rowDropInsertBefore is not { } idx) return null;

        double zoom = Zoom;
        double headerH = Engine.HeaderHeight * zoom;
        // The end slot (RowCount) uses TotalHeight as the bottom of the content; any other slot
        // uses that row's top edge.
        double bodyY = RowDropBodyY(idx >= Model.RowCount
            ? Engine.TotalHeight
            : Engine.GetRowY(idx), FixedPaneHeight, ScrollY);
        // The header height and the body offset are both scaled by zoom. With HeaderHeight 24,
        // zoom 1.5 and bodyY 100, the line sits at 36 + 150 = 186.
        double devY = headerH + bodyY * zoom;
        double vh = _viewport.ActualHeight;
        // Clamped to the viewport's bottom so the marker stays on screen. An ActualHeight of 0,
        // before layout, skips the clamp.
        if (vh > 0 && devY > vh) devY = vh;
        return devY;
    }

    /// <summary>Row drop-line body Y: boundaries inside the fixed pane don't scroll; scrolled
    /// boundaries never rise above the fixed pane.</summary>
    internal static double RowDropBodyY(double logicalY, double fixedPaneHeight, double scrollY)
    {
        // Example with fixedPaneHeight 40 and scrollY 200. Logical 30 lies in the fixed pane and
        // stays 30. Logical 220 scrolls to 20, which would sit behind the fixed pane, so it
        // becomes 40. Logical 500 becomes 300.
        if (logicalY <= fixedPaneHeight) return logicalY;
        double scrolled = logicalY - scrollY;
        return scrolled < fixedPaneHeight ? fixedPaneHeight : scrolled;
    }

    /// <summary>Device X of the column drop line (drawn over the full grid height, including
    /// fixed panes), or null when not column-dragging (see <see cref="GetRowDropLineDeviceY"/>).</summary>
    internal double? GetColDropLineDeviceX()
    {
        if (!_draggingColReorder || _colDropInsertBefore is not { } idx) return null;

        double zoom = Zoom;
        // The column line is offset by the row-header width, scaled by zoom, just as the row line
        // is offset by the header height.
        double rowHeaderW = Engine.RowHeaderTotalWidth * zoom;
        double bodyX = ColumnDropBodyX(idx >= Model.ColumnCount
            ? Engine.TotalWidth
            : Engine.GetColX(idx), FixedPaneWidth, ScrollX);
        // Example: row headers 40 wide, zoom 2, bodyX 150 gives 80 + 300 = 380, then clamped to
        // the viewport width once it has been laid out.
        double devX = rowHeaderW + bodyX * zoom;
        double vw = _viewport.ActualWidth;
        if (vw > 0 && devX > vw) devX = vw;
        return devX;
    }

    /// <summary>Column drop-line body X, same fixed-pane rule as <see cref="RowDropBodyY"/>.</summary>
    internal static double ColumnDropBodyX(double logicalX, double fixedPaneWidth, double scrollX)
    {
        // A boundary inside the fixed pane ignores scrolling; a scrolled boundary is held at the
        // fixed pane's right edge instead of sliding under it.
        if (logicalX <= fixedPaneWidth) return logicalX;
        double scrolled = logicalX - scrollX;
        return scrolled < fixedPaneWidth ? fixedPaneWidth : scrolled;
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonDown(e);
        Focus();
        // The control's ContextMenu is cleared on every press. The menu is shown from the
        // button-up handler through ShowContextMenu, and only for a click that did not drag.
        ContextMenu = null;
        _rightButtonDown = true;
        // Saved in control coordinates so the button-up handler can measure how far the pointer
        // moved.
        _rightButtonDownPos = e.GetPosition(this);
        var viewportPos = e.GetPosition(_viewport);
        // Both calls take viewport coordinates, the same space the hit tests use.
        RememberContextMenuColumn(viewportPos);
        ApplyRightClickSelection(viewportPos);
        e.Handled = true;
    }

    private void ApplyRightClickSelection(Point viewportPos)
    {
        // A right-click inside the range of the cell being edited, which may be a merged range,
        // keeps the edit open and leaves the selection alone. A right-click anywhere else commits
        // the edit first.
        if (IsEditing)
        {
            var hit = HitTest(viewportPos);
            if (hit.Region == Region.Body && hit.ViewRow >= 0 && hit.Col >= 0)
            {
                var editRange = GetEffectiveRange(_editingCell);
                if (editRange.Contains(hit.ViewRow, hit.Col))
                    return;
            }
            CommitEdit();
        }

        // Clicks outside the body, or on a negative row or column, leave the selection as it is.
        var rightClickHit = HitTest(viewportPos);
        if (rightClickHit.Region != Region.Body || rightClickHit.ViewRow < 0 || rightClickHit.Col < 0)
            return;
        // A click inside the existing selection keeps a multi-cell selection intact.
        if (Selection.IsSelected(rightClickHit.ViewRow, rightClickHit.Col))
            return;
        // Snapping to the merge anchor means a click on any cell of a merge makes its anchor cell
        // current.
        Selection.SetCurrent(SnapToMergeAnchor(new CellRef(rightClickHit.ViewRow, rightClickHit.Col)));
    }

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonUp(e);
        if (_rightButtonDown)
        {
            var p = e.GetPosition(this);
            var dx = p.X - _rightButtonDownPos.X;
            var dy = p.Y - _rightButtonDownPos.Y;
            // Distances are compared squared to avoid a square root. Moving (4, 4) gives 32, which
            // is within 36, so the menu opens. Moving (5, 4) gives 41, which counts as a drag and
            // shows no menu.
            const double dragThresholdSq = 6 * 6;
            if (dx * dx + dy * dy <= dragThresholdSq)
                ShowContextMenu(p);
        }

        // Cleared on every button-up so a later release without a matching press shows no menu.
        _rightButtonDown = false;
        e.Handled = true;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);

        // Ctrl+wheel is marked handled even when UI zoom is not allowed, so it never falls through
        // to scrolling.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (AllowUiZoom)
                StepZoom(e.Delta > 0 ? 1 : -1, true);
            e.Handled = true;
            return;
        }

        // Any open edit is committed before the view scrolls.
        if (IsEditing)
            CommitEdit();

        // Each 40 units of delta is one step, with at least one. A standard 120 notch gives 3
        // steps, and a fine delta of 20 still gives 1.
        var steps = Math.Max(1, Math.Abs(e.Delta) / 40);

        // Shift switches the wheel to horizontal. A negative delta scrolls down or right.
        bool horizontal = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        for (int i = 0; i < steps; i++)
        {
            if (horizontal)
                StepScrollHorizontal(e.Delta < 0);
            else
                StepScrollVertical(e.Delta < 0);
        }
        // The view is refreshed once, after every step has been applied.
        Refresh();
        e.Handled = true;
    }

    private void StepScrollVertical(bool down)
    {
        // Each step either aligns a partly shown row to the viewport edge or advances by exactly
        // one row.
        var (_, viewportH) = BodyViewportLogical();
        if (Model.RowCount == 0 || viewportH <= 0) return;
        if (down)
        {
            double bottomY = ScrollY + viewportH;
            // Probing 0.5 above the bottom edge picks the row that ends at that edge rather than
            // the one starting there.
            int rowAtBottom = Engine.RowAtYOrClamp(Math.Max(0, bottomY - 0.5));
            double rowBottomY = Engine.GetRowY(rowAtBottom) + Engine.GetRowHeight(rowAtBottom);
            // If the bottom edge cuts through a row, this step only brings that row's bottom flush
            // with the viewport.
            if (Math.Abs(rowBottomY - bottomY) > 0.5)
            {
                ScrollY = Math.Max(0, rowBottomY - viewportH);
                return;
            }
            if (rowAtBottom < Model.RowCount - 1)
            {
                int nextRow = rowAtBottom + 1;
                double nextBottom = Engine.GetRowY(nextRow) + Engine.GetRowHeight(nextRow);
                // Scrolls so the next row's bottom meets the viewport's bottom, capped at the
                // largest offset, TotalHeight − viewportH. Example: rows 20 tall, viewportH 100,
                // ScrollY 0. Row 4 ends at 100, so row 5's bottom at 120 gives ScrollY 20.
                ScrollY = Math.Min(Math.Max(0, Engine.TotalHeight - viewportH), Math.Max(0, nextBottom - viewportH));
            }
        }
        else
        {
            var fixedPaneH = FixedPaneHeight;
            // Scrolling up is measured from the top of the scrollable area, just below the fixed
            // pane.
            int rowAtTop = Engine.RowAtYOrClamp(ScrollY + fixedPaneH);
            double rowTopY = Engine.GetRowY(rowAtTop);
            if (Math.Abs(ScrollY + fixedPaneH - rowTopY) > 0.5)
            {
                // If the top edge cuts through a row, the first step aligns that row's top just
                // under the fixed pane.
                ScrollY = Math.Max(0, rowTopY - fixedPaneH);
                return;
            }
            // Otherwise the previous row's top is aligned, and row 0 scrolls to 0. Example: fixed
            // pane 40, rows 20 tall, ScrollY 60. The row at 100 starts at 100 and is aligned, so
            // row 4's top at 80 gives ScrollY 40.
            if (rowAtTop > 0)
                ScrollY = Math.Max(0, Engine.GetRowY(rowAtTop - 1) - fixedPaneH);
            else
                ScrollY = 0;
        }
    }

    private void StepScrollHorizontal(bool right)
    {
        // Mirrors StepScrollVertical along X, using column edges and the fixed pane width.
        var (viewportW, _) = BodyViewportLogical();
        if (Model.ColumnCount == 0 || viewportW <= 0) return;
        if (right)
        {
            double rightX = ScrollX + viewportW;
            // The 0.5 probe picks the column ending at the right edge.
            int colAtRight = Engine.ColAtXOrClamp(Math.Max(0, rightX - 0.5));
            double colRightX = Engine.GetColX(colAtRight) + Engine.GetColWidth(colAtRight);
            if (Math.Abs(colRightX - rightX) > 0.5)
            {
                ScrollX = Math.Max(0, colRightX - viewportW);
                return;
            }
            if (colAtRight < Model.ColumnCount - 1)
            {
                int nextCol = colAtRight + 1;
                double nextRight = Engine.GetColX(nextCol) + Engine.GetColWidth(nextCol);
                // The next column's right edge meets the viewport's right edge, capped at
                // TotalWidth − viewportW.
                ScrollX = Math.Min(Math.Max(0, Engine.TotalWidth - viewportW), Math.Max(0, nextRight - viewportW));
            }
        }
        else
        {
            var fixedPaneW = FixedPaneWidth;
            // Scrolling left is measured from the scrollable edge just right of the fixed pane.
            int colAtLeft = Engine.ColAtXOrClamp(ScrollX + fixedPaneW);
            double colLeftX = Engine.GetColX(colAtLeft);
            if (Math.Abs(ScrollX + fixedPaneW - colLeftX) > 0.5)
            {
                ScrollX = Math.Max(0, colLeftX - fixedPaneW);
                return;
            }
            // Aligns the previous column's left edge after the fixed pane, or scrolls to 0 at
            // column 0.
            if (colAtLeft > 0)
                ScrollX = Math.Max(0, Engine.GetColX(colAtLeft - 1) - fixedPaneW);
            else
                ScrollX = 0;
        }
    }

    private void StartResize((DividerKind kind, int boundary) divider, Point p)
    {
        // The boundary is the index just after the dragged row or column. Each ResizeDrag saves
        // the anchor's position as the start offset, the total starting size, each index's own
        // starting size, the pointer, the anchor and the starting scroll, so ApplyResize always
        // works from the drag's starting state.
        switch (divider.kind)
        {
            case DividerKind.DataColumn:
            {
                // colR is the column whose right edge is being dragged.
                int colR = divider.boundary - 1;
                var proRataCols = ResolveColumnResizeIndices(divider.boundary, p);
                int anchor = ResolveColumnResizeAnchorCol(proRataCols, colR);
                _resize = new ResizeDrag(
                    DividerKind.DataColumn,
                    divider.boundary,
                    Engine.GetColX(anchor),
                    proRataCols.Sum(Engine.GetColWidth),
                    proRataCols,
                    proRataCols.Select(Engine.GetColWidth).ToArray(),
                    p,
                    anchor,
                    ScrollX);
                break;
            }
            case DividerKind.DataRow:
            {
                int rowR = divider.boundary - 1;
                var proRataRows = ResolveRowResizeIndices(divider.boundary, p);
                int anchor = ResolveRowResizeAnchor(proRataRows, rowR);
                _resize = new ResizeDrag(
                    DividerKind.DataRow,
                    divider.boundary,
                    Engine.GetRowY(anchor),
                    proRataRows.Sum(Engine.GetRowHeight),
                    proRataRows,
                    proRataRows.Select(Engine.GetRowHeight).ToArray(),
                    p,
                    anchor,
                    ScrollY);
                break;
            }
            // Header dividers pass anchor −1 and scroll 0, so PreserveResizeAnchor leaves
            // scrolling untouched for them. Their start offset is the first spanned header row's
            // position.
            case DividerKind.ColumnHeaderRow:
            {
                var proRataRows = ResolveColumnHeaderRowResizeIndices(divider.boundary, p);
                _resize = new ResizeDrag(
                    DividerKind.ColumnHeaderRow,
                    divider.boundary,
                    Engine.HeaderRowY(proRataRows[0]),
                    proRataRows.Sum(Engine.GetHeaderRowHeight),
                    proRataRows,
                    proRataRows.Select(Engine.GetHeaderRowHeight).ToArray(),
                    p,
                    -1,
                    0);
                break;
            }
            // Same as ColumnHeaderRow, for the row-header columns.
            case DividerKind.RowHeaderColumn:
            {
                var proRataCols = ResolveRowHeaderColumnResizeIndices(divider.boundary, p);
                _resize = new ResizeDrag(
                    DividerKind.RowHeaderColumn,
                    divider.boundary,
                    Engine.RowHeaderColX(proRataCols[0]),
                    proRataCols.Sum(Engine.GetRowHeaderColWidth),
                    proRataCols,
                    proRataCols.Select(Engine.GetRowHeaderColWidth).ToArray(),
                    p,
                    -1,
                    0);
                break;
            }
        }
    }

    private int[] ResolveColumnResizeIndices(int boundary, Point p)
    {
        int colR = boundary - 1;
        // A boundary of 0 has no column to its left and falls back to column 0.
        if (colR < 0) return [0];

        // A multi-column selection that includes the grabbed column takes precedence over merges
        // and shared groups.
        var selectedCols = CollectSelectedColumns();
        if (selectedCols.Length > 1 && selectedCols.Contains(colR))
            return selectedCols;

        double headerH = Engine.HeaderHeight * Zoom;
        // In the column-header band, a header merge counts only when its right edge is exactly
        // this boundary. A divider inside the merge resizes that single column or its shared
        // group.
        if (p.Y < headerH)
        {
            int headerRow = Engine.HeaderRowAtY(p.Y / Zoom);
            if (Model.GetColumnHeaderMergeAt(headerRow, colR) is var hg && hg != null)
            {
                var (hgRow, hgCol, hgRowSpan, hgColSpan) = hg.Value;
                // Example: a header merge at column 2 with span 3 ends at boundary 5 and resizes
                // columns [2, 3, 4]. Boundary 4 does not match.
                if (hgColSpan > 1 && hgCol + hgColSpan == boundary)
                    return Enumerable.Range(hgCol, hgColSpan).ToArray();
            }
            return ResolveListBindingGroupOrSingle(colR);
        }

        // In the body, the merge is looked up in the top visible row, converted to its model
        // index, or in model row 0 when there are no rows.
        int topModelRow = Model.RowCount > 0 ? Model.ViewToModelRow(Math.Max(0, Engine.RowAtY(ScrollY))) : 0;
        var mg = Model.GetMergeAt(topModelRow, colR);
        if (mg is { } m && m.ColSpan > 1 && m.Column + m.ColSpan == boundary)
            return Enumerable.Range(m.Column, m.ColSpan).ToArray();

        return ResolveListBindingGroupOrSingle(colR);
    }

    private int[] ResolveListBindingGroupOrSingle(int col)
    {
        var shared = Model.GetSharedGroupColumns(col);
        // Only a group of more than one column is returned; otherwise just the column itself.
        return shared.Count > 1 ? [.. shared] : [col];
    }

    private int[] ResolveRowResizeIndices(int boundary, Point p)
    {
        int rowR = boundary - 1;
        // Row resize follows the same precedence as columns: a multi-row selection containing the
        // row, then a merge ending at the boundary, then the single row.
        if (rowR < 0) return [0];

        var selectedRows = CollectSelectedViewRows();
        if (selectedRows.Length > 1 && selectedRows.Contains(rowR))
            return selectedRows;

        double rowHeaderW = Engine.RowHeaderTotalWidth * Zoom;
        if (p.X < rowHeaderW)
        {
            int headerCol = Engine.RowHeaderColAtX(p.X / Zoom);
            int modelRow = Model.ViewToModelRow(rowR);
            // Row-header merges are stored by model row, so the merge's top is converted back to a
            // view row before comparing it with the view-space boundary.
            if (Model.GetRowHeaderMergeAt(modelRow, headerCol) is var hg && hg != null)
            {
                var (hgModelRow, hgCol, hgRowSpan, hgColSpan) = hg.Value;
                if (hgRowSpan > 1)
                {
                    int hgTop = Model.ModelToViewRow(hgModelRow);
                    if (hgTop + hgRowSpan == boundary)
                        return Enumerable.Range(hgTop, hgRowSpan).ToArray();
                }
            }
            return [rowR];
        }

        // In the body, only the merge at the top-left visible data cell is checked.
        int dataCol = Model.ColumnCount > 0 ? Math.Max(0, Engine.ColAtX(ScrollX)) : 0;
        int topModelRow = Model.RowCount > 0 ? Model.ViewToModelRow(Math.Max(0, Engine.RowAtY(ScrollY))) : 0;
        var mg = Model.GetMergeAt(topModelRow, dataCol);
        // The merge's view range has an inclusive Bottom, so +1 gives the boundary below it.
        // Example: rows 4 to 6 match boundary 7.
        if (mg is { } m && m.RowSpan > 1 &&
            Model.TryGetMergeViewRange(m, out var vr) && vr.Bottom + 1 == boundary)
            return Enumerable.Range(vr.Top, vr.Bottom - vr.Top + 1).ToArray();

        return [rowR];
    }

    /// <summary>Multi-row resize: collect all header rows spanned by a merge at the boundary.
    /// Single row otherwise.</summary>
    private int[] ResolveColumnHeaderRowResizeIndices(int boundary, Point p)
    {
        int row = boundary - 1;
        if (row < 0) return [0];

        double zoom = Zoom;
        double rowHeaderW = Engine.RowHeaderTotalWidth * zoom;
        // The column under the pointer, or the first scrollable column when the pointer is over
        // the row-header area, decides which header merge applies.
        int dataCol = p.X >= rowHeaderW
            ? Engine.ColAtX(LogicalBodyX(p.X))
            : Engine.ColAtX(ScrollX + FixedPaneWidth);

        if (Model.GetColumnHeaderMergeAt(row, dataCol) is var hg && hg != null)
        {
            var (hgRow, hgCol, hgRowSpan, hgColSpan) = hg.Value;
            // Only a header merge whose bottom edge is this boundary resizes all its header rows
            // together.
            if (hgRowSpan > 1 && hgRow + hgRowSpan == boundary)
                return Enumerable.Range(hgRow, hgRowSpan).ToArray();
        }

        return [row];
    }

    /// <summary>Multi-column resize: collect all row-header columns spanned by a merge at the boundary.
    /// Single column otherwise.</summary>
    private int[] ResolveRowHeaderColumnResizeIndices(int boundary, Point p)
    {
        int col = boundary - 1;
        if (col < 0) return [0];

        double zoom = Zoom;
        double bodyTop = Engine.HeaderHeight * zoom;
        // The row under the pointer in the body, or the first scrollable row when the pointer is
        // over the header band, decides which row-header merge applies.
        int dataRow = p.Y >= bodyTop
            ? Model.ViewToModelRow(Engine.RowAtY(LogicalBodyY(p.Y)))
            : Model.ViewToModelRow(Math.Max(0, Engine.RowAtY(ScrollY + FixedPaneHeight)));

        if (Model.GetRowHeaderMergeAt(dataRow, col) is var hm && hm != null)
        {
            var (hgModelRow, hgCol, hgRowSpan, hgColSpan) = hm.Value;
            // Only a row-header merge whose right edge is this boundary resizes all its columns
            // together.
            if (hgColSpan > 1 && hgCol + hgColSpan == boundary)
                return Enumerable.Range(hgCol, hgColSpan).ToArray();
        }

        return [col];
    }

    /// <summary>True when the resizing column belongs to a list-binding shared
    /// group and the given columns are exactly that group (the group is one logical
    /// column, so the user is resizing all panels at once).</summary>
    private bool IsListBindingSharedGroup(int[] cols, int resizedCol)
    {
        if (cols.Length <= 1) return false;
        var shared = Model.GetSharedGroupColumns(resizedCol);
        // The comparison is element by element and order-sensitive, so the columns must appear in
        // the group's own order.
        if (shared.Count != cols.Length) return false;
        for (int i = 0; i < cols.Length; i++)
            if (cols[i] != shared[i]) return false;
        return true;
    }

    /// <summary>True when the user explicitly selected two or more columns AND the
    /// resized divider belongs to that multi-selection.</summary>
    private bool IsMultiSelectedColumns(int[] cols, int resizedCol)
    {
        if (cols.Length <= 1 || !Selection.IsColInSelection(resizedCol)) return false;
        var sel = CollectSelectedColumns();
        // Unlike the shared-group check, this one sorts both sides, so the order of the selected
        // columns does not matter.
        return sel.Length > 1 && cols.Order().SequenceEqual(sel.OrderBy(c => c));
    }

    private bool IsMultiSelectedRows(int[] rows, int resizedRow)
    {
        // Row counterpart of IsMultiSelectedColumns, in view-row indices.
        if (rows.Length <= 1 || !Selection.IsRowInSelection(resizedRow)) return false;
        var sel = CollectSelectedViewRows();
        return sel.Length > 1 && rows.Order().SequenceEqual(sel.OrderBy(r => r));
    }

    /// <summary>
    /// The column held still during a multi-column resize: the resized column itself when the
    /// columns form a list-binding shared group or an explicit multi-selection (all sized alike),
    /// otherwise the leftmost column of the merged span.
    /// Multi-row resize uses the same logic.
    /// </summary>
    private int ResolveColumnResizeAnchorCol(int[] cols, int resizedCol)
    {
        // A single column is its own anchor.
        if (cols.Length <= 1) return resizedCol;

        // Columns sized as equals keep the grabbed column as anchor.
        if (IsListBindingSharedGroup(cols, resizedCol) || IsMultiSelectedColumns(cols, resizedCol))
            return resizedCol;

        // Merged span — anchor at left for stability.
        return cols.Min();
    }

    private int ResolveRowResizeAnchor(int[] rows, int resizedRow)
    {
        // Row anchor: the grabbed row for a multi-selection, otherwise the topmost row of the
        // span. Shared groups apply only to columns.
        if (rows.Length <= 1) return resizedRow;
        if (IsMultiSelectedRows(rows, resizedRow)) return resizedRow;
        return rows.Min();
    }

    private void PreserveResizeAnchor(ResizeDrag rd)
    {
        // Header resizes carry anchor −1 and are skipped.
        if (rd.AnchorIndex < 0) return;
        switch (rd.Kind)
        {
            case DividerKind.DataColumn:
                // The scroll offset shifts by however far the anchor has moved since the drag
                // began, so the anchor keeps its on-screen position. Example: the anchor starts at
                // 300 with scroll 100; if it moves to 340, the scroll becomes 140. The result
                // never goes below 0.
                ScrollX = Math.Max(0, rd.StartScroll + (Engine.GetColX(rd.AnchorIndex) - rd.StartOffset));
                break;
            case DividerKind.DataRow:
                ScrollY = Math.Max(0, rd.StartScroll + (Engine.GetRowY(rd.AnchorIndex) - rd.StartOffset));
                break;
        }
    }

    private void ApplyResize(ResizeDrag rd, Point p)
    {
        double z = Zoom;
        switch (rd.Kind)
        {
            case DividerKind.DataColumn:
                int[]? cols = rd.ProRataIndices;
                if (cols != null)
                {
                    // The delta is always measured from the drag's starting pointer and divided by
                    // zoom, giving logical units. Sizes are rebuilt from the starting sizes on
                    // every move, so repeated calls never add up.
                    double adjustedDx = (p.X - rd.StartPoint.X) / z;
                    // resizedCol is the grabbed column; its start width drives every column in a
                    // uniform-width resize.
                    int resizedCol = rd.Boundary - 1;

                    // Single column: simple 1:1, clamp at min 8.
                    if (cols.Length == 1)
                    {
                        double newWidth = Math.Max(8, rd.ProRataSizes[0] + adjustedDx);
                        Model.SetColumnWidth(cols[0], newWidth);
                    }
                    // List-binding shared group or multi-selection: set all to the same width.
                    else if (IsListBindingSharedGroup(cols, resizedCol) || IsMultiSelectedColumns(cols, resizedCol))
                    {
                        // If the grabbed column is not in the set, the first column's starting
                        // width is used.
                        int idx = Array.IndexOf(cols, resizedCol);
                        if (idx < 0) idx = 0;
                        double originalWidth = rd.ProRataSizes[idx];
                        double newWidth = Math.Max(8, originalWidth + adjustedDx);
                        for (int i = 0; i < cols.Length; i++)
                            Model.SetColumnWidth(cols[i], newWidth);
                    }
                    // Merged span: distribute pro-rata.
                    else
                    {
                        // Example: widths 50 and 150 (total 200) dragged by +40 give a total of
                        // 240 and shares 0.25 and 0.75, so 60 and 180. The total never drops below
                        // 8 per column. A zero starting total splits the space evenly.
                        double newTotal = Math.Max(8 * cols.Length, rd.StartSize + adjustedDx);
                        for (int i = 0; i < cols.Length; i++)
                        {
                            double orig = rd.StartSize <= 0 ? 1.0 / cols.Length : rd.ProRataSizes[i] / rd.StartSize;
                            Model.SetColumnWidth(cols[i], Math.Max(8, newTotal * orig));
                        }
                    }
                    // Called after the sizes change so the anchor's new X is measured.
                    PreserveResizeAnchor(rd);
                }
                break;
            case DividerKind.DataRow:
                int[]? rows = rd.ProRataIndices;
                if (rows != null)
                {
                    double adjustedDy = (p.Y - rd.StartPoint.Y) / z;
                    int resizedRow = rd.Boundary - 1;

                    // Fixed rows-per-page mode: the dragged row's new height becomes the
                    // global row height so all rows stay in lockstep.
                    if (Model.Config.RowHeightMode == RowHeightMode.FixedRowsPerPage)
                    {
                        // If the grabbed row is missing, the average starting height is used
                        // instead.
                        int idx = Array.IndexOf(rows, resizedRow);
                        double originalHeight = rd.ProRataSizes is { } sizes && idx >= 0
                            ? sizes[idx]
                            : rd.StartSize / rows.Length;
                        // One height, at least 6, applies to every row instead of being stored for
                        // each row.
                        Engine.GlobalRowHeightOverride = Math.Max(6, originalHeight + adjustedDy);
                        Engine.Invalidate();
                        Refresh();
                    }
                    else if (Model.Config.RowHeightMode == RowHeightMode.FixedHeightVariableCount)
                    {
                        var (_, viewportH) = BodyViewportLogical();
                        int idx = Array.IndexOf(rows, resizedRow);
                        double originalHeight = rd.ProRataSizes is { } sizes && idx >= 0
                            ? sizes[idx]
                            : rd.StartSize / rows.Length;
                        double newHeight = Math.Max(6, originalHeight + adjustedDy);
                        if (viewportH > 0 && newHeight > 0)
                        {
                            // The height is turned into a visible row count. Example: viewportH
                            // 300 and height 28 give 10.7, rounded to 11. If every row currently
                            // fits, the count is not reduced below RowCount.
                            int visibleRows = Math.Max(1, (int)Math.Round(viewportH / newHeight));
                            if (Model.RowCount > 1 && Model.RowCount <= Model.Config.MaxVisibleRows)
                                visibleRows = Math.Max(visibleRows, Model.RowCount);
                            Model.Config.MaxVisibleRows = visibleRows;
                        }
                        Engine.Invalidate();
                        Refresh();
                    }
                    // VariableHeight mode: store the new heights per model row.
                    else if (Model.Config.RowHeightMode == RowHeightMode.VariableHeight)
                    {
                        // A multi-row selection gives every row the grabbed row's new height.
                        // Otherwise the heights are shared out pro-rata, with at least 6 per row.
                        if (IsMultiSelectedRows(rows, resizedRow))
                        {
                            int idx = Array.IndexOf(rows, resizedRow);
                            if (idx < 0) idx = 0;
                            double originalHeight = rd.ProRataSizes[idx];
                            double newHeight = Math.Max(6, originalHeight + adjustedDy);
                            for (int i = 0; i < rows.Length; i++)
                                Model.SetRowHeight(Model.ViewToModelRow(rows[i]), newHeight);
                        }
                        else
                        {
                            double newTotal = Math.Max(6 * rows.Length, rd.StartSize + adjustedDy);
                            for (int i = 0; i < rows.Length; i++)
                            {
                                double orig = rd.StartSize <= 0 ? 1.0 / rows.Length : rd.ProRataSizes[i] / rd.StartSize;
                                Model.SetRowHeight(Model.ViewToModelRow(rows[i]), Math.Max(6, newTotal * orig));
                            }
                        }
                    }
                    PreserveResizeAnchor(rd);
                }
                break;
            case DividerKind.ColumnHeaderRow:
                int[]? headerRows = rd.ProRataIndices;
                if (headerRows != null)
                {
                    double adjustedDy = (p.Y - rd.StartPoint.Y) / z;
                    // Header rows use a minimum of 4 and always share the change pro-rata.
                    double newTotal = Math.Max(4 * headerRows.Length, rd.StartSize + adjustedDy);
                    for (int i = 0; i < headerRows.Length; i++)
                    {
                        double orig = rd.StartSize <= 0 ? 1.0 / headerRows.Length : rd.ProRataSizes[i] / rd.StartSize;
                        Model.SetColumnHeaderRowHeight(headerRows[i], Math.Max(4, newTotal * orig));
                    }
                }
                break;
            case DividerKind.RowHeaderColumn:
                int[]? headerCols = rd.ProRataIndices;
                if (headerCols != null)
                {
                    double adjustedDx = (p.X - rd.StartPoint.X) / z;
                    // Row-header columns use the same pro-rata rule and minimum of 4.
                    double newTotal = Math.Max(4 * headerCols.Length, rd.StartSize + adjustedDx);
                    for (int i = 0; i < headerCols.Length; i++)
                    {
                        double orig = rd.StartSize <= 0 ? 1.0 / headerCols.Length : rd.ProRataSizes[i] / rd.StartSize;
                        Model.SetRowHeaderColumnWidth(headerCols[i], Math.Max(4, newTotal * orig));
                    }
                }
                break;
        }
        // Layout is invalidated and redrawn after every kind of resize.
        Engine.Invalidate();
        Refresh();
    }

    private double SumColumnWidths(int col, int span)
    { double w = 0; for (int c = col; c < col + span && c < Model.ColumnCount; c++) w += Engine.GetColWidth(c); return w; }

    private double SumRowHeights(int viewRow, int span)
    { double h = 0; for (int r = viewRow; r < viewRow + span && r < Model.RowCount; r++) h += Engine.GetRowHeight(r); return h; }

    private double MeasureColumnHeaderTextLength(string text, CellRenderContext ctx, double rotation, bool vertical, bool wrap, double wrapWidth)
    {
        // For non-vertical text, the result is the height of the rotated, optionally wrapped,
        // text's measured size, or 0 when that size is empty.
        if (!vertical)
        {
            var rotated = TextCache.MeasureRotated(text, ctx.Typeface, ctx.FontSize, rotation, wrap, wrapWidth);
            return rotated.IsEmpty ? 0 : rotated.Height;
        }

        // Vertical text is first measured unwrapped. If that is empty the result is 0 and no
        // wrapped measurement is made.
        var axisSize = TextCache.MeasureRotated(text, ctx.Typeface, ctx.FontSize, rotation, false, double.PositiveInfinity);
        if (axisSize.IsEmpty) return 0;

        if (!wrap) return axisSize.Height;

        var wrappedAxisSize = TextCache.MeasureRotated(text, ctx.Typeface, ctx.FontSize, rotation, true, wrapWidth);
        double wrappedHeight = wrappedAxisSize.IsEmpty ? 0 : wrappedAxisSize.Height;
        // With wrapping on, the unwrapped and wrapped measured heights are combined by
        // VerticalHeaderTextLength.
        return TextRenderCache.VerticalHeaderTextLength(axisSize.Height, wrappedHeight);
    }
}
