/*
 * Tests FindReplace. Build turns FindOptions into a regex, or into null with an error for bad or
 * empty text. FindAll gives one FindHit per match over the chosen rows and fields. Replacement
 * decodes the replacement text. ReplaceOne and ReplaceAll return steps that can be pushed onto an
 * UndoStack.
 */
using LibraryEditor2.Core;

namespace LibraryEditor2.Tests.Core;

public class FindReplaceTests
{
    /// <summary>
    /// "acid" occurs in different cases and inside the word "Acidic", so case and whole-word
    /// options give different counts.
    /// </summary>
    static List<Compound> Lib() =>
    [
        new() { Name = "Benzoic acid", Formula = "C7H6O2", MiscInfo = "acid; benzoic" },
        new() { Name = "Acetic ACID", Formula = "C2H4O2", MiscInfo = "vinegar", MolWeight = 60 },
        new() { Name = "Acidic", Company = "acid works" },
    ];

    static readonly Field[] NameInfo = [Field.Name, Field.Info];

    /// <summary>
    /// Searches all three rows and fails the test if Build reports an error.
    /// </summary>
    static List<FindHit> Find(FindOptions o, IReadOnlyList<Field>? fields = null)
    {
        var rx = FindReplace.Build(o, out var err)!;
        Assert.Null(err);
        return FindReplace.FindAll(Lib(), [0, 1, 2], fields ?? NameInfo, rx, CancellationToken.None, null);
    }

    [Fact]
    public void Find_matches_text_case_whole_words_and_regex_in_the_chosen_fields()
    {
        // A FindHit carries the row, the field, the start and the length: "Benzoic acid" matches
        // at 8 with length 4, and "Acetic ACID" at 7.
        Assert.Equal([new FindHit(0, Field.Name, 8, 4), new FindHit(0, Field.Info, 0, 4), new FindHit(1, Field.Name, 7, 4), new FindHit(2, Field.Name, 0, 4)],
            Find(new("acid", false, false, false)));
        // Matching case leaves only the two lowercase "acid" hits in row 0.
        Assert.Equal(2, Find(new("acid", true, false, false)).Count);
        // Whole words drop "Acidic" and keep the other three.
        Assert.Equal(3, Find(new("acid", false, true, false)).Count);
        Assert.Equal([new FindHit(0, Field.Formula, 0, 4), new FindHit(1, Field.Formula, 0, 4)],
            Find(new(@"C\d+H\d+", false, false, true), [Field.Formula]));
    }

    [Fact]
    public void Bad_regex_gives_its_message_and_empty_text_finds_nothing()
    {
        // An unbalanced parenthesis gives null together with a message, while empty text gives
        // null with no message.
        Assert.Null(FindReplace.Build(new("a(b", false, false, true), out var err));
        Assert.False(string.IsNullOrEmpty(err));
        Assert.Null(FindReplace.Build(new("", false, false, true), out err));
        Assert.Null(err);
    }

    [Fact]
    public void Replacement_decodes_literal_escapes_and_keeps_regex_text()
    {
        var lit = new FindOptions("x", false, false, false);

        Assert.Equal("\tA\né\\\\q$$1", FindReplace.Replacement(lit, @"\t\x41\n\u00e9\\\q$1", out var err));
        Assert.Null(err);
        FindReplace.Replacement(lit, @"\xZ1", out err);
        Assert.Equal(@"\x needs 2 hex digits", err);
        // In regex mode the text is passed on as typed.
        Assert.Equal(@"$1\t", FindReplace.Replacement(lit with { Regex = true }, @"$1\t", out _));
    }

    [Fact]
    public void Replace_one_is_undone_and_redone_and_refuses_a_stale_hit()
    {
        var lib = Lib();
        var rx = FindReplace.Build(new("acid", false, true, false), out _)!;
        var hit = FindReplace.FindAll(lib, [1], NameInfo, rx, CancellationToken.None, null).Single();
        var undo = new UndoStack();

        // $& is the whole match, so "ACID" becomes "ACID!".
        undo.Push(FindReplace.ReplaceOne(lib, hit, rx, "$&!", out var err)!);

        Assert.Equal("Acetic ACID!", lib[1].Name);
        undo.Undo();
        Assert.Equal("Acetic ACID", lib[1].Name);
        undo.Redo();
        Assert.Equal("Acetic ACID!", lib[1].Name);
        lib[1].Name = "changed";
        // The hit no longer matches the changed name, so ReplaceOne refuses and asks for a new
        // search.
        Assert.Null(FindReplace.ReplaceOne(lib, hit, rx, "x", out err));
        Assert.Contains("search again", err);
    }

    [Fact]
    public void Replace_all_is_one_step_and_skips_cells_the_field_refuses()
    {
        var lib = Lib();
        var rx = FindReplace.Build(new("0", false, false, false), out _)!;
        var undo = new UndoStack();

        // "0" turns MW 0 into "x" and 60 into "6x", neither of them a number, so each row is
        // skipped and no edits are made; skipped rows are numbered from 1.
        var b = FindReplace.ReplaceAll(lib, [0, 1, 2], [Field.MW], rx, "x", out int n, out var skipped, CancellationToken.None);
        Assert.Empty(b.Edits);
        Assert.Equal(["#1 MW: 'x' is not a number", "#2 MW: '6x' is not a number", "#3 MW: 'x' is not a number"], skipped);

        rx = FindReplace.Build(new("acid", false, false, false), out _)!;
        undo.Push(FindReplace.ReplaceAll(lib, [0, 1, 2], NameInfo, rx, "base", out n, out skipped, CancellationToken.None));

        // Four replacements: three names and the "acid" in row 0's MiscInfo. A single Undo reverts
        // all of them.
        Assert.Equal(4, n);
        Assert.Equal(["Benzoic base", "Acetic base", "baseic"], lib.Select(c => c.Name));
        undo.Undo();
        Assert.Equal(["Benzoic acid", "Acetic ACID", "Acidic"], lib.Select(c => c.Name));
        Assert.Equal("acid; benzoic", lib[0].MiscInfo);
        undo.Redo();
        Assert.Equal("base; benzoic", lib[0].MiscInfo);
    }

    [Fact]
    public void Cancelled_replace_all_changes_nothing()
    {
        var lib = Lib();
        var rx = FindReplace.Build(new("acid", false, false, false), out _)!;

        // The token is already cancelled, so ReplaceAll throws and no compound changes.
        Assert.ThrowsAny<OperationCanceledException>(() =>
            FindReplace.ReplaceAll(lib, [0, 1, 2], NameInfo, rx, "x", out _, out _, new CancellationToken(true)));
        Assert.Equal("Benzoic acid", lib[0].Name);
    }
}
