/*
 * Builds small models from 2-D arrays and calls the static helpers of ClipboardService,
 * FillService and GridFind directly. Clipboard text goes out through AppendRangeTsv and comes back
 * through ParseClipboardBlock, so each clipboard assertion checks a round trip. The find test
 * builds one hit per row from PreferredHitColumn and TextMatches, then steps through that list
 * with IndexAfter and IndexBefore.
 */
using System.Text;
using Fast;
using Fast.Grid;
using Fast.Model;

namespace LibraryEditor2.Tests.Grid;

/// <summary>The grid's clipboard text, fill planning and find matching, on a plain model.</summary>
public class GridServiceTests
{
    private static GridModel Sheet(object?[,] values)
    {
        var m = new GridModel();
        m.SetDimensions(values.GetLength(0), values.GetLength(1));
        for (int r = 0; r < values.GetLength(0); r++)
            for (int c = 0; c < values.GetLength(1); c++)
                m.SetCellValue(r, c, values[r, c]);
        return m;
    }

    private static string Tsv(GridModel m, GridRange range, bool headers)
    {
        var sb = new StringBuilder();
        // The formatter turns a null value into empty text, which is why the null cell comes back
        // as "".
        ClipboardService.AppendRangeTsv(sb, m, range, headers, (_, _, v) => v?.ToString() ?? string.Empty);
        return sb.ToString();
    }

    [Fact]
    public void A_block_copied_as_text_pastes_back_cell_for_cell()
    {
        var m = Sheet(new object?[,] { { "benzene", 78, null }, { "say \"hi\"", 2, "x" } });

        var block = ClipboardService.ParseClipboardBlock(Tsv(m, new GridRange(0, 0, 1, 2), headers: false));

        // The embedded quotes in say "hi" survive the trip, and 78 comes back as text.
        Assert.Equal([["benzene", "78", ""], ["say \"hi\"", "2", "x"]], block);
        // Quoted cells lose their quotes, doubled quotes become one; a lone CR ends a line too.
        Assert.Equal([["a \"b\"", "c"], ["d"]], ClipboardService.ParseClipboardBlock("\"a \"\"b\"\"\"\tc\rd\r\n\r\n"));
    }

    [Fact]
    public void Headers_and_a_merge_keep_the_copied_columns_aligned()
    {
        var m = Sheet(new object?[,] { { "a", "b" }, { "c", "d" }, { "e", "f" } });
        m.GetOrCreateColumn(0).Title = "Name";
        m.GetOrCreateColumn(1).Title = "Formula";
        m.AddMerge(1, 0, 2, 1);

        var block = ClipboardService.ParseClipboardBlock(Tsv(m, new GridRange(0, 0, 2, 1), headers: true));

        // Row numbers stand in the row-header column; the merge's value shows once, at its top.
        Assert.Equal([["", "Name", "Formula"], ["1", "a", "b"], ["2", "c", "d"], ["3", "", "f"]], block);

        // Exactly one merged block selected: its value alone.
        Assert.Equal([["c"]], ClipboardService.ParseClipboardBlock(Tsv(m, new GridRange(1, 0, 2, 0), headers: false)));
    }

    [Fact]
    public void Fill_down_fills_to_the_end_from_one_cell_and_only_the_other_selected_rows_from_several()
    {
        // Input pairs are (row, column), and plan entries read (source row, target row, column).
        // Column 0 holds only row 1, so rows 2 and 3 are filled from it. Column 2 holds rows 0, 2,
        // 2 and 4; the duplicate counts once and row 4 lies past the 4 rows, so only row 2 is
        // filled, from row 0.
        var plan = FillService.PlanFillDown([(1, 0), (0, 2), (2, 2), (2, 2), (4, 2)], rowCount: 4, columnCount: 3);

        Assert.Equal([(1, 2, 0), (1, 3, 0), (0, 2, 2)], plan);
    }

    [Fact]
    public void Fill_series_counts_on_from_the_last_number_and_keeps_its_zero_padding()
    {
        // The last digit run wins over the earlier 2, and digits keeps its length, 3, for the zero
        // padding.
        Assert.True(FillService.TrySplitLastNumber("v2-item007b", out var prefix, out var number, out var suffix, out var digits));
        Assert.Equal(("v2-item", 7L, "b", 3), (prefix, number, suffix, digits));
        Assert.False(FillService.TrySplitLastNumber("no digits", out _, out _, out _, out _));
        // A run too long for a number counts as none.
        Assert.False(FillService.TrySplitLastNumber("id99999999999999999999", out _, out _, out _, out _));
    }

    [Fact]
    public void Find_takes_one_hit_per_row_preferring_the_current_column_and_wraps_both_ways()
    {
        // Column 1 is preferred. Row 2 matches in both columns and the hit goes to column 1, row 1
        // has no match, and row 3's null cell is skipped.
        var m = Sheet(new object?[,] { { "toluene", "benzene" }, { "xylene", "phenol" }, { "benzoic acid", "Benzene" }, { null, "benzyl" } });
        var options = new GridFindOptions(MatchCase: false, WholeWord: false);
        List<CellRef> Hits(string query, GridFindOptions o) =>
            Enumerable.Range(0, m.RowCount)
                .Select(r => (r, c: GridFind.PreferredHitColumn(m.ColumnCount, 1, c => GridFind.TextMatches(m.GetCellValue(r, c)?.ToString(), query, o))))
                .Where(h => h.c is not null)
                .Select(h => new CellRef(h.r, h.c!.Value))
                .ToList();

        var hits = Hits("benz", options);
        Assert.Equal([new CellRef(0, 1), new CellRef(2, 1), new CellRef(3, 1)], hits);
        // Both directions wrap: after the last hit comes index 0, and before the first comes index
        // 2. A position ahead of every hit, column −1 of row 0, gives 0.
        Assert.Equal(1, GridFind.IndexAfter(hits, hits[0]));
        Assert.Equal(0, GridFind.IndexAfter(hits, hits[2]));
        Assert.Equal(2, GridFind.IndexBefore(hits, hits[0]));
        Assert.Equal(0, GridFind.IndexAfter(hits, new CellRef(0, -1)));

        // With match case and whole word, only row 0's exact benzene is left. acid exists only in
        // column 0, so the preferred column gives way when it has no match.
        Assert.Equal([new CellRef(0, 1)], Hits("benzene", new GridFindOptions(MatchCase: true, WholeWord: true)));
        Assert.Equal([new CellRef(2, 0)], Hits("acid", options));
    }
}
