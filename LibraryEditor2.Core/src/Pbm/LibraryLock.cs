namespace LibraryEditor2.Core.Pbm;

/// <summary>
/// The lock.txt of a library: its text names the owner ("user@machine"), its write time says
/// since when the library is held.
/// </summary>
public sealed class LibraryLock
{
    /// <summary>A lock older than this counts as abandoned.</summary>
    public static TimeSpan StaleAfter { get; } = TimeSpan.FromHours(24);

    private readonly string _owner;
    private readonly DateTime _sinceUtc;

    private LibraryLock(string owner, DateTime sinceUtc) { _owner = owner; _sinceUtc = sinceUtc; }

    /// <summary>The lock of <paramref name="dir"/>, or null when it has no lock.txt.</summary>
    public static LibraryLock? Read(string dir)
    {
        string? f = PbmLibrary.FindFile(dir, "lock.txt");
        return f is null ? null : new LibraryLock(File.ReadAllText(f).Trim(), File.GetLastWriteTimeUtc(f));
    }

    /// <summary>The lock this installation writes.</summary>
    public static LibraryLock Current() => new($"{Environment.UserName}@{Environment.MachineName}", DateTime.UtcNow);

    public bool IsStale => DateTime.UtcNow - _sinceUtc > StaleAfter;

    public bool IsMine => string.Equals(_owner, Current()._owner, StringComparison.OrdinalIgnoreCase);

    /// <summary>Who holds the lock, as written to lock.txt.</summary>
    public string Describe() => _owner;

    public override string ToString() => _owner;
}
