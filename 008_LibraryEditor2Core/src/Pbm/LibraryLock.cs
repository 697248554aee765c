namespace LibraryEditor2.Core.Pbm;

/// <summary>
/// The lock.txt of a library: its text names the owner ("user@machine"), its write time says
/// since when the library is held.
/// </summary>
public sealed class LibraryLock
{
    /// <summary>A lock older than this counts as abandoned.</summary>
    public static TimeSpan StaleAfter { get; } = TimeSpan.FromHours(24);

    public string Owner { get; }
    public DateTime SinceUtc { get; }

    private LibraryLock(string owner, DateTime sinceUtc) { Owner = owner; SinceUtc = sinceUtc; }

    /// <summary>The lock of <paramref name="dir"/>, or null when it has no lock.txt.</summary>
    public static LibraryLock? Read(string dir)
    {
        string? f = PbmLibrary.FindFile(dir, "lock.txt");
        return f is null ? null : new LibraryLock(File.ReadAllText(f).Trim(), File.GetLastWriteTimeUtc(f));
    }

    /// <summary>The lock this installation writes.</summary>
    public static LibraryLock Current() => new($"{Environment.UserName}@{Environment.MachineName}", DateTime.UtcNow);

    public bool IsStale => DateTime.UtcNow - SinceUtc > StaleAfter;

    public bool IsMine => string.Equals(Owner, Current().Owner, StringComparison.OrdinalIgnoreCase);

    /// <summary>Who holds the lock, as written to lock.txt.</summary>
    public string Describe() => Owner;

    public override string ToString() => Owner;
}
