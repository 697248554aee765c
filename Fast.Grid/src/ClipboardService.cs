using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Fast.ColorPicker;
using Fast.Model;

namespace Fast.Grid;

public static class ClipboardService
{
    public static void Copy(GridControl grid, bool includeHeaders)
    {
        // Host override always wins, image or text.
        if (grid.CopyOverride?.Invoke(grid, includeHeaders) == true)
            return;

        CopyText(grid, includeHeaders);
    }

    /// <summary>Plain TSV copy used for ordinary text-range copy and the default Copy path; false
    /// when the clipboard refused the text.</summary>
    private static bool CopyText(GridControl grid, bool includeHeaders)
    {
        var tb = grid.TextBlock;
        if (tb != null)
        {
            try
            {
                // With a text block active, the block's text replaces the cell TSV entirely and
                // the selection ranges are ignored. Clipboard failures are swallowed, so a copy
                // can silently do nothing.
                System.Windows.Clipboard.SetText(TextBlockLayout.BuildClipboardText(grid, tb));
            }
            catch { return false; }
            return true;
        }

        var model = grid.Model;
        var ranges = grid.Selection.Ranges;
        var sb = new System.Text.StringBuilder();
        for (int ri = 0; ri < ranges.Count; ri++)
        {
            // Multiple ranges are separated by one blank line. Headers are written only above the
            // first range.
            if (ri > 0)
                sb.AppendLine();
            AppendRange(sb, grid, model, ranges[ri], includeHeaders && ri == 0);
        }
        try
        {
            System.Windows.Clipboard.SetText(sb.ToString());
        }
        catch { return false; }
        return true;
    }

    public static void CopyAsImage(GridControl grid)
    {
        // Host override always wins.
        if (grid.CopyAsImageOverride?.Invoke(grid) == true)
            return;

        var ranges = grid.Selection.Ranges;
        if (ranges.Count == 0)
            return;

        // Scroll the last range's top-left cell into view before grabbing pixels.
        grid.EnsureVisible(new CellRef(ranges[^1].Top, ranges[^1].Left));

        var parts = new List<(GridRange range, BitmapSource bitmap)>(ranges.Count);
        // Hides selection chrome during capture. The finally block restores it and repaints even
        // when capture returns early or throws.
        grid.SuppressCopyChrome = true;
        try
        {
            grid.Refresh();
            grid.UpdateLayout();
            grid.Viewport.InvalidateFull();
            grid.EditorLayer.InvalidateVisual();
            // A no-op dispatched at Render priority waits for the pending render pass, so the
            // captured pixels reflect the invalidations above.
            grid.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);

            // Each range is cropped independently from a single captured surface; multiple
            // crops are stitched together afterwards (grouped by shared rows).
            var surface = CaptureSurface(grid);
            if (surface is null)
                return;

            var dpi = VisualTreeHelper.GetDpi(grid.Viewport);
            foreach (var range in ranges)
            {
                var cropPx = TryGetCropPixels(grid, range, dpi, surface.PixelWidth, surface.PixelHeight);
                // Ranges that are entirely off-screen produce no crop and are left out of the
                // image without an error.
                if (cropPx is null)
                    continue;
                var cropped = new CroppedBitmap(surface, cropPx.Value);
                cropped.Freeze();
                parts.Add((range, cropped));
            }
        }
        finally
        {
            grid.SuppressCopyChrome = false;
            grid.Refresh();
        }

        if (parts.Count == 0)
            return;

        // Single range: paste the crop directly.
        BitmapSource output = parts.Count == 1 ? parts[0].bitmap : ComposeByGrid(parts);

        SetClipboardBitmap(output);
    }

    /// <summary>
    /// Crop each cell in <paramref name="cells"/> out of a single captured viewport surface,
    /// keeping the surface's DPI. The returned dictionary is keyed by <c>(modelRow, col)</c>;
    /// cells whose rectangle is not on screen are left out.
    /// </summary>
    public static Dictionary<(int, int), BitmapSource?> CaptureCellBitmaps(
        GridControl grid,
        IReadOnlyList<(int modelRow, int col)> cells,
        out double pixelsPerDip)
    {
        var result = new Dictionary<(int, int), BitmapSource?>();
        pixelsPerDip = 1.0;
        if (cells.Count == 0)
            return result;

        // Scroll the control so the first cell is on-screen; the captured surface only
        // contains what is currently in the viewport.
        grid.EnsureVisible(new CellRef(grid.Model.ModelToViewRow(cells[0].modelRow), cells[0].col));

        grid.SuppressCopyChrome = true;
        try
        {
            grid.Refresh();
            grid.UpdateLayout();
            grid.Viewport.InvalidateFull();
            grid.EditorLayer.InvalidateVisual();
            grid.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);

            var surface = CaptureSurface(grid);
            if (surface is null)
                return result;

            var dpi = VisualTreeHelper.GetDpi(grid.Viewport);
            // A zero or negative PixelsPerDip is treated as 1 so callers never divide by zero when
            // scaling back.
            pixelsPerDip = dpi.PixelsPerDip > 0 ? dpi.PixelsPerDip : 1.0;

            foreach (var (modelRow, col) in cells)
            {
                // The surface shows view rows; a sorted view puts the model row elsewhere.
                var range = GridRange.Single(new CellRef(grid.Model.ModelToViewRow(modelRow), col));
                var cropPx = TryGetCropPixels(grid, range, dpi, surface.PixelWidth, surface.PixelHeight);
                if (cropPx is null)
                    continue;

                var cropped = new CroppedBitmap(surface, cropPx.Value);
                cropped.Freeze();
                result[(modelRow, col)] = cropped;
            }
        }
        finally
        {
            grid.SuppressCopyChrome = false;
            grid.Refresh();
        }

        return result;
    }

    /// <summary>
    /// Write <paramref name="image"/> to the system clipboard.
    /// <para>
    /// When <see cref="Clipboard.SetImage"/> fails, fall back to a <see cref="DataObject"/>
    /// carrying the same image and a raw PNG stream.
    /// </para>
    /// </summary>
    public static void SetClipboardBitmap(BitmapSource image)
    {
        // The image is copied into a fresh Pbgra32 buffer before setting it, so a CroppedBitmap
        // over a shared surface is never handed to the clipboard directly.
        var fresh = ToWriteableBitmap(image);
        fresh.Freeze();

        try
        {
            System.Windows.Clipboard.SetImage(fresh);
            return;
        }
        catch { }

        try
        {
            var obj = new DataObject();
            obj.SetImage(fresh);

            // Add a raw PNG entry for receivers that prefer PNG.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(fresh));
            var stream = new System.IO.MemoryStream();
            encoder.Save(stream);
            // The stream is rewound so the receiver reads the PNG from the first byte. It is not
            // disposed, because the clipboard still holds it.
            stream.Position = 0;

            obj.SetData("PNG", stream, autoConvert: false);
            System.Windows.Clipboard.SetDataObject(obj, copy: true);
        }
        catch { }
    }

    /// <summary>
    /// Normalise any <see cref="BitmapSource"/> (e.g. a <see cref="CroppedBitmap"/>) into a
    /// <see cref="WriteableBitmap"/> in <c>Pbgra32</c> format with the source's DPI preserved
    /// (96 when the source reports none), by copying the pixels into a fresh buffer.
    /// </summary>
    private static WriteableBitmap ToWriteableBitmap(BitmapSource source)
    {
        var converted = source.Format == PixelFormats.Pbgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Pbgra32, destinationPalette: null, alphaThreshold: 0.0);

        int width = converted.PixelWidth;
        int height = converted.PixelHeight;
        double dpiX = converted.DpiX > 0 ? converted.DpiX : 96.0;
        double dpiY = converted.DpiY > 0 ? converted.DpiY : 96.0;

        var dest = new WriteableBitmap(width, height, dpiX, dpiY, PixelFormats.Pbgra32, palette: null);
        // Four bytes per pixel for Pbgra32, with no padding. For example, a width of 100 gives a
        // stride of 400.
        int stride = width * 4;
        var buffer = new byte[stride * height];
        converted.CopyPixels(buffer, stride, 0);
        dest.WritePixels(new Int32Rect(0, 0, width, height), buffer, stride, 0);
        return dest;
    }

    /// <summary>
    /// Compose the per-range bitmaps into a single image that matches the ranges' relative
    /// layout in the table.  Ranges that share a Top row collapse into a single horizontal
    /// stack with small gaps; those stacks are then stacked vertically.
    /// </summary>
    private static BitmapSource ComposeByGrid(IReadOnlyList<(GridRange range, BitmapSource bitmap)> parts)
    {
        // Group by top row, order each group by column
        var grouped = parts
            .GroupBy(p => p.range.Top)
            .OrderBy(g => g.Key)
            .Select(g => g.OrderBy(p => p.range.Left).Select(p => p.bitmap).ToList())
            .ToList();

        // Each row-group composes horizontally with a small gap; the rows themselves then
        // stack vertically.
        var rowStrips = new List<BitmapSource>(grouped.Count);
        foreach (var row in grouped)
            rowStrips.Add(row.Count == 1 ? row[0] : StackHorizontally(row, gap: 8));

        return rowStrips.Count == 1 ? rowStrips[0] : StackVertically(rowStrips, gap: 8);
    }

    private static BitmapSource StackHorizontally(IReadOnlyList<BitmapSource> parts, int gap)
    {
        // Total width is the parts' widths plus a gap between each pair. Three parts of 50 px with
        // a gap of 8 give 166 px.
        int width = parts.Sum(p => p.PixelWidth) + gap * (parts.Count - 1);
        int height = parts.Max(p => p.PixelHeight);
        // The output uses the first part's DPI. Every part comes from the same captured surface,
        // so they share it.
        double dpiX = parts[0].DpiX, dpiY = parts[0].DpiY;

        var drawing = new DrawingVisual();
        using (var ctx = drawing.RenderOpen())
        {
            ctx.PushTransform(new ScaleTransform(96.0 / dpiX, 96.0 / dpiY));
            ctx.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            double x = 0;
            foreach (var part in parts)
            {
                // Parts are drawn at pixel sizes. The scale pushed above converts those units to
                // DIPs, so the drawing fills the pixel buffer at any DPI.
                double y = (height - part.PixelHeight) / 2.0;   // vertical center each cell
                ctx.DrawImage(part, new Rect(x, y, part.PixelWidth, part.PixelHeight));
                x += part.PixelWidth + gap;
            }
        }
        var final = new RenderTargetBitmap(width, height, dpiX, dpiY, PixelFormats.Pbgra32);
        final.Render(drawing);
        final.Freeze();
        return final;
    }

    private static BitmapSource StackVertically(IReadOnlyList<BitmapSource> parts, int gap)
    {
        int width = parts.Max(p => p.PixelWidth);
        int height = parts.Sum(p => p.PixelHeight) + gap * (parts.Count - 1);
        double dpiX = parts[0].DpiX, dpiY = parts[0].DpiY;

        var drawing = new DrawingVisual();
        using (var ctx = drawing.RenderOpen())
        {
            ctx.PushTransform(new ScaleTransform(96.0 / dpiX, 96.0 / dpiY));
            ctx.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            double y = 0;
            foreach (var part in parts)
            {
                double x = (width - part.PixelWidth) / 2.0;     // horizontal center each row
                ctx.DrawImage(part, new Rect(x, y, part.PixelWidth, part.PixelHeight));
                y += part.PixelHeight + gap;
            }
        }
        var final = new RenderTargetBitmap(width, height, dpiX, dpiY, PixelFormats.Pbgra32);
        final.Render(drawing);
        final.Freeze();
        return final;
    }

    private static BitmapSource? CaptureSurface(GridControl grid)
    {
        // Render the viewport; when the editor layer has visible children, render it
        // separately and composite it on top of the viewport image.
        var viewport = grid.Viewport;
        var editorLayer = grid.EditorLayer;
        if (viewport.ActualWidth < 1 || viewport.ActualHeight < 1)
            return null;

        var dpi = VisualTreeHelper.GetDpi(viewport);
        double ppd = dpi.PixelsPerDip > 0 ? dpi.PixelsPerDip : 1.0;
        // Rounded up and clamped to at least 1, so a fractional DIP size at high DPI still covers
        // the whole viewport.
        int surfaceW = Math.Max(1, (int)Math.Ceiling(viewport.ActualWidth * ppd));
        int surfaceH = Math.Max(1, (int)Math.Ceiling(viewport.ActualHeight * ppd));

        var rtb = new RenderTargetBitmap(
            surfaceW,
            surfaceH,
            dpi.PixelsPerInchX,
            dpi.PixelsPerInchY,
            PixelFormats.Pbgra32);
        rtb.Render(viewport);

        // With an empty or zero-sized editor layer, the viewport image alone is the surface, which
        // avoids a second render and a composite.
        if (editorLayer.ActualWidth < 1 || editorLayer.ActualHeight < 1 || editorLayer.Children.Count == 0)
        {
            rtb.Freeze();
            return rtb;
        }

        var editorRtb = new RenderTargetBitmap(
            surfaceW,
            surfaceH,
            dpi.PixelsPerInchX,
            dpi.PixelsPerInchY,
            PixelFormats.Pbgra32);
        editorRtb.Render(editorLayer);

        var composite = new DrawingVisual();
        using (var ctx = composite.RenderOpen())
        {
            var bounds = new Rect(0, 0, surfaceW * 96.0 / dpi.PixelsPerInchX, surfaceH * 96.0 / dpi.PixelsPerInchY);
            ctx.DrawImage(rtb, bounds);
            ctx.DrawImage(editorRtb, bounds);
        }

        var final = new RenderTargetBitmap(
            surfaceW,
            surfaceH,
            dpi.PixelsPerInchX,
            dpi.PixelsPerInchY,
            PixelFormats.Pbgra32);
        final.Render(composite);
        final.Freeze();
        return final;
    }

    private static Int32Rect? TryGetCropPixels(
        GridControl grid,
        GridRange range,
        DpiScale dpi,
        int surfaceW,
        int surfaceH)
    {
        if (range.Bottom < range.Top || range.Right < range.Left)
            return null;

        double zoom = grid.Zoom;
        var model = grid.Model;
        var engine = grid.Engine;
        var cellRect = engine.GetRangeRect(range);

        if (cellRect.Width < 0.5 || cellRect.Height < 0.5)
            return null;

        // Ranges that lie wholly inside fixed columns or rows do not scroll, so their offset
        // ignores the scroll position. A range that straddles the fixed area is treated as
        // scrolling.
        bool isFixedCols = range.Right < model.EffectiveFixedColumns;
        bool isFixedRows = range.Bottom < model.EffectiveFixedRows;
        double sx = isFixedCols ? 0 : grid.ScrollX;
        double sy = isFixedRows ? 0 : grid.ScrollY;

        // Converts model coordinates to viewport DIPs: header width plus the scrolled cell offset,
        // both scaled by zoom. For example, a 40 header, X 200, ScrollX 50 and zoom 1.5 give 60 +
        // 225 = 285.
        double viewportXDip = engine.RowHeaderTotalWidth * zoom + (cellRect.X - sx) * zoom;
        double viewportYDip = engine.HeaderHeight * zoom + (cellRect.Y - sy) * zoom;
        double viewportWidthDip = cellRect.Width * zoom;
        double viewportHeightDip = cellRect.Height * zoom;

        var rtbRectDip = new Rect(0, 0, grid.Viewport.ActualWidth, grid.Viewport.ActualHeight);
        var contentRectDip = new Rect(viewportXDip, viewportYDip, viewportWidthDip, viewportHeightDip);
        // Clips to the visible viewport, so a partly scrolled-off range yields only its visible
        // part.
        var cropRectDip = Rect.Intersect(rtbRectDip, contentRectDip);

        if (cropRectDip.IsEmpty || cropRectDip.Width < 0.5 || cropRectDip.Height < 0.5)
            return null;

        double dppx = dpi.PixelsPerDip > 0 ? dpi.PixelsPerDip : 1.0;
        // Floor the origin and ceil the size so the crop never loses a partial edge pixel. The
        // clamp that follows keeps the rectangle inside the surface, which CroppedBitmap requires.
        int x = Math.Max(0, (int)Math.Floor(cropRectDip.X * dppx));
        int y = Math.Max(0, (int)Math.Floor(cropRectDip.Y * dppx));
        int w = Math.Max(1, (int)Math.Ceiling(cropRectDip.Width * dppx));
        int h = Math.Max(1, (int)Math.Ceiling(cropRectDip.Height * dppx));

        if (x + w > surfaceW)
            w = Math.Max(1, surfaceW - x);
        if (y + h > surfaceH)
            h = Math.Max(1, surfaceH - y);
        if (w < 1 || h < 1)
            return null;

        return new Int32Rect(x, y, w, h);
    }

    private static void AppendRange(
        System.Text.StringBuilder sb,
        GridControl grid,
        GridModel model,
        GridRange range,
        bool includeHeaders)
    {
        AppendRangeTsv(sb, model, range, includeHeaders,
            (viewRow, col, value) => FormatForClipboard(grid, viewRow, col, value));
    }

    internal static void AppendRangeTsv(
        System.Text.StringBuilder sb,
        GridModel model,
        GridRange range,
        bool includeHeaders,
        Func<int, int, object?, string> formatCell)
    {
        if (includeHeaders)
        {
            // Column headers
            for (int hr = 0; hr < model.ColumnHeaderRows; hr++)
            {
                // This emits RowHeaderColumns tabs in total: count−1 from the string plus one
                // more. That leaves blank cells above the row-header columns so the headers line
                // up with body columns.
                if (model.RowHeaderColumns > 0)
                    sb.Append(new string('\t', model.RowHeaderColumns - 1)).Append('\t');

                for (int c = range.Left; c <= range.Right; c++)
                {
                    if (c > range.Left)
                        sb.Append('\t');

                    // Inside a merged column header only the root cell writes text. Covered cells
                    // add nothing, but the separator above has already been appended, so column
                    // positions stay aligned.
                    if (model.GetColumnHeaderMergeAt(hr, c) is var headerMergeRoot
                        && headerMergeRoot != null
                        && (headerMergeRoot.Value.Item1 != hr || headerMergeRoot.Value.Item2 != c))
                        continue;

                    sb.Append(Escape(model.GetColumnHeaderClipboardText(hr, c)));
                }
                sb.AppendLine();
            }
        }

        // Sole body merge selected as a whole: paste once, skip covered child cells (Excel-style).
        if (TryGetSoleBodyMerge(model, range, out var soleMerge))
        {
            // A single-cell merge falls through to the ordinary row loop, which produces the same
            // text without the shortcut.
            if (soleMerge.RowSpan > 1 || soleMerge.ColSpan > 1)
            {
                var value = model.GetCellValue(soleMerge.Row, soleMerge.Column);
                int viewRow = model.ModelToViewRow(soleMerge.Row);

                if (includeHeaders)
                {
                    for (int hr = 0; hr < model.RowHeaderColumns; hr++)
                    {
                        if (model.IsRowHeaderNumberCell(hr, soleMerge.Row))
                            sb.Append(Escape(model.FormatRowHeaderNumber(viewRow)));
                        else
                            sb.Append(Escape(model.GetRowHeaderText(soleMerge.Row, hr)));
                        sb.Append('\t');
                    }
                }

                // The merged value is emitted once on a single line, even though the range spans
                // several rows and columns.
                sb.Append(Escape(formatCell(viewRow, soleMerge.Column, value)));
                sb.AppendLine();
                return;
            }
        }

        for (int r = range.Top; r <= range.Bottom; r++)
        {
            int modelRow = model.ViewToModelRow(r);

            if (includeHeaders)
            {
                for (int hr = 0; hr < model.RowHeaderColumns; hr++)
                {
                    if (model.IsRowHeaderNumberCell(hr, modelRow))
                        sb.Append(Escape(model.FormatRowHeaderNumber(r)));
                    else
                        sb.Append(Escape(model.GetRowHeaderText(modelRow, hr)));
                    sb.Append('\t');
                }
            }

            for (int c = range.Left; c <= range.Right; c++)
            {
                if (c > range.Left)
                    sb.Append('\t');

                sb.Append(Escape(FormatBodyCellForClipboard(model, r, c, formatCell)));
            }
            sb.AppendLine();
        }
    }

    /// <summary>
    /// Returns true when <paramref name="range"/> is exactly the bounds of one merged body
    /// cell.
    /// </summary>
    internal static bool TryGetSoleBodyMerge(GridModel model, GridRange range, out MergedRange merge)
    {
        merge = default;
        // Bounds are checked against the model so ViewToModelRow and GetMergeAt are never called
        // with an out-of-range row.
        if (range.Top < 0 || range.Left < 0 || range.Bottom >= model.RowCount || range.Right >= model.ColumnCount)
            return false;

        int modelRow = model.ViewToModelRow(range.Top);
        if (model.GetMergeAt(modelRow, range.Left) is not { } m)
            return false;
        if (!model.TryGetMergeViewRange(m, out var mergeRange))
            return false;
        // Only an exact match counts. A selection that merely contains or cuts through a merge
        // goes through per-cell formatting.
        if (mergeRange.Top != range.Top || mergeRange.Left != range.Left
            || mergeRange.Bottom != range.Bottom || mergeRange.Right != range.Right)
            return false;

        merge = m;
        return true;
    }

    internal static string FormatBodyCellForClipboard(
        GridModel model,
        int viewRow,
        int col,
        Func<int, int, object?, string> formatCell)
    {
        int modelRow = model.ViewToModelRow(viewRow);
        if (model.GetMergeAt(modelRow, col) is { } m
            && model.TryGetMergeViewRange(m, out var mergeRange))
        {
            // Covered cells of a merge give an empty string, so each merge's value appears once,
            // at its top-left, in a rectangular TSV block.
            if (viewRow != mergeRange.Top || col != mergeRange.Left)
                return string.Empty;

            var value = model.GetCellValue(m.Row, m.Column);
            return formatCell(mergeRange.Top, m.Column, value);
        }

        var leafValue = model.GetCellValue(modelRow, col);
        return formatCell(viewRow, col, leafValue);
    }

    /// <summary>
    /// Format a cell value for inclusion in the clipboard text. Row numbers, file names
    /// and colours are handled here; everything else delegates to <see cref="IClipboardText"/>
    /// when the value implements it, or falls back to <c>ToString()</c>.
    /// </summary>
    private static string FormatForClipboard(GridControl grid, int viewRow, int col, object? value) =>
        value switch
        {
            RowNumber rn => RowNumber.FormatDisplay(viewRow, rn.Start),
            null => string.Empty,
            FileName fn => fn.Path,
            FastColor or System.Windows.Media.Color => Grid.Viewers.ColorViewer.FormatHex(value),
            IClipboardText clip => clip.ToClipboardText(),
            _ => value.ToString() ?? string.Empty,
        };

    private static string Escape(string s)
    {
        // Only tabs and newlines trigger quoting. A value containing quotes but no tab or newline
        // is copied as is. A lone '\r' also does not trigger quoting.
        if (!s.Contains('\t') && !s.Contains('\n'))
            return s;
        return "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    public static void Cut(GridControl grid)
    {
        if (grid.CutOverride?.Invoke(grid) == true)
            return;

        if (grid.TextBlock != null)
        {
            // Cut inside the active block — copy selection, then delete it.
            if (!CopyText(grid, false))
                return;
            ClearTextBlock(grid);
            return;
        }

        if (!CopyText(grid, false))
            return;

        var model = grid.Model;
        var writes = new List<(int modelRow, int modelCol)>();
        foreach (var range in grid.Selection.Ranges)
        {
            for (int r = range.Top; r <= range.Bottom; r++)
            {
                int modelRow = model.ViewToModelRow(r);
                for (int c = range.Left; c <= range.Right; c++)
                    writes.Add((modelRow, c));
            }
        }

        model.BeginUpdate();
        try
        {
            foreach (var (modelRow, col) in writes)
                model.SetCellValue(modelRow, col, null);
        }
        finally
        {
            model.EndUpdate();
        }

        grid.Refresh();
    }

    public static void Paste(GridControl grid)
    {
        if (grid.PasteOverride?.Invoke(grid) == true)
            return;

        string clipboard;
        try
        {
            clipboard = System.Windows.Clipboard.GetText();
        }
        catch
        {
            return;
        }

        if (string.IsNullOrEmpty(clipboard))
            return;

        // Text block active: splice the clipboard text into the block instead of
        // pasting cell values.
        var tb = grid.TextBlock;
        if (tb != null)
        {
            PasteTextBlock(grid, tb, clipboard);
            return;
        }

        var model = grid.Model;
        var block = ParseClipboardBlock(clipboard);
        int maxCols = block.Max(cells => cells.Length);

        var writes = new List<(int modelRow, int modelCol, object? val)>();
        int selectedCellCount = CountSelectedCells(grid);
        // A single value pasted onto a multi-cell selection fills every selected cell. Any other
        // shape is laid out starting from the current cell instead. One cell selected with one
        // value takes the expand path and writes just that cell.
        bool fillSelectionMode = block.Length == 1 && maxCols == 1 && selectedCellCount > 1;

        if (fillSelectionMode)
        {
            CollectFillSelectionWrites(grid, model, block[0][0], writes);
        }
        else
        {
            CollectExpandWrites(grid, model, block, writes);
        }

        model.BeginUpdate();
        try
        {
            foreach (var (modelRow, col, val) in writes)
                model.SetCellValue(modelRow, col, val);
        }
        finally
        {
            model.EndUpdate();
        }

        grid.Refresh();
    }

    /// <summary>Clipboard text as rows of unquoted cells.</summary>
    internal static string[][] ParseClipboardBlock(string clipboard)
    {
        // Normalises CRLF and lone CR to LF, and drops trailing newlines so copied text ending in
        // a newline does not create an extra empty row. A quoted cell that contains a tab or
        // newline is still split at those characters here, because splitting happens before
        // unquoting.
        var lines = clipboard.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n').Split('\n');
        var block = new string[lines.Length][];
        for (int i = 0; i < lines.Length; i++)
        {
            var cells = lines[i].Split('\t');
            for (int j = 0; j < cells.Length; j++)
                cells[j] = UnquoteClipboardCell(cells[j]);
            block[i] = cells;
        }
        return block;
    }

    private static int CountSelectedCells(GridControl grid)
    {
        int count = 0;
        foreach (var r in grid.Selection.Ranges)
            count += (r.Bottom - r.Top + 1) * (r.Right - r.Left + 1);
        return count;
    }

    private static void CollectFillSelectionWrites(
        GridControl grid,
        GridModel model,
        string raw,
        List<(int modelRow, int modelCol, object? val)> writes)
    {
        foreach (var range in grid.Selection.Ranges)
        {
            for (int r = range.Top; r <= range.Bottom; r++)
            {
                // Out-of-range rows and columns are skipped rather than ending the loop, because
                // each selection range is walked independently.
                if (r < 0 || r >= model.RowCount)
                    continue;
                int modelRow = model.ViewToModelRow(r);
                for (int c = range.Left; c <= range.Right; c++)
                {
                    if (c < 0 || c >= model.ColumnCount)
                        continue;
                    writes.Add((modelRow, c, ConvertClipboardValue(model, modelRow, c, raw)));
                }
            }
        }
    }

    private static void CollectExpandWrites(
        GridControl grid,
        GridModel model,
        string[][] block,
        List<(int modelRow, int modelCol, object? val)> writes)
    {
        var start = grid.Selection.Current;
        for (int ri = 0; ri < block.Length; ri++)
        {
            int viewRow = start.Row + ri;
            // Rows past the end of the model are dropped. Negative rows also stop the loop, since
            // every later row in the block is further down.
            if (viewRow < 0 || viewRow >= model.RowCount)
                break;
            int modelRow = model.ViewToModelRow(viewRow);
            var line = block[ri];
            for (int ci = 0; ci < line.Length; ci++)
            {
                int col = start.Column + ci;
                // Columns beyond the model are cut off per line. Ragged lines write only as many
                // cells as they have.
                if (col < 0 || col >= model.ColumnCount)
                    break;
                writes.Add((modelRow, col, ConvertClipboardValue(model, modelRow, col, line[ci])));
            }
        }
    }

    private static object? ConvertClipboardValue(GridModel model, int modelRow, int col, string raw)
    {
        var targetType = model.GetCellValueType(modelRow, col);
        return ConvertTextToCellValue(raw, targetType);
    }

    /// <summary>
    /// Parse a clipboard / typed replacement string into the cell's `targetType`.
    /// Colours go through ColorFormatting; everything else through ValueConversion,
    /// falling back to the raw string when conversion fails.
    /// </summary>
    private static object? ConvertTextToCellValue(string raw, Type? targetType)
    {
        if (targetType is null || targetType == typeof(string))
            return raw;

        var stripped = TypeUtil.Strip(targetType);

        // Color paths first so colour text is parsed by the colour parser rather than
        // the general converter.
        if (stripped == typeof(Color) || stripped == typeof(FastColor))
        {
            Color c = default;
            if (ColorFormatting.TryParse(raw, ref c))
            {
                return stripped == typeof(Color) ? (object)c : ColorFormatting.ToGridColor(c);
            }
            return raw;
        }

        try
        {
            return Model.ValueConversion.ConvertTo(raw, targetType);
        }
        catch
        {
            return raw;
        }
    }

    /// <summary>
    /// Delete the selected text of the active text block from every row of the block,
    /// writing the remaining text back to the cells.
    /// </summary>
    public static void ClearTextBlock(GridControl grid)
    {
        var tb = grid.TextBlock;
        if (tb is null)
            return;

        ApplyTextBlockMutation(grid, tb, (sel, text, _) => sel.Remove(text), insertLines: null);
    }

    /// <summary>
    /// Splice clipboard text into the active text block: each clipboard line (its first
    /// Tab-separated column) maps row-by-row from <see cref="TextBlockSelection.TopRow"/>
    /// downward; a single-line clipboard is used for every row.
    /// Read-only cells are skipped (no write, no error).
    /// </summary>
    private static void PasteTextBlock(GridControl grid, TextBlockSelection sel, string clipboardText)
    {
        // Keep each line's first column — ApplyTextBlockMutation uses row i of the block,
        // else the single clipboard line for every row.
        var lines = clipboardText.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n').Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            int tab = lines[i].IndexOf('\t');
            if (tab >= 0) lines[i] = lines[i].Substring(0, tab);
            lines[i] = UnquoteClipboardCell(lines[i]);
        }

        ApplyTextBlockMutation(grid, sel, (d, text, inserts) => d.Replace(text, inserts), lines);
    }

    /// <summary>
    /// Common mutation core for both <see cref="ClearTextBlock"/> (insert nothing)
    /// and <see cref="PasteTextBlock"/> (insert clipboard lines). Iterates every
    /// block row, computes per-row new text via <paramref name="mutate"/>, writes the
    /// results back, then repoints <paramref name="sel"/>'s anchor/focus at the start
    /// span of the top row.
    /// </summary>
    private static void ApplyTextBlockMutation(
        GridControl grid,
        TextBlockSelection sel,
        Func<TextBlockSelection, string, string?, string> mutate,
        string?[]? insertLines)
    {
        var model = grid.Model;
        int rowCount = sel.BottomRow - sel.TopRow + 1;

        // Capture the start-span offset before any write so the caret math below is
        // anchored on the cell's original display text.
        int startOffset = sel.SpanFor(TextBlockLayout.DisplayText(grid, sel.AnchorRow, sel.Column)).Start;

        var planned = new List<(int modelRow, int col, object? val, int viewRow)>(rowCount);
        for (int i = 0; i < rowCount; i++)
        {
            int viewRow = sel.TopRow + i;
            // Stops at the first view row outside the model. Rows below it are necessarily out of
            // range too.
            if (viewRow < 0 || viewRow >= model.RowCount)
                break;
            int modelRow = model.ViewToModelRow(viewRow);
            int col = sel.Column;
            // Read-only cells are skipped silently. Each row still uses its own index i, so
            // clipboard line i keeps pairing with block row i even when an earlier row was
            // skipped.
            if (model.IsCellReadOnly(modelRow, col))
                continue;

            string? insertForRow;
            if (insertLines == null)
                insertForRow = null;
            else if (insertLines.Length == 1)
                insertForRow = insertLines[0];
            else if (i < insertLines.Length)
                insertForRow = insertLines[i];
            else
                insertForRow = string.Empty;   // multi-row clipboard, this row has no clip line

            var display = TextBlockLayout.DisplayText(grid, viewRow, col);
            // Clear passes a null insert for every row. Paste passes the chosen line, or an empty
            // string for rows past a multi-line clipboard, so those rows have their selected span
            // deleted rather than left alone.
            var replaced = mutate(sel, display, insertLines == null ? null : insertForRow);
            var newValue = ConvertTextToCellValue(replaced, model.GetCellValueType(modelRow, col));
            planned.Add((modelRow, col, newValue, viewRow));
        }

        // All conversions are planned first and then written inside one BeginUpdate/EndUpdate
        // pair. The finally block ensures EndUpdate runs even if a SetCellValue throws partway
        // through.
        model.BeginUpdate();
        try
        {
            foreach (var (modelRow, col, val, _) in planned)
                model.SetCellValue(modelRow, col, val);
        }
        finally
        {
            model.EndUpdate();
        }

        // Select the inserted text of the first line so back-to-back pastes replace it.
        if (insertLines != null && insertLines.Length > 0)
        {
            // Only the first line's length is used, so the selection covers the text inserted on
            // the top row. For example, a start offset of 3 with "abc" pasted gives AnchorChar 3
            // and FocusChar 6.
            int insertedLength = insertLines[0]!.Length;
            sel.AnchorChar = startOffset;
            sel.FocusChar = startOffset + insertedLength;
            sel.FocusRow = sel.AnchorRow = sel.TopRow;
        }
        else
        {
            // Removal: the caret collapses to the start of the removed span.
            sel.AnchorChar = sel.FocusChar = startOffset;
            sel.FocusRow = sel.AnchorRow = sel.TopRow;
        }

        // Re-read after the writes, so AnchorLength reflects the anchor row's new display text
        // rather than the text before the mutation.
        sel.AnchorLength = TextBlockLayout.DisplayText(grid, sel.AnchorRow, sel.Column).Length;

        grid.Refresh();
    }

    // Unwraps standard Excel quotes
    private static string UnquoteClipboardCell(string cell)
    {
        // Trimming happens before unquoting, so leading and trailing spaces of unquoted cells are
        // lost on paste. Doubled quotes inside a wrapped cell become single quotes.
        string res = cell.Trim();
        // The length check of 2 or more keeps a single '"' from being treated as both the opening
        // and closing quote.
        if (res.Length >= 2 && res[0] == '"' && res[res.Length - 1] == '"')
        {
            res = res.Substring(1, res.Length - 1 - 1).Replace("\"\"", "\"");
        }
        return res;
    }
}
