namespace LibraryEditor2.Core;

/// <summary>One cell's one before/after value pair.</summary>
public record struct CellEdit(Compound Compound, string Field, string? Old, string? New);

/// <summary>
/// One committed undo step: either a batch of cell edits or a structural library
/// operation with its own inverse+forward closures.
/// </summary>
public interface IUndoStep
{
    string Label { get; }
    bool Structural { get; }
    bool IsEmpty { get; }
    void Undo();
    void Redo();
}

/// <summary>
/// A cell-edit batch: a group of cell edits of any size committed as one undo step.
/// </summary>
public sealed class EditBatch : IUndoStep
{
    public EditBatch(string label) { Label = label; Edits = new List<CellEdit>(); }

    public string Label { get; }
    public bool Structural => false;
    public bool IsEmpty => Edits.Count == 0;
    public List<CellEdit> Edits { get; }

    /// <summary>Reverse replay (last edit first), restoring the exact pre-edit strings.</summary>
    public void Undo()
    {
        // Reverse order matters when one cell was edited more than once in a batch: the earliest
        // Old value is written last and wins.
        for (int i = Edits.Count - 1; i >= 0; i--)
            TableEdit.SetRaw(Edits[i].Compound, Edits[i].Field, Edits[i].Old);
    }

    /// <summary>Forward replay.</summary>
    public void Redo()
    {
        foreach (CellEdit e in Edits)
            TableEdit.SetRaw(e.Compound, e.Field, e.New);
    }
}

/// <summary>
/// A library operation recorded as its own forward/inverse closure pair, built by the
/// caller at push time.
/// </summary>
public sealed class ActionStep : IUndoStep
{
    Action fn;
    Action redo;

    public ActionStep(string label, bool structural, Action undo, Action redo)
    { this.fn = undo; this.redo = redo; Label = label; Structural = structural; }

    public string Label { get; }
    public bool Structural { get; }
    public bool IsEmpty => false;
    /// <summary>
    /// The first constructor argument is the undo action, so fn runs on Undo.
    /// </summary>
    public void Undo() => fn();
    public void Redo() => redo();
}

/// <summary>
/// A BULK op recorded as the before/after VALUES (not a replay closure) of the
/// compounds it changed: Undo writes each compound's <c>before</c> value, Redo its
/// <c>after</c> — a tight two-loop value copy instead of a per-item closure replay.
/// </summary>
public sealed class SnapshotStep<T> : IUndoStep
{
    Compound[] items; T[] before; T[] after;
    Action<Compound, T> restore;

    public SnapshotStep(string label, Compound[] items, T[] before, T[] after,
                        Action<Compound, T> restore)
    { this.items = items; this.before = before; this.after = after; this.restore = restore;
      Label = label; }

    public string Label { get; }
    public bool Structural => false;
    public bool IsEmpty => items.Length == 0;

    /// <summary>Restore each item from its BEFORE snapshot (reverse iteration keeps
    /// first-occurrence-wins if a caller ever touched an item twice).</summary>
    public void Undo()
    {
        // Reverse order lets the earliest before value win when an item appears twice.
        for (int i = items.Length - 1; i >= 0; i--) restore(items[i], before[i]);
    }

    /// <summary>Apply each item's AFTER snapshot.</summary>
    public void Redo()
    {
        for (int i = 0; i < items.Length; i++) restore(items[i], after[i]);
    }

    /// <summary>Capture per-item <c>get</c> before/after around running <c>change</c>,
    /// keeping ONLY the items whose value changed (default equality comparer).
    /// Empty when <c>change</c> was a no-op.</summary>
    public static SnapshotStep<T> Capture(string label, IReadOnlyList<Compound> items,
                                          Func<Compound, T> get, Action<Compound, T> restore,
                                          Action change)
    {
        // Reading before values must happen before change() runs; afterwards they are lost.
        T[] pre = items.Select(get).ToArray();
        change();
        var hit = new List<int>();
        var afterVals = new T[items.Count];
        for (int i = 0; i < items.Count; i++)
        {
            afterVals[i] = get(items[i]);
            // Only changed items are kept, so a no-op change gives IsEmpty and the step can be
            // dropped.
            if (!EqualityComparer<T>.Default.Equals(afterVals[i], pre[i])) hit.Add(i);
        }
        return new SnapshotStep<T>(label,
            hit.Select(i => items[i]).ToArray(),
            hit.Select(i => pre[i]).ToArray(),
            hit.Select(i => afterVals[i]).ToArray(),
            restore);
    }
}
