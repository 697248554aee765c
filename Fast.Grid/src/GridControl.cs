/*
 * Handles pointer input and cell-level interaction for the grid's body, headers and dividers, plus
 * helpers that scroll a cell into view. A press is hit-tested and classified as a divider resize,
 * a header selection or reorder, a body selection, a checkbox toggle, a pin click or a text-block
 * selection; each choice sets private drag flags and usually captures the mouse. OnMouseMove then
 * checks those flags in a fixed order (pending resize, active resize, pending and active row or
 * column reorder, text block, host row drag, selection drags), and the first matching branch
 * handles the move. Double-clicks auto-fit sizes at dividers, toggle sort on column headers, or
 * start an editor in the body. Cell values are read and written through model rows mapped from
 * view rows, and merged regions snap to their top-left anchor so they act as one cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fast.Config;
using Fast.Grid.Editors;
using Fast.Grid.Viewers;
using Fast.Model;
using Fast.Wpf;

namespace Fast.Grid;

/// <summary>
/// Virtualized spreadsheet-style grid control with fixed panes, header and body regions,
/// cell viewers and value editors.
/// </summary>
public partial class GridControl : System.Windows.Controls.Grid, IFluentGrid<GridControl>, IFastAttachable<GridControl>, IEditingSurface
{
    /// <summary>
    /// Returns true if boolean cell checkboxes were toggled (bulk when selection includes several
    /// toggleable cells). Skips merged-cell slaves and read-only cells.
    /// </summary>
    private bool TryToggleBool()
    {
        // An empty grid has no cells, so it reports that nothing was toggled without scanning the
        // selection.
        if (Model.RowCount == 0 || Model.ColumnCount == 0) return false;
        // Keyed by model row and column, so overlapping ranges or several cells of one merged
        // region queue a given cell only once.
        var targets = new HashSet<(int, int)>();
        // Changes are collected first and applied afterwards, so each new value negates the value
        // read before any write; for example, true, false, true becomes false, true, false.
        var toggles = new List<(int, int, bool)>();
        foreach (var r in Selection.Ranges)
            for (int vr = r.Top; vr <= r.Bottom; vr++)
                for (int vc = r.Left; vc <= r.Right; vc++)
                {
                    // Any cell of a merged region maps to its anchor, so the anchor's value is the
                    // one that is toggled.
                    var cell = SnapToMergeAnchor(new CellRef(vr, vc));
                    // Deduplication, the read-only check and the value read all use the model row
                    // rather than the view row.
                    int mr = Model.ViewToModelRow(cell.Row);
                    if (!targets.Add((mr, cell.Column))) continue;
                    if (Model.IsCellReadOnly(mr, cell.Column)) continue;
                    // Non-boolean values are skipped, so a mixed selection flips only its
                    // booleans.
                    if (Model.GetCellValue(mr, cell.Column) is bool b)
                        toggles.Add((mr, cell.Column, !b));
                }
        // Nothing toggleable was found (all cells read-only or non-bool), so the model is left
        // untouched.
        if (toggles.Count == 0) return false;

        // Writes are bracketed by BeginUpdate and EndUpdate; the finally block keeps the pair
        // balanced even if a SetCellValue throws.
        Model.BeginUpdate();
        try
        {
            foreach (var (mr, c, newVal) in toggles) Model.SetCellValue(mr, c, newVal);
        }
        finally
        {
            Model.EndUpdate();
        }

        // Repaints once after the whole batch rather than once per cell.
        Refresh();
        return true;
    }

    /// <summary>Scrolls so the cell is fully visible in its scrolling pane (minimal scrolling).</summary>
    public void EnsureVisible(CellRef viewCell)
    {
        // Works on the effective range, so a merged cell is brought into view as its whole
        // rectangle, in logical body coordinates.
        var r = GetEffectiveRange(viewCell);
        var rect = Engine.GetRangeRect(r);
        // The frozen band of width fw and height fh covers the top and left of this viewport, so
        // the scrollable band starts at ScrollY + fh and ends at ScrollY + vh.
        var (vw, vh) = BodyViewportLogical();
        double fw = FixedPaneWidth, fh = FixedPaneHeight;
        // The old offsets are kept so the grid refreshes only when an offset actually changed.
        double sx = ScrollX, sy = ScrollY;

        // Cells in frozen rows never scroll vertically, so only ranges starting below the fixed
        // rows adjust ScrollY.
        if (r.Top >= Model.EffectiveFixedRows)
        {
            // This is minimal scrolling: a top hidden under the frozen rows is aligned just below
            // them, otherwise an overhanging bottom is aligned with the viewport end. For example,
            // with fh 40, vh 400, ScrollY 100 and a range from 500 to 520, the bottom 520 exceeds
            // 500, so ScrollY becomes 120.
            if (rect.Top < ScrollY + fh)
                ScrollY = Math.Max(0, rect.Top - fh);
            else if (rect.Bottom > ScrollY + vh)
                ScrollY = rect.Bottom - vh;
        }
        // Horizontal scrolling follows the same rule, skipping ranges that start in frozen
        // columns.
        if (r.Left >= Model.EffectiveFixedColumns)
        {
            if (rect.Left < ScrollX + fw)
                ScrollX = Math.Max(0, rect.Left - fw);
            else if (rect.Right > ScrollX + vw)
                ScrollX = rect.Right - vw;
        }
        if (ScrollX != sx || ScrollY != sy) Refresh();
    }

    /// <summary>
    /// Scrolls so the cell is in its scrolling pane; with <paramref name="center"/> the cell is centered
    /// vertically when it is outside the visible band.
    /// </summary>
    public void ScrollIntoView(CellRef viewCell, bool center = true)
    {
        // Without centering, this is the same as EnsureVisible.
        if (!center) { EnsureVisible(viewCell); return; }
        var r = GetEffectiveRange(viewCell);
        var rect = Engine.GetRangeRect(r);
        var (vw, vh) = BodyViewportLogical();
        double fw = FixedPaneWidth, fh = FixedPaneHeight;
        double sx = ScrollX, sy = ScrollY;

        if (r.Top >= Model.EffectiveFixedRows)
        {
            // Centering happens only when part of the range is outside the scrollable band; a
            // fully visible cell keeps its offset.
            if (rect.Top < ScrollY + fh || rect.Bottom > ScrollY + vh)
            {
                // visH is the height left for scrolling rows below the frozen band, floored at
                // zero.
                double visH = Math.Max(0, vh - fh);
                // Places the range top below the frozen band plus half the leftover height. For
                // example, with fh 40, vh 440, visH 400 and a range from 1000 to 1020, ScrollY is
                // 1000 - 40 - 190 = 770, which leaves 190 on each side. A range taller than visH
                // gets no margin and aligns its top under the frozen rows.
                ScrollY = Math.Max(0, rect.Top - fh - Math.Max(0, (visH - (rect.Bottom - rect.Top)) / 2.0));
            }
        }
        // Horizontally it still scrolls minimally; only the vertical axis is centered.
        if (r.Left >= Model.EffectiveFixedColumns)
        {
            if (rect.Left < ScrollX + fw)
                ScrollX = Math.Max(0, rect.Left - fw);
            else if (rect.Right > ScrollX + vw)
                ScrollX = rect.Right - vw;
        }
        // The centered offset is only floored at zero above, so both offsets are clamped before
        // the change test.
        ClampScroll();
        if (ScrollX != sx || ScrollY != sy) Refresh();
    }

    // ------------------------------------------------------------------
    // Mouse input
    // ------------------------------------------------------------------

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Divider hits are taken in the preview phase, so a press on a resize divider is claimed
        // before the body and header handling in OnMouseLeftButtonDown.
        var p = e.GetPosition(_viewport);
        var div = HitDivider(p);
        if (div.HasValue)
        {
            // A double-click on a divider drops any resize started by the first click and runs the
            // auto-fit path instead.
            if (e.ClickCount >= 2)
            {
                _resize = null;
                _pendingResize = null;
                HandleDoubleClick(p, e);
                e.Handled = true;
                return;
            }
            // A single press only records a pending resize with its start point. OnMouseMove
            // begins the real resize after a 3 px move, so the first click of a double-click never
            // resizes.
            _pendingResize = (div.Value.Kind, div.Value.Index, p);
            CaptureMouse();
            e.Handled = true;
            return;
        }
        base.OnPreviewMouseLeftButtonDown(e);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Presses already marked handled, such as divider hits from the preview handler, are
        // ignored here.
        if (e.Handled) return;
        base.OnMouseLeftButtonDown(e);
        // Focus is taken on every body or header press so that later keyboard input reaches the
        // grid.
        this.Focus();
        var p = e.GetPosition(_viewport);

        // While editing, a click inside the edited cell is left to the editor;
        // any other click commits the edit first.
        if (IsEditing)
        {
            var hit = HitTest(p);
            if (hit.Region == Region.Body)
            {
                // Uses the edited cell's effective range, so a click anywhere inside a merged
                // edited region stays with the editor.
                var r = GetEffectiveRange(_editingCell);
                if (r.Contains(hit.ViewRow, hit.Col))
                    return; // same-cell click — let the editor handle it; no commit yet
            }
            CommitEdit();
        }

        // Exactly two clicks; a double-click on a divider was already consumed in the preview
        // phase, so this path reaches header sort or body edit.
        if (e.ClickCount == 2)
        {
            _resize = null;
            _pendingResize = null;
            HandleDoubleClick(p, e);
            return;
        }

        var h = HitTest(p);
        // Modifier state is read from the keyboard at press time, not from the event.
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        switch (h.Region)
        {
            case Region.Corner:
                // The corner selects the whole grid, whatever the modifiers.
                Selection.SelectAll();
                break;

            case Region.ColumnHeader:
                if (h.Col >= 0)
                {
                    // Clicking any part of a merged header band acts on the whole span.
                    var hSpan = ColumnHeaderSpan(h.Row, h.Col);
                    int hFrom = hSpan.First, hTo = hSpan.Last;
                    // hAllSel is true only when every column of the header span is already fully
                    // selected; a plain click then keeps that selection, so a reorder drag moves
                    // all of it.
                    bool hAllSel = true;
                    for (int c = hFrom; c <= hTo; c++)
                        if (!Selection.IsEntireColumnSelected(c)) { hAllSel = false; break; }
                    if (shift)
                    {
                        // Shift+click: extend the column selection through this column.
                        ExtendHeaderSelection(() => Selection.SelectColumn(hTo, true), new CellRef(0, hTo));
                    }
                    else if (ctrl)
                    {
                        // Ctrl starts a toggle at the span's first column and extends it across
                        // the rest of the span; the drag flags let later moves keep toggling.
                        Selection.BeginToggleColumn(hFrom);
                        if (hTo > hFrom) ExtendHeaderSelection(() => Selection.ExtendToggle(new CellRef(0, hTo)),
                            new CellRef(0, hTo));
                        _draggingColHeaderSelection = true;
                        _togglingSelection = true;
                        CaptureMouse();
                    }
                    else
                    {
                        if (!hAllSel)
                        {
                            Selection.SelectColumn(hFrom, false);
                            if (hTo > hFrom) ExtendHeaderSelection(() => Selection.SelectColumn(hTo, true),
                                new CellRef(0, hTo));
                        }
                        // With column reorder allowed, the press arms a pending reorder carrying
                        // the columns selected now. OnMouseMove turns it into a drag after 4 px
                        // (squared distance 16).
                        if (Model.Config.AllowColumnDragReorder)
                        {
                            _pendingColReorder = true;
                            _colReorderStart = p;
                            _colReorderColumns = CollectSelectedColumns();
                            _draggingColHeaderSelection = false;
                            Cursor = GridCursors.ColumnMove;
                            CaptureMouse();
                        }
                        else
                        {
                            // Without reorder, dragging over headers extends the column selection
                            // instead.
                            _draggingColHeaderSelection = true;
                            CaptureMouse();
                        }
                    }
                }

                break;

            case Region.RowHeader:
                if (h.ViewRow >= 0)
                {
                    var hSpan = RowHeaderSpan(h.Row, h.ViewRow);
                    int hFrom = hSpan.First, hTo = hSpan.Last;
                    bool hAllSel = true;
                    for (int r = hFrom; r <= hTo; r++)
                        if (!Selection.IsEntireRowSelected(r)) { hAllSel = false; break; }
                    // Row reorder arms only for a plain click on rows that are already fully
                    // selected, and only while no sort descriptor is active; any other press falls
                    // through to selection.
                    if (Model.Config.AllowRowDragReorder &&
                        Model.SortDescriptors.Count == 0 && !ctrl && !shift && hAllSel)
                    {
                        _pendingRowReorder = true;
                        _rowReorderStart = p;
                        _rowReorderModelRows = CollectSelectedModelRows();
                        _draggingRowHeaderSelection = false;
                        Cursor = GridCursors.RowMove;
                        CaptureMouse();
                    }
                    else if (shift)
                        ExtendHeaderSelection(() => Selection.SelectRow(hTo, true),
                            new CellRef(hTo, 0));
                    else if (ctrl)
                    {
                        // Ctrl toggles the span's rows the same way Ctrl toggles columns.
                        Selection.BeginToggleRow(hFrom);
                        if (hTo > hFrom) ExtendHeaderSelection(() => Selection.ExtendToggle(new CellRef(hTo, 0)),
                            new CellRef(hTo, 0));
                        _draggingRowHeaderSelection = true;
                        _togglingSelection = true;
                        CaptureMouse();
                    }
                    else
                    {
                        // A plain click selects the row span and arms an optional host row drag
                        // for the span's first row.
                        Selection.SelectRow(hFrom, false);
                        if (hTo > hFrom) ExtendHeaderSelection(() => Selection.SelectRow(hTo, true),
                            new CellRef(hTo, 0));
                        _draggingRowHeaderSelection = true;
                        ArmExternalRowDrag(p, hFrom);
                        CaptureMouse();
                    }
                }
                break;

            case Region.Body:
                if (h.ViewRow >= 0 && h.Col >= 0)
                {
                    // Only a single click tries to open a URL; the press still continues into
                    // selection below.
                    if (e.ClickCount == 1)
                        TryOpenUrlCell(h.ViewRow, h.Col);

                    // Snap to merge anchor: clicking any cell of a merged region selects the whole region.
                    var vc = SnapToMergeAnchor(new CellRef(h.ViewRow, h.Col));

                    // Alt alone = new text-block selection.
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) && !ctrl && !shift)
                    {
                        // The text block starts at the merge anchor, not at the raw clicked cell.
                        BeginTextBlockSelection(vc.Row, vc.Column, p);
                    }
                    else
                    {
                        ClearTextBlockSelection();

                        // Shift extends to the clicked cell itself, not to its snapped anchor.
                        if (shift) ExtendSelectionTo(new CellRef(h.ViewRow, h.Col));
                        else if (ctrl)
                        {
                            // Ctrl starts a toggle selection; later moves extend the toggle while
                            // _togglingSelection is set.
                            Selection.BeginToggle(vc);
                            _draggingSelection = true;
                            _togglingSelection = true;
                            CaptureMouse();
                        }
                        else
                        {
                            // The current cell is set before the checkbox test, so a toggle click
                            // also moves the selection there.
                            Selection.SetCurrent(vc);
                            // The checkbox toggles only for a writable bool cell when the pointer
                            // is on the painted check glyph; a click elsewhere in the cell just
                            // selects it.
                            int mr = Model.ViewToModelRow(vc.Row);
                            // Boolean cell checkbox: single left click toggles.
                            if (!Model.IsCellReadOnly(mr, vc.Column) &&
                                Model.GetCellValue(mr, vc.Column) is bool cur
                                && IsClickOnBoolCheck(vc.Row, vc.Column, p))
                            {
                                Model.SetCellValue(mr, vc.Column, !cur);
                            }
                            else if (IsClickOnFileNamePin(vc.Row, vc.Column, p, out var pinned))
                            {
                                FileNamePinClicked?.Invoke(pinned);
                                break;
                            }
                            else
                            {
                                // An ordinary press starts a selection drag and arms an optional
                                // host row drag for the pressed row.
                                _draggingSelection = true;
                                ArmExternalRowDrag(p, vc.Row);
                                CaptureMouse();
                            }
                        }

                        // Fire the activation only after the selection above is up to date, so a handler
                        // reading Selection.Current sees the just-clicked cell.
                        PublishBodyActivation(vc);
                    }
                }
                break;
        }

        // Every region is marked handled, including clicks that hit no row or column.
        e.Handled = true;
    }

    /// <summary>
    /// Optional host mapping (view row, column, pointer) to the cursor shown over a body
    /// cell. A null result falls back to the grid's own cursor choice.
    /// </summary>
    public Func<int, int, Point, Cursor> ResolveBodyCellCursor { get; set; }

    /// <summary>
    /// Optional host callback, asked with the pressed view row once an armed row-header or body
    /// press crosses the drag threshold; true means the host started an external drag.
    /// Returning false leaves the press an ordinary selection gesture.
    /// </summary>
    public Func<int, bool> TryBeginExternalRowDrag { get; set; }

    /// <summary>Arm an optional external row drag for a pressed row.</summary>
    private void ArmExternalRowDrag(Point start, int viewRow)
    {
        // Clearing the declined flag lets the host be asked again on this new press; a decline
        // blocks further offers only until the next arm.
        _externalRowDragStart = start;
        _externalRowDragViewRow = viewRow;
        _externalRowDragDeclined = false;
    }

    /// <summary>
    /// While the left button is held on an armed row/body selection press, converts the gesture
    /// into a host row drag once the drag threshold is crossed (see
    /// <see cref="TryBeginExternalRowDrag"/>). Returns true when the move was consumed.
    /// </summary>
    private bool TryBeginExternalRowDragIfArmed(Point p, MouseEventArgs e)
    {
        // Any of these leaves the move to normal handling: no host callback, a host drag already
        // running (re-entry), a decline earlier in this press, a Ctrl toggle gesture, editing, the
        // button released, or no row or body selection drag in progress.
        if (TryBeginExternalRowDrag == null || _inExternalRowDrag || _externalRowDragDeclined
            || _togglingSelection || IsEditing || e.LeftButton != MouseButtonState.Pressed
            || (!_draggingSelection && !_draggingRowHeaderSelection)) return false;

        // Squared distance is compared with the squared threshold, so no square root is needed.
        double dx = p.X - _externalRowDragStart.X;
        double dy = p.Y - _externalRowDragStart.Y;
        if (dx * dx + dy * dy < ExternalRowDragThresholdSquared)
        {
            // Returning true below the threshold keeps small jitters from changing the selection
            // while the host could still take the drag.
            e.Handled = true;
            return true; // below the threshold: swallow the drag so selection does not change
        }

        // The row, the callback and the drag flags are saved before SuppressSelectionDrag so the
        // selection gesture can be restored if the host declines.
        int viewRow = _externalRowDragViewRow;
        var begin = TryBeginExternalRowDrag;
        bool wasDraggingSelection = _draggingSelection, wasDraggingRowHeader = _draggingRowHeaderSelection;
        SuppressSelectionDrag();
        // Capture is released before the host runs; it is taken again below only if the host
        // declines and the button is still down.
        if (IsMouseCaptured) ReleaseMouseCapture();
        // While set, the guard above returns false for any move during the callback; the finally
        // block resets it even if the callback throws.
        _inExternalRowDrag = true;
        try
        {
            bool handled = begin(viewRow);
            if (handled)
            {
                e.Handled = true;
                return true;
            }
        }
        finally
        {
            _inExternalRowDrag = false;
        }
        // Marking the decline stops this same press from offering the host a drag on every later
        // move.
        _externalRowDragDeclined = true; // host declined: plain selection drag continues
        // The live button state is read after the callback instead of the state carried by e.
        if (Mouse.LeftButton == MouseButtonState.Pressed)
        {
            // The selection gesture that was paused for the host is resumed.
            _draggingSelection = wasDraggingSelection;
            _draggingRowHeaderSelection = wasDraggingRowHeader;
            CaptureMouse();
        }
        return false;
    }

    /// <summary>
    /// Cursor shown over the body for a point. A host resolver wins; otherwise
    /// text block, URL, bool-check and file pin hit-testing decide.
    /// </summary>
    private Cursor CursorForBodyCell(Point p)
    {
        // The priority runs host resolver, then Alt, then text block, URL, checkbox and file pin;
        // the first match wins.
        var h = HitTest(p);
        if (h.Region == Region.Body && h.ViewRow >= 0 && h.Col >= 0)
        {
            var hostCursor = ResolveBodyCellCursor?.Invoke(h.ViewRow, h.Col, p);
            if (hostCursor != null) return hostCursor;
            // Alt previews an I-beam because an Alt press in the body starts a text-block
            // selection.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) return Cursors.IBeam;
            if (TextBlock != null && TextBlock.Covers(h.ViewRow, h.Col)) return Cursors.IBeam;
            if (IsUrlCell(h.ViewRow, h.Col)) return Cursors.Hand;
            if (IsClickOnBoolCheck(h.ViewRow, h.Col, p)) return Cursors.Hand;
            if (IsClickOnFileNamePin(h.ViewRow, h.Col, p, out _)) return Cursors.Hand;
        }

        // Anything outside a body cell, and any body cell with no special target, gets the arrow.
        return Cursors.Arrow;
    }

    /// <summary>True when a single left click on this body cell lands on its boolean checkbox.</summary>
    private bool IsClickOnBoolCheck(int viewRow, int col, Point viewportPos)
    {
        // A negative model row or a read-only cell is rejected before any layout work.
        int mr = Model.ViewToModelRow(viewRow);
        if (mr < 0 || Model.IsCellReadOnly(mr, col)) return false;
        if (Model.GetCellValue(mr, col) is not bool) return false;

        var style = Model.GetCellStyle(mr, col);
        var value = Model.GetCellValue(mr, col);
        // The check rectangle comes from the cell's style, render context, alignment and padding,
        // so the hit area follows where the glyph is drawn.
        var ctx = CreateRenderContext(mr, col, style, value, viewRow);
        var cell = Engine.GetRangeRect(GetEffectiveRange(new CellRef(viewRow, col)));
        if (!BoolCheckRender.TryGetVisualRect(IdentityColorPaint.ContentBounds(cell, ctx), ctx.HAlign, ctx.PaddingX, 1,
                out var check)) return false;
        // Grows the target by 2 on every side, so a 12-wide glyph accepts clicks over 16.
        check.Inflate(2, 2);

        // The viewport point is converted to logical body coordinates to match the rectangle from
        // Engine.GetRangeRect.
        double lx = LogicalBodyX(viewportPos.X), ly = LogicalBodyY(viewportPos.Y);
        return check.Contains(new Point(lx, ly));
    }

    /// <summary>
    /// True when the pointer is on a pinned FileName cell's pin glyph. The glyph is hit-tested at its
    /// painted location (<see cref="FileNameViewer.TryGetPinHitRect"/>); the file path is handed out.
    /// </summary>
    private bool IsClickOnFileNamePin(int viewRow, int col, Point viewportPos, out string path)
    {
        // path stays empty on every false return and is set only on a confirmed hit.
        path = string.Empty;
        int mr = Model.ViewToModelRow(viewRow);
        if (mr < 0) return false;
        // Only pinned FileName values with a non-empty path have a clickable pin.
        if (Model.GetCellValue(mr, col) is not FileName file || !file.IsPinned || string.IsNullOrEmpty(file.Path))
            return false;

        var style = Model.GetCellStyle(mr, col);
        var ctx = CreateRenderContext(mr, col, style, file, viewRow);
        var cell = Engine.GetRangeRect(GetEffectiveRange(new CellRef(viewRow, col)));
        if (!FileNameViewer.TryGetPinHitRect(cell, ctx, out var pin)) return false;
        // The same 2-unit tolerance used for checkboxes.
        pin.Inflate(2, 2);

        double lx = LogicalBodyX(viewportPos.X), ly = LogicalBodyY(viewportPos.Y);
        if (!pin.Contains(new Point(lx, ly))) return false;
        path = file.Path;
        return true;
    }

    /// <summary>
    /// Decides from the cell's value type together with its value; both the hand cursor and
    /// click-to-open use this test.
    /// </summary>
    private bool IsUrlCell(int viewRow, int col)
    {
        int mr = Model.ViewToModelRow(viewRow);
        var value = Model.GetCellValue(mr, col);
        return UrlViewer.IsUrl(Model.GetCellValueType(mr, col), value);
    }

    /// <summary>Notify body activation consumers with the up-to-date selection and cell value.</summary>
    private void PublishBodyActivation(CellRef viewCell)
    {
        int mr = Model.ViewToModelRow(viewCell.Row);
        // The value is read by view coordinates, and the model row is kept for the action handler.
        object value = Model.GetCellValueAtView(viewCell.Row, viewCell.Column);
        // Raised after the selection update in OnMouseLeftButtonDown, so handlers see the clicked
        // cell as current.
        CellClicked?.Invoke(viewCell, value);
        // An ActionCell handler receives the model row, not the view row.
        if (value is ActionCell action && action.Handler != null)
            action.Handler(mr);
    }

    /// <summary>Open the URL of a URL cell when Ctrl is held or the config opens URLs on click.</summary>
    private void TryOpenUrlCell(int viewRow, int col)
    {
        // Opening needs Ctrl held or OpenUrlOnClick set; either alone is enough.
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && !Model.Config.OpenUrlOnClick)
            return;
        if (!IsUrlCell(viewRow, col)) return;

        int mr = Model.ViewToModelRow(viewRow);
        UrlViewer.TryOpen(Model.GetCellValue(mr, col));
    }

    /// <summary>View-column span of the merged header at (headerRow, col); single column if unmerged.</summary>
    private (int First, int Last) ColumnHeaderSpan(int headerRow, int col)
    {
        var m = Model.GetColumnHeaderMergeAt(headerRow, col);
        // For a merge with leftCol 3 and colspan 2, this gives (3, 4).
        return m is { } mg ? (mg.leftCol, mg.leftCol + mg.colspan - 1) : (col, col);
    }

    /// <summary>View-row span of the merged row header at (viewRow, headerCol); single row if unmerged.</summary>
    private (int First, int Last) RowHeaderSpan(int headerCol, int viewRow)
    {
        // Row-header merges are looked up by model row, and the merge's top row is converted back
        // to a view row.
        int mr = Model.ViewToModelRow(viewRow);
        var m = Model.GetRowHeaderMergeAt(mr, headerCol);
        if (m is { } mg)
        {
            var f = Model.ModelToViewRow(mg.topRow);
            // For a top row that maps to view row 10 with rowspan 3, this gives (10, 12).
            return (f, f + mg.rowspan - 1);
        }

        return (viewRow, viewRow);
    }

    /// <summary>If the cell is part of a merged range, returns the top-left anchor; otherwise returns the cell unchanged.</summary>
    private CellRef SnapToMergeAnchor(CellRef viewCell)
    {
        var r = GetEffectiveRange(viewCell);
        // A range spanning more than one row or column counts as merged; a single-cell range
        // returns the input unchanged.
        return r.Top != r.Bottom || r.Left != r.Right ? new CellRef(r.Top, r.Left) : viewCell;
    }

    // Double-click: divider auto-fit, column header sort, body edit
    private void HandleDoubleClick(Point p, MouseButtonEventArgs e)
    {
        var div = HitDivider(p);
        if (div.HasValue)
        {
            // Any resize state is cleared first, so the auto-fit is not followed by a drag resize.
            var (kind, idx) = div.Value;
            _resize = null;
            _pendingResize = null;
            ClearHoverToolTip();
            // Ctrl turns any divider double-click into fitting every item of that kind.
            bool fitAll = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

            if (kind == DividerKind.DataColumn)
            {
                if (fitAll)
                    AutoFitColumns(Enumerable.Range(0, Model.ColumnCount));
                else
                {
                    int leftModel = idx - 1; // divider at view index `idx` → model col `idx−1`
                    var sel = CollectSelectedColumns();
                    // When several columns are selected and the divider's column is one of them,
                    // all selected columns fit together; otherwise only that column fits.
                    if (sel.Length > 1 && ((ReadOnlySpan<int>)sel).Contains(leftModel))
                        AutoFitColumns(sel);
                    else
                        AutoFitColumn(leftModel);
                }
            }
            else if (kind == DividerKind.DataRow)
            {
                if (fitAll)
                    AutoFitRows(Enumerable.Range(0, Model.RowCount));
                else
                {
                    // As with columns, the divider at index idx belongs to the item just before
                    // it, idx - 1.
                    int row = idx - 1;
                    var sel = CollectSelectedViewRows();
                    if (sel.Length > 1 && ((ReadOnlySpan<int>)sel).Contains(row))
                        AutoFitRows(sel);
                    else
                        AutoFitRow(row);
                }
            }
            else if (kind == DividerKind.ColumnHeaderRow)
            {
                if (fitAll)
                {
                    // Header rows are fitted independently here (negotiateWithSiblings false), and
                    // a single invalidate and refresh then covers them all.
                    for (int hdr = 0; hdr < Model.ColumnHeaderRows; hdr++)
                        AutoFitColumnHeaderRow(hdr, negotiateWithSiblings: false);

                    Engine.Invalidate();
                    Refresh();
                }
                else
                    AutoFitColumnHeaderRow(idx - 1);
            }
            else if (fitAll)
            {
                for (int rh = 0; rh < Model.RowHeaderColumns; rh++)
                    AutoFitRowHeaderColumn(rh);
            }
            else
                AutoFitRowHeaderColumn(idx - 1);

            // Raised once per divider double-click, after whichever fit ran.
            UserLayoutChanged?.Invoke();
            e.Handled = true;
            return;
        }

        var h = HitTest(p);
        if (h.Region == Region.ColumnHeader && h.Col >= 0)
        {
            // With sorting disabled the double-click is still consumed, so it goes no further.
            if (!Model.Config.AllowSort) { e.Handled = true; return; }
            // Sorting a merged header band sorts by its master column.
            int firstCol = ColumnHeaderSpan(h.Row, h.Col).First;
            // An unmerged header sorts by its own column, and a merged band sorts by its first
            // column.
            int sortCol = Model.GetColumnHeaderMergeAt(h.Row, h.Col) is null ? h.Col : firstCol;
            // Shift state is passed to ToggleSort as its second argument.
            Model.ToggleSort(sortCol, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
            e.Handled = true;
        }
        else if (h.Region == Region.Body && h.ViewRow >= 0 && h.Col >= 0)
        {
            // start the editor at a merged region's anchor
            var cell = SnapToMergeAnchor(new CellRef(h.ViewRow, h.Col));
            // The anchor is made current before the event and StartEdit, so the editor opens on
            // the anchor.
            Selection.SetCurrent(cell);
            object value = Model.GetCellValueAtView(cell.Row, cell.Column);
            CellDoubleClicked?.Invoke(cell, value);
            StartEdit();
            e.Handled = true;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var p = e.GetPosition(_viewport);

        // A pending resize exists only between a divider press and the first move beyond the dead
        // zone.
        if (_pendingResize is { } pend && e.LeftButton == MouseButtonState.Pressed)
        {
            double dx = p.X - pend.At.X, dy = p.Y - pend.At.Y;
            if (dx * dx + dy * dy >= 9) // 3 px dead-zone separates drag from double-click
            {
                // The resize starts from the original press point, so the first delta includes the
                // distance already moved.
                StartResize((pend.Kind, pend.Index), pend.At);
                _pendingResize = null;
            }
            else
            {
                Cursor = CursorForDivider(pend.Kind);
                e.Handled = true;
                return;
            }
        }

        if (_resize is not null)
        {
            Cursor = CursorForDivider(_resize.Kind);
            ApplyResize(_resize, p);
            UpdateResizeToolTip(_resize);
            e.Handled = true;
            return;
        }

        if (_pendingRowReorder && e.LeftButton == MouseButtonState.Pressed && !IsEditing)
        {
            double dx = p.X - _rowReorderStart.X;
            double dy = p.Y - _rowReorderStart.Y;
            // Reorder uses a 4 px threshold (16 squared), larger than the 3 px resize dead zone;
            // below it, the move cursor shows and nothing moves.
            if (dx * dx + dy * dy >= 16)
            {
                _pendingRowReorder = false;
                _draggingRowReorder = true;
                // Once the reorder drag begins, the header selection drag is switched off so the
                // two gestures do not both act.
                _draggingRowHeaderSelection = false;
            }
            else
            {
                Cursor = GridCursors.RowMove;
                e.Handled = true;
                return;
            }
        }

        if (_pendingColReorder && e.LeftButton == MouseButtonState.Pressed && !IsEditing)
        {
            double dx = p.X - _colReorderStart.X;
            double dy = p.Y - _colReorderStart.Y;
            if (dx * dx + dy * dy >= 16)
            {
                _pendingColReorder = false;
                _draggingColReorder = true;
                _draggingColHeaderSelection = false;
            }
            else
            {
                Cursor = GridCursors.ColumnMove;
                e.Handled = true;
                return;
            }
        }

        if (_draggingRowReorder && e.LeftButton == MouseButtonState.Pressed && !IsEditing)
        {
            var prevInsert = _rowDropInsertBefore;
            UpdateRowDropTarget(p);
            Cursor = GridCursors.RowMove;
            UpdateDragAutoScroll(p);
            // Cells are repainted only when the insertion target changes, not on every move.
            if (_rowDropInsertBefore != prevInsert)
                RepaintCells();
            e.Handled = true;
            return;
        }

        if (_draggingColReorder && e.LeftButton == MouseButtonState.Pressed && !IsEditing)
        {
            var prevInsert = _colDropInsertBefore;
            UpdateColDropTarget(p);
            Cursor = GridCursors.ColumnMove;
            UpdateDragAutoScroll(p);
            if (_colDropInsertBefore != prevInsert)
                RepaintCells();
            e.Handled = true;
            return;
        }

        // Over a live editor, the editor's own cursor is shown instead of the grid's.
        if (IsEditing && _editor?.Element is { } editorEl && editorEl.IsMouseOver)
        {
            Cursor = editorEl.Cursor;
        }
        else
        {
            Cursor = CursorForIdlePoint(p);
        }

        if (_draggingTextBlock && e.LeftButton == MouseButtonState.Pressed && !IsEditing)
        {
            UpdateTextBlockDrag(p);
            e.Handled = true;
            return;
        }

        // Optional host row drag: past the drag threshold, a held row selection press
        // may become one external drag.
        if (TryBeginExternalRowDragIfArmed(p, e))
            return;

        // Each selection drag first updates auto-scroll; while auto-scroll runs, this move does
        // not apply the selection.
        if (SelectionDragFollowsPointer(_draggingSelection, e.LeftButton, IsEditing))
        {
            UpdateDragAutoScroll(p);
            if (!IsDragAutoScrollRunning)
                ApplySelectionDrag(p);
        }
        else if (_draggingRowHeaderSelection && e.LeftButton == MouseButtonState.Pressed && !IsEditing)
        {
            UpdateDragAutoScroll(p);
            if (!IsDragAutoScrollRunning)
                ApplyRowHeaderSelectionDrag(p);
        }
        else if (_draggingColHeaderSelection && e.LeftButton == MouseButtonState.Pressed && !IsEditing)
        {
            UpdateDragAutoScroll(p);
            if (!IsDragAutoScrollRunning)
                ApplyColHeaderSelectionDrag(p);
        }

        // The hover tooltip updates only when idle, with no resize, reorder, selection or text
        // drag and both buttons up; any active drag clears it.
        if (_resize is null && !_draggingRowReorder && !_pendingRowReorder && !_draggingColReorder &&
            !_pendingColReorder && !_draggingSelection
            && !_draggingTextBlock && !_draggingRowHeaderSelection && !_draggingColHeaderSelection
            && e.LeftButton == MouseButtonState.Released && e.RightButton == MouseButtonState.Released)
            UpdateHoverToolTip(p);
        else if (_resize is null)
            ClearHoverToolTip();

        // Hover-row tracking runs on every move that reaches here, whatever the drag state.
        UpdateHoveredRow(p);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        ClearHoverToolTip();
        // -1 means no row is hovered, which clears per-row hover visuals.
        SetHoveredViewRow(-1);
    }

    /// <summary>Tracks the hovered view row (body or row header) for per-row hover visuals.</summary>
    private void UpdateHoveredRow(Point p)
    {
        // Points outside the viewport, which can still arrive while the mouse is captured, count
        // as no hovered row.
        if (p.X < 0 || p.Y < 0 || p.X >= _viewport.ActualWidth || p.Y >= _viewport.ActualHeight)
        {
            SetHoveredViewRow(-1);
            return;
        }
        var h = HitTest(p);
        // Only body and row-header hits set a hovered row; header, corner and empty-space hits
        // clear it.
        SetHoveredViewRow(h.Region is Region.Body or Region.RowHeader && h.ViewRow >= 0 ? h.ViewRow : -1);
    }

    private void SetHoveredViewRow(int row)
    {
        // HoveredRowChanged fires only on an actual change, not on every move.
        if (_hoveredViewRow == row) return;
        _hoveredViewRow = row;
        HoveredRowChanged?.Invoke();
    }

    /// <summary>
    /// Column-header tip first, then the body-cell hover tooltip.
    /// Divider hover clears the tooltip.
    /// </summary>
    private void UpdateHoverToolTip(Point p)
    {
        // Divider hover clears the tip, so it does not cover the resize affordance.
        if (HitDivider(p) is not null)
        {
            ClearHoverToolTip();
            return;
        }

        var h = HitTest(p);
        if (h.Region == Region.ColumnHeader && h.Col >= 0)
        {
            // The column-header tip is resolved from the column and the header row under the
            // pointer.
            ApplyHoverToolTip(ResolveColumnTooltip(h.Col, h.Row));
            return;
        }

        if (h.Region == Region.Body && h.ViewRow >= 0 && h.Col >= 0)
        {
            int mr = Model.ViewToModelRow(h.ViewRow);
            // A view row with no model row falls through to clearing the tooltip.
            if (mr >= 0)
            {
                object value = Model.GetCellValue(mr, h.Col);
                ApplyHoverToolTip(ResolveBodyCellHoverToolTip(h.ViewRow, mr, h.Col, value));
                return;
            }
        }

        ClearHoverToolTip();
    }
}
