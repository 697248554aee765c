namespace Fast.Tree;

/// <summary>
/// The nodes of a <see cref="TreeControl"/> and the rows they show: the roots, and below every
/// expanded node its children. Children are loaded on first expand through
/// <see cref="LoadChildrenAsync"/>.
/// </summary>
public sealed class TreeModel
{
    private readonly List<TreeNode> _roots = [];
    private readonly List<TreeNode> _rows = [];

    /// <summary>Loads a node's children; unset, nodes without children stay empty.</summary>
    public Func<TreeNode, Task<IReadOnlyList<TreeNode>>>? LoadChildrenAsync { get; set; }

    public IReadOnlyList<TreeNode> Roots => _roots;

    public int VisibleRowCount => _rows.Count;

    public TreeNode this[int row] => _rows[row];

    /// <summary>Raised after the visible rows changed.</summary>
    public event Action? Changed;

    /// <summary>The row of <paramref name="node"/>, or -1 when it is not visible.</summary>
    public int IndexOf(TreeNode? node) => node is null ? -1 : _rows.IndexOf(node);

    public void SetRoots(IEnumerable<TreeNode> roots)
    {
        _roots.Clear();
        _roots.AddRange(roots);
        Rebuild();
    }

    /// <summary>Loads the children once; a load already running is awaited, not repeated.</summary>
    public async Task EnsureChildrenAsync(TreeNode node)
    {
        if (node.Children is not null || !node.CanExpand)
        {
            return;
        }
        node.Loading ??= LoadAsync(node);
        await node.Loading;
    }

    /// <summary>Loads the children and shows them; a node that has none ends up without a glyph.</summary>
    public async Task ExpandAsync(TreeNode node)
    {
        await EnsureChildrenAsync(node);
        node.IsExpanded = node.Children is { Count: > 0 };
        Rebuild();
    }

    /// <summary>Expands the node and each of its children, loading the children side by side.</summary>
    public async Task ExpandChildrenAsync(TreeNode node)
    {
        await EnsureChildrenAsync(node);
        var children = node.Children ?? [];
        await Task.WhenAll(children.Select(EnsureChildrenAsync));
        node.IsExpanded = children.Count > 0;
        foreach (var child in children)
        {
            child.IsExpanded = child.Children is { Count: > 0 };
        }
        Rebuild();
    }

    public void Collapse(TreeNode node)
    {
        node.IsExpanded = false;
        Rebuild();
    }

    /// <summary>Collapses every loaded node below <paramref name="node"/>; the node itself stays open.</summary>
    public void CollapseDescendants(TreeNode node)
    {
        var stack = new Stack<TreeNode>(node.Children ?? []);
        while (stack.Count > 0)
        {
            var next = stack.Pop();
            next.IsExpanded = false;
            foreach (var child in next.Children ?? [])
            {
                stack.Push(child);
            }
        }
        Rebuild();
    }

    private async Task LoadAsync(TreeNode node)
    {
        var children = LoadChildrenAsync is { } load ? await load(node) : [];
        node.SetChildren(children);
    }

    private void Rebuild()
    {
        _rows.Clear();
        foreach (var root in _roots)
        {
            Add(root);
        }
        Changed?.Invoke();
    }

    private void Add(TreeNode node)
    {
        _rows.Add(node);
        if (node.IsExpanded && node.Children is { } children)
        {
            foreach (var child in children)
            {
                Add(child);
            }
        }
    }
}
