/*
 * Gives each test a config folder with a GUID name under the temp path and its own MemorySettings,
 * and Create builds FastServices over both. seed: false turns EnsureSampleConfig off, so workbooks
 * already in the folder are read as they stand. Dispose removes the folder;
 * DirectoryNotFoundException derives from IOException, so a folder that was never created is
 * ignored too.
 */
using Fast.Config;
using LibraryEditor2.Tests.FastCore;

namespace LibraryEditor2.Tests.Config;

/// <summary>A fresh config folder and settings store per test, removed afterwards.</summary>
public sealed class TempConfig : IDisposable
{
    public string Directory { get; } = Path.Combine(Path.GetTempPath(), "le2-config-" + Guid.NewGuid().ToString("N"));

    public MemorySettings Settings { get; } = new();

    public string PathOf(string file) => Path.Combine(Directory, file);

    public FastServices Create(bool seed = true) => FastServices.Create(o =>
    {
        o.ConfigDirectory = Directory;
        o.Settings = Settings;
        o.EnsureSampleConfig = seed;
    });

    public void Dispose()
    {
        try { System.IO.Directory.Delete(Directory, recursive: true); } catch (IOException) { }
    }
}
