/*
 * Covers UndoStack and its step kinds: EditBatch of CellEdits, Remove, Insert and Swap from
 * UndoSteps, SnapshotStep and ActionStep. It also covers the save point, the dropping of empty
 * steps and Limit. Do runs a step and records it, while Push only records a step whose change has
 * already been made.
 */
using LibraryEditor2.Core;

namespace LibraryEditor2.Tests.Core;

public class UndoTests
{
    static List<Compound> Lib(params string[] names) => [.. names.Select(n => new Compound { Name = n })];

    [Fact]
    public void Edit_batch_undoes_to_the_first_old_value_and_redoes()
    {
        var c = new Compound { Name = "a" };
        var b = new EditBatch("edit");
        b.Edits.Add(new CellEdit(c, Field.Name, "a", "b"));
        // Two edits of the same Name in a row. Undo has to go back to "a", so edits are reversed
        // in reverse order.
        b.Edits.Add(new CellEdit(c, Field.Name, "b", "c"));
        b.Edits.Add(new CellEdit(c, Field.RT, "0", "1.5"));
        var undo = new UndoStack();

        undo.Do(b);
        Assert.Equal(("c", 1.5), (c.Name, c.RetentionTime));
        // Undo returns the step it reversed.
        Assert.Same(b, undo.Undo());
        Assert.Equal(("a", 0.0), (c.Name, c.RetentionTime));
        undo.Redo();
        Assert.Equal(("c", 1.5), (c.Name, c.RetentionTime));
    }

    [Fact]
    public void Structural_steps_remove_insert_and_swap_entries()
    {
        var list = Lib("a", "b", "c", "d");
        var undo = new UndoStack();
        string Names() => string.Concat(list.Select(c => c.Name));

        // The indices are unsorted and repeat 3; d and b are each removed once.
        undo.Do(UndoSteps.Remove("delete", list, [3, 1, 3]));
        Assert.Equal("ac", Names());
        undo.Do(UndoSteps.Insert("paste", list, 1, Lib("x", "y")));
        Assert.Equal("axyc", Names());
        undo.Do(UndoSteps.Swap("move", list, 0, 3));
        Assert.Equal("cxya", Names());

        // Two undos reverse the swap and then the insert.
        undo.Undo(); undo.Undo();
        Assert.Equal("ac", Names());
        // Undoing the remove puts b and d back at their old places.
        undo.Undo();
        Assert.Equal("abcd", Names());
        undo.Redo();
        Assert.Equal("ac", Names());
        // Undo returns the remove step, which reports Structural.
        Assert.True(undo.Undo()!.Structural);
    }

    [Fact]
    public void Snapshot_step_keeps_only_changed_items()
    {
        var list = Lib("a", "b", "c");
        // Capture reads Off from each item, runs the action, reads again and keeps only the items
        // that changed.
        var step = SnapshotStep<bool>.Capture("off", list, c => c.Off, (c, v) => c.Off = v, () => list[1].Off = true);

        var undo = new UndoStack();
        undo.Push(step);
        undo.Undo();
        Assert.False(list[1].Off);
        undo.Redo();
        Assert.True(list[1].Off);
        // An action that changes nothing gives an empty step.
        Assert.True(SnapshotStep<bool>.Capture("none", list, c => c.Off, (c, v) => c.Off = v, () => { }).IsEmpty);
    }

    [Fact]
    public void Action_step_runs_its_first_action_on_undo()
    {
        int value = 1;
        var undo = new UndoStack();
        // Do runs the second delegate, and Undo runs the first.
        undo.Do(new ActionStep("set", false, () => value = 1, () => value = 2));

        Assert.Equal(2, value);
        undo.Undo();
        Assert.Equal(1, value);
    }

    [Fact]
    public void Save_point_is_reached_again_by_undo_and_lost_with_the_redo_branch()
    {
        var undo = new UndoStack();
        IUndoStep Step() => new ActionStep("s", false, () => { }, () => { });
        undo.Push(Step());
        undo.MarkSaved();
        undo.Push(Step());

        Assert.False(undo.AtSavePoint);
        undo.Undo();
        Assert.True(undo.AtSavePoint);
        undo.Undo();
        // Pushing after two undos drops the redo branch that held the saved state.
        undo.Push(Step());
        Assert.False(undo.AtSavePoint);
        undo.Undo();
        // The stack is back at one step, but it is the new step, so this is not the save point.
        Assert.False(undo.AtSavePoint);
    }

    [Fact]
    public void Empty_step_is_not_pushed_and_keeps_redo()
    {
        var undo = new UndoStack();
        undo.Push(new ActionStep("s", false, () => { }, () => { }));
        undo.Undo();

        // An EditBatch with no edits is ignored and does not clear redo.
        undo.Push(new EditBatch("nothing"));

        Assert.True(undo.CanRedo);
        Assert.False(undo.CanUndo);
    }

    [Fact]
    public void Limit_drops_the_oldest_step()
    {
        // With Limit 2, the third Push drops step "1".
        var undo = new UndoStack { Limit = 2 };
        foreach (var l in new[] { "1", "2", "3" }) undo.Push(new ActionStep(l, false, () => { }, () => { }));

        Assert.Equal("3", undo.Undo()!.Label);
        Assert.Equal("2", undo.Undo()!.Label);
        Assert.Null(undo.Undo());
        // Once the oldest step is gone, undoing to the bottom no longer reaches the start state,
        // so that does not count as the save point.
        Assert.False(undo.AtSavePoint);
    }
}
