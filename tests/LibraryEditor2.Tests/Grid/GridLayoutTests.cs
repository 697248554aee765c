using Fast.Grid;
using Fast.Model;

namespace LibraryEditor2.Tests.Grid;

public class GridLayoutTests
{
    // Column layout needs no palette (only rows and headers read it), and a ThemePalette holds WPF
    // brushes, which can't be made on Linux.
    private static GridLayoutEngine Columns(GridModel m) => new(m, null!);

    private static double[] Offsets(GridLayoutEngine e, GridModel m) =>
        Enumerable.Range(0, m.ColumnCount + 1).Select(e.GetColX).ToArray();

    [Fact]
    public void Fixed_columns_keep_their_width_and_relative_ones_share_the_rest_by_weight()
    {
        var m = new GridModel();
        m.SetDimensions(0, 3);
        new ColumnBuilder(m, 0).Width(100);
        new ColumnBuilder(m, 1).RelativeWidth(1, 50);
        new ColumnBuilder(m, 2).RelativeWidth(3, 200);
        var e = Columns(m);

        // 500 left over: 125 and 375.
        e.SetViewportWidthLogical(600);
        Assert.Equal([0, 100, 225, 600], Offsets(e, m));
        Assert.Equal(1, e.ColAtX(120));
        Assert.Equal(-1, e.ColAtX(600));

        // 200 left over would give 50 and 150; the second column keeps its 200 floor.
        e.SetViewportWidthLogical(300);
        Assert.Equal([0, 100, 150, 350], Offsets(e, m));

        // Before the viewport is known every relative column has its floor.
        e.SetViewportWidthLogical(0);
        Assert.Equal(350, e.TotalWidth);
    }

    [Fact]
    public void Frozen_pane_ends_where_the_first_scrolling_column_starts()
    {
        var m = new GridModel();
        m.SetDimensions(10, 4);
        for (int c = 0; c < 4; c++)
            m.SetColumnWidth(c, 30 + 10 * c);
        m.Config.FixedColumns = 2;
        var e = Columns(m);

        Assert.Equal(70, e.GetColX(m.EffectiveFixedColumns));
        Assert.Equal(2, e.ColAtXOrClamp(70));
        Assert.Equal(3, e.ColAtXOrClamp(1000));

        // More frozen columns than there are stop at the last column.
        m.Config.FixedColumns = 9;
        Assert.Equal(e.TotalWidth, e.GetColX(m.EffectiveFixedColumns));
    }

    [Fact]
    public void Rows_in_the_default_mode_share_the_height_a_divider_drag_or_auto_fit_sets()
    {
        var m = new GridModel();
        m.SetDimensions(5, 1);
        m.SetRowHeight(1, 80);
        var e = Columns(m);

        // The drag (FixedRowsPerPage) and the auto-fit (Freeze) write the override that the
        // engine reads (FixedDefault): all three name the default mode.
        e.GlobalRowHeightOverride = 30;
        Assert.Equal(60, e.GetRowY(2));
        Assert.Equal(30, e.GetRowHeight(1));
    }
}
