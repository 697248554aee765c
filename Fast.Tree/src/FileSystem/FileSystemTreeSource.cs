using System.IO;
using Fast.Model;

namespace Fast.Tree.FileSystem;

/// <summary>
/// Folder nodes from the real file system: the roots (a chosen root folder, or the computer's
/// drives), each folder's sub-folders loaded when it is first expanded, and the walk that expands
/// the tree down to a path. It touches no WPF type.
/// </summary>
public sealed class FileSystemTreeSource
{
    /// <summary>The folder the tree starts at; empty for the whole computer.</summary>
    public string RootPath { get; private set; } = "";

    public void SetRootPath(string path)
    {
        RootPath = path?.Trim() ?? "";
    }

    /// <summary>
    /// Section nodes carry no path, so only the other kinds give one (the This PC node has none
    /// either).
    /// </summary>
    public static string? GetPath(TreeNode? node) =>
        node?.Tag is FileSystemNodeKind kind && kind != FileSystemNodeKind.Section ? node.Path : null;

    /// <summary>
    /// With a root path, the root folder alone. Otherwise on Windows the This PC node with the
    /// local drives, and a Network section with the network drives when there are any; on other
    /// systems the file-system root.
    /// </summary>
    public IEnumerable<TreeNode> BuildRoots()
    {
        if (RootPath.Length > 0)
        {
            return [FolderNode(RootPath, RootPath, KindOf(RootPath))];
        }
        if (!OperatingSystem.IsWindows())
        {
            return [FolderNode("/", "/", FileSystemNodeKind.Drive)];
        }
        var drives = DriveInfo.GetDrives();
        var local = drives.Where(d => d.DriveType != DriveType.Network)
            .Select(d => FolderNode(d.Name, d.Name, FileSystemNodeKind.Drive));
        var network = drives.Where(d => d.DriveType == DriveType.Network)
            .Select(d => FolderNode(d.Name, d.Name, FileSystemNodeKind.Network)).ToList();
        var roots = new List<TreeNode> { new("This PC", tag: FileSystemNodeKind.ThisPc, children: local) };
        if (network.Count > 0)
        {
            roots.Add(new TreeNode("Network", tag: FileSystemNodeKind.Section, children: network));
        }
        return roots;
    }

    /// <summary>
    /// The sub-folders of the node's folder in natural name order, hidden and system folders left
    /// out. A folder that is missing or cannot be read gives no children.
    /// </summary>
    public Task<IReadOnlyList<TreeNode>> LoadChildrenAsync(TreeNode node)
    {
        var path = GetPath(node);
        if (string.IsNullOrEmpty(path))
        {
            return Task.FromResult<IReadOnlyList<TreeNode>>([]);
        }
        // The scan runs off the caller's thread, since a network folder can be slow to answer.
        return Task.Run(() => ListFolders(path));
    }

    /// <summary>
    /// The folder above <paramref name="path"/>; false for a blank path, a drive or file-system
    /// root, and for the root path and anything outside it.
    /// </summary>
    public bool TryGetParentPath(string? path, out string? parent)
    {
        parent = null;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        var trimmed = TrimPath(path);
        if (RootPath.Length > 0 && (!QuickAccessFolders.IsAtOrUnder(trimmed, RootPath) || SamePath(trimmed, RootPath)))
        {
            return false;
        }
        parent = Path.GetDirectoryName(trimmed);
        return !string.IsNullOrEmpty(parent);
    }

    /// <summary>
    /// Expands the tree from the roots down to <paramref name="path"/> and gives the row of its
    /// node, or null when no node leads there.
    /// </summary>
    public async Task<int?> ExpandPathAsync(TreeModel model, string path)
    {
        IReadOnlyList<TreeNode> level = model.Roots;
        while (level.FirstOrDefault(n => Leads(n, path)) is { } node)
        {
            if (GetPath(node) is { } own && SamePath(own, path))
            {
                return model.IndexOf(node);
            }
            await model.ExpandAsync(node);
            level = node.Children ?? [];
        }
        return null;
    }

    private static IReadOnlyList<TreeNode> ListFolders(string path)
    {
        try
        {
            return new DirectoryInfo(path).EnumerateDirectories("*", new EnumerationOptions())
                .OrderBy(d => d.Name, NaturalStringComparer.OrdinalIgnoreCase)
                .Select(d => FolderNode(d.Name, d.FullName, FileSystemNodeKind.Folder))
                .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static TreeNode FolderNode(string text, string path, FileSystemNodeKind kind) =>
        new(text, path, kind) { CanExpand = true };

    private static FileSystemNodeKind KindOf(string path)
    {
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return FileSystemNodeKind.Network;
        }
        return SamePath(Path.GetPathRoot(path), path) ? FileSystemNodeKind.Drive : FileSystemNodeKind.Folder;
    }

    /// <summary>A node leads to the path when its folder holds it, or, without a path, one of its children does.</summary>
    private static bool Leads(TreeNode node, string path) =>
        GetPath(node) is { } own
            ? QuickAccessFolders.IsAtOrUnder(path, own)
            : node.Children?.Any(child => Leads(child, path)) == true;

    internal static bool SamePath(string? left, string? right)
    {
        // Two blank paths count as equal; blank against non-blank never does.
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return string.IsNullOrWhiteSpace(left) && string.IsNullOrWhiteSpace(right);
        }
        // Comparison ignores case and trailing separators, so "C:\Data\" equals "c:\data".
        return string.Equals(TrimPath(left), TrimPath(right), StringComparison.OrdinalIgnoreCase);
    }

    private static string TrimPath(string path)
    {
        return path.Trim().TrimEnd(
            System.IO.Path.DirectorySeparatorChar,
            System.IO.Path.AltDirectorySeparatorChar);
    }
}
