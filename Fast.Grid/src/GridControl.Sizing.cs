/*
 * Sizes row-header columns, body columns and rows to fit their content, measuring through each
 * value's viewer or the text cache and keeping the largest result plus padding. Rows and columns
 * are measured in a window around the visible area rather than across the whole sheet, while a
 * row's height is measured over every column. Merged cells contribute only through their anchor,
 * with the size split across the span. Results are rounded up and clamped, then written to the
 * model, or to the engine's global row height override in Freeze mode. The engine is then
 * invalidated and the grid refreshed, and batch calls measure everything before writing inside a
 * BeginUpdate/EndUpdate pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Fast.Grid.ColorPicker;
using Fast.Grid.Viewers;
using Fast.Model;

namespace Fast.Grid;

public partial class GridControl
{
    #region AutoFit
    /// <summary>
    /// Auto-fit a row-header column's width to fit its visible header texts
    /// and row numbers, then re-lay-out.
    /// </summary>
    public void AutoFitRowHeaderColumn(int headerCol)
    {
        // An out-of-range header column is ignored without error.
        if (headerCol < 0 || headerCol >= Model.RowHeaderColumns)
            return;

        // A 12-unit floor, so a column whose headers are all empty still keeps a usable width.
        double desired = 12;

        // Passing RowCount as the cap widens the window but does not always cover every row; see
        // VisibleRowWindow.
        var (firstRow, lastRow) = VisibleRowWindow(Model.RowCount);
        for (int row = firstRow; row <= lastRow; row++)
        {
            // The loop runs over view rows, while the model's lookups take model rows.
            int modelRow = Model.ViewToModelRow(row);
            // Where a row-header merge covers this cell, it is measured only when its Item2 equals
            // headerCol, and every other column it covers is skipped.
            if (Model.GetRowHeaderMergeAt(modelRow, headerCol) is { } headerMerge
                && headerMerge.Item2 != headerCol)
                continue;

            // Number cells are measured by the RowNumber viewer and reserve no swatch inset, hence
            // the final 0.
            if (Model.IsRowHeaderNumberCell(headerCol, modelRow))
            {
                Model.RowHeaderCells.TryGetValue((modelRow, headerCol), out var numberDef);
                var numberContext = CreateRowHeaderNumberContext(row, numberDef?.Style);
                var numberSize = Registry.ResolveViewer(typeof(RowNumber), numberContext.Value)
                    .MeasureContent(numberContext);
                // An empty measurement leaves the width unchanged.
                if (!numberSize.IsEmpty)
                    desired = Math.Max(
                        desired,
                        TextRenderCache.AutoFitRowHeaderWidth(numberSize.Width, numberContext.PaddingX, 0));

                continue;
            }

            var headerText = Model.GetRowHeaderText(modelRow, headerCol);
            if (string.IsNullOrEmpty(headerText))
                continue;

            Model.RowHeaderCells.TryGetValue((modelRow, headerCol), out var def);
            var headerContext = CreateHeaderRenderContext(def?.Style, boldByDefault: true);
            // An infinite width and no wrapping measure the header text as a single line.
            var textSize = TextCache.MeasureRotated(
                headerText,
                headerContext.Typeface,
                headerContext.FontSize,
                headerContext.Rotation,
                false,
                double.PositiveInfinity);

            if (!textSize.IsEmpty)
            {
                // Adds room for an identity-color swatch when the header shows one.
                double swatchInset = IdentityColorPaint.HeaderSwatchWidthInset(headerContext);
                desired = Math.Max(
                    desired,
                    TextRenderCache.AutoFitRowHeaderWidth(textSize.Width, headerContext.PaddingX, swatchInset));
            }
        }

        // The width is rounded up to whole units, and the engine is invalidated before the refresh
        // so the new layout is used.
        Model.SetRowHeaderColumnWidth(headerCol, Math.Ceiling(desired));
        Engine.Invalidate();
        Refresh();
    }

    /// <summary>
    /// Auto-fit a column's width to fit its header + visible cells (computed
    /// from the host's active FontSize / padding) and re-lay-out.
    /// </summary>
    public void AutoFitColumn(int col, bool refresh = true)
    {
        // An out-of-range column is ignored without error.
        if (col < 0 || col >= Model.ColumnCount)
            return;

        double desired = MeasureAutoFitColumnWidth(col);
        // A single column always broadcasts, so its whole shared width group takes the new width.
        ApplyColumnAutoFitWidth(col, desired, true);
        if (refresh) { Engine.Invalidate(); Refresh(); }
    }

    /// <summary>
    /// Auto-fit several columns (each by its own header + cells). A column that
    /// shares a width group with another listed column is sized on its own.
    /// </summary>
    public void AutoFitColumns(IEnumerable<int> cols)
    {
        // Filters out invalid indexes, drops duplicates and sorts, so an empty or all-invalid
        // input does nothing.
        var list = cols.Where(c => c >= 0 && c < Model.ColumnCount)
                       .Distinct().OrderBy(c => c).ToList();
        if (list.Count == 0)
            return;

        // Every width is measured before any is written, so no measurement sees a width set
        // earlier in the same call.
        var desired = new Dictionary<int, double>();
        foreach (var c in list)
            desired[c] = MeasureAutoFitColumnWidth(c);

        // EndUpdate sits in finally, so the batch is closed even if applying a width throws.
        Model.BeginUpdate();
        try
        {
            foreach (var (c, w) in desired)
            {
                // Broadcasting is suppressed when another listed column shares c's group. For
                // example, if columns 2 and 5 share a group, the list {2, 5} sizes each alone,
                // while {2} alone sets the whole group.
                bool broadcast = !list.Any(o => o != c && Model.GetSharedGroupColumns(c).Contains(o));
                ApplyColumnAutoFitWidth(c, w, broadcast);
            }
        }
        finally { Model.EndUpdate(); }

        Engine.Invalidate();
        Refresh();
    }

    private void ApplyColumnAutoFitWidth(int col, double width, bool broadcastSharedGroup)
    {
        // At least 8 units wide, rounded up.
        width = Math.Max(8, Math.Ceiling(width));
        if (broadcastSharedGroup)
            Model.SetColumnWidth(col, width);
        else
        {
            // Writes the column directly instead of broadcasting, and clears RelativeWidth so only
            // the absolute width is set.
            var column = Model.GetOrCreateColumn(col);
            column.Width = width;
            column.RelativeWidth = null;
        }
    }

    private double MeasureAutoFitColumnWidth(int col)
    {
        // Same 12-unit floor as the row-header fit.
        double desired = 12;

        for (int hr = 0; hr < Model.ColumnHeaderRows; hr++)
        {
            // A header merge is measured only at its top-left anchor; other cells it covers are
            // skipped.
            if (Model.GetColumnHeaderMergeAt(hr, col) is { } mergeAtHeader
                && (mergeAtHeader.headerRow != hr || mergeAtHeader.leftCol != col))
                continue;

            Model.ColumnHeaderCells.TryGetValue((hr, col), out var def);
            // The cell's own header style is combined with the column's HeaderStyle before
            // measuring.
            var style = CellStyle.Merge(def?.Style, Model.GetColumn(col)?.HeaderStyle);

            // A header with an explicit value is measured by its value's viewer, not as plain
            // text, starting from a non-bold header context.
            if (def?.Value is not null)
            {
                var ctx = CreateHeaderRenderContext(style, boldByDefault: false) with
                {
                    Value = def.Value,
                    ValueType = def.Value.GetType(),
                    Style = style,
                    Column = col,
                };

                var size = Registry.ResolveViewer(ctx.ValueType, ctx.Value)
                    .MeasureContent(ctx);
                if (!size.IsEmpty)
                    desired = Math.Max(desired, size.Width + 2 * Palette.CellPaddingX);

                continue;
            }

            // Without a value, the header's text is measured instead.
            var headerText = Model.GetColumnHeaderText(hr, col);
            if (string.IsNullOrEmpty(headerText))
                continue;

            var renderContext = CreateHeaderRenderContext(style, boldByDefault: true);
            // Wrapping follows the style, against a 10000-unit limit.
            var size2 = TextCache.MeasureRotated(
                headerText,
                renderContext.Typeface,
                renderContext.FontSize,
                style?.Rotation ?? 0,
                style?.WrapText ?? false,
                10000);

            if (!size2.IsEmpty)
            {
                // When the column has sort info, 16 units are reserved for the sort indicator.
                double sort = Model.GetSortInfo(col) is not null ? 16 : 0;
                desired = Math.Max(
                    desired,
                    TextRenderCache.AutoFitColumnWidth(
                        size2, renderContext.PaddingX, sort));
            }
        }

        // Caps the window at 2000 rows: with 40 rows visible, it reaches up to 980 rows above and
        // below, clamped to the sheet.
        var (firstRow, lastRow) = VisibleRowWindow(2000);
        for (int row = firstRow; row <= lastRow; row++)
        {
            int modelRow = Model.ViewToModelRow(row);
            // A merge spanning only rows falls through and the cell is measured on its own.
            if (Model.GetMergeAt(modelRow, col) is { } merge)
            {
                if (merge.ColSpan > 1)
                {
                    // Columns inside the span other than its left column are skipped; the anchor
                    // column measures the merged value.
                    if (merge.Column != col && col > merge.Column && col < merge.Column + merge.ColSpan)
                        continue;

                    var mergeValue = Model.GetCellValue(merge.Row, merge.Column);
                    if (mergeValue is null)
                        continue;

                    var mergeStyle = Model.GetCellStyle(merge.Row, merge.Column);
                    int mergeViewRow = Model.ModelToViewRow(merge.Row);
                    var mergeContext = CreateRenderContext(
                        merge.Row, merge.Column, mergeStyle, mergeValue, mergeViewRow);

                    var size = Registry.ResolveViewer(mergeContext.ValueType, mergeValue)
                        .MeasureContent(mergeContext);
                    if (size.IsEmpty) continue;

                    var rotated = TextRenderCache.RotatedBounds(size, mergeStyle?.Rotation ?? 0);
                    // Adds padding on both sides plus the comfort margin to the rotated content
                    // width.
                    double width = rotated.Width + 2 * Palette.CellPaddingX + TextRenderCache.AutoFitComfort;
                    // Distribute width across the spanned columns so a narrow
                    // column doesn't expand far beyond its actual share.
                    double share = 1.0 / merge.ColSpan;
                    // For example, a 300-unit merged value spanning 3 columns asks only 100 units
                    // of this column.
                    desired = Math.Max(desired, width * share);
                    continue;
                }
            }

            var value = Model.GetCellValue(modelRow, col);
            if (value is null)
                continue;

            var style2 = Model.GetCellStyle(modelRow, col);
            // Passes the known view row so it is not mapped again from the model row.
            var context = CreateRenderContext(modelRow, col, style2, value, row);

            var size2 = Registry.ResolveViewer(context.ValueType, value)
                .MeasureContent(context);
            if (!size2.IsEmpty)
            {
                var rotated2 = TextRenderCache.RotatedBounds(size2, style2?.Rotation ?? 0);
                desired = Math.Max(
                    desired,
                    rotated2.Width + 2 * Palette.CellPaddingX + TextRenderCache.AutoFitComfort);
            }
        }

        return desired;
    }

    /// <summary>
    /// Auto-fit a row's height to fit its rendered cells (at the active padding
    /// + zoom), clamped to Palette.MinRowHeight.
    /// </summary>
    public void AutoFitRow(int viewRow, bool refresh = true)
    {
        // An out-of-range view row is ignored without error.
        if (viewRow < 0 || viewRow >= Model.RowCount)
            return;

        double desired = MeasureAutoFitRowHeight(viewRow);
        ApplyRowAutoFitHeight(viewRow, desired);
        if (refresh) { Engine.Invalidate(); Refresh(); }
    }

    public void AutoFitRows(IEnumerable<int> viewRows)
    {
        var list = viewRows.Where(r => r >= 0 && r < Model.RowCount)
                           .Distinct().OrderBy(r => r).ToList();
        if (list.Count == 0)
            return;

        // In Freeze mode, all rows share one engine override, set to the tallest measured row
        // rounded up. Each measurement already starts at MinRowHeight, so the result is never
        // below it.
        if (Model.Config.RowHeightMode == RowHeightMode.Freeze)
        {
            double max = list.Max(MeasureAutoFitRowHeight);
            Engine.GlobalRowHeightOverride = Math.Ceiling(max);
            Engine.Invalidate();
            Refresh();
            return;
        }

        // As with columns, every height is measured before any is written, inside one update
        // batch.
        var desired = new Dictionary<int, double>();
        foreach (int r in list)
            desired[r] = MeasureAutoFitRowHeight(r);

        Model.BeginUpdate();
        try
        {
            foreach (var (r, h) in desired)
                ApplyRowAutoFitHeight(r, h);
        }
        finally { Model.EndUpdate(); }

        Engine.Invalidate();
        Refresh();
    }

    private void ApplyRowAutoFitHeight(int viewRow, double height)
    {
        // Rounded up and never below the palette's minimum row height.
        height = Math.Max(Palette.MinRowHeight, Math.Ceiling(height));
        // In Freeze mode, this sets the height of every row, not just viewRow.
        if (Model.Config.RowHeightMode == RowHeightMode.Freeze)
            Engine.GlobalRowHeightOverride = height;
        else
            Model.SetRowHeight(Model.ViewToModelRow(viewRow), height);
    }

    private double MeasureAutoFitRowHeight(int viewRow)
    {
        // An out-of-range row measures as the minimum height.
        if (viewRow < 0 || viewRow >= Model.RowCount)
            return Palette.MinRowHeight;

        int modelRow = Model.ViewToModelRow(viewRow);
        double desired = Palette.MinRowHeight;

        // Every column is measured, not just those in view.
        for (int col = 0; col < Model.ColumnCount; col++)
        {
            // A merge spanning rows splits its height evenly: for example, 90 units over 3 rows
            // asks 30 of this row. A merge spanning only columns falls through to this row's own
            // cell.
            if (Model.GetMergeAt(modelRow, col) is { } merge && merge.RowSpan > 1)
            {
                var mergeValue = Model.GetCellValue(merge.Row, merge.Column);
                if (mergeValue is null)
                    continue;

                var mergeStyle = Model.GetCellStyle(merge.Row, merge.Column);
                int mergeViewRow = Model.ModelToViewRow(merge.Row);
                var mergeContext = CreateRenderContext(merge.Row, merge.Column, mergeStyle, mergeValue, mergeViewRow);

                var size = Registry.ResolveViewer(mergeContext.ValueType, mergeValue)
                    .MeasureContent(mergeContext);
                if (size.IsEmpty) continue;

                var rotated = TextRenderCache.RotatedBounds(size, mergeStyle?.Rotation ?? 0);
                double height = rotated.Height + 2 * Palette.CellPaddingY + TextRenderCache.AutoFitComfort;
                desired = Math.Max(desired, height / merge.RowSpan);
                continue;
            }

            var value = Model.GetCellValue(modelRow, col);
            if (value is null)
                continue;

            var style = Model.GetCellStyle(modelRow, col);
            var context = CreateRenderContext(modelRow, col, style, value, viewRow);
            var size2 = Registry.ResolveViewer(context.ValueType, value)
                .MeasureContent(context);
            if (!size2.IsEmpty)
            {
                var rotated2 = TextRenderCache.RotatedBounds(size2, style?.Rotation ?? 0);
                desired = Math.Max(desired, rotated2.Height + 2 * Palette.CellPaddingY + TextRenderCache.AutoFitComfort);
            }
        }

        return desired;
    }

    /// <summary>
    /// Widens the visible row range by an equal pad on each side until it holds about cap rows,
    /// then clamps to the sheet. For example, with rows 100 to 119 visible, 1000 rows and cap 1000:
    /// pad = (1000 - 20) / 2 = 490, giving rows 0 to 609.
    /// </summary>
    private (int firstRow, int lastRow) VisibleRowWindow(int cap)
    {
        var (w, h) = BodyViewportLogical();
        var (firstRow, lastRow, _, _) = Engine.GetVisibleRange(
            ScrollX, ScrollY, w, h);

        // When the visible range already holds cap rows or more, the pad is 0 and the window is
        // just the visible range.
        int pad = Math.Max(0, cap - (lastRow - firstRow + 1)) / 2;
        return (
            Math.Max(0, firstRow - pad),
            Math.Min(Model.RowCount - 1, lastRow + pad));
    }

    /// <summary>
    /// Column version of VisibleRowWindow, with the same padding and clamping against ColumnCount.
    /// </summary>
    private (int firstCol, int lastCol) VisibleColWindow(int cap)
    {
        var (w, h) = BodyViewportLogical();
        var (_, _, firstCol, lastCol) = Engine.GetVisibleRange(
            ScrollX, ScrollY, w, h);

        int pad = Math.Max(0, cap - (lastCol - firstCol + 1)) / 2;
        return (
            Math.Max(0, firstCol - pad),
            Math.Min(Model.ColumnCount - 1, lastCol + pad));
    }

    #endregion

    /// <summary>
    /// Holds the starting state of a divider drag: its kind and boundary, the starting offset, size
    /// and pointer position, plus index and size arrays for pro-rata resizing. AnchorIndex defaults
    /// to -1 and StartScroll to 0 when not given.
    /// </summary>
    private sealed record ResizeDrag(
        DividerKind Kind,
        int Boundary,
        double StartOffset,
        double StartSize,
        int[] ProRataIndices,
        double[] ProRataSizes,
        Point StartPoint,
        int AnchorIndex = -1,
        double StartScroll = 0);
}
