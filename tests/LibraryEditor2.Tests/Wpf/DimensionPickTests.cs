using Fast.Wpf;

namespace LibraryEditor2.Tests.Wpf;

public class DimensionPickTests
{
    [Fact]
    public void Hit_test_finds_the_one_based_cell_and_format_names_the_size()
    {
        Assert.Equal((2, 4), DimensionPick.HitTest(21, 63, 4, 5, 20, 1));
        // The gap after a cell belongs to that cell; a point off the grid is no cell.
        Assert.Equal((1, 1), DimensionPick.HitTest(20.5, 0, 4, 5, 20, 1));
        Assert.Equal((0, 0), DimensionPick.HitTest(84, 10, 4, 5, 20, 1));
        Assert.Equal((0, 0), DimensionPick.HitTest(-1, 10, 4, 5, 20, 1));
        Assert.Equal("3 × 2", DimensionPick.Format(3, 2));
    }
}
