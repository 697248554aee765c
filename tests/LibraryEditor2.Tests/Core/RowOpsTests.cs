/*
 * Covers RowOps, the helpers behind grid filtering and sorting. A per-row text cache serves
 * search, folded keys and ranks serve text sorts, and dense ranks are combined by SortMulti.
 * Results are lists of row indices, and each sort returns a new order of the indices it is given.
 */
using LibraryEditor2.Core;

namespace LibraryEditor2.Tests.Core;

public class RowOpsTests
{
    /// <summary>
    /// The mixed case and the two spellings of "alpha" test case folding and stability.
    /// </summary>
    static readonly string[] Names = ["beta", "Alpha", "gamma", "alpha", "ALPHABET-long-name"];

    [Fact]
    public void Search_filters_rows_case_insensitively_across_fields()
    {
        // Only row 2 has Info text.
        var rows = Names.Select((n, i) => (Name: n, Info: i == 2 ? "contains BET" : "")).ToList();
        var cache = RowOps.BuildTextCache(rows, r => r.Name, r => r.Info);

        // The query is trimmed and matched without case: beta, gamma through its Info, and
        // ALPHABET.
        Assert.Equal([0, 2, 4], RowOps.Search(cache, " bet "));
        // A blank query keeps every row.
        Assert.Equal([0, 1, 2, 3, 4], RowOps.Search(cache, "  "));
        // Each field is matched on its own, so text running across the end of one field into the
        // next finds nothing.
        Assert.Empty(RowOps.Search(cache, "gammacontains"));
    }

    [Fact]
    public void Text_sort_is_stable_ordinal_on_folded_keys_both_ways()
    {
        var folded = RowOps.FoldKeys(Names, s => s);

        // Alpha (1) and alpha (3) fold to equal keys and keep their input order, both ascending
        // and descending.
        Assert.Equal([1, 3, 4, 0, 2], RowOps.SortByText(folded, [0, 1, 2, 3, 4], true));
        Assert.Equal([2, 0, 4, 1, 3], RowOps.SortByText(folded, [0, 1, 2, 3, 4], false));
        // Sorting by precomputed ranks over a subset gives the same order as the text sort.
        Assert.Equal([1, 3, 4, 0], RowOps.SortByRank(RowOps.Ranks(folded), [0, 1, 3, 4], true));
    }

    [Fact]
    public void Number_sort_is_stable_and_puts_nan_last()
    {
        double[] v = [3, double.NaN, 1, 3];

        // Ascending: 1, then the two 3s in input order, with NaN last.
        Assert.Equal([2, 0, 3, 1], RowOps.SortByNumber(v, [0, 1, 2, 3], x => x, true));
        // Descending keeps NaN last and ties in input order.
        Assert.Equal([0, 3, 2, 1], RowOps.SortByNumber(v, [0, 1, 2, 3], x => x, false));
    }

    [Fact]
    public void Multi_key_sort_uses_dense_ranks_per_key()
    {
        // Dense ranks: a gives 0 and b gives 1.
        int[] group = RowOps.DenseRanks(RowOps.FoldKeys(["b", "a", "b", "a"], s => s));
        // Equal values share a rank and there are no gaps: 1 gives 0, 2 gives 1, 5 gives 2.
        int[] value = RowOps.DenseRanks([1.0, 5, 2, 5]);

        Assert.Equal([1, 0, 1, 0], group);
        Assert.Equal([0, 2, 1, 2], value);
        // Group ascending puts rows 1 and 3 (a) first, and their equal values keep them in order.
        // Among the b rows, value descending puts row 2 (rank 1) before row 0.
        Assert.Equal([1, 3, 2, 0], RowOps.SortMulti([0, 1, 2, 3], [(group, true), (value, false)]));
    }
}
