namespace LibraryEditor2.Core;

/// <summary>
/// Wide-table analysis operations over precomputed folded key arrays — the data side of
/// sortable headers, ranking, numeric sort and text search.<br/>
/// Keys are computed ONCE per column (<see cref="FoldKeys{T}"/>, Parallel) and then only
/// gathered and sorted; a sort's cost is O(n log n) on the SHOWN rows alone.
/// </summary>
public static class RowOps
{
    /// <summary>Folded key for one cell (uppercase invariant; "" for null/empty).</summary>
    public static string Fold(string? s) => string.IsNullOrEmpty(s) ? "" : s.ToUpperInvariant();

    /// <summary>Per-row folded keys for one column, computed in parallel.</summary>
    public static string[] FoldKeys<T>(IReadOnlyList<T> items, Func<T, string?> key)
    {
        // Every slot gets written, so the array needs no clearing; each parallel body writes only
        // its own index, so no locking is needed.
        var keys = new string[items.Count];
        Parallel.For(0, items.Count, i => keys[i] = Fold(key(items[i])));
        return keys;
    }

    /// <summary>Stable text sort of <paramref name="rows"/> by <paramref name="key"/> (ordinal).</summary>
    public static int[] SortByText<T>(IReadOnlyList<T> items, IReadOnlyList<int> rows,
        Func<T, string?> key, bool ascending)
        => SortByText(FoldKeys(items, key), rows, ascending);

    /// <summary>
    /// Stable ordinal sort of <paramref name="rows"/> by precomputed <paramref name="folded"/>
    /// keys. Each row's first 8 UTF-16 units are packed 16 bits apiece into a
    /// <b>UInt128</b> (unit + 1, so 0 is "past the end" and shorter keys sort before longer
    /// ones). The packed keys are sorted with <see cref="Array.Sort(Array, Array)"/>; rows whose
    /// packed keys tie are then re-sorted by a full ordinal comparator, with the row index
    /// breaking any remaining ties.
    /// </summary>
    public static int[] SortByText(string[] folded, IReadOnlyList<int> rows, bool ascending)
    {
        int n = rows.Count;
        var outRows = new int[n];
        var keys = new UInt128[n];
        for (int i = 0; i < n; i++)
        {
            int row = rows[i];
            outRows[i] = row;
            string k = folded[row];
            // Packing example: "AB" becomes 0x0042, 0x0043, then six 0 slots, so "AB" sorts before
            // "ABC", whose third slot is 0x0044.
            UInt128 v = 0;
            for (int j = 0; j < 8; j++)
                v = (v << 16) | (j < k.Length ? (UInt128)(k[j] == '\uFFFF' ? 0xFFFF : k[j] + 1) : UInt128.Zero);
            // Descending uses the bitwise complement, which reverses unsigned order exactly, so
            // one ascending Array.Sort serves both directions.
            keys[i] = ascending ? v : ~v;
        }
        // Array.Sort is not stable, so rows with equal packed keys can come out in any order here;
        // the pass below restores the true order.
        Array.Sort(keys, outRows);                                  // ordinal fast path

        var tieBreak = Comparer<int>.Create(ascending
            ? (a, b) => { int c = string.CompareOrdinal(folded[a], folded[b]);
                          return c != 0 ? c : a.CompareTo(b); }     // stability
            : (a, b) => { int c = string.CompareOrdinal(folded[b], folded[a]);
                          return c != 0 ? c : a.CompareTo(b); });   // stability
        // Walks runs of equal packed keys; i == n flushes the last run. Only runs longer than one
        // row pay for string comparison.
        for (int start = 0, i = 1; i <= n; i++)
        {
            if (i < n && keys[i] == keys[start]) continue;
            // Equal packed keys mean equal first 8 units, so sorting inside the run by the full
            // ordinal key keeps the order between runs correct.
            if (i - start > 1) Array.Sort(outRows, start, i - start, tieBreak);
            start = i;
        }
        return outRows;
    }

    /// <summary>Rank of each row in an ascending ordinal text sort of its key ("10" before "9").</summary>
    public static int[] Ranks(string[] folded)
    {
        // Ranks are unique (0..n-1) even for equal texts, because the text sort breaks ties by row
        // index.
        var order = SortByText(folded, Enumerable.Range(0, folded.Length).ToArray(), true);
        var rank = new int[folded.Length];
        for (int i = 0; i < order.Length; i++) rank[order[i]] = i;
        return rank;
    }

    /// <summary>Sort of shown rows by an already-computed rank (a text sort collapses to an
    /// integer sort once Ranks() ran the text sort a single time).</summary>
    public static int[] SortByRank(int[] rank, IReadOnlyList<int> rows, bool ascending)
    {
        int n = rows.Count;
        var keys = new int[n]; var outRows = new int[n];
        // Negating the rank reverses the order; ranks are non-negative, so negation cannot
        // overflow. Unique ranks make the unstable sort deterministic, but shared ranks from
        // DenseRanks leave the order of tied rows unspecified.
        for (int i = 0; i < n; i++) { outRows[i] = rows[i]; keys[i] = ascending ? rank[rows[i]] : -rank[rows[i]]; }
        Array.Sort(keys, outRows);
        return outRows;
    }

    /// <summary>Stable numeric sort of <paramref name="rows"/>; NaN sinks to the end.</summary>
    public static int[] SortByNumber<T>(IReadOnlyList<T> items, IReadOnlyList<int> rows,
        Func<T, double> key, bool ascending)
    {
        int n = rows.Count;
        var keys = new double[n];
        var outRows = new int[n];
        for (int i = 0; i < n; i++)
        {
            outRows[i] = rows[i];
            double v = key(items[rows[i]]);
            // NaN maps to +Infinity after the direction is applied, so it sorts last in both
            // directions and ties with any real +Infinity key.
            keys[i] = double.IsNaN(v) ? double.PositiveInfinity : (ascending ? v : -v);
        }
        Array.Sort(keys, outRows);
        // Equal keys form runs; sorting the row indices inside each run gives row-index order
        // among ties, which the unstable Array.Sort does not.
        for (int start = 0, i = 1; i <= n; i++)             // stability tie-break by row, in place
        {
            if (i < n && keys[i] == keys[start]) continue;
            if (i - start > 1) Array.Sort(outRows, start, i - start);
            start = i;
        }
        return outRows;
    }

    /// <summary>
    /// Search over per-row prefolded texts: the query is trimmed and folded
    /// (<c>ToUpperInvariant</c>), empty ⇒ all rows. Matching is ordinal substring containment
    /// (<see cref="StringComparison.Ordinal"/>), evaluated in parallel.
    /// </summary>
    public static int[] Search(string[] foldedText, string query, CancellationToken ct = default)
    {
        // query must not be null; Trim runs before the null check inside Fold.
        string q = Fold(query.Trim());
        if (q.Length == 0) return Enumerable.Range(0, foldedText.Length).ToArray();
        var hit = new bool[foldedText.Length];
        // Cancellation throws OperationCanceledException, so a partly filled hit array is never
        // counted.
        Parallel.For(0, foldedText.Length, new ParallelOptions { CancellationToken = ct },
            i => hit[i] = foldedText[i].Contains(q, StringComparison.Ordinal));
        // A count pass followed by a fill pass gives an exactly sized result in ascending row
        // order.
        int n = 0; foreach (bool h in hit) if (h) n++;
        var res = new int[n];
        n = 0;
        for (int i = 0; i < hit.Length; i++) if (hit[i]) res[n++] = i;
        return res;
    }

    /// <summary>Per-row prefolded text: the <paramref name="fields"/> joined by U+0001
    /// (null as ""), then folded.</summary>
    public static string[] BuildTextCache<T>(IReadOnlyList<T> items,
        params Func<T, string?>[] fields)
    {
        var res = new string[items.Count];
        Parallel.For(0, items.Count, i =>
        {
            T it = items[i];
            // The U+0001 separator keeps a query from matching across two adjacent fields unless
            // the query itself contains U+0001.
            res[i] = Fold(string.Join("\u0001", fields.Select(f => f(it) ?? "")));
        });
        return res;
    }

    /// <summary>Dense-rank variant: ties share a rank, ranks step by 1 (distinct text values).</summary>
    public static int[] DenseRanks(string[] folded)
    {
        var order = SortByText(folded, Enumerable.Range(0, folded.Length).ToArray(), true);
        var rank = new int[folded.Length];
        int r = 0;
        for (int i = 0; i < order.Length; i++)
        {
            // Ties are detected by full ordinal equality, not by packed keys, so texts sharing
            // their first 8 units still get distinct ranks.
            if (i > 0 && !string.Equals(folded[order[i]], folded[order[i - 1]], StringComparison.Ordinal)) r++;
            rank[order[i]] = r;
        }
        return rank;
    }

    /// <summary>Dense ranks from numeric keys (ties share, steps by 1) — the numeric analogue
    /// of <see cref="DenseRanks(string[])"/>, for integer sorts with <see cref="SortByRank"/>.</summary>
    public static int[] DenseRanks(double[] keys)
    {
        // The clone keeps the caller's array unsorted; Array.Sort reorders keys and order
        // together.
        var k = (double[])keys.Clone();
        var order = Enumerable.Range(0, k.Length).ToArray();
        Array.Sort(k, order);                            // unstable is fine: ties share a rank
        var rank = new int[keys.Length];
        int r = 0;
        for (int i = 0; i < order.Length; i++)
        {
            // Equals rather than == so that NaN equals NaN and all NaNs share one rank; NaN sorts
            // first under Array.Sort, so it takes rank 0.
            if (i > 0 && !k[i].Equals(k[i - 1])) r++;
            rank[order[i]] = r;
        }
        return rank;
    }

    /// <summary>Multi-key tuple sort: <paramref name="keys"/> pairs each key's per-row ranks
    /// with its direction; rows equal on every key keep row-index order.</summary>
    public static int[] SortMulti(IReadOnlyList<int> rows, (int[] Rank, bool Asc)[] keys)
    {
        var res = rows.ToArray();
        Array.Sort(res, Comparer<int>.Create((a, b) =>
        {
            foreach (var (rank, asc) in keys)
            {
                // Each key's rank array must be indexed by row and cover every row in rows.
                int c = rank[a].CompareTo(rank[b]);
                if (c != 0) return asc ? c : -c;
            }
            // The final row-index comparison makes the comparator total, which stands in for
            // stability.
            return a.CompareTo(b);
        }));
        return res;
    }
}
