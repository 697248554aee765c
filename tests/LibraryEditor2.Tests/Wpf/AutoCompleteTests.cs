/*
 * Checks the auto-complete pieces: subsequence matching and highlight spans, the plain and
 * wildcard filter settings, the typing session that decides when the typed filter applies, and the
 * index Enter commits. The session and settings combine through CreatePredicate, which turns the
 * session's state into a filter over the items.
 */
using System.Collections;
using Fast.Wpf;

namespace LibraryEditor2.Tests.Wpf;

public class AutoCompleteTests
{
    private static readonly string[] Names = ["Hoitma", "Caffeine", "Hexane", "Toluene"];

    [Fact]
    public void Typed_query_keeps_the_items_that_hold_it_as_a_subsequence_in_any_case()
    {
        var filter = new AutoCompleteComboBoxSetting().GetFilter("HIT", item => (string)item);

        Assert.Equal(["Hoitma"], Names.Where(n => filter(n)));
        // Matching ignores case and takes the earliest characters in order: H at 0, i at 2, t at
        // 3.
        Assert.Equal([0, 2, 3], AutoCompleteMatch.FindMatchIndices("Hoitma", "hit")!);
        // There is no h after the only t in Hoitma, so "th" has no match.
        Assert.Null(AutoCompleteMatch.FindMatchIndices("Hoitma", "th"));
        // An empty query matches even a null text.
        Assert.True(AutoCompleteMatch.IsMatch(null!, ""));
    }

    [Fact]
    public void Highlight_spans_merge_adjacent_matched_characters()
    {
        // Spans are (start, length): indices 0, 2 and 3 become (0,1) and (2,2), because 2 and 3
        // are next to each other.
        Assert.Equal([(0, 1), (2, 2)], AutoCompleteMatch.GetHighlightSpans("Hoitma", "hit"));
        Assert.Equal([(0, 3)], AutoCompleteMatch.GetHighlightSpans("Hexane", "hex"));
        Assert.Empty(AutoCompleteMatch.GetHighlightSpans("Hexane", "z"));
    }

    [Fact]
    public void Wildcard_setting_shows_every_item_when_the_query_matches_none()
    {
        // The delegate gives the whole item list, so the setting can tell whether a query matches
        // any item at all.
        var setting = new WildcardAutoCompleteComboBoxSetting(() => Names);

        var none = setting.GetFilter("qqq", item => (string)item);
        var some = setting.GetFilter("ne", item => (string)item);

        Assert.All(Names, n => Assert.True(none(n)));
        // "ne" is a subsequence of every name except Hoitma, which has no n.
        Assert.Equal(["Caffeine", "Hexane", "Toluene"], Names.Where(n => some(n)));
    }

    [Fact]
    public void Typing_session_filters_on_edits_shows_all_on_open_and_ignores_navigation()
    {
        var session = new AutoCompleteFilterSession();
        var setting = new AutoCompleteComboBoxSetting();
        // Builds a new predicate from the session's current state on each call, so every assertion
        // sees the latest Note.
        List<string> Shown() => Names.Where(n => session.CreatePredicate(setting, item => (string)item)(n)).ToList();

        session.Note(AutoCompleteInteraction.CharacterEdit, "ex");
        Assert.Equal(["Hexane"], Shown());

        // Moving through the list or the caret keeps the typed filter.
        session.Note(AutoCompleteInteraction.ListNavigation);
        session.Note(AutoCompleteInteraction.CaretMove);
        Assert.Equal("ex", session.Query);
        Assert.Equal(["Hexane"], Shown());

        // Backspacing to empty is still typing, not an explicit show-all.
        session.Note(AutoCompleteInteraction.CharacterEdit, "");
        Assert.False(session.ShowingAll);
        Assert.False(session.UsesTypedFilter);
        // An empty query matches every name, so the full list shows even though no show-all was
        // asked for.
        Assert.Equal(Names, Shown());

        session.Note(AutoCompleteInteraction.CharacterEdit, "tol");
        session.Note(AutoCompleteInteraction.DropDownOpen);
        Assert.True(session.ShowingAll);
        Assert.Equal(Names, Shown());
    }

    [Theory]
    [InlineData(1, null, 0)]
    [InlineData(3, 2, 2)]
    [InlineData(3, 3, null)]
    [InlineData(3, null, null)]
    [InlineData(0, null, null)]
    public void Enter_commits_the_only_row_or_the_highlighted_visible_row(int visible, int? highlighted, int? expected)
    {
        // One visible row commits index 0 with nothing highlighted; otherwise the highlighted
        // index must fall inside the visible rows, so 3 out of 3 rows, no highlight, or no rows
        // give null.
        Assert.Equal(expected, AutoCompleteEnterCommit.IndexToCommit(visible, highlighted));
    }
}
