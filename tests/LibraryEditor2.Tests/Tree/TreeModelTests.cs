/*
 * Checks TreeModel's lazy child loading and its expand and collapse operations, using loaders that
 * work in memory instead of on the disk. Each test wires a LoadChildrenAsync delegate into the
 * model, sets the roots, and then reads VisibleRowCount and the rows by index.
 */
using Fast.Tree;

namespace LibraryEditor2.Tests.Tree;

public sealed class TreeModelTests
{
    /// <summary>
    /// An expandable node with no loaded children, so the model has to call the loader the first
    /// time it is expanded.
    /// </summary>
    private static TreeNode Lazy(string text) => new(text) { CanExpand = true };

    [Fact]
    public async Task Children_load_once_even_when_two_expands_overlap()
    {
        var loads = 0;
        // Holds the loader open until both expands have started, so the second call overlaps the
        // first load instead of running after it.
        var gate = new TaskCompletionSource();
        var model = new TreeModel
        {
            LoadChildrenAsync = async node =>
            {
                loads++;
                await gate.Task;
                return [Lazy(node.Text + "/x")];
            },
        };
        var root = Lazy("r");
        model.SetRoots([root]);

        var first = model.ExpandAsync(root);
        var second = model.ExpandAsync(root);
        gate.SetResult();
        await Task.WhenAll(first, second);

        // One load and one child row, and that child's Parent is the root, which shows the
        // overlapping expands shared a single result.
        Assert.Equal(1, loads);
        Assert.Equal(2, model.VisibleRowCount);
        Assert.Same(root, model[1].Parent);
    }

    [Fact]
    public async Task Expand_children_opens_one_level_and_collapse_sub_keeps_the_node_open()
    {
        var model = new TreeModel
        {
            // Two children per node, each of which may have children of its own.
            LoadChildrenAsync = node => Task.FromResult<IReadOnlyList<TreeNode>>(
                node.Depth < 2 ? [Lazy(node.Text + "1"), Lazy(node.Text + "2")] : []),
        };
        var root = Lazy("r");
        model.SetRoots([root]);

        await model.ExpandChildrenAsync(root);
        Assert.Equal(["r", "r1", "r11", "r12", "r2", "r21", "r22"],
            Enumerable.Range(0, model.VisibleRowCount).Select(r => model[r].Text));

        // Only the children are closed: the root stays open and shows r, r1 and r2.
        model.CollapseDescendants(root);
        Assert.True(root.IsExpanded);
        Assert.Equal(3, model.VisibleRowCount);

        model.Collapse(root);
        Assert.Equal(1, model.VisibleRowCount);
        // Children of a collapsed node are not visible rows, so IndexOf gives -1.
        Assert.Equal(-1, model.IndexOf(root.Children![0]));
    }
}
