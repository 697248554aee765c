/*
 * Covers small grid rules. NaturalStringComparer orders strings with embedded numbers, and
 * CellAlign picks alignment from a column type or a value. AreaSelection selects rectangles over
 * items laid out in rows of a fixed width, both read through delegates.
 */
using Fast;
using Fast.Model;

namespace LibraryEditor2.Tests.FastCore;

public class CellRulesTests
{
    [Fact]
    public void Natural_order_compares_embedded_numbers_by_value()
    {
        string[] names = ["E11", "e5", "E05b", "E5a", "E100", ""];
        Array.Sort(names, NaturalStringComparer.OrdinalIgnoreCase);
        // Numbers compare by value, so 5 and 05 tie and the suffix decides; case is ignored and
        // the empty string comes first.
        Assert.Equal(["", "e5", "E5a", "E05b", "E11", "E100"], names);
        // null sorts before the empty string.
        Assert.True(NaturalStringComparer.Compare(null, "") < 0);
        // 10 sorts after 9 even though '1' comes before '9'.
        Assert.True(NaturalStringComparer.Compare("file10", "File9") > 0);
    }

    [Theory]
    [InlineData(typeof(int?), null, HAlign.Right)]
    [InlineData(typeof(DateTime), null, HAlign.Right)]
    [InlineData(typeof(bool), null, HAlign.Center)]
    [InlineData(typeof(DayOfWeek), null, HAlign.Center)]
    [InlineData(typeof(string), null, HAlign.Left)]
    [InlineData(null, 2.5, HAlign.Right)]
    [InlineData(null, null, HAlign.Left)]
    public void Values_align_by_type(Type? type, object? value, HAlign expected)
    {
        Assert.Equal(expected, CellAlign.For(type, value));
    }

    [Fact]
    public void Row_numbers_align_right_even_when_declared_as_object()
    {
        // A RowNumber value wins over the declared object type.
        Assert.Equal(HAlign.Right, CellAlign.For(typeof(object), new RowNumber(1)));
    }

    [Fact]
    public void Table_areas_cover_the_rectangle_between_their_corners()
    {
        var count = 10;
        // 10 items in rows of 4.
        var selection = new AreaSelection(() => count, () => 4);
        // Item 1 is row 0, column 1 and item 6 is row 1, column 2, so the rectangle is 1, 2, 5, 6.
        selection.SetArea(1, 6);
        Assert.Equal([1, 2, 5, 6], selection.ToSortedIndices());

        // add keeps the first area alongside the new one.
        selection.SetArea(9, 9, add: true);
        Assert.True(selection.IsSelected(9));
        Assert.False(selection.IsSelected(3));

        selection.SelectAll();
        Assert.Equal(10, selection.ToSortedIndices().Length);
        // SelectAll leaves Lead at the last corner set, 9.
        Assert.Equal(9, selection.Lead);

        // The count delegate is read each time, so shrinking to 3 drops the higher indices.
        count = 3;
        Assert.Equal([0, 1, 2], selection.ToSortedIndices());
        // Runs groups consecutive indices into inclusive pairs.
        Assert.Equal([(1, 3), (7, 8)], AreaSelection.Runs([1, 2, 3, 7, 8]));
    }
}
