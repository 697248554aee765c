using Fast.Wpf;

namespace LibraryEditor2.Tests.Wpf;

public class DimensionPickTests
{
    [Theory]
    [InlineData(0, 0, 1, 1)]
    [InlineData(19.9, 41.9, 1, 2)]
    [InlineData(20.5, 0, 1, 1)] // the gap after a cell belongs to that cell
    [InlineData(21, 63, 2, 4)]
    [InlineData(82.9, 10, 4, 1)]
    [InlineData(84, 10, 0, 0)] // past the last column
    [InlineData(10, 105, 0, 0)] // past the last row
    [InlineData(-1, 10, 0, 0)]
    [InlineData(double.NaN, 10, 0, 0)]
    public void Hit_test_finds_the_one_based_cell_at_twenty_one_pitch(double x, double y, int cols, int rows)
    {
        Assert.Equal((cols, rows), DimensionPick.HitTest(x, y, 4, 5, 20, 1));
    }

    [Fact]
    public void Picker_arithmetic_formats_grows_and_bounds_the_grid()
    {
        Assert.Equal("3 × 2", DimensionPick.Format(3, 2));
        Assert.Equal((0, 0), DimensionPick.HitTest(5, 5, 0, 3));

        // The preview grows past the larger of hover and committed size, up to the maximum.
        Assert.Equal(8, DimensionPick.PreviewExtent(3, 2, 5, 20));
        Assert.Equal(9, DimensionPick.PreviewExtent(0, 4, 5, 20));
        Assert.Equal(20, DimensionPick.PreviewExtent(18, 2, 5, 20));

        Assert.Equal((1, 20), DimensionPick.NormalizeRange(0, 20));
        Assert.Equal((5, 5), DimensionPick.NormalizeRange(5, 3));
        Assert.Equal(20, DimensionPick.Clamp(25, 1, 20));
        Assert.Equal(1, DimensionPick.Clamp(-2, 1, 20));
    }
}
