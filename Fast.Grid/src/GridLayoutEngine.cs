using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using Fast.Model;
using Fast.Wpf;

namespace Fast.Grid;

/// <summary>Pre-computes column X offsets and row Y offsets for O(1) lookup and O(log n) hit-testing.</summary>
public sealed partial class GridLayoutEngine
{
    /// <summary>
    /// Floor applied to every row, column and header extent, so offsets always strictly increase
    /// and binary searches never meet zero-width slots.
    /// </summary>
    private const double MinExtent = 4d;
    /// <summary>
    /// Slack in logical pixels before a row-count fit is treated as overflowing the viewport.
    /// </summary>
    private const double FitTolerance = 0.5;
    private const double UniformRowEpsilon = 1e-6;
    private const double FloorEpsilon = 1e-9;

    private GridModel _model;
    private ThemePalette _palette;
    /// <summary>
    /// Prefix sums: entry c is the left X of column c and the last entry is the total width, which
    /// lets width be a difference of neighbours.
    /// </summary>
    private double[]? _colOffsets;  // len = ColumnCount + 1
    private double[]? _rowOffsets;  // len = RowCount + 1  (row index → Y of cell top in view space)
    private double[]? _headerRowOffsets;  // len = ColumnHeaderRows + 1  (header row → Y of row top in header panel space)
    private double[]? _rowHeaderColOffsets;  // len = RowHeaderColumns + 1  (header col → X of column left in header panel space)
    private double _uniformRowHeight;
    /// <summary>
    /// When set, row Y is r * _uniformRowHeight and _rowOffsets stays null.
    /// </summary>
    private bool _uniformRows;
    private double _fitViewportHeightLogical;
    private double _fitViewportWidthLogical;
    /// <summary>
    /// NaN marks the fit width as never computed, so any real width compares unequal and forces a
    /// rebuild.
    /// </summary>
    private double _cachedFitViewportWidthLogical = double.NaN;

    /// <summary>
    /// Global row-height override.  In <see cref="RowHeightMode.FixedDefault"/> mode every
    /// row in the model ignores <see cref="Fast.Model.GridRow.Height"/> and uses this value
    /// instead (or the palette default when <c>null</c>) — and the engine declares itself
    /// uniform so callers don't have to fall back to per-row measurement.
    /// </summary>
    public double? GlobalRowHeightOverride { get; set; }

    public GridLayoutEngine(GridModel model, ThemePalette palette)
    {
        _model = model;
        _palette = palette;
        _cachedFitViewportWidthLogical = double.NaN;
    }

    public GridModel Model => _model;
    public ThemePalette Palette => _palette;

    /// <summary>Sets logical viewport height for fit-viewport row sizing (pass 0 to clear).</summary>
    public void SetViewportHeightLogical(double height) => _fitViewportHeightLogical = height;

    /// <summary>Sets logical viewport width for relative column widths (pass 0 to clear).</summary>
    public void SetViewportWidthLogical(double width) => _fitViewportWidthLogical = width;

    /// <summary>
    /// Clears every offset cache; the row-height mode and viewport sizes take effect on the next
    /// Ensure call.
    /// </summary>
    public void Invalidate()
    {
        _colOffsets = null;
        _rowOffsets = null;
        _headerRowOffsets = null;
        _rowHeaderColOffsets = null;
        _cachedFitViewportWidthLogical = double.NaN;
    }

    private bool HasRelativeColumns()
    {
        for (int c = 0; c < _model.ColumnCount; c++)
        {
            double? rw = _model.GetColumn(c)?.RelativeWidth;
            if (rw is > 0)
                return true;
        }
        return false;
    }

    private void EnsureRows()
    {
        var config = _model.Config;
        if (config.RowHeightMode == RowHeightMode.FitViewport)
        {
            _uniformRows = true;
            // The cap is forced to at least 1 so the division below can never be by zero.
            int maxFit = Math.Max(1, _model.Config.MaxVisibleRows);
            int rowCountForFit = Math.Max(0, _model.RowCount);
            // With no rows the cap is used, so an empty sheet still gets a sensible row height,
            // e.g. 300 / 10 = 30.
            int fitTargetRows = rowCountForFit > 0
                ? Math.Min(rowCountForFit, maxFit)
                : maxFit;
            fitTargetRows = Math.Max(1, fitTargetRows);

            // Viewport heights of MinExtent or less are treated as unset and fall back to the
            // palette default.
            if (_fitViewportHeightLogical > MinExtent)
            {
                _uniformRowHeight = Math.Max(MinExtent, _fitViewportHeightLogical / fitTargetRows);
                // Mouse-wheel scroll can transiently shrink the effective viewport height
                // (ExtentHeight - ViewportHeight) below the value we would normally size
                // every row against. Tiny sheets (rows < cap) then resize every row on
                // every wheel notch until the scroll fully settles. Lock the count branch
                // when count <= cap so wheel scrolling cannot feed back into row height.
                if (rowCountForFit > 1
                    && rowCountForFit <= maxFit
                    && _uniformRowHeight * rowCountForFit > _fitViewportHeightLogical + FitTolerance)
                {
                    _uniformRowHeight = Math.Max(
                        MinExtent,
                        _fitViewportHeightLogical / rowCountForFit);
                }
            }
            else
            {
                _uniformRowHeight = Math.Max(MinExtent, _palette.DefaultRowHeight);
            }
            // Uniform mode never reads _rowOffsets, and clearing it forces a rebuild if the mode
            // later turns per-row.
            _rowOffsets = null;
            return;
        }

        // The global row-height override (or the palette default) applies to every row.
        // The engine declares itself uniform so GetRowY(r) = r * h; _rowOffsets stays
        // null to avoid the per-row prefix-sum loop entirely.
        if (config.RowHeightMode == RowHeightMode.FixedDefault)
        {
            _uniformRows = true;
            _uniformRowHeight = Math.Max(MinExtent, GlobalRowHeightOverride ?? _palette.DefaultRowHeight);
            _rowOffsets = null;
            return;
        }

        // Per-row heights from the model.
        _uniformRows = false;
        var rowOffsets = _rowOffsets;
        // The cache is reused only while its length still matches the row count; height edits at
        // the same count need Invalidate.
        if (rowOffsets is not null && rowOffsets.Length == _model.RowCount + 1)
            return;

        double defaultHeight = _palette.DefaultRowHeight;
        var newOffsets = new double[_model.RowCount + 1];
        double y = 0;
        for (int r = 0; r < _model.RowCount; r++)
        {
            newOffsets[r] = y;
            // Heights come from the model row behind each view row, so sorting or filtering
            // reorders the offsets.
            int modelRow = _model.ViewToModelRow(r);
            y += Math.Max(MinExtent, _model.GetRow(modelRow)?.Height ?? defaultHeight);
        }
        newOffsets[_model.RowCount] = y;
        _rowOffsets = newOffsets;
    }

    public double GetColX(int col)
    {
        EnsureColumns();
        // Clamping lets col == ColumnCount return the right edge of the last column.
        return _colOffsets![Math.Clamp(col, 0, _model.ColumnCount)];
    }

    public double GetColWidth(int col)
    {
        EnsureColumns();
        return col < 0 || col >= _model.ColumnCount ? 0 : _colOffsets![col + 1] - _colOffsets[col];
    }

    public double TotalWidth
    {
        get
        {
            EnsureColumns();
            return _colOffsets![_model.ColumnCount];
        }
    }

    public int ColAtX(double x)
    {
        EnsureColumns();
        if (x < 0 || _model.ColumnCount == 0 || x >= _colOffsets![_model.ColumnCount])
            return -1;

        // Binary search: find c where colOffsets[c] <= x < colOffsets[c+1]
        int idx = Array.BinarySearch(_colOffsets, 0, _model.ColumnCount + 1, x);
        // A miss returns the complement of the next larger index; stepping back one gives the
        // column whose left edge is at or below x.
        if (idx < 0)
            idx = ~idx - 1;
        // Guards an exact hit on the closing offset, which is equal to the total width.
        return Math.Min(idx, _model.ColumnCount - 1);
    }

    public double GetRowY(int viewRow)
    {
        EnsureRows();
        if (_uniformRows)
            return Math.Clamp(viewRow, 0, _model.RowCount) * _uniformRowHeight;
        return _rowOffsets![Math.Clamp(viewRow, 0, _model.RowCount)];
    }

    public double GetRowHeight(int viewRow)
    {
        EnsureRows();
        if (viewRow < 0 || viewRow >= _model.RowCount)
            return 0;
        return _uniformRows
            ? _uniformRowHeight
            : _rowOffsets![viewRow + 1] - _rowOffsets[viewRow];
    }

    public double TotalHeight
    {
        get
        {
            EnsureRows();
            return _uniformRows
                ? _model.RowCount * _uniformRowHeight
                : _rowOffsets![_model.RowCount];
        }
    }

    public int RowAtY(double y)
    {
        EnsureRows();
        if (y < 0 || _model.RowCount == 0)
            return -1;

        if (_uniformRows)
        {
            // Truncation is floor here because y is non-negative; e.g. y 45 at height 20 gives row
            // 2.
            int idxU = (int)(y / _uniformRowHeight);
            if (idxU >= _model.RowCount)
                return -1;
            return idxU;
        }

        if (y >= _rowOffsets![_model.RowCount])
            return -1;

        // Binary search: find r where rowOffsets[r] <= y < rowOffsets[r+1]
        int idx = Array.BinarySearch(_rowOffsets!, 0, _model.RowCount + 1, y);
        if (idx < 0)
            idx = ~idx - 1;
        return Math.Min(idx, _model.RowCount - 1);
    }

    // Header row/col offset caches — separate lifecycle from cell rows/cols.
    private void EnsureHeaderRows()
    {
        // Header caches are not tied to the row-height mode; only a change in header row count
        // rebuilds them.
        var offsets = _headerRowOffsets;
        int count = _model.ColumnHeaderRows;

        if (offsets is not null && offsets.Length == count + 1)
        {
            return;
        }

        var newOffsets = new double[count + 1];
        double y = 0;
        for (int h = 0; h < count; h++)
        {
            newOffsets[h] = y;
            y += GetHeaderRowHeight(h);
        }
        newOffsets[count] = y;
        _headerRowOffsets = newOffsets;
    }

    private void EnsureRowHeaderCols()
    {
        var offsets = _rowHeaderColOffsets;
        int count = _model.RowHeaderColumns;

        if (offsets is not null && offsets.Length == count + 1)
        {
            return;
        }

        var newOffsets = new double[count + 1];
        double x = 0;
        for (int c = 0; c < count; c++)
        {
            newOffsets[c] = x;
            x += GetRowHeaderColWidth(c);
        }
        newOffsets[count] = x;
        _rowHeaderColOffsets = newOffsets;
    }

    /// <summary>Returns effective header row height — model override or palette default.</summary>
    public double GetHeaderRowHeight(int headerRow)
    {
        if (headerRow < 0 || headerRow >= _model.ColumnHeaderRows)
        {
            // Out-of-range header rows return the palette height without the MinExtent floor.
            return _palette.HeaderRowHeight;
        }

        return Math.Max(
            MinExtent,
            _model.ColumnHeaderRowHeights.GetValueOrDefault(headerRow, _palette.HeaderRowHeight)
        );
    }

    /// <summary>Returns effective row header column width — model override or palette default.</summary>
    public double GetRowHeaderColWidth(int headerCol)
    {
        if (headerCol < 0 || headerCol >= _model.RowHeaderColumns)
        {
            return _palette.RowHeaderWidth;
        }

        return Math.Max(
            MinExtent,
            _model.RowHeaderColumnWidths.GetValueOrDefault(headerCol, _palette.RowHeaderWidth)
        );
    }

    /// <summary>Total column-header height (header panel height).</summary>
    public double HeaderHeight
    {
        get
        {
            EnsureHeaderRows();
            return _headerRowOffsets![_model.ColumnHeaderRows];
        }
    }

    /// <summary>Y of the top edge of <paramref name="headerRow"/> inside the header panel.</summary>
    public double HeaderRowY(int headerRow)
    {
        EnsureHeaderRows();
        if (headerRow <= 0)
        {
            return 0;
        }

        return _headerRowOffsets![Math.Min(headerRow, _model.ColumnHeaderRows)];
    }

    /// <summary>Sum of header-row heights for a setup span starting at <paramref name="headerRow"/>.</summary>
    public double GetHeaderRowsSpanHeight(int headerRow, int span)
    {
        EnsureHeaderRows();
        // The end is clamped but headerRow is not, so a negative or oversized start indexes
        // outside the array.
        int end = Math.Min(headerRow + span, _model.ColumnHeaderRows);
        return _headerRowOffsets![end] - _headerRowOffsets[headerRow];
    }

    /// <summary>Returns the index of the column header row containing <paramref name="y"/>.</summary>
    public int HeaderRowAtY(double y)
    {
        EnsureHeaderRows();
        // Returns 0 rather than -1 even with no header rows or above the panel, so callers always
        // get a usable index.
        if (_model.ColumnHeaderRows == 0)
        {
            return 0;
        }

        if (y < 0)
        {
            return 0;
        }

        // Points below the header band snap to the last header row.
        if (y >= _headerRowOffsets![_model.ColumnHeaderRows])
        {
            return _model.ColumnHeaderRows - 1;
        }

        int idx = Array.BinarySearch(_headerRowOffsets, 0, _model.ColumnHeaderRows + 1, y);
        if (idx < 0)
        {
            idx = ~idx - 1;
        }
        return Math.Min(idx, _model.ColumnHeaderRows - 1);
    }

    /// <summary>Total row-header column band width (row header panel width).</summary>
    public double RowHeaderTotalWidth
    {
        get
        {
            EnsureRowHeaderCols();
            return _rowHeaderColOffsets![_model.RowHeaderColumns];
        }
    }

    /// <summary>X of the left edge of <paramref name="headerCol"/> inside the row header panel.</summary>
    public double RowHeaderColX(int headerCol)
    {
        EnsureRowHeaderCols();
        if (headerCol <= 0)
        {
            return 0;
        }

        return _rowHeaderColOffsets![Math.Min(headerCol, _model.RowHeaderColumns)];
    }

    /// <summary>Sum of row-header column widths for a setup span.</summary>
    public double GetRowHeaderColsSpanWidth(int headerCol, int span)
    {
        EnsureRowHeaderCols();
        int end = Math.Min(headerCol + span, _model.RowHeaderColumns);
        return _rowHeaderColOffsets![end] - _rowHeaderColOffsets[headerCol];
    }

    /// <summary>Returns the index of the row-header column containing <paramref name="x"/>.</summary>
    public int RowHeaderColAtX(double x)
    {
        EnsureRowHeaderCols();
        if (_model.RowHeaderColumns == 0)
        {
            return 0;
        }

        if (x < 0)
        {
            return 0;
        }

        if (x >= _rowHeaderColOffsets![_model.RowHeaderColumns])
        {
            return _model.RowHeaderColumns - 1;
        }

        int idx = Array.BinarySearch(_rowHeaderColOffsets, 0, _model.RowHeaderColumns + 1, x);
        if (idx < 0)
        {
            idx = ~idx - 1;
        }
        return Math.Min(idx, _model.RowHeaderColumns - 1);
    }

    public (int FirstRow, int LastRow, int FirstCol, int LastCol) GetVisibleRange(
        double scrollX, double scrollY,
        double viewWidth, double viewHeight)
    {
        // (0, -1) is an empty range, so loops from first to last run zero times.
        if (_model.RowCount == 0 || _model.ColumnCount == 0)
            return (0, -1, 0, -1);

        // Warm both offset caches before hit-testing.
        EnsureColumns();
        EnsureRows();

        // Column range (binary search on x)
        int firstCol = Math.Max(0, ColAtXOrClamp(scrollX));
        int lastCol = ColAtXOrClamp(scrollX + viewWidth);
        // The clamp helper only gives -1 when x is negative; this keeps lastCol valid for that
        // case.
        if (lastCol < 0) lastCol = _model.ColumnCount - 1;

        int firstRow;
        int lastRow;

        // Uniform-mode O(1) fast path.  Every row has exactly _uniformRowHeight pixels,
        // so the visible row range follows directly from scroll geometry without binary search.
        if (_uniformRows && _uniformRowHeight > UniformRowEpsilon)
        {
            // Negative scroll offsets count as 0 so the first row never drops below row 0.
            double firstRowF = Math.Max(0, scrollY) / _uniformRowHeight;
            double visibleHeightF = Math.Max(0, viewHeight);
            double viewBottomF = Math.Max(0, scrollY) + visibleHeightF;

            // The small epsilon makes a quotient like 2.9999999999 land on row 3 instead of row 2.
            firstRow = Math.Clamp((int)Math.Floor(firstRowF + FloorEpsilon), 0, _model.RowCount - 1);
            // Moving the bottom edge up by an epsilon leaves out a row that begins exactly at the
            // bottom of the view; e.g. bottom 100 at height 20 gives row 4, not 5.
            lastRow = Math.Clamp(
                (int)Math.Floor((viewBottomF - UniformRowEpsilon) / _uniformRowHeight),
                0,
                _model.RowCount - 1
            );
            // A zero-height view still reports one row.
            if (lastRow < firstRow)
            {
                lastRow = firstRow;
            }
            return (firstRow, lastRow, firstCol, Math.Min(lastCol, _model.ColumnCount - 1));
        }

        // Row range (binary search on y)
        firstRow = Math.Max(0, RowAtYOrClamp(scrollY));
        lastRow = RowAtYOrClamp(scrollY + viewHeight);
        if (lastRow < 0) lastRow = _model.RowCount - 1;
        lastRow = Math.Min(lastRow, _model.RowCount - 1);
        if (lastRow < firstRow)
            lastRow = firstRow;

        return (firstRow, lastRow, firstCol, Math.Min(lastCol, _model.ColumnCount - 1));
    }

    /// <summary>Like RowAtY but returns last row when y is beyond total height.</summary>
    public int RowAtYOrClamp(double y)
    {
        if (_model.RowCount == 0)
            return 0;
        int row = RowAtY(Math.Max(0, y));
        if (row >= 0)
            return row;
        // A miss below the total height goes to the last row; any other miss goes to row 0.
        return y >= TotalHeight ? _model.RowCount - 1 : 0;
    }

    /// <summary>Like ColAtX but returns last column when x is beyond total width.</summary>
    public int ColAtXOrClamp(double x)
    {
        if (_model.ColumnCount == 0)
            return 0;
        int col = ColAtX(Math.Max(0, x));
        if (col >= 0)
            return col;
        return x >= TotalWidth ? _model.ColumnCount - 1 : 0;
    }

    /// <summary>Returns the view-space bounds of a cell at (viewRow, col).</summary>
    public Rect GetCellRect(int viewRow, int col) => new(
        GetColX(col), GetRowY(viewRow),
        GetColWidth(col), GetRowHeight(viewRow));

    /// <summary>
    /// Width and height run from the top-left cell to the far edge of the bottom-right cell, so the
    /// inclusive Right and Bottom are counted in full.
    /// </summary>
    public Rect GetRangeRect(GridRange range) => new(
        GetColX(range.Left), GetRowY(range.Top),
        GetColX(range.Right) + GetColWidth(range.Right) - GetColX(range.Left),
        GetRowY(range.Bottom) + GetRowHeight(range.Bottom) - GetRowY(range.Top));

    /// <summary>
    /// Returns the effective "bounding rect" and the covering range (if any) for a cell.
    /// For a cell that is part of a <see cref="MergedRange"/>, the rect spans the whole
    /// merged region in view coordinates, the top-left view coordinates of the covering
    /// range are returned so callers can anchor an editor, and the range itself is returned.
    /// For a cell that is <b>not</b> part of a <see cref="MergedRange"/>, the single-cell rect is returned with
    /// <c>(viewRow, col, null)</c> so callers do not need to branch on containment.
    /// </summary>
    public (Rect rect, int anchorViewRow, int anchorCol, MergedRange? range) GetEffectiveCellRect(int viewRow, int col)
    {
        int modelRow = _model.ViewToModelRow(viewRow);
        var range = _model.GetMergeAt(modelRow, col);
        // A merge whose view range cannot be resolved falls back to the single-cell rect.
        if (range.HasValue && _model.TryGetMergeViewRange(range.Value, out var viewRange))
        {
            // The anchor row is in view space, but the anchor column comes from the range itself,
            // since columns are not remapped.
            return (
                GetRangeRect(viewRange),
                viewRange.Top,
                range.Value.Column,
                range
            );
        }
        return (GetCellRect(viewRow, col), viewRow, col, null);
    }
}
