/*
 * Covers SpinLadder, a sorted list of allowed values that a spin control moves along. Normalize
 * cleans the raw list, Move steps from rung to rung, and Nearest snaps a value to a rung.
 */
using Fast;

namespace LibraryEditor2.Tests.FastCore;

public class SpinLadderTests
{
    [Fact]
    public void Normalize_sorts_drops_near_duplicates_and_non_finite_values()
    {
        // 1.0000005 falls within tolerance of 1.0 and is dropped, while 1.0000012 is kept. NaN is
        // removed and the result is sorted.
        Assert.Equal([1.0, 1.0000012, 3.0], SpinLadder.Normalize([3, 1.0000005, double.NaN, 1.0, 1.0000012])!);
        // A list with no finite value gives null.
        Assert.Null(SpinLadder.Normalize([double.NaN]));
    }

    [Theory]
    [InlineData(2.0, 1, 3.0)]
    [InlineData(2.0, -1, 1.0)]
    [InlineData(2.5, 1, 3.0)]
    [InlineData(2.5, -1, 2.0)]
    [InlineData(3.0, 5, 5.0)]
    [InlineData(1.0, -3, 1.0)]
    [InlineData(2.4, 0, 2.0)]
    public void Move_steps_rungs_from_on_or_between_rungs(double current, int steps, double expected)
    {
        double[] ladder = [1, 2, 3, 4, 5];
        Assert.Equal(expected, SpinLadder.Move(ladder, current, steps));
    }

    [Fact]
    public void Nearest_rounds_a_tie_up()
    {
        // 2.0 sits exactly between 1 and 3, and the tie goes to the higher rung.
        Assert.Equal(3.0, SpinLadder.Nearest([1.0, 3.0], 2.0));
        // NaN gives the first rung.
        Assert.Equal(1.0, SpinLadder.Nearest([1.0, 3.0], double.NaN));
    }
}
