/*
 * Covers DoubleEdit, which parses, formats and steps doubles for a numeric editor with a fixed
 * number of decimals and optional lower and upper bounds. The culture is passed in explicitly.
 */
using System.Globalization;
using Fast;

namespace LibraryEditor2.Tests.FastCore;

public class DoubleEditTests
{
    private static readonly CultureInfo Dutch = CultureInfo.GetCultureInfo("nl-NL");

    [Fact]
    public void Parses_and_formats_in_the_given_culture_rounding_half_away_from_zero()
    {
        // Dutch uses '.' for grouping and ',' for decimals. Spaces are trimmed, and the result is
        // rounded to 2 places: 1234.567 gives 1234.57.
        Assert.True(DoubleEdit.TryParse(" 1.234,567 ", 2, out var value, Dutch));
        Assert.Equal(1234.57, value);
        Assert.Equal("2,35", DoubleEdit.Format(2.345, 2, Dutch));
        Assert.Equal("-2.35", DoubleEdit.Format(-2.345, 2, CultureInfo.InvariantCulture));

        Assert.False(DoubleEdit.TryParse("abc", 2, out _, Dutch));
        // A value that overflows to infinity is refused.
        Assert.False(DoubleEdit.TryParse("1e400", 2, out _, CultureInfo.InvariantCulture));
        // With no culture given, blank input still fails.
        Assert.False(DoubleEdit.TryParse("  ", 2, out _));
    }

    [Fact]
    public void Steps_stay_exact_on_the_grid_and_inside_the_bounds()
    {
        // With no bounds, 1.16 + 0.01 lands exactly on the 2-decimal grid at 1.17.
        Assert.Equal(1.17, DoubleEdit.Step(1.16, 0.01, 2, false, 0, false, 0));
        // A lower bound of 0.004 raises -1 to the first grid value at or above it, 0.01.
        Assert.Equal(0.01, DoubleEdit.Normalize(-1, 2, true, 0.004, false, 0));
        // An upper bound of 0.129 lowers 5 to the grid value at or below it, 0.12.
        Assert.Equal(0.12, DoubleEdit.Normalize(5, 2, false, 0, true, 0.129));
        // NaN input gives 0.
        Assert.Equal(0, DoubleEdit.Step(double.NaN, double.NaN, 2, false, 0, false, 0));
    }

    [Theory]
    [InlineData("F3", 1, 3)]
    [InlineData("#,##0.00##", 1, 4)]
    [InlineData("0.00 %", 1, 2)]
    [InlineData("#,##0", 5, 0)]
    [InlineData("G", 5, 5)]
    [InlineData(null, 99, 15)]
    public void Decimal_places_come_from_the_format(string? format, int fallback, int expected)
    {
        Assert.Equal(expected, DoubleEdit.DecimalPlacesFromFormat(format, fallback));
    }

    [Fact]
    public void Integer_conversion_saturates()
    {
        // Too large values clamp to the type's limit, and 2.5 rounds away from zero to 3.
        Assert.Equal(int.MaxValue, DoubleEdit.ToInt(1e12));
        Assert.Equal(3, DoubleEdit.ToInt(2.5));
        Assert.Equal(long.MinValue, DoubleEdit.ToInt64(-1e30));
        // Infinity gives 0.
        Assert.Equal(0, DoubleEdit.ToInt64(double.PositiveInfinity));
    }
}
