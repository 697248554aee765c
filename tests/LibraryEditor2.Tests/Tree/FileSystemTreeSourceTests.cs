/*
 * Checks FileSystemTreeSource against a small folder tree that the constructor builds in a fresh
 * temporary folder and Dispose deletes recursively. xUnit makes a new instance for each test, so
 * each test gets its own tree, and the source's root path is set only after the folders exist. The
 * tests cover building the root and loading its children, how a TreeModel expands a missing folder
 * or a file, walking up parent paths, and expanding a deep path to find its visible row. Expanding
 * a path is tested both with a root path and with a source that starts at the platform roots.
 */
using Fast.Tree;
using Fast.Tree.FileSystem;

namespace LibraryEditor2.Tests.Tree;

/// <summary>The folder source on a folder tree made per test: root/{a10, a2/{deep}, .hidden, b}, plus a file.</summary>
public sealed class FileSystemTreeSourceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("le2-tree-").FullName;
    private readonly FileSystemTreeSource _source = new();

    public FileSystemTreeSourceTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "a10"));
        Directory.CreateDirectory(Path.Combine(_root, "a2", "deep"));
        Directory.CreateDirectory(Path.Combine(_root, "b"));
        Directory.CreateDirectory(Path.Combine(_root, ".hidden"));
        File.WriteAllText(Path.Combine(_root, "file.txt"), "x");
        _source.SetRootPath(_root);
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Joins the temporary root with any number of parts through a spread collection, so At("a2",
    /// "deep") gives the path root/a2/deep.
    /// </summary>
    private string At(params string[] parts) => Path.Combine([_root, .. parts]);

    [Fact]
    public async Task Root_path_gives_one_root_whose_sub_folders_load_in_natural_order()
    {
        var root = Assert.Single(_source.BuildRoots());
        Assert.Equal(_root, FileSystemTreeSource.GetPath(root));
        // The root offers an expand glyph before any of its children have been loaded.
        Assert.True(root.ShowsExpandGlyph);

        // Files and hidden folders are left out; "a2" sorts before "a10".
        var children = await _source.LoadChildrenAsync(root);
        Assert.Equal(["a2", "a10", "b"], children.Select(c => c.Text));
        Assert.Equal(At("a2"), FileSystemTreeSource.GetPath(children[0]));
    }

    [Fact]
    public async Task Missing_folder_or_a_file_gives_no_children()
    {
        var model = new TreeModel { LoadChildrenAsync = _source.LoadChildrenAsync };
        // Both nodes are made by hand as expandable Folder nodes, even the one pointing at a file,
        // so the source has to find out from the disk that nothing is there to load.
        var missing = new TreeNode("gone", At("gone"), FileSystemNodeKind.Folder) { CanExpand = true };
        var file = new TreeNode("file.txt", At("file.txt"), FileSystemNodeKind.Folder) { CanExpand = true };
        model.SetRoots([missing, file]);

        await model.ExpandAsync(missing);
        await model.ExpandAsync(file);

        // The missing folder does load, but gets an empty child list and loses its glyph; the file
        // node never opens, so neither adds rows and only the two roots are visible.
        Assert.Empty(missing.Children!);
        Assert.False(missing.ShowsExpandGlyph);
        Assert.False(file.IsExpanded);
        Assert.Equal(2, model.VisibleRowCount);
    }

    [Fact]
    public void Parent_path_stops_at_the_root_path_and_at_the_file_system_root()
    {
        // A trailing separator is tolerated: the parent of a2/deep/ is a2.
        Assert.True(_source.TryGetParentPath(At("a2", "deep") + Path.DirectorySeparatorChar, out var parent));
        Assert.Equal(At("a2"), parent);
        // With a root path set, neither the root itself nor anything above it has a parent, and a
        // blank path fails too.
        Assert.False(_source.TryGetParentPath(_root, out _));
        Assert.False(_source.TryGetParentPath(Path.GetDirectoryName(_root), out _));
        Assert.False(_source.TryGetParentPath(" ", out _));

        // A source with no root path climbs above the temporary folder and stops only at the drive
        // or file system root.
        var whole = new FileSystemTreeSource();
        Assert.True(whole.TryGetParentPath(_root, out parent));
        Assert.Equal(Path.GetDirectoryName(_root), parent);
        Assert.False(whole.TryGetParentPath(Path.GetPathRoot(_root), out _));
    }

    [Fact]
    public async Task Expanding_a_path_opens_its_ancestors_and_gives_its_row()
    {
        var model = new TreeModel { LoadChildrenAsync = _source.LoadChildrenAsync };
        model.SetRoots(_source.BuildRoots());

        var row = await _source.ExpandPathAsync(model, At("a2", "deep"));

        // root, a2, deep, a10, b
        Assert.Equal(2, row);
        Assert.Equal(At("a2", "deep"), FileSystemTreeSource.GetPath(model[2]));
        // Row 0 is written as "root" because the root node's text comes from the temporary
        // folder's name, which is different on every run.
        Assert.Equal(["root", "a2", "deep", "a10", "b"],
            Enumerable.Range(0, model.VisibleRowCount).Select(r => r == 0 ? "root" : model[r].Text));
        Assert.Null(await _source.ExpandPathAsync(model, At("a2", "nothing")));
        // The system temp folder sits above the root path, so it cannot be reached and gives null,
        // as a missing folder does.
        Assert.Null(await _source.ExpandPathAsync(model, Path.GetTempPath()));
    }

    [Fact]
    public async Task Without_a_root_path_the_walk_starts_at_the_platform_roots()
    {
        var whole = new FileSystemTreeSource();
        var model = new TreeModel { LoadChildrenAsync = whole.LoadChildrenAsync };
        model.SetRoots(whole.BuildRoots());

        var row = await whole.ExpandPathAsync(model, At("b"));

        Assert.NotNull(row);
        Assert.Equal(At("b"), FileSystemTreeSource.GetPath(model[row.Value]));
    }
}
