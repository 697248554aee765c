/*
 * Covers TableEdit's grid operations on a compound list: copying chosen fields as tab text and
 * CSV, parsing tab text, pasting blocks at a cell, clearing cells and filling a column. Changes
 * come back as EditBatch objects that UndoStack or the batch itself can reverse.
 */
using LibraryEditor2.Core;

namespace LibraryEditor2.Tests.Core;

public class TableEditTests
{
    /// <summary>
    /// The Info values hold a tab and double quotes to test quoting.
    /// </summary>
    static List<Compound> Lib() =>
    [
        new() { Name = "Benzene", MolWeight = 78, MiscInfo = "ring\tflat" },
        new() { Name = "Toluene", MolWeight = 92.5, MiscInfo = "say \"methyl\"" },
        new() { Name = "Xylene", MolWeight = 106 },
    ];

    static Checked<Field> Fields(params Field[] f) => new([.. f]);

    [Fact]
    public void Copy_builds_text_and_csv_with_and_without_headers()
    {
        var lib = Lib();

        var (text, csv) = TableEdit.BuildCopy(lib.Take(2).ToList(), Fields(Field.Name, Field.MW, Field.Info), false);
        var (withHeaders, _) = TableEdit.BuildCopy(lib.Take(1).ToList(), Fields(Field.Name, Field.MW), true);

        // Tab text quotes a cell that holds a tab or a quote and doubles the quotes inside. Each
        // row ends with CRLF, and MW is written without trailing zeros.
        Assert.Equal("Benzene\t78\t\"ring\tflat\"\r\nToluene\t92.5\t\"say \"\"methyl\"\"\"\r\n", text);
        // CSV leaves the tab cell unquoted but still quotes the cell that holds quotes.
        Assert.Equal("Benzene,78,ring\tflat\r\nToluene,92.5,\"say \"\"methyl\"\"\"\r\n", csv);
        Assert.Equal("Name\tMW\r\nBenzene\t78\r\n", withHeaders);
    }

    [Fact]
    public void Copied_text_parses_back_to_the_same_cells()
    {
        var (text, _) = TableEdit.BuildCopy(Lib(), Fields(Field.Name, Field.Info), false);

        var rows = TableEdit.ParseTsv(text);

        // The trailing CRLF yields a final row with one empty cell, and quoted tabs stay inside
        // their cell.
        Assert.Equal([["Benzene", "ring\tflat"], ["Toluene", "say \"methyl\""], ["Xylene", ""], [""]], rows);
        // A lone CR also ends a row.
        Assert.Equal([["a", "b"], ["c"]], TableEdit.ParseTsv("a\tb\rc"));
    }

    [Fact]
    public void Paste_fills_rows_stops_at_the_end_and_undoes()
    {
        var lib = Lib();
        var undo = new UndoStack();

        // Three rows of two cells pasted at row 1, Name. Only two rows are left, so the third is
        // counted as beyond the end, and the second pasted column lands in Formula.
        var r = TableEdit.Paste(lib, 1, (int)Field.Name, 1, 1, TableEdit.ParseTsv("Tol\tC7H8\nXyl\tC8H10\nExtra\tC"));
        undo.Push(r.Batch);

        Assert.Equal((4, 2, 2, 1), (r.Cells, r.Rows, r.Cols, r.RowsBeyondEnd));
        Assert.Empty(r.Errors);
        Assert.Equal([("Benzene", ""), ("Tol", "C7H8"), ("Xyl", "C8H10")], lib.Select(c => (c.Name, c.Formula)));
        // Undo puts back the old names and the empty formulas.
        undo.Undo();
        Assert.Equal([("Benzene", ""), ("Toluene", ""), ("Xylene", "")], lib.Select(c => (c.Name, c.Formula)));
    }

    [Fact]
    public void Paste_repeats_a_block_over_a_larger_selection_and_skips_read_only_columns()
    {
        var lib = Lib();

        // A 1x3 block repeated down a 3x3 selection that starts at Index. "9" lands in the
        // read-only column and is skipped, and "False" sets Off.
        var r = TableEdit.Paste(lib, 0, (int)Field.Index, 3, 3, TableEdit.ParseTsv("9\tFalse\tSame"));

        Assert.Equal(["Same", "Same", "Same"], lib.Select(c => c.Name));
        Assert.All(lib, c => Assert.True(c.Off));
        // Two editable cells times three rows.
        Assert.Equal(6, r.Cells);
    }

    [Fact]
    public void Paste_reports_a_non_number_in_a_numeric_field_and_pastes_the_rest()
    {
        var lib = Lib();

        // "abc" fails in MW, while 5.5 still goes into the next column, RT.
        var r = TableEdit.Paste(lib, 0, (int)Field.MW, 1, 1, TableEdit.ParseTsv("abc\t5.5"));

        Assert.Equal((78, 5.5), (lib[0].MolWeight, lib[0].RetentionTime));
        // The error names a 1-based row, the column and the text.
        Assert.Equal("row 1, MW: 'abc' is not a number", Assert.Single(r.Errors));
        Assert.Equal(1, r.Cells);
    }

    [Fact]
    public void Clear_empties_editable_cells_and_undo_restores_them()
    {
        var lib = Lib();

        // Clears On, Name, MW and Full on the first two rows.
        var b = TableEdit.Clear(new Checked<Compound>(lib.Take(2).ToList()), Fields(Field.On, Field.Name, Field.MW, Field.Full), "Clear cells");

        // Six edits across two rows means three per row; Full adds none.
        Assert.Equal(6, b.Edits.Count);
        // Clearing On sets Off to true, Name becomes empty and MW becomes 0, while Xylene is left
        // alone.
        Assert.Equal([("", 0.0, true), ("", 0.0, true), ("Xylene", 106.0, false)], lib.Select(c => (c.Name, c.MolWeight, c.Off)));
        b.Undo();
        Assert.Equal([("Benzene", 78.0, false), ("Toluene", 92.5, false)], lib.Take(2).Select(c => (c.Name, c.MolWeight, c.Off)));
    }

    [Fact]
    public void Fill_series_counts_numbers_up_and_copies_text()
    {
        var lib = Lib();
        // Only the first row has an RI. The series counts up by 1 from it: 100, 101, 102.
        lib[0].RetentionIndex = 100;

        var b = TableEdit.FillSeries(lib, Field.RI);
        TableEdit.FillSeries(lib, Field.Name);

        Assert.Equal([100.0, 101, 102], lib.Select(c => c.RetentionIndex));
        Assert.Equal(["Benzene", "Benzene", "Benzene"], lib.Select(c => c.Name));
        Assert.Equal("Fill RI", b.Label);
        // Only the rows after the first are edited.
        Assert.Equal(2, b.Edits.Count);
    }
}
