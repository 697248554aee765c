namespace Fast;

/// <summary>One pinned folder as a launcher lists it: the full path, and the path as a pinned file-name cell.</summary>
public sealed class QuickAccessEntry
{
    public QuickAccessEntry(string path)
    {
        Path = path;
        File = new Model.FileName(path, true);
    }

    public string Path { get; }

    /// <summary>Shown in the list with its pin, whose click unpins the folder.</summary>
    public Model.FileName File { get; }
}

/// <summary>
/// The pinned folders of a quick-access launcher, read from and written to an
/// <see cref="IQuickAccessStore"/>; the recent list is kept as it is.
/// </summary>
public sealed class QuickAccessFolders
{
    private readonly IQuickAccessStore _store;

    public QuickAccessFolders(IQuickAccessStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// True when <paramref name="path"/> is <paramref name="root"/> or lies below it, ignoring
    /// case and trailing separators; false when either is blank.
    /// </summary>
    public static bool IsAtOrUnder(string path, string? root)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        var p = Normalize(path);
        var r = Normalize(root);
        return p.Equals(r, StringComparison.OrdinalIgnoreCase)
            || (p.Length > r.Length && p.StartsWith(r, StringComparison.OrdinalIgnoreCase)
                && (r[^1] is '/' or '\\' || p[r.Length] is '/' or '\\'));
    }

    /// <summary>The pinned folders at or under <paramref name="root"/>, in pin order, each once.</summary>
    public IEnumerable<QuickAccessEntry> GetEntries(string? root) =>
        _store.Load().Pinned
            .Where(p => IsAtOrUnder(p, root))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(p => new QuickAccessEntry(p))
            .ToList();

    /// <summary>Pins each path not pinned yet, after the existing pins.</summary>
    public void PinMany(IEnumerable<string> paths)
    {
        var (pinned, recent) = _store.Load();
        foreach (var path in paths)
        {
            if (!string.IsNullOrWhiteSpace(path) && !pinned.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                pinned.Add(path);
            }
        }

        _store.Save(pinned, recent);
    }

    public void RemoveMany(IEnumerable<string> paths)
    {
        var gone = new HashSet<string>(paths.Select(Normalize), StringComparer.OrdinalIgnoreCase);
        var (pinned, recent) = _store.Load();
        pinned.RemoveAll(p => gone.Contains(Normalize(p)));
        _store.Save(pinned, recent);
    }

    public void Unpin(string path) => RemoveMany([path]);

    private static string Normalize(string path)
    {
        var trimmed = path.Trim().TrimEnd('/', '\\');
        return trimmed.Length == 0 ? path.Trim() : trimmed;
    }
}
