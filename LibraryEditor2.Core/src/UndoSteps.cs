namespace LibraryEditor2.Core;

/// <summary>
/// Structural-edit records. <see cref="ActionStep"/> covers everything small
/// (rename, set attrs, quick-move); these carry their undos as item sets because a
/// delete or a move isn't invertible from just an index.
/// </summary>
public static class UndoSteps
{
    /// <summary>
    /// Delete or move-up-by-n. One step for n indices: undo re-inserts ASC (list is
    /// back to its post-delete shape at that index, so earlier inserts are in place
    /// by the time the later ones land), redo removes DESC.
    /// </summary>
    public static IUndoStep Remove(string label, List<Compound> list, IEnumerable<int> indices)
    {
        // capture instances not positions — positions go stale as soon as anything
        // else edits the list afterwards
        var idx = indices.Distinct().OrderBy(i => i).ToArray();
        // Indices are sorted and deduplicated; for {5,2,5} this captures list[2] and list[5] once
        // each.
        var items = idx.Select(i => list[i]).ToArray();
        return new ActionStep(label, true,
            undo: () => { for (int a = 0; a < idx.Length; a++) list.Insert(idx[a], items[a]); },
            redo: () => { for (int a = idx.Length - 1; a >= 0; a--) list.RemoveAt(idx[a]); });
    }

    /// <summary>Paste / move-down-by-n. Same shape as delete with the direction flipped.</summary>
    public static IUndoStep Insert(string label, List<Compound> list, int at, IReadOnlyList<Compound> items)
    {
        // Snapshot the items so later changes to the caller's list don't alter what redo inserts
        // or how many undo removes.
        var arr = items.ToArray();
        return new ActionStep(label, true,
            undo: () => list.RemoveRange(at, arr.Length),
            redo: () => list.InsertRange(at, arr));
    }

    /// <summary>Quick-move between neighbours (tab position and sub-browser group).</summary>
    public static IUndoStep Swap(string label, List<Compound> list, int i, int j)
        => new ActionStep(label, true,
            () => (list[i], list[j]) = (list[j], list[i]),
            () => (list[i], list[j]) = (list[j], list[i]));
}
