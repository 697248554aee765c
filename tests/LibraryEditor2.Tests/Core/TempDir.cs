/*
 * Test classes inherit this to get a private folder, created as the instance is built. PathOf and
 * Write make paths and files inside it, and Dispose deletes the whole tree.
 */
namespace LibraryEditor2.Tests.Core;

/// <summary>A fresh folder per test, removed afterwards.</summary>
public abstract class TempDir : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("le2-").FullName;

    protected string PathOf(string name) => Path.Combine(Dir, name);

    protected string Write(string name, string text)
    {
        File.WriteAllText(PathOf(name), text);
        return PathOf(name);
    }

    public void Dispose()
    {
        // Directory.Delete fails on read-only files, so each file is set back to Normal first.
        foreach (var f in Directory.GetFiles(Dir, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
        Directory.Delete(Dir, true);
    }
}
