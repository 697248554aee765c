namespace Fast.Wpf;

/// <summary>Which dropdown row Enter commits.</summary>
public static class AutoCompleteEnterCommit
{
    /// <summary>
    /// The index of the row to commit, or <c>null</c> when Enter commits nothing.
    /// </summary>
    /// <remarks>
    /// A single visible row is committed as it is; with several rows, the highlighted one is committed
    /// when it lies within the visible rows.
    /// </remarks>
    public static int? IndexToCommit(int visibleCount, int? highlightedIndex)
    {
        // A single row commits even when the highlight index is null or out of range.
        if (visibleCount == 1) return 0;

        // The uint cast rejects negative indices and those at or past visibleCount in one
        // comparison.
        if (visibleCount > 1 && highlightedIndex is int index && (uint)index < (uint)visibleCount) return index;

        return null;
    }
}
