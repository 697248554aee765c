namespace LibraryEditor2.Core;

/// <summary>
/// Ordered undo/redo history. <see cref="Push"/> for edits whose mutation already
/// happened (drag, scissors); <see cref="Do"/> to run-then-push. The save point can
/// be marked and detached, so "saved" means "currently on the save point", not
/// "no changes since last save".
/// </summary>
public sealed class UndoStack
{
    private readonly List<IUndoStep> _undo = [];
    private readonly List<IUndoStep> _redo = [];

    public int Limit { get; set; } = 100;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoLabel => _undo.Count > 0 ? _undo[^1].Label : null;
    public string? RedoLabel => _redo.Count > 0 ? _redo[^1].Label : null;

    private object? Top => _undo.Count > 0 ? _undo[^1] : null;

    // reference identity removes the step.Equals-merge-into-previous-tx trap
    private object? _saved;

    /// <summary>
    /// Set once the save point can no longer be reached: the saved step was discarded
    /// off the bottom (limit overflow) or dropped with the redo branch. It stays set
    /// until the next <see cref="MarkSaved"/> or <see cref="Clear"/>.
    /// </summary>
    private bool _savedLost;

    /// <summary>
    /// Null == null counts as a match, so a fresh or cleared stack is at its save point until
    /// something is pushed.
    /// </summary>
    public bool AtSavePoint => !_savedLost && Top == _saved;

    public void MarkSaved()
    {
        _saved = Top;
        _savedLost = false;
    }

    /// <summary>
    /// Records an entry whose Redo already ran. A new action clears the redo branch,
    /// which includes a saved state hiding there.
    /// </summary>
    public void Push(IUndoStep b)
    {
        // Empty steps are dropped without touching the redo branch, so a no-op edit keeps redo
        // available.
        if (b.IsEmpty) return;
        // Must run before the redo list is cleared: once the branch holding the saved step is
        // gone, reaching it again is impossible.
        if (_redo.Any(r => ReferenceEquals(r, _saved))) _savedLost = true;
        _undo.Add(b);
        _redo.Clear();
        // Trimming drops only the oldest step. If that step was the save point, or the save point
        // was the empty stack (null), the saved state can no longer be reached by undoing, so it
        // is flagged lost.
        if (_undo.Count > Limit)
        {
            if (_saved == null || ReferenceEquals(_undo[0], _saved)) _savedLost = true;
            _undo.RemoveAt(0);
        }
    }

    /// <summary>Run-then-push. On throw the stack is unchanged: exception safety.</summary>
    public void Do(IUndoStep b)
    {
        b.Redo();
        Push(b);
    }

    public IUndoStep? Undo()
    {
        if (_undo.Count == 0) return null;
        var s = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        // The step is moved to redo even though its Undo runs first; if Undo throws, the step has
        // already left the undo list.
        s.Undo();
        _redo.Add(s);
        return s;
    }

    public IUndoStep? Redo()
    {
        if (_redo.Count == 0) return null;
        var s = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        s.Redo();
        _undo.Add(s);
        return s;
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
        _saved = null;
        _savedLost = false;
    }
}
