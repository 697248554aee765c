namespace Fast.Config;

/// <summary>
/// Pre-parsed sidecar of an .xlsx config. Hands the host a flat string table instead of making it
/// walk the OOXML — rows with no overrides disappear, cell styles are dropped — so a cold start
/// reads plain strings instead of the whole workbook.
///
/// Keyed on the file's length and last-write ticks; the workbook remains the source of truth and
/// is parsed in full whenever the sidecar misses or is rejected, so a stale or damaged cache costs
/// a cold start but never correctness.
/// </summary>
internal static class XlsxConfigCache
{
    private const uint Magic = 0x31584346u; // "FCX1"
    private const int Version = 1;

    private static string CachePath(string xlsxPath) => xlsxPath + ".bin";

    /// <summary>
    /// A reader positioned at the body, or null when there is no cache or it no longer matches the
    /// workbook — or when anything at all goes wrong. Every fault resolves to "parse the workbook".
    /// </summary>
    // Any fault means "the sidecar is gone or bad, parse the workbook" — a vanished or file-locked
    // cache must never be able to take the app down.
    public static BinaryReader? TryOpenRead(string xlsxPath)
    {
        try
        {
            var path = CachePath(xlsxPath);
            // Without the workbook there is nothing to validate the sidecar against, so it is
            // ignored.
            if (!File.Exists(path) || !File.Exists(xlsxPath)) return null;
            var info = new FileInfo(xlsxPath);
            // The whole sidecar is read into memory, so no file handle stays open while the caller
            // reads the body.
            var reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(path), false), System.Text.Encoding.UTF8, false);
            // The header order is magic, version, length, then write ticks. It must match Write
            // exactly, and a short file throws here and ends up as null.
            if (reader.ReadUInt32() != Magic || reader.ReadInt32() != Version
                || reader.ReadInt64() != info.Length || reader.ReadInt64() != info.LastWriteTimeUtc.Ticks)
            {
                reader.Dispose();
                return null;
            }
            return reader;
        }
        catch { return null; }
    }

    /// <summary>Writes the sidecar, best effort — a failure only means the next start re-parses the workbook.</summary>
    public static void Write(string xlsxPath, Action<BinaryWriter> writeBody)
    {
        try
        {
            // Length and ticks are taken before the body is written, so an edit in between
            // produces a stale header that the next read rejects.
            if (!File.Exists(xlsxPath)) return;
            var info = new FileInfo(xlsxPath);

            using var buffer = new MemoryStream();
            using (var writer = new BinaryWriter(buffer, System.Text.Encoding.UTF8, leaveOpen: true))
            {
                writer.Write(Magic);
                writer.Write(Version);
                writer.Write(info.Length);
                writer.Write(info.LastWriteTimeUtc.Ticks);
                writeBody(writer);
            }

            // The bytes go out in a single call after the full body is built, so a failing
            // writeBody never leaves a partial sidecar behind.
            File.WriteAllBytes(CachePath(xlsxPath), buffer.ToArray());
        }
        catch { /* best effort */ }
    }
}
