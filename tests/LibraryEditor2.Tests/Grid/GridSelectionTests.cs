/*
 * Exercises GridSelection on bare GridModel sheets. SetCurrent, ExtendTo, the row and column calls
 * and the toggle calls change Kind and Ranges, and IsSelected and the whole-row and whole-column
 * queries read the result back. A merge widens any selected cell inside it to the whole block.
 * SelectedCells counts selected cells one at a time, which is how holes punched by toggles are
 * checked. TextBlockSelection is tested on its own, on plain strings.
 */
using Fast;
using Fast.Grid;
using Fast.Model;

namespace LibraryEditor2.Tests.Grid;

public class GridSelectionTests
{
    private static GridModel Sheet(int rows, int cols)
    {
        var m = new GridModel();
        m.SetDimensions(rows, cols);
        return m;
    }

    private static int SelectedCells(GridSelection s, GridModel m) =>
        Enumerable.Range(0, m.RowCount).Sum(r => Enumerable.Range(0, m.ColumnCount).Count(c => s.IsSelected(r, c)));

    [Fact]
    public void Current_cell_in_a_merge_selects_the_block_and_shift_extends_a_rectangle_from_it()
    {
        var m = Sheet(5, 4);
        // AddMerge takes row, column, row span and column span, so this is the 2×2 block over rows
        // 1–2 and columns 1–2.
        m.AddMerge(1, 1, 2, 2);
        var sel = new GridSelection(m);
        int changes = 0;
        sel.SelectionChanged += () => changes++;

        // Setting the current cell to (2,2), the block's bottom-right corner, selects the whole
        // block as a Cells selection.
        sel.SetCurrent(new CellRef(2, 2));
        Assert.Equal(SelectionKind.Cells, sel.Kind);
        Assert.Equal(new GridRange(1, 1, 2, 2), Assert.Single(sel.Ranges));

        // The rectangle grows from the block's top-left corner (1,1), while Anchor still records
        // (2,2). Each of the two calls raises SelectionChanged once.
        sel.ExtendTo(new CellRef(4, 3));
        Assert.Equal(SelectionKind.Range, sel.Kind);
        Assert.Equal(new GridRange(1, 1, 4, 3), Assert.Single(sel.Ranges));
        Assert.Equal((new CellRef(2, 2), new CellRef(4, 3)), (sel.Anchor, sel.Current));
        Assert.Equal(2, changes);
        Assert.True(sel.IsRowInSelection(4));
        Assert.False(sel.IsRowInSelection(0));
        Assert.True(sel.IsColInSelection(1));
        Assert.False(sel.IsColInSelection(0));
        // Row 3 lies in the range, but column 0 is outside it, so the row is not entire.
        Assert.False(sel.IsEntireRowSelected(3));

        // Back inside the anchor's block, the selection is that block alone again.
        sel.ExtendTo(new CellRef(1, 1));
        Assert.Equal(SelectionKind.Cells, sel.Kind);
        Assert.Equal(new GridRange(1, 1, 2, 2), Assert.Single(sel.Ranges));
    }

    [Fact]
    public void Row_and_column_bands_cover_whole_lines_and_runs_become_one_range_each()
    {
        var m = Sheet(5, 4);
        var sel = new GridSelection(m);

        sel.SelectRow(1);
        sel.SelectRow(3, extend: true);
        Assert.Equal(SelectionKind.Rows, sel.Kind);
        Assert.Equal(new GridRange(1, 0, 3, 3), Assert.Single(sel.Ranges));
        Assert.True(sel.IsEntireRowSelected(2));
        Assert.False(sel.IsEntireRowSelected(0));
        Assert.False(sel.IsEntireColumnSelected(0));

        sel.AddRow(0);
        Assert.Equal(SelectionKind.Rows, sel.Kind);
        Assert.True(sel.IsEntireRowSelected(0));

        // Rows given out of order and repeated are sorted and de-duplicated, and adjacent rows
        // join: 0 and 1 become one range and 4 another.
        sel.SetRowSelection([4, 0, 1, 1]);
        Assert.Equal([new GridRange(0, 0, 1, 3), new GridRange(4, 0, 4, 3)], sel.Ranges);

        // Columns 1–3 form one run, and Current moves to column 1, the lowest selected column.
        sel.SetColumnSelection([3, 1, 2]);
        Assert.Equal(SelectionKind.Columns, sel.Kind);
        Assert.Equal(new GridRange(0, 1, 4, 3), Assert.Single(sel.Ranges));
        Assert.Equal(1, sel.Current.Column);
        Assert.True(sel.IsEntireColumnSelected(2));
        Assert.False(sel.IsEntireColumnSelected(0));

        sel.SelectAll();
        Assert.Equal(SelectionKind.All, sel.Kind);
        Assert.Equal(20, SelectedCells(sel, m));

        // An empty grid has nothing to select.
        var empty = new GridSelection(Sheet(0, 3));
        empty.SetCurrent(new CellRef(0, 0));
        Assert.Equal(SelectionKind.None, empty.Kind);
        Assert.Empty(empty.Ranges);
    }

    [Fact]
    public void Ctrl_toggle_takes_selected_cells_out_and_adds_unselected_ones()
    {
        var m = Sheet(5, 4);
        var sel = new GridSelection(m);
        sel.SelectAll();

        // Toggling a cell inside a select-all punches a one-cell hole and turns the kind into
        // Range, leaving 19 of the 20 cells.
        sel.BeginToggle(new CellRef(2, 1));
        Assert.Equal(SelectionKind.Range, sel.Kind);
        Assert.False(sel.IsSelected(2, 1));
        Assert.Equal(19, SelectedCells(sel, m));

        // Dragging on grows the hole from the toggle's anchor.
        sel.ExtendToggle(new CellRef(3, 2));
        // From the toggle anchor (2,1) to (3,2) the hole is 2×2, so 20 − 4 = 16 cells remain.
        Assert.Equal(16, SelectedCells(sel, m));
        Assert.False(sel.IsSelected(3, 2));
        Assert.True(sel.IsSelected(4, 2));

        // SetCurrent(0,0) selects one cell. Toggling (4,3) and extending to (3,3) then adds a
        // two-cell span, making 3 cells in all.
        sel.SetCurrent(new CellRef(0, 0));
        sel.BeginToggle(new CellRef(4, 3));
        sel.ExtendToggle(new CellRef(3, 3));
        Assert.Equal(3, SelectedCells(sel, m));
        Assert.True(sel.IsSelected(0, 0) && sel.IsSelected(3, 3) && sel.IsSelected(4, 3));

        // Whole rows toggled onto a row selection keep it a row selection.
        sel.SelectRow(0);
        // BeginToggleRow adds an unselected row and removes a selected one. Either way the kind
        // stays Rows.
        sel.BeginToggleRow(2);
        Assert.Equal(SelectionKind.Rows, sel.Kind);
        Assert.True(sel.IsEntireRowSelected(2));
        sel.BeginToggleRow(0);
        Assert.False(sel.IsEntireRowSelected(0));
        Assert.Equal(SelectionKind.Rows, sel.Kind);
    }

    [Fact]
    public void Text_block_span_is_cut_to_each_rows_text_and_replaced_in_place()
    {
        var tb = new TextBlockSelection { TopRow = 1, BottomRow = 3, Column = 2, AnchorChar = 5, FocusChar = 2 };

        // The span runs from the smaller to the larger of AnchorChar and FocusChar, start 2 and
        // length 3, and is cut to each row's text. For abc that leaves length 1, and for a the
        // start clamps to 1 with length 0.
        Assert.Equal((2, 3), tb.SpanFor("abcdefgh"));
        Assert.Equal((2, 1), tb.SpanFor("abc"));
        Assert.Equal((1, 0), tb.SpanFor("a"));
        Assert.Equal("abfgh", tb.Remove("abcdefgh"));
        // Replace works on that cut span, so on abc only the kept ab stays ahead of the new text.
        Assert.Equal("abXYfgh", tb.Replace("abcdefgh", "XY"));
        Assert.Equal("abXY", tb.Replace("abc", "XY"));
        // Covers tests rows 1–3, and only in column 2.
        Assert.True(tb.Covers(3, 2));
        Assert.False(tb.Covers(4, 2));
        Assert.False(tb.Covers(2, 1));
    }
}
