/*
 * Drives GridModel both through the fluent extensions on a minimal IFluentGrid and through its own
 * methods. The tests cover building columns, captions, styles, cells and merges from bound data,
 * and sorting with view-to-model row maps. They also cover inserting, deleting and moving rows and
 * columns, writing edits back, and batching Changed. Numbers binds two columns to a list of Item
 * under the key Items, so cell edits reach those objects and sorting is read back in view order.
 */
using Fast;
using Fast.Model;

namespace LibraryEditor2.Tests.Model;

public class GridModelTests
{
    /// <summary>The smallest grid the fluent extensions can drive.</summary>
    private sealed class TestGrid : IFluentGrid<TestGrid>
    {
        public GridModel Model { get; } = new();
        /// <summary>
        /// Counts Refresh calls, so a test can see how often the fluent chain ran it.
        /// </summary>
        public int Refreshes { get; private set; }
        public void Refresh() => Refreshes++;
    }

    private sealed class Item
    {
        public string Name { get; set; } = "";
        public double Mass { get; set; }
        /// <summary>
        /// Id has no setter, so an edit in its column has nothing to write.
        /// </summary>
        public int Id { get; } = 7;
    }

    private static GridModel Numbers(params (string Name, double Mass)[] rows)
    {
        var grid = new TestGrid();
        // Both columns bind to the same Items list, one property each. Row r shows item r, as the
        // edit test's write to Items[1] from row 1 confirms.
        grid.Data(new Dictionary<string, object?> { ["Items"] = rows.Select(r => new Item { Name = r.Name, Mass = r.Mass }).ToList() })
            .Dimensions(rows.Length, 2)
            .Column(0, c => c.Bind("Items", nameof(Item.Name)))
            .Column(1, c => c.Bind("Items", nameof(Item.Mass)));
        return grid.Model;
    }

    /// <summary>
    /// Reads one column in view order, that is, after any sort.
    /// </summary>
    private static object?[] ViewColumn(GridModel m, int col) =>
        Enumerable.Range(0, m.RowCount).Select(v => m.GetCellValueAtView(v, col)).ToArray();

    [Fact]
    public void Fluent_build_sets_columns_captions_styles_cells_merges_and_data()
    {
        var grid = new TestGrid();
        var target = new Item { Name = "benzene" };
        // The whole chain runs inside Batch, and Refresh runs once for it.
        grid.Batch(g => g
            .Data(new Dictionary<string, object?> { ["Target"] = target })
            .Dimensions(3, 2)
            .Options(o => o.FixedColumns(5).HostSort())
            .Column(0, c => c.Caption("Retention time", "RT", "Minutes").Type<double>().Style(s => s.Bold()))
            .Column(1, c => c.Title("Name"))
            .Cell(0, 1, c => c.Bind("Target", nameof(Item.Name)))
            .Cell(1, 0, c => c.Value(2.5).Style(s => s.Alignment(HAlign.Left)))
            .Merge(2, 0, 1, 2)
            .HideRowHeaders());

        var m = grid.Model;
        Assert.Equal(1, grid.Refreshes);
        Assert.Equal((3, 2, 0), (m.RowCount, m.ColumnCount, m.RowHeaderColumns));
        // FixedColumns(5) on two columns is capped at 2, and HideRowHeaders leaves no row-header
        // column.
        Assert.Equal(2, m.EffectiveFixedColumns);
        Assert.True(m.Config.HostSort);
        // Caption sets the short header text RT and a full title for the clipboard.
        Assert.Equal("RT", m.GetColumnHeaderText(0, 0));
        Assert.Equal("Retention time", m.GetColumnHeaderClipboardText(0, 0));
        Assert.Equal("Name", m.GetColumnHeaderText(0, 1));
        Assert.Equal("benzene", m.GetCellValue(0, 1));
        Assert.Equal(typeof(string), m.GetCellValueType(0, 1));
        Assert.Equal(2.5, m.GetCellValue(1, 0));
        // The cell's own Left alignment wins while Bold comes from the column style. An unstyled
        // cell of the double column is right-aligned.
        var style = m.GetCellStyle(1, 0)!;
        Assert.Equal((HAlign.Left, true), (style.HAlign, style.Bold));
        Assert.Equal(HAlign.Right, m.GetCellStyle(0, 0)!.HAlign);
        // Merge takes row, column, row span and column span, so (2,1) finds the 1×2 block that
        // starts at (2,0).
        Assert.Equal(new MergedRange(2, 0, 1, 2), m.GetMergeAt(2, 1));
    }

    [Fact]
    public void Sorting_by_one_and_two_columns_maps_view_and_model_rows_both_ways()
    {
        var m = Numbers(("b", 2), ("a", 2), ("c", 1));

        // Sorting Mass ascending puts c, with 1, in view row 0, which is model row 2.
        m.ToggleSort(1, add: false);
        Assert.Equal(new object?[] { 1.0, 2.0, 2.0 }, ViewColumn(m, 1));
        Assert.Equal(2, m.ViewToModelRow(0));

        // Adding Name as a second key orders the tie between a and b, giving model rows 2, 1, 0.
        // That order maps to itself both ways.
        m.ToggleSort(0, add: true);
        Assert.Equal(new object?[] { "c", "a", "b" }, ViewColumn(m, 0));
        Assert.Equal(new[] { 2, 1, 0 }, Enumerable.Range(0, 3).Select(m.ViewToModelRow));
        Assert.Equal(new[] { 2, 1, 0 }, Enumerable.Range(0, 3).Select(m.ModelToViewRow));
        // Column 0 is the second sort key, and GetSortInfo reports 2 with its descriptor.
        Assert.Equal((2, new SortDescriptor(0, true)), m.GetSortInfo(0));
    }

    [Fact]
    public void HostSort_reports_the_sort_and_keeps_the_given_order()
    {
        var m = Numbers(("b", 2), ("a", 1));
        m.Config.HostSort = true;
        IReadOnlyList<SortDescriptor>? reported = null;
        m.SortChanged += d => reported = d;

        // With HostSort the model raises SortChanged with the new descriptors but keeps the row
        // order: b stays before a.
        m.ToggleSort(0, add: false);

        Assert.Equal([new SortDescriptor(0, true)], reported);
        Assert.Equal(new object?[] { "b", "a" }, ViewColumn(m, 0));
    }

    [Fact]
    public void Insert_delete_and_move_keep_values_styles_and_merges_in_place()
    {
        var grid = new TestGrid();
        grid.Dimensions(3, 3)
            .Cell(1, 1, c => c.Value("x").Style(s => s.Bold()))
            .Merge(1, 1, 1, 2);
        var m = grid.Model;

        // Inserting a row and a column at 0 moves the value, its bold style and the merge one down
        // and one right. Deleting them moves everything back.
        m.InsertRow(0);
        m.InsertColumn(0);
        Assert.Equal("x", m.GetCellValue(2, 2));
        Assert.True(m.GetCellStyle(2, 2)!.Bold);
        Assert.Equal(new MergedRange(2, 2, 1, 2), Assert.Single(m.Merges));

        m.DeleteRow(0);
        m.DeleteColumn(0);
        Assert.Equal("x", m.GetCellValue(1, 1));
        Assert.Equal(new MergedRange(1, 1, 1, 2), Assert.Single(m.Merges));

        // MoveRows and MoveColumns return where the moved lines end up: row 1 to 0, and columns 1
        // and 2 to 0 and 1. That brings the cell and its 1×2 merge to (0,0).
        Assert.Equal([0], m.MoveRows([1], 0));
        Assert.Equal([0, 1], m.MoveColumns([1, 2], 0));
        Assert.Equal("x", m.GetCellValue(0, 0));
        Assert.True(m.GetCellStyle(0, 0)!.Bold);
        Assert.Equal(new MergedRange(0, 0, 1, 2), Assert.Single(m.Merges));
    }

    [Fact]
    public void An_edit_writes_the_bound_item_and_raises_CellValueEdited()
    {
        var m = Numbers(("a", 1), ("b", 2));
        var edits = new List<(int, int, object?)>();
        m.CellValueEdited += (r, c, v) => edits.Add((r, c, v));

        // Row 1's Mass is written to the second Items object, and CellValueEdited reports the row,
        // column and value.
        m.SetCellValue(1, 1, 9.5);

        Assert.Equal([(1, 1, (object?)9.5)], edits);
        Assert.Equal(9.5, ((IList<Item>)m["Items"]!)[1].Mass);
    }

    [Fact]
    public void Header_click_sort_cycles_ascending_descending_off_and_add_keeps_other_keys()
    {
        var m = Numbers(("a", 1), ("b", 2));
        // With add, column 1 goes ascending, then descending, then off, while column 0's key
        // stays. Without add, column 0 likewise goes descending, then off.
        m.ToggleSort(0, add: false);
        m.ToggleSort(1, add: true);
        m.ToggleSort(1, add: true);
        Assert.Equal([new SortDescriptor(0, true), new SortDescriptor(1, false)], m.SortDescriptors);

        m.ToggleSort(1, add: true);
        Assert.Equal([new SortDescriptor(0, true)], m.SortDescriptors);
        m.ToggleSort(0, add: false);
        m.ToggleSort(0, add: false);
        Assert.Empty(m.SortDescriptors);
    }

    [Fact]
    public void Text_sorts_naturally_unless_natural_sort_is_off()
    {
        var m = Numbers(("item 10", 0), ("Item 9", 0), ("item 2", 0));
        m.SetSort([new SortDescriptor(0, true)]);
        Assert.Equal(new object?[] { "item 2", "Item 9", "item 10" }, ViewColumn(m, 0));

        m.Config.NaturalSort = false;
        m.SetSort([new SortDescriptor(0, true)]);
        Assert.Equal(new object?[] { "Item 9", "item 10", "item 2" }, ViewColumn(m, 0));
    }

    [Fact]
    public void Read_only_cells_and_values_of_the_wrong_type_are_not_written()
    {
        var grid = new TestGrid();
        grid.Data(new Dictionary<string, object?> { ["Items"] = new List<Item> { new() } })
            .Dimensions(1, 0)
            .Column(0, c => c.Bind("Items", nameof(Item.Mass)))
            .Column(1, c => c.Bind("Items", nameof(Item.Id)))
            .Column(2, c => c.ReadOnly())
            .Cell(0, 3, c => c.Value("free"));
        var m = grid.Model;
        int edits = 0;
        m.CellValueEdited += (_, _, _) => edits++;

        // Text in a double column, a getter-only property and a ReadOnly column are each refused,
        // raise no event and keep their old values.
        m.SetCellValue(0, 0, "not a number");
        m.SetCellValue(0, 1, 8);
        m.SetCellValue(0, 2, "x");
        Assert.Equal(0, edits);
        Assert.Equal(0.0, m.GetCellValue(0, 0));
        Assert.Equal(7, m.GetCellValue(0, 1));
        Assert.Null(m.GetCellValue(0, 2));

        // Config.IsReadOnly blocks the unbound free cell too.
        m.Config.IsReadOnly = true;
        m.SetCellValue(0, 3, "y");
        Assert.Equal("free", m.GetCellValue(0, 3));
    }

    [Fact]
    public void A_merge_split_apart_by_the_sort_has_no_view_range()
    {
        var m = Numbers(("a", 1), ("c", 2), ("b", 3));
        // Model rows 0–1 of column 1 are merged and still adjacent in view.
        m.AddMerge(0, 1, 2, 1);
        Assert.True(m.TryGetMergeViewRange(m.Merges[0], out var range));
        Assert.Equal(new GridRange(0, 1, 1, 1), range);

        // Sorting by name gives a, b, c, that is model rows 0, 2, 1, so the merged rows are no
        // longer adjacent and the merge has no view range. Its model row 1, now view row 2, is a
        // single cell.
        m.SetSort([new SortDescriptor(0, true)]);
        Assert.False(m.TryGetMergeViewRange(m.Merges[0], out _));
        Assert.Equal(GridRange.Single(new CellRef(2, 1)), m.GetEffectiveViewRange(2, 1));
    }

    [Fact]
    public void Deleting_a_row_shrinks_a_merge_across_it_and_drops_a_merge_on_it_alone()
    {
        var m = new GridModel();
        m.SetDimensions(4, 2);
        // One merge spans rows 0–2 of column 0, and the other is row 3 across both columns.
        m.AddMerge(0, 0, 3, 1);
        m.AddMerge(3, 0, 1, 2);

        // Deleting row 1 shrinks the first merge to two rows and moves the second to row 2.
        // Deleting row 2 then removes the second merge's only row, and that merge goes with it.
        m.DeleteRow(1);
        m.DeleteRow(2);

        Assert.Equal(new MergedRange(0, 0, 2, 1), Assert.Single(m.Merges));
    }

    [Fact]
    public void Changes_inside_an_update_are_reported_once_at_the_end()
    {
        var m = new GridModel();
        int changes = 0;
        m.Changed += () => changes++;

        // BeginUpdate and EndUpdate nest: Changed fires only when the outer EndUpdate closes, once
        // for both changes.
        m.BeginUpdate();
        m.SetDimensions(2, 2);
        m.BeginUpdate();
        m.SetRowHeight(0, 30);
        m.EndUpdate();
        Assert.Equal(0, changes);
        m.EndUpdate();

        Assert.Equal(1, changes);
    }
}
