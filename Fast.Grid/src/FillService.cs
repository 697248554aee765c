using System.Globalization;
using System.Text.RegularExpressions;
using Fast.Grid.Viewers;
using Fast.Model;
using Fast.ColorPicker;

namespace Fast.Grid;

public static partial class FillService
{
    /// <summary>Fill down: copies the range's top row into the rows below.</summary>
    public static void FillDown(GridControl grid)
    {
        var model = grid.Model;
        // With an empty grid there is nothing to plan or write, so no update batch is opened.
        if (model.RowCount == 0 || model.ColumnCount == 0) return;
        var cells = new List<(int r, int c, object? value)>();
        var seen = new HashSet<(int r, int c)>();
        // Range rectangles are view-row space — resolve to model rows before reading/writing.
        foreach (var (srcVr, viewRow, col) in PlanFillDown(grid))
        {
            // Rows are mapped view to model per step, so sorted or filtered views read the visible
            // top cell and write the visible target cells.
            int srcMr = model.ViewToModelRow(srcVr), r = model.ViewToModelRow(viewRow);
            // The seen set keeps the first write for each model cell, so a cell is never written
            // twice.
            if (seen.Add((r, col))) cells.Add((r, col, model.GetCellValue(srcMr, col)));
        }
        // All values are read before the batch begins, so a write can never feed a later read in
        // the same fill.
        model.BeginUpdate();
        try { foreach (var (r, col, v) in cells) model.SetCellValue(r, col, v); }
        finally { model.EndUpdate(); }
        grid.Refresh();
    }

    /// <summary>Increment down: each column yields an independent series — its selected seeds
    /// merged across all ranges, filled down per the seed rule. Adjacent vertical ranges of the
    /// same column therefore count as one series (ascending row order); different columns never
    /// interleave. A cell selected in several ranges is filled once (seen guard).</summary>
    public static void IncrementDown(GridControl grid)
    {
        var model = grid.Model;
        if (model.RowCount == 0 || model.ColumnCount == 0) return;
        var cells = new List<(int r, int c, object? value)>();
        var seen = new HashSet<(int r, int c)>();
        // Steps are grouped per column and each list is ordered ascending by row.
        // Seeds are view rows — resolve to model rows for reads, writes, colors and patterns.
        foreach (var g in PlanFillDown(grid).GroupBy(t => t.col))
        {
            // The planner already orders steps by row. Sorting again keeps the fill index i
            // matched to the on-screen order.
            var fills = g.OrderBy(t => t.viewRow).ToList();
            if (fills.Count == 0) continue;
            int col = g.Key;
            int seedModelRow = model.ViewToModelRow(fills[0].srcViewRow);
            var first = model.GetCellValue(seedModelRow, col);
            var colorType = model.GetCellValueType(seedModelRow, col);
            // Example: a seed with 3 fills gives fillCount 4, so numbering runs from number to
            // number + 3.
            int fillCount = fills.Count + 1; // seed plus its fills
            if (IsColorViewerCell(colorType, first))
            {
                var source = ResolveColor(first);
                for (int i = 0; i < fills.Count; i++)
                {
                    int r = model.ViewToModelRow(fills[i].viewRow);
                    if (!seen.Add((r, col))) continue;
                    // Fill index i + 1 picks the next distinct known color.
                    var next = ColorFormatting.CycleDistinctKnown(source, i + 1);
                    cells.Add((r, col, ToColorValue(next, colorType, first)));
                }
            }
            else
            {
                var text = FormatCellText(first);
                if (!TrySplitLastNumber(text, out var prefix, out var number, out var suffix, out int digitLength))
                {
                    // No number: copy the seed's text into every fill.
                    foreach (var (_, viewRow, _) in fills)
                    {
                        int r = model.ViewToModelRow(viewRow);
                        if (seen.Add((r, col))) cells.Add((r, col, text));
                    }
                    continue;
                }
                // Zero pad to the widest value in this run; never truncate the seed's own digits.
                long last = number + fillCount - 1;
                int width = Math.Max(digitLength, DigitCount(last));
                for (int i = 0; i < fills.Count; i++)
                {
                    int r = model.ViewToModelRow(fills[i].viewRow);
                    if (!seen.Add((r, col))) continue;
                    long n = number + i + 1;
                    string text2 = prefix + n.ToString("D" + width, CultureInfo.InvariantCulture) + suffix;
                    cells.Add((r, col, text2));
                }
            }
        }
        model.BeginUpdate();
        // WriteValue turns generated text back into the cell's type. Fill-down writes source
        // values that are already typed.
        try { foreach (var (r, col, v) in cells) WriteValue(model, r, col, v); }
        finally { model.EndUpdate(); }
        grid.Refresh();
    }

    /// <summary>Every (source view row, fill view row, column) where the fills will be applied. Range
    /// rectangles are in view rows; each fill cell is emitted in the same VIEW space — the caller
    /// resolves view→model for reads and writes.</summary>
    public static List<(int srcViewRow, int viewRow, int col)> PlanFillDown(GridControl grid)
    {
        var model = grid.Model;
        var selected = new List<(int r, int c)>();
        // ToArray takes a snapshot of the ranges, so changes to the selection during planning do
        // not affect the enumeration.
        foreach (var range in grid.Selection.Ranges.ToArray())
        {
            for (int r = range.Top; r <= range.Bottom; r++)
            {
                // Rows and columns outside the data are dropped here, and the kernel checks them
                // again.
                if (r < 0 || r >= model.RowCount) continue;
                for (int c = range.Left; c <= range.Right; c++)
                    if (c >= 0 && c < model.ColumnCount) selected.Add((r, c));
            }
        }
        return PlanFillDown(selected, model.RowCount, model.ColumnCount);
    }

    /// <summary>Pure planning kernel: per column, the selected VIEW rows merged into ONE series
    /// (a cell selected in several ranges of the same column counts once). The topmost row is the
    /// source; with a single selected row every row below it to the end is filled, otherwise each
    /// other selected row is. Columns stay independent.</summary>
    public static List<(int srcViewRow, int viewRow, int col)> PlanFillDown(
        IEnumerable<(int r, int c)> selectedCells, int rowCount, int columnCount)
    {
        var cols = new Dictionary<int, System.Collections.Generic.SortedSet<int>>();
        foreach (var (r, c) in selectedCells)
        {
            // Duplicate cells fold into the SortedSet, so overlapping ranges count each row once.
            if (c < 0 || c >= columnCount || r < 0 || r >= rowCount) continue;
            if (!cols.TryGetValue(c, out var s)) { s = new(); cols[c] = s; }
            s.Add(r);
        }
        var steps = new List<(int srcViewRow, int viewRow, int col)>();
        foreach (int c in cols.Keys.OrderBy(k => k))
        {
            var rows = cols[c];
            if (rows.Count == 0) continue;
            int top = rows.Min;
            // A single selected cell in a column fills to the end of the data. With two or more,
            // only the selected rows below the top are filled, and gaps stay untouched.
            if (rows.Count == 1)
            {
                // Down to the bottom of the data.
                for (int r = top + 1; r < rowCount; r++) steps.Add((top, r, c));
            }
            else
            {
                // Rows come out of the SortedSet in ascending order, so each column's steps are
                // sorted by row.
                foreach (int r in rows) if (r > top) steps.Add((top, r, c));
            }
        }
        return steps;
    }

    private static string FormatCellText(object? value) => value switch
    {
        null => string.Empty,
        FileName file => file.Path,
        HtmlContent html => html.Html,
        IFormattable f => f.ToString(null, CultureInfo.CurrentCulture) ?? string.Empty,
        _ => value.ToString() ?? string.Empty
    };

    private static bool IsColorViewerCell(Type? valueType, object? value) => ColorViewer.IsColorValue(valueType, value);

    private static System.Windows.Media.Color ResolveColor(object? value) => value switch
    {
        FastColor fast => ColorFormatting.ToMediaColor(fast),
        System.Windows.Media.Color color => color,
        _ => default
    };

    private static object ToColorValue(System.Windows.Media.Color color, Type? targetType, object? source)
    {
        // Target a CellDef.Type first so an empty color cell still resolves the correct output type.
        var type = TypeUtil.Strip(targetType) ?? TypeUtil.Strip(source?.GetType());
        return type == typeof(System.Windows.Media.Color) ? color : ColorFormatting.ToGridColor(color);
    }

    /// <summary>Converts a string value to the target cell's type when they differ, so a string
    /// written into a typed cell keeps a consistent type.</summary>
    private static void WriteValue(GridModel model, int modelRow, int col, object? value)
    {
        object? converted = value;
        var target = model.GetCellValueType(modelRow, col);
        if (value is string s && target != null && target != typeof(string))
        {
            try { converted = ValueConversion.ConvertTo(s, target); }
            catch { converted = s; }
        }
        model.SetCellValue(modelRow, col, converted);
    }

    internal static bool TrySplitLastNumber(string text, out string prefix, out long number, out string suffix, out int digitLength)
    {
        prefix = string.Empty;
        number = 0;
        suffix = string.Empty;
        digitLength = 0;

        if (string.IsNullOrEmpty(text))
            return false;

        var match = LastNumberRegex().Match(text);
        if (!match.Success)
            return false;

        prefix = text[..match.Index];
        suffix = text[(match.Index + match.Length)..];
        // digitLength counts leading zeros, so "007" has width 3.
        digitLength = match.Length;
        // NumberStyles.None accepts digits only. A run longer than long can hold fails to parse,
        // and the cell is then treated as having no number.
        return long.TryParse(match.Value, NumberStyles.None, CultureInfo.InvariantCulture, out number);
    }

    private static int DigitCount(long n)
    {
        if (n < 0) n = -n;
        if (n == 0) return 1;
        int d = 0;
        while (n > 0) { d++; n /= 10; }
        return d;
    }

    /// <summary>
    /// The negative lookahead picks the last digit run in the text. Example: "v2-item15b" splits
    /// into "v2-item", 15 and "b".
    /// </summary>
    [GeneratedRegex(@"\d+(?!.*\d)")]
    private static partial Regex LastNumberRegex();
}
