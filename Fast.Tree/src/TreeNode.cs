namespace Fast.Tree;

/// <summary>
/// One node of a <see cref="TreeControl"/>: its text, the path it stands for (if any) and its
/// children, which a source may load only when the node is first expanded.
/// </summary>
public sealed class TreeNode
{
    private List<TreeNode>? _children;

    /// <summary>
    /// Given children are loaded at once; without them the node loads its children through
    /// <see cref="TreeModel.LoadChildrenAsync"/> when <see cref="CanExpand"/> is set.
    /// </summary>
    public TreeNode(string text, string? path = null, object? tag = null, IEnumerable<TreeNode>? children = null)
    {
        Text = text;
        Path = path;
        Tag = tag;
        if (children is not null)
        {
            SetChildren(children);
        }
    }

    public string Text { get; }

    public string? Path { get; }

    /// <summary>What the source that built the node keeps on it, such as its kind.</summary>
    public object? Tag { get; }

    public TreeNode? Parent { get; private set; }

    public int Depth => Parent is null ? 0 : Parent.Depth + 1;

    /// <summary>Null until the children are loaded.</summary>
    public IReadOnlyList<TreeNode>? Children => _children;

    /// <summary>Whether a node whose children are not loaded yet may have some.</summary>
    public bool CanExpand { get; init; }

    public bool IsExpanded { get; internal set; }

    /// <summary>Unloaded nodes show the glyph when they may have children; loaded ones when they do.</summary>
    public bool ShowsExpandGlyph => _children is null ? CanExpand : _children.Count > 0;

    /// <summary>The running load, so a second expand waits for it instead of loading again.</summary>
    internal Task? Loading { get; set; }

    internal void SetChildren(IEnumerable<TreeNode> children)
    {
        _children = children.ToList();
        foreach (var child in _children)
        {
            child.Parent = this;
        }
    }
}
