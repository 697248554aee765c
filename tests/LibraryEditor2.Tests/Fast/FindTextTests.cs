/*
 * Covers FindText: the match rule with case and whole-word options, the recent-query history and
 * how it is stored in settings, and the status text for a search.
 */
using Fast;

namespace LibraryEditor2.Tests.FastCore;

public class FindTextTests
{
    [Theory]
    [InlineData("Concatenate", "cat", false, false, true)]
    [InlineData("Concatenate", "CAT", true, false, false)]
    [InlineData("Concatenate", "cat", false, true, false)]
    [InlineData("the cat sat", "cat", false, true, true)]
    [InlineData("cat_fish cat", "cat", false, true, true)]
    [InlineData("cat_fish", "cat", false, true, false)]
    [InlineData("", "cat", false, false, false)]
    public void Matches_applies_case_and_whole_word(string text, string query, bool matchCase, bool wholeWord, bool expected)
    {
        Assert.Equal(expected, FindText.Matches(text, query, new FindMatchOptions(matchCase, wholeWord)));
    }

    [Fact]
    public void History_is_newest_first_without_repeats_and_survives_settings()
    {
        var settings = new MemorySettings();
        // " a " is trimmed and moved to the front, and the blank entry is dropped.
        var history = FindText.Remember(["b", "a", " "], " a ");
        Assert.Equal(["a", "b"], history);

        FindText.SaveHistory(settings, "Fast.Grid.FindHistory", history);
        Assert.Equal(["a", "b"], FindText.LoadHistory(settings, "Fast.Grid.FindHistory"));

        var full = Enumerable.Range(0, 12).Select(i => i.ToString()).ToList();
        // A full history stays at HistoryLimit entries once a new one is added.
        Assert.Equal(FindText.HistoryLimit, FindText.Remember(full, "new").Count);

        settings.SetString("Fast.Grid.FindHistory", "{not json");
        // Stored text that cannot be read gives an empty history.
        Assert.Empty(FindText.LoadHistory(settings, "Fast.Grid.FindHistory"));
    }

    [Fact]
    public void Status_text_counts_matches()
    {
        Assert.Equal("No matches", FindText.FormatStatus(null, -1, 0));
        Assert.Equal("1 match", FindText.FormatStatus(null, -1, 1));
        // A zero-based index of 2 is shown as the 3rd match; -1 means there is no current match.
        Assert.Equal("3 of 12", FindText.FormatStatus(null, 2, 12));
    }
}
