using System.Buffers.Binary;
using System.Text;

namespace LibraryEditor2.Core.Pbm;

/// <summary>
/// Reads and writes the .PBM compound database (HEADER + HEADER.IND + CONDENSE(.IND) + FULL.D
/// + ROOT) used by ChemStation and MassHunter.
/// </summary>
public static class PbmLibrary
{
    /// <summary>
    /// A CONDENSE record is a 4-byte signed header index plus 112 bytes of condensed data: Sk word,
    /// low mass, KVMax, peak count, then 26 mass words at 12 and 26 response words at 64 (64 + 52 =
    /// 116).
    /// </summary>
    public const int RecordSize = 116;
    public const int CondenseIndSize = 1003;      // minimum number of words in CONDENSE.IND
    public const int TextLength = 255;            // fixed-layout text field: length word + 254
    public const int FixedHeaderRecordLength = 825;

    private static readonly Encoding Latin1 = Encoding.Latin1;

    /// <summary>Padding granularity of a file in a source library
    /// (0 = no padding).</summary>
    private static int PadOf(long actual, long logical)
    {
        // A file no larger than its logical content has no padding. Otherwise the largest block
        // size that divides the file and leaves less than one block of filler wins.
        if (actual <= logical) return 0;
        // Example: 1536 bytes on disk for 1400 logical bytes gives 512, because 1024 does not
        // divide 1536 and 512 does with 136 < 512.
        foreach (int c in new[] { 4096, 2048, 1024, 512, 256, 128, 64 })
            if (actual % c == 0 && actual - logical < c) return c;
        return 0;
    }

    /// <summary>The full path of a file in <paramref name="dir"/> matching
    /// <paramref name="name"/> case-insensitively, or null when absent.</summary>
    public static string? FindFile(string dir, string name)
    {
        if (!Directory.Exists(dir)) return null;
        return Directory.EnumerateFiles(dir)
            .FirstOrDefault(f => string.Equals(Path.GetFileName(f), name,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True when <paramref name="dir"/> holds a PBM library.</summary>
    public static bool IsLibrary(string dir)
        => FindFile(dir, "HEADER.IND") is not null && FindFile(dir, "HEADER") is not null;

    /// <summary>Entry count recorded in HEADER.IND, without reading the whole index.</summary>
    public static int CountEntries(string dir)
    {
        string? hdr = FindFile(dir, "HEADER.IND");
        if (hdr is null) return 0;
        using var f = File.OpenRead(hdr);
        Span<byte> head = stackalloc byte[8];
        // The entry count is the big-endian word at offset 4. A file shorter than 8 bytes counts
        // as empty.
        return f.Read(head) == 8 ? (int)BinaryPrimitives.ReadUInt32BigEndian(head[4..]) : 0;
    }

    public sealed class LibraryLayout
    {
        public string? SourceDir { get; set; }
        public bool PositiveSk { get; set; }
        public bool SourceVarLength { get; set; }
        public bool ReadOnlyInChemStation { get; set; }
        /// <summary>Per-file padding granularity of the source library (0 = exact).</summary>
        public Dictionary<string, int> Pad { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Logical name → actual file name as found on disk.</summary>
        public Dictionary<string, string> Names { get; } = new(StringComparer.OrdinalIgnoreCase);
        public byte[]? Root { get; set; }
        public List<string> Notes { get; } = new();
        /// <summary>Number of words in CONDENSE.IND.</summary>
        public int CondenseIndWords { get; set; } = CondenseIndSize;
        /// <summary>The CONDENSE.IND word that carries the entry count plus one.</summary>
        public int SentinelWord { get; set; } = 1000;
        /// <summary>Words from 1000 on of CONDENSE.IND, copied as a block on save.</summary>
        public uint[]? IndTail { get; set; }
        public int IndTailN { get; set; }
        /// <summary>The full spectrum each entry pointed at when read, indexed by entry.</summary>
        public object[]? FullRefs { get; set; }
        /// <summary>FULL.D header record of the source library.</summary>
        public byte[]? FullHeader { get; set; }
        public bool FullBasePeakTieHigh { get; set; }
        /// <summary>FULL.D file padding granularity.</summary>
        public int FullPad { get; set; }
    }

    public sealed class Result
    {
        public List<Compound> Compounds { get; } = new();
        public bool VarLengthFields { get; set; }
        public LibraryLayout Layout { get; set; } = new();
    }

    /// <summary>
    /// Read a PBM library with its layout.
    /// </summary>
    /// <param name="dir">Path to the library directory (.D directory containing HEADER/HEADER.IND).</param>
    /// <param name="progress">Optional progress reporter. Reports (entriesRead, totalEntries).</param>
    /// <param name="ct">Cancellation token to abort a long read.</param>
    /// <param name="headerOnly">
    /// If true, skip reading CONDENSE/FULL.D.  Entry.Full/Entry.Condensed remain null.
    /// This is fast even for multi-GB libraries because only HEADER and HEADER.IND are read.
    /// </param>
    public static Result Read(string dir, bool headerOnly = false,
        IProgress<(int Read, int Total)>? progress = null, CancellationToken ct = default)
    {
        var res = new Result();
        var layout = res.Layout;
        layout.SourceDir = dir;
        foreach (string f in CoreFiles)
        {
            string? p = FindFile(dir, f);
            if (p is not null) layout.Names[f] = Path.GetFileName(p);
        }
        string? rootp = FindFile(dir, "ROOT");
        if (rootp is not null) layout.Root = File.ReadAllBytes(rootp);

        byte[] hdrInd = File.ReadAllBytes(FindFile(dir, "HEADER.IND") ?? throw new FileNotFoundException("HEADER.IND missing in " + dir));
        byte[] hdr = File.ReadAllBytes(FindFile(dir, "HEADER") ?? throw new FileNotFoundException("HEADER missing in " + dir));
        layout.ReadOnlyInChemStation = IsChemStationReadOnly(layout.Root, hdr);
        // HEADER.IND has an 8-byte head with the count at offset 4, then one 1-based HEADER offset
        // per entry.
        int count = (int)BinaryPrimitives.ReadUInt32BigEndian(hdrInd.AsSpan(4));
        byte[] cnd = Array.Empty<byte>();
        MassResp[][] fullArr = Array.Empty<MassResp[]>();
        byte[][] rawFull = Array.Empty<byte[]>();

        if (!headerOnly)
        {
            string? cndPath = FindFile(dir, "CONDENSE");
            if (cndPath is not null) cnd = File.ReadAllBytes(cndPath);
            string? fullPath = FindFile(dir, "FULL.D");
            // The 512-byte minimum treats a truncated FULL.D like an absent one, so fullArr stays
            // empty.
            if (fullPath is not null && new FileInfo(fullPath).Length >= 512)  // ChemStation leaves a 0-byte FULL.D when no FULL IN RESULTS
            {
                fullArr = FullSpectrumFile.Read(fullPath, out byte[] fHdr, out bool tieHigh, out rawFull);
                layout.FullHeader = fHdr;
                layout.FullBasePeakTieHigh = tieHigh;
                // The header needs at least 282 bytes to hold the words at 260 and 278. The
                // logical size is (word 260 − 1) × 2 + 12 × word 278.
                if (fHdr.Length >= 282)
                    layout.FullPad = PadOf(new FileInfo(fullPath).Length,
                        ((long)BinaryPrimitives.ReadUInt32BigEndian(fHdr.AsSpan(260)) - 1) * 2
                        + 12L * BinaryPrimitives.ReadUInt32BigEndian(fHdr.AsSpan(278)));
            }
            int totalRecords = cnd.Length / RecordSize;
            int pos = 0, neg = 0;
            // The Math.Min keeps a CONDENSE shorter than the entry count from reading past its
            // end.
            for (int i = 0; i < Math.Min(totalRecords, count); i++)
            {
                ushort flag = BinaryPrimitives.ReadUInt16BigEndian(cnd.AsSpan(i * RecordSize + 4));
                // Empty Sk words (0 and 0xFFE0) give no sign evidence and stay out of the vote.
                if (flag == 0 || flag == 65504) continue;
                if ((flag & 0x8000) == 0) pos++; else neg++;
            }
            // A tie counts as the negative form.
            layout.PositiveSk = pos > neg;
            // Each entry logically owns one 116-byte record.
            layout.Pad["CONDENSE"] = PadOf(cnd.Length, (long)count * RecordSize);
        }
        // The logical size of HEADER.IND is the 8-byte head plus 4 bytes per entry.
        layout.Pad["HEADER.IND"] = PadOf(hdrInd.Length, 8 + 4L * count);
        {
            // Usage extent of HEADER, ignoring the filler it is padded with.
            long logical = 4;
            for (int i = 0; i < count; i++)
            {
                // HEADER.IND offsets are 1-based. Each HEADER record starts with its own length
                // word, so offset plus length is where the record ends.
                long p = BinaryPrimitives.ReadUInt32BigEndian(hdrInd.AsSpan(8 + i * 4)) - 1;
                // Offsets that leave no room for the length word are ignored, so a damaged index
                // cannot extend the extent.
                if (p + 2 <= hdr.Length)
                    logical = Math.Max(logical, p + BinaryPrimitives.ReadUInt16BigEndian(hdr.AsSpan((int)p)));
            }
            layout.Pad["HEADER"] = PadOf(hdr.Length, logical);
        }
        // The array is indexed by 1-based condensed record number. The extra slots leave room for
        // the last record and index 0.
        var massOfRecord = new int[cnd.Length / RecordSize + 2];
        string? condIndPath = headerOnly ? null : FindFile(dir, "CONDENSE.IND");
        if (condIndPath is not null)
        {
            byte[] cind = File.ReadAllBytes(condIndPath);
            // Preserve the actual size of CONDENSE.IND, never below the standard one.
            layout.CondenseIndWords = Math.Max(CondenseIndSize, cind.Length / 4);
            // Only a file longer than the standard 1000-word block has a tail to keep.
            if (cind.Length / 4 > 1000)
            {
                // Keep the words after the 1000-word block for the save.
                layout.IndTail = Enumerable.Range(1000, cind.Length / 4 - 1000)
                    .Select(i => BinaryPrimitives.ReadUInt32BigEndian(cind.AsSpan(i * 4))).ToArray();
                // The entry count is stored next to the tail so a save can recognise the old
                // sentinel value in it and restate it for the new count.
                layout.IndTailN = count;
            }
            // The last word holding the entry count plus one is the sentinel.
            for (int i = cind.Length / 4 - 1; i >= 0; i--)
                if ((int)BinaryPrimitives.ReadUInt32BigEndian(cind.AsSpan(i * 4)) == count + 1)
                {
                    layout.SentinelWord = i;
                    break;
                }
            // Word i (1-based) names the first condensed record filed under mass i. This loop
            // inverts that into record → mass.
            for (int i = 1; i <= 1000 && i * 4 <= cind.Length; i++)
            {
                int v = (int)BinaryPrimitives.ReadUInt32BigEndian(cind.AsSpan((i - 1) * 4));
                if (v >= 1 && v < massOfRecord.Length) massOfRecord[v] = i;
            }
            // Slots without a mass of their own carry the nearest preceding one.
            int lastMass = 0;
            // Example: mass 5 points at record 3 and mass 7 at record 6, so records 3–5 get 5 and
            // records 6 onward get 7.
            for (int i = 1; i < massOfRecord.Length; i++)
            {
                if (massOfRecord[i] != 0) lastMass = massOfRecord[i];
                massOfRecord[i] = lastMass;
            }
        }

        var cndPos = new Dictionary<int, int>();
        // Entries that are off are stored under their negated index, so Abs finds them too. TryAdd
        // keeps the first record when two records claim the same entry.
        for (int ci = 0; ci < cnd.Length / RecordSize; ci++)
            cndPos.TryAdd(Math.Abs(BinaryPrimitives.ReadInt32BigEndian(cnd.AsSpan(ci * RecordSize))), ci + 1);

        for (int i = 0; i < count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Report every 256 entries instead of constantly
            if ((i & 0xFF) == 0 && progress is not null)
                progress.Report((i, count));

            // This converts the 1-based index offset into a 0-based array position.
            int p = (int)BinaryPrimitives.ReadUInt32BigEndian(hdrInd.AsSpan(8 + i * 4)) - 1;
            Span<byte> h = hdr.AsSpan(p);
            var e = new Compound
            {
                HeaderIndex = i + 1,
                CasNumber = FormatCas(BinaryPrimitives.ReadUInt32BigEndian(h[2..])),
                MolWeight = BinaryPrimitives.ReadUInt32BigEndian(h[6..]) / 1000.0,
                MeltingPoint = BinaryPrimitives.ReadInt16BigEndian(h[10..]) / 10.0,
                BoilingPoint = BinaryPrimitives.ReadInt16BigEndian(h[12..]) / 10.0,
                HeaderUnknown14 = BinaryPrimitives.ReadUInt32BigEndian(h[14..]),
                CondenseIndex = (int)BinaryPrimitives.ReadUInt32BigEndian(h[18..]),
                HeaderUnknown22 = BinaryPrimitives.ReadUInt32BigEndian(h[22..]),
                RetentionIndex = BinaryPrimitives.ReadUInt32BigEndian(h[26..]),
                RetentionTime = BinaryPrimitives.ReadUInt32BigEndian(h[30..]) is 1142355903u or 3220641348u ? 0 : BinaryPrimitives.ReadUInt32BigEndian(h[30..]) / 60000.0,
                Off = BinaryPrimitives.ReadUInt32BigEndian(h[34..]) != 0,
                UserIndex = BinaryPrimitives.ReadUInt32BigEndian(h[38..]) / 1000.0,
                Company = CStr(h.Slice(42, 12)),
            };
            // Each text field is a length word followed by that many bytes. Any length other than
            // 255 marks the whole library as variable-length. c advances past each field in turn.
            int c = 54; string Field() { int n = BinaryPrimitives.ReadUInt16BigEndian(hdr.AsSpan(p + c)); if (n != 255) res.VarLengthFields = true; string s = CStr(hdr.AsSpan(p + c + 2, n)); c += 2 + n; return s; }
            e.Name = Field();
            e.Formula = Field();
            e.MiscInfo = Field();
            // Only attach spectral data if requested
            if (!headerOnly)
            {
                if (i < fullArr.Length)
                {
                    // FullRefs keeps each entry's spectrum object as read. A save copies FULL.D
                    // verbatim only while every entry still holds the same reference.
                    res.Layout.FullRefs ??= new object[count];
                    res.Layout.FullRefs[i] = fullArr[i];
                    e.Full = fullArr[i];
                    // RawFullOf records which spectrum the raw bytes belong to, so replacing
                    // e.Full makes the raw bytes stale.
                    if (i < rawFull.Length && rawFull[i] != null) { e.RawFull = rawFull[i]; e.RawFullOf = e.Full; }
                }

                if (cndPos.TryGetValue(i + 1, out int crec))
                {
                    var rec = cnd.AsSpan((crec - 1) * RecordSize, RecordSize);
                    ReadCondensed(rec, e, layout.PositiveSk);
                    // SortMass comes from the CONDENSE.IND mass list, not from the record.
                    e.SortMass = massOfRecord[crec];
                    // Keep the original bytes only when they differ from what we'd write anyway.
                    var encoded = new byte[RecordSize];
                    EncodeCondensed(encoded, e);
                    // Bytes 0–3 are the header index, which is rewritten on every save, so only
                    // bytes 4..115 decide whether the record round-trips.
                    if (!encoded.AsSpan(4).SequenceEqual(rec.Slice(4))) e.RawCondensed = rec.Slice(4).ToArray();
                }
                else
                    e.CondensedDirty = true;
            }
            res.Compounds.Add(e);
        }
        // Keep the raw header bytes of records a fresh encoding would not reproduce.
        for (int i = 0; i < count; i++)
        {
            var e = res.Compounds[i];
            int p = (int)BinaryPrimitives.ReadUInt32BigEndian(hdrInd.AsSpan(8 + i * 4)) - 1;
            int len = BinaryPrimitives.ReadUInt16BigEndian(hdr.AsSpan(p));
            // Records running past HEADER's end, or shorter than the 60-byte fixed part, cannot be
            // kept verbatim.
            if (p + len > hdr.Length || len < 60) continue;
            byte[] fresh = HeaderRecord(e, res.VarLengthFields);
            var orig = hdr.AsSpan(p, len);
            if (!fresh.AsSpan().SequenceEqual(orig))
            {
                e.RawHeader = orig.ToArray();
                // The signature lets a save detect edits made after reading, which make the raw
                // bytes stale.
                e.RawHeaderSignature = e.HeaderSignature();
            }
        }
        if (progress is not null) progress.Report((count, count));
        layout.SourceVarLength = res.VarLengthFields;
        return res;
    }

    private static void ReadCondensed(ReadOnlySpan<byte> rec, Compound c, bool positiveSk)
    {
        c.SK2MI = BinaryPrimitives.ReadUInt16BigEndian(rec[4..]);
        c.LowMass = BinaryPrimitives.ReadUInt16BigEndian(rec[6..]);
        c.KVMax = BinaryPrimitives.ReadUInt16BigEndian(rec[8..]);
        int reported = BinaryPrimitives.ReadUInt16BigEndian(rec[10..]);
        // A record is read in positive form only when the library votes positive and this word's
        // top bit is clear.
        c.SkPositive = positiveSk && (c.SK2MI & 0x8000) == 0;
        // Example: an Sk word with value 100 in bits 5..15 gives mass 100 in positive form, or
        // 2048 − 100 = 1948 in negated form.
        c.HighFlagMass = c.SkPositive ? c.SK2MI >> 5 : 2048 - (c.SK2MI >> 5);
        // The low 5 bits give the peak count. The cap of 26 matches the slots in the record.
        int n = Math.Min(reported & 0x1F, Condenser.MaxPeaks);
        var list = new MassResp[n];
        for (int i = 0; i < n; i++)
        {
            int t = BinaryPrimitives.ReadUInt16BigEndian(rec[(12 + 2 * i)..]);
            int raw = BinaryPrimitives.ReadUInt16BigEndian(rec[(64 + 2 * i)..]);
            // Each mass word packs the mass in its low 11 bits and a 5-bit flag above them.
            list[i] = new MassResp(t & 0x7FF, Condenser.RespFromRaw(raw), t >> 11);
        }
        c.Condensed = list;
        // A count byte of 0xFF marks the record as needing recondensing. EncodeCondensed writes
        // the true count, which clears it.
        if ((reported & 0xFF) == 0xFF) c.CondensedDirty = true;
    }

    private static string CStr(ReadOnlySpan<byte> b)
    {
        int k = b.IndexOf((byte)0);
        return Latin1.GetString(k < 0 ? b : b[..k]);
    }

    /// <summary>Format a raw 11-digit CAS value as its display string with registry hyphens.</summary>
    public static string FormatCas(uint cas)
    {
        if (cas == 0) return "";
        // Padding to 11 digits fixes where the hyphens go. Example: 7732185 becomes "7732-18-5"
        // and 50000 becomes "50-00-0". Trim removes the leading spaces.
        string s = cas.ToString().PadLeft(11);
        return (s[..8] + "-" + s.Substring(8, 2) + "-" + s.Substring(10)).Trim();
    }

    /// <summary>Parse a CAS string (possibly with hyphens/spaces) back to its uint value; returns 0 for unparseable input.</summary>
    public static uint ParseCas(string cas)
    {
        string digits = new(cas.Where(char.IsDigit).ToArray());
        // Anything too large for a uint, or with no digits, becomes 0, which HeaderRecord writes
        // as "no CAS".
        return ulong.TryParse(digits, out var v) && v <= uint.MaxValue ? (uint)v : 0;
    }

    /// <param name="dir">Path to the library directory (.D directory).</param>
    /// <param name="compounds">Ordered list of compounds.</param>
    /// <param name="varLengthFields">If true, write text fields with variable length; otherwise fixed-length.</param>
    /// <param name="regenerateAll">
    /// If true, force regeneration of CONDENSE even for unchanged compounds.
    /// Only set this when you know the library must be fully rebuilt.
    /// </param>
    /// <param name="progress">Optional progress reporter. Reports (compoundsWritten, totalCompounds).</param>
    /// <param name="ct">Cancellation token.</param>
    /// <param name="layout">The layout the library was read with (via
    /// <see cref="Read"/>). Without it the library uses the standard ChemStation layout.</param>
    /// <param name="readOnlyInChemStation">
    /// Explicitly choose the written ChemStation compatibility flag. Callers that
    /// show the GUI warning must pass their confirmed choice instead of relying on
    /// persisted layout alone.
    /// </param>
    public static void Write(string dir, IList<Compound> compounds, bool varLengthFields = false,
        bool regenerateAll = false, IProgress<(int, int)>? progress = null, CancellationToken ct = default,
        LibraryLayout? layout = null, bool? readOnlyInChemStation = null)
    {
        // Atomic write: build the replacement library in a sibling directory, then
        // swap it into place only once complete. A crash or cancellation mid-write
        // leaves the original library untouched instead of with stale index files.
        dir = dir.TrimEnd('\\', '/');
        // A leftover sibling from an interrupted save is deleted before the new one is built.
        string tmp = dir + "X";
        if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
        Directory.CreateDirectory(tmp);
        // Warning notes describe this write: an editor session saves repeatedly
        // into the same layout object, so carrying the previous save's notes
        // over would make a later status line echo warnings that no longer apply.
        layout?.Notes.Clear();
        // An editable write needs fixed-length header records.
        bool ro = readOnlyInChemStation ?? layout?.ReadOnlyInChemStation ?? false;
        if (!ro && varLengthFields)
        {
            int dropped = CountClippedForFixedLength(compounds);
            varLengthFields = false;
            layout?.Notes.Add("header converted to fixed-length records for ChemStation editing"
                + (dropped > 0 ? $"; {dropped} entries with texts over 254 chars clipped" : ""));
        }
        // Raw HEADER records are reused only when the written text layout matches the layout they
        // were read in.
        bool headerPad = layout?.SourceVarLength ?? varLengthFields;
        int count = compounds.Count;
        // An editable write converts a source-specific layout to the standard one.
        if (!ro && layout is not null &&
            (layout.PositiveSk || layout.Pad.Values.Any(v => v != 0) || layout.CondenseIndWords != CondenseIndSize
             || layout.SentinelWord != 1000))
        {
            foreach (var e in compounds)
                if (e.SkPositive && !e.CondensedRegenerated)
                {
                    // The Sk mass is negated within 11 bits and the 5 low bits are kept. Example:
                    // 100 becomes 1948.
                    int neg = e.SK2MI >> 5;
                    e.SK2MI = (ushort)(((2048 - neg) & 0x7FF) << 5 | e.SK2MI & 0x1F);
                    e.SkPositive = false;
                    byte[]? raw = e.RawCondensed;
                    // The raw record starts at record byte 4, so its first two bytes are the Sk
                    // word.
                    if (raw is not null && raw.Length >= 2)      // keep the verbatim record in step
                        BinaryPrimitives.WriteUInt16BigEndian(raw, e.SK2MI);
                }
            layout.PositiveSk = false;
            layout.Pad.Clear();
            layout.CondenseIndWords = CondenseIndSize;
            layout.SentinelWord = 1000;
            layout.IndTail = null;
            // Clearing FullRefs rules out the verbatim FULL.D copy, forcing a rebuild in the
            // standard layout.
            if (layout.FullHeader != null) { layout.FullHeader = null; layout.FullRefs = null; }
            if (layout.FullPad != 0) { layout.FullPad = 0; layout.FullRefs = null; }
            layout.Notes.Add("written in the standard ChemStation layout (editable)");
        }
        bool pos = layout?.PositiveSk ?? false;
        // The existing condensed order is kept when nothing was regenerated and the
        // entries' condensed indices are exactly 1..count.
        bool dense = !regenerateAll && compounds.All(c => !c.CondensedDirty && !c.CondensedRegenerated)
            && compounds.Select(c => c.CondenseIndex).Order().SequenceEqual(Enumerable.Range(1, count));

        // Regenerated entries of a positive-Sk library get their Sk word back in positive form.
        ushort SkWord(Compound c, bool positive) =>
            positive && c.CondensedRegenerated && !c.SkPositive && c.SK2MI != 0xFFE0 && c.SK2MI != 0
                ? (ushort)(((2048 - (c.SK2MI >> 5)) & 0x7FF) << 5 | c.SK2MI & 0x1F)
                : c.SK2MI;

        int Key(Compound c) => c.SortMass;   // sort key stored in CONDENSE.IND

        for (int i = 0; i < count; i++)
        {
            ct.ThrowIfCancellationRequested();

            var e = compounds[i];
            e.HeaderIndex = i + 1;
            if (regenerateAll || e.CondensedDirty)
                Condenser.Condense(e);
            if ((i & 0x7F) == 0) progress?.Report((i, count * 2));  // generation + write ≈ 2× work
        }

        // Otherwise MassHunter's database order: ascending condensed mass, ties by Sk.
        var order = dense ? compounds.OrderBy(c => c.CondenseIndex).ToList() : PbmDbSortOrder(compounds);
        // Condensed indices are renumbered densely in the chosen order. Headers and records below
        // are written from these numbers.
        for (int i = 0; i < order.Count; i++) order[i].CondenseIndex = i + 1;

        foreach (var e in compounds)
        {
            // Recondensed entries of a positive-Sk library are switched back to the library's
            // positive convention before encoding.
            if (pos && e.CondensedRegenerated)
            {
                e.SK2MI = SkWord(e, true);
                e.SkPositive = (e.SK2MI & 0x8000) == 0 && e.SK2MI != 0;
                if (e.SkPositive) e.HighFlagMass = e.SK2MI >> 5;
            }
            e.CondensedRegenerated = false;
        }

        void WriteFile(string logical, byte[] data, int logicalLength)
        {
            int pad = layout is not null && layout.Pad.TryGetValue(logical, out int p) ? p : 0;
            // The length is rounded up to the source's padding. Example: 3000 logical bytes with
            // 512 padding gives 3072. Resize zero-fills the extra bytes.
            int len = pad > 0 ? (logicalLength + pad - 1) / pad * pad : logicalLength;
            if (len != data.Length) Array.Resize(ref data, len);
            File.WriteAllBytes(Path.Combine(tmp, ActualName(logical)), data);
        }
        // Resolve the actual file names found in the source; unknown names come back unchanged.
        string ActualName(string logical) => layout is not null && layout.Names.TryGetValue(logical, out string? a) ? a : logical;

        // Set ROOT's ChemStation compatibility flag to match the write.
        string rootp = Path.Combine(tmp, ActualName("ROOT"));
        if (layout?.Root is { } r) File.WriteAllBytes(rootp, r); else WriteRoot(rootp);
        byte[] b = File.ReadAllBytes(rootp);
        // ROOT is treated as 1660 bytes. A shorter source is zero-extended so the flag bytes
        // exist.
        if (b.Length < 1660) Array.Resize(ref b, 1660);
        // Nonzero bytes 90–91 mean editable in ChemStation. The file is rewritten only when the
        // flag disagrees with the choice.
        bool rootEditable = (b[90] | b[91]) != 0;
        if (ro && rootEditable)
        {
            b[90] = 0; b[91] = 0;
            File.WriteAllBytes(rootp, b);
        }
        else if (!ro && !rootEditable)
        {
            b[90] = 1; b[91] = 0;
            File.WriteAllBytes(rootp, b);
        }
        if (layout is not null) { if (layout.SourceVarLength != varLengthFields) foreach (var cmp in compounds) cmp.RawHeader = null; layout.ReadOnlyInChemStation = ro; layout.SourceVarLength = varLengthFields; }
        // CONDENSE + CONDENSE.IND
        byte[] cnd = new byte[count * RecordSize];
        int wordCount = Math.Max(CondenseIndSize, layout?.CondenseIndWords ?? CondenseIndSize);
        // The array is 1-based, so cind[i + 1] is written as word i. Slot 0 is unused.
        var cind = new uint[wordCount + 1];                            // 1-based, as loaded
        foreach (var e in order)
        {
            Span<byte> rec = cnd.AsSpan((e.CondenseIndex - 1) * RecordSize, RecordSize);
            EncodeCondensed(rec, e);
            // A verbatim 112-byte body overwrites everything after the freshly written header
            // index, which keeps unknown bits intact.
            if (e.RawCondensed is { Length: 112 } raw && !e.CondensedRegenerated)
                raw.CopyTo(rec.Slice(4));          // condensed data unchanged plus metadata edits
            // All masses above 1000 share the last list slot.
            int hw = Math.Min(Key(e), 1000);
            // The first entry of each mass is linked from the mass list.
            if (hw >= 1 && cind[hw] == 0) cind[hw] = (uint)e.CondenseIndex;
        }
        // The old tail is reused only if it still contains the old count + 1 sentinel. That value
        // is rewritten as the new count + 1 and all other words are copied.
        if (layout?.IndTail is { } tail && tail.Contains<uint>((uint)(layout.IndTailN + 1)))
        {
            for (int i = 1000; i < wordCount && i - 1000 < tail.Length; i++)
                cind[i + 1] = (int)tail[i - 1000] == (layout.IndTailN + 1) ? (uint)(count + 1) : tail[i - 1000];
            layout.IndTailN = count;
        }
        else
        {
            // Clamping keeps the sentinel inside the file and out of the 1000-word mass list.
            int sw = Math.Clamp(layout?.SentinelWord ?? 1000, 1000, wordCount - 1);
            cind[sw + 1] = (uint)(count + 1);
        }
        WriteFile("CONDENSE", cnd, cnd.Length);
        byte[] idx = new byte[wordCount * 4];
        for (int i = 1; i <= wordCount; i++) BinaryPrimitives.WriteUInt32BigEndian(idx.AsSpan((i - 1) * 4), cind[i]);
        WriteFile("CONDENSE.IND", idx, idx.Length);

        using var ms = new MemoryStream();
        // HEADER starts with a fixed 4-byte tag, so the first record sits at offset 4. This
        // matches the extent scan in Read.
        ms.Write([0x02, 0x32, 0x31, 0x2A]);
        byte[] hind = new byte[8 + count * 4];
        new byte[] { 0x02, 0x32, 0x32, 0x2A }.CopyTo(hind, 0);
        BinaryPrimitives.WriteUInt32BigEndian(hind.AsSpan(4), (uint)count);
        for (int i = 0; i < count; i++)
        {
            var e = compounds[i];
            // Offsets are stored 1-based. Read subtracts the 1.
            BinaryPrimitives.WriteUInt32BigEndian(hind.AsSpan(8 + i * 4), (uint)ms.Position + 1);
            // A raw record is reused only when the text layout is unchanged and no field was
            // edited since reading.
            if (e.RawHeader is not null && varLengthFields == headerPad && e.RawHeaderSignature == e.HeaderSignature())
            {
                byte[] rh = (byte[])e.RawHeader.Clone();
                BinaryPrimitives.WriteUInt32BigEndian(rh.AsSpan(18), (uint)e.CondenseIndex);  // only the link may be stale
                ms.Write(rh);
            }
            else
                ms.Write(HeaderRecord(e, varLengthFields));
            if ((i & 0x7F) == 0) progress?.Report((count + i, count * 2));
        }
        byte[] hdrData = ms.ToArray();
        WriteFile("HEADER", hdrData, hdrData.Length);
        WriteFile("HEADER.IND", hind, hind.Length);

        // FULL.D — copied from the source when no spectrum changed, else rebuilt.
        object[]? fr = layout?.FullRefs;
        // A verbatim copy is allowed only when the count is unchanged and every entry still holds
        // the spectrum object it was read with.
        if (fr is not null && fr.Length == count && layout?.SourceDir is { } sourceDir
            && FindFile(sourceDir, "FULL.D") is { } srcFull
            && Enumerable.Range(0, count).All(i => compounds[i].Full == fr[i]))
            File.Copy(srcFull, Path.Combine(tmp, ActualName("FULL.D")), true);
        else FullSpectrumFile.Write(Path.Combine(tmp, ActualName("FULL.D")),
            compounds.Select(c => c.Full).ToList(), Path.GetFileNameWithoutExtension(dir),
            layout?.FullHeader, layout?.FullBasePeakTieHigh ?? false,
            layout?.FullPad ?? 0,
            compounds.Select(c => c.RawFull != null && c.Full == c.RawFullOf ? c.RawFull : null).ToList());
        progress?.Report((count * 2, count * 2));

        // Clearing attributes undoes the read-only flags a lock may have put on copied files.
        foreach (string f in Directory.GetFiles(tmp)) File.SetAttributes(f, FileAttributes.Normal);

        // Other files of the source library are carried over; derived index files
        // only when all core files match the source byte-for-byte.
        string? src = layout?.SourceDir;
        if (src is not null && Directory.Exists(src))
        {
            // ROOT is left out because its flag byte can legitimately differ. The derived files
            // depend only on the other files.
            bool fullMatch = CoreFiles.Where(f => f != "ROOT").All(f =>
                FindFile(src, f) is { } s && FindFile(tmp, f) is { } t && SameFile(s, t));
            foreach (string f in Directory.GetFiles(src))
            {
                string name = Path.GetFileName(f);
                if (CoreFiles.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                // The lock file belongs to the live library and is never copied into the new one.
                if (name.Equals("lock.txt", StringComparison.OrdinalIgnoreCase)) continue;
                if (!fullMatch && DerivedFiles.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    layout!.Notes.Add($"{name} not carried over (index derived from the old content)");
                    continue;
                }
                File.Copy(f, Path.Combine(tmp, name), true);
                File.SetAttributes(Path.Combine(tmp, name), FileAttributes.Normal);
                // Keep the source's modification time.
                File.SetLastWriteTimeUtc(Path.Combine(tmp, name), File.GetLastWriteTimeUtc(f));
            }
            if (fullMatch) layout!.Notes.Add("core files byte-identical to the source");
        }

        // Replace the original with the finished copy.
        if (Directory.Exists(dir))
        {
            // Read-only attributes set by LockBy would make Directory.Delete fail.
            foreach (string f in Directory.GetFiles(dir)) File.SetAttributes(f, FileAttributes.Normal);
            Directory.Delete(dir, true);
        }
        Directory.Move(tmp, dir);            // atomic same-volume rename
        if (layout is not null) layout.SourceDir = dir;
    }

    /// <summary>The CONDENSE record for a condensed compound (inverse of
    /// <c>ReadCondensed</c>).</summary>
    private static void EncodeCondensed(Span<byte> rec, Compound c)
    {
        // An entry that is off is filed under its negated index.
        BinaryPrimitives.WriteInt32BigEndian(rec, c.Off ? -c.HeaderIndex : c.HeaderIndex);
        BinaryPrimitives.WriteUInt16BigEndian(rec[4..], c.SK2MI);
        BinaryPrimitives.WriteUInt16BigEndian(rec[6..], c.LowMass);
        BinaryPrimitives.WriteUInt16BigEndian(rec[8..], c.KVMax);
        int n = Math.Min(c.Condensed.Length, Condenser.MaxPeaks);
        // The true count is written, which also clears a 0xFF recondense marker.
        BinaryPrimitives.WriteUInt16BigEndian(rec[10..], (ushort)n);
        for (int i = 0; i < n; i++)
        {
            var m = c.Condensed[i];
            BinaryPrimitives.WriteUInt16BigEndian(rec[(12 + 2 * i)..], (ushort)(((m.Flag & 0x1F) << 11) | ((int)Math.Round(m.Mass) & 0x7FF)));
            BinaryPrimitives.WriteUInt16BigEndian(rec[(64 + 2 * i)..], (ushort)Condenser.RawResp(m.Resp));
        }
    }

    /// <summary>Byte-for-byte comparison, used to decide whether a source core file
    /// can be carried over verbatim or has to be regenerated.</summary>
    private static bool SameFile(string a, string b)
    {
        var fa = new FileInfo(a); var fb = new FileInfo(b);
        if (fa.Length != fb.Length) return false;
        using var x = fa.OpenRead(); using var y = fb.OpenRead();
        var bx = new byte[1 << 20]; var by = new byte[1 << 20];
        int n;
        do
        {
            // With throwOnEndOfStream false, each read fills the whole buffer except at end of
            // file, so both chunks stay aligned.
            n = x.ReadAtLeast(bx, bx.Length, false);
            int m = y.ReadAtLeast(by, by.Length, false);
            if (n != m || !bx.AsSpan(0, n).SequenceEqual(by.AsSpan(0, m))) return false;
        }
        while (n > 0);
        return true;
    }

    /// <summary>MassHunter's database order: condensed mass ascending, ties by Sk,
    /// heapsorted from header-index order.</summary>
    public static List<Compound> PbmDbSortOrder(IList<Compound> compounds)
    {
        var a = compounds.OrderBy(c => c.HeaderIndex).ToArray();
        // Sk in positive form for both encodings, with the empty word counting as 0.
        int Sk(Compound c) => c.SkPositive ? c.SK2MI >> 5
                            : c.SK2MI >> 5 == 0 ? 0 : (2048 - (c.SK2MI >> 5)) & 0x7FF;
        bool Less(Compound x, Compound y) => x.SortMass == y.SortMass ? Sk(x) < Sk(y)
            : (ushort)x.SortMass < (ushort)y.SortMass;
        // This is a 1-based sift-down over a[0..ir−1].
        void Sift(int j, int ir)
        {
            var t = a[j - 1];
            int l = j;
            for (int n = j + j; n <= ir; n += n)
            {
                if (n < ir && Less(a[n - 1], a[n])) n += 1;
                if (!Less(t, a[n - 1])) break;
                a[l - 1] = a[n - 1];
                l = n;
            }
            a[l - 1] = t;
        }
        int num = a.Length;
        if (num > 1)
        {
            // Heapsort is not stable. Equal keys land in an order set by these exact steps from
            // header-index order, so changing the algorithm changes the written order.
            for (int m = num / 2 + 1; m > 1;) Sift(--m, num);
            for (int k = num; k > 1;)
            {
                (a[0], a[k - 1]) = (a[k - 1], a[0]);
                Sift(1, --k);
            }
        }
        return [.. a];
    }

    /// <summary>Build the PBM HEADER record body for a compound.</summary>
    public static byte[] HeaderRecord(Compound c, bool varLength)
    {
        byte[] Text(string s)
        {
            // Texts are clipped to the field's maximum length.
            byte[] b = Latin1.GetBytes(s ?? "");
            // A fixed field is 254 text bytes plus a zero terminator in 255 bytes. A variable
            // field is the text plus its terminator, capped at 4000 bytes of text.
            int max = varLength ? 4000 : TextLength - 1;
            if (b.Length > max) b = b[..max];
            var t = new byte[varLength ? b.Length + 1 : TextLength];
            b.CopyTo(t, 0);
            return t;
        }
        byte[] name = Text(c.Name), formula = Text(c.Formula), misc = Text(c.MiscInfo);
        // The fixed part is 60 bytes. In fixed layout the record is 60 + 3 × 255 = 825 bytes,
        // which equals FixedHeaderRecordLength.
        var rec = new byte[60 + name.Length + formula.Length + misc.Length];
        Span<byte> h = rec;
        BinaryPrimitives.WriteUInt16BigEndian(h, (ushort)rec.Length);
        BinaryPrimitives.WriteUInt32BigEndian(h[2..], ParseCas(c.CasNumber));
        BinaryPrimitives.WriteUInt32BigEndian(h[6..], (uint)Math.Round(c.MolWeight * 1000));
        BinaryPrimitives.WriteInt16BigEndian(h[10..], (short)Math.Round(c.MeltingPoint * 10));
        BinaryPrimitives.WriteInt16BigEndian(h[12..], (short)Math.Round(c.BoilingPoint * 10));
        BinaryPrimitives.WriteUInt32BigEndian(h[14..], c.HeaderUnknown14);
        BinaryPrimitives.WriteUInt32BigEndian(h[18..], (uint)c.CondenseIndex);
        BinaryPrimitives.WriteUInt32BigEndian(h[22..], c.HeaderUnknown22);
        BinaryPrimitives.WriteUInt32BigEndian(h[26..], (uint)Math.Round(c.RetentionIndex));
        BinaryPrimitives.WriteUInt32BigEndian(h[30..], (uint)Math.Round(c.RetentionTime * 60000));
        BinaryPrimitives.WriteUInt32BigEndian(h[34..], (uint)(c.Off ? 1 : 0));
        BinaryPrimitives.WriteUInt32BigEndian(h[38..], (uint)Math.Round(c.UserIndex * 1000));
        byte[] comp = Latin1.GetBytes(c.Company ?? "");
        // At most 11 bytes are copied into the 12-byte company field, so a zero terminator always
        // remains.
        comp.AsSpan(0, Math.Min(11, comp.Length)).CopyTo(h[42..]);
        int p = 54;
        foreach (var s in new[] { name, formula, misc })
        {
            BinaryPrimitives.WriteUInt16BigEndian(h[p..], (ushort)s.Length);
            s.CopyTo(h[(p + 2)..]);
            p += 2 + s.Length;
        }
        return rec;
    }

    /// <summary>
    /// A library is ChemStation read-only unless ROOT bytes 90..91 are set and the
    /// HEADER has the fixed-length record layout.
    /// </summary>
    public static bool IsChemStationReadOnly(byte[]? root, ReadOnlySpan<byte> header)
        => !(root is { Length: >= 92 } && (root[90] | root[91]) != 0
            && (header.Length < 6
                || BinaryPrimitives.ReadUInt16BigEndian(header[4..]) == FixedHeaderRecordLength));

    /// <summary>
    /// How many entries have a text field over 254 characters - the ones a
    /// fixed-length write would clip.
    /// </summary>
    public static int CountClippedForFixedLength(IEnumerable<Compound> compounds)
        => compounds.Count(c => Latin1.GetByteCount(c.Name ?? "") > 254
            || Latin1.GetByteCount(c.Formula ?? "") > 254
            || Latin1.GetByteCount(c.MiscInfo ?? "") > 254);

    /// <summary>
    /// Write the ROOT metadata file this library format uses.
    /// </summary>
    public static void WriteRoot(string path)
    {
        var root = new byte[1660];
        root[0] = 0x02; root[1] = 0x32; root[2] = 0x30;
        root[90] = 1;   // ChemStation compatibility flag (editable)
        File.WriteAllBytes(path, root);
    }

    // -- Lock file ---------------------------------------------------------

    /// <summary>Who holds a live lock on this library, or null. A lock older than
    /// <see cref="LibraryLock.StaleAfter"/> counts as abandoned.</summary>
    public static string? LockedBy(string dir)
    {
        var lk = LibraryLock.Read(dir);
        return lk is { IsStale: false } ? lk.Describe() : null;
    }

    /// <summary>Remove the lock file only when it is stale; returns whether one was cleared.</summary>
    public static bool ClearStaleLock(string dir)
    {
        var lk = LibraryLock.Read(dir);
        return lk is { IsStale: true } && ClearLock(dir);
    }

    /// <summary>The live foreign lock of the library (cleaning abandoned locks
    /// first), or null when it is unlocked or locked by this installation.</summary>
    public static LibraryLock? ForeignLock(string dir)
    {
        // Clearing a stale lock first means a later Read sees only a live lock.
        ClearStaleLock(dir);   // an abandoned lock counts for nobody
        var lk = LibraryLock.Read(dir);
        return lk is null || lk.IsMine ? null : lk;
    }

    /// <summary>Stamp a lock of this installation into the library.</summary>
    public static bool LockBy(string dir)
        => LockBy(dir, LibraryLock.Current().ToString());

    /// <summary>Stamp a lock with an explicit owner string.</summary>
    public static bool LockBy(string dir, string user)
    {
        // A missing directory has nothing to lock and counts as success.
        if (!Directory.Exists(dir)) return true;
        try
        {
            // Drop any previous lock, then write the new lock file.
            ClearLock(dir);
            // The lock file is written before the attribute loop, so it ends up read-only too.
            // ClearLock resets attributes before deleting it.
            File.WriteAllText(Path.Combine(dir, "lock.txt"), user);

            // Make every file of the library read-only.
            foreach (var f in Directory.GetFiles(dir))
                File.SetAttributes(f, FileAttributes.ReadOnly);

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Remove the lock file and make the library's files writable again.</summary>
    public static bool ClearLock(string dir)
    {
        if (!Directory.Exists(dir)) return true;
        try
        {
            foreach (var f in Directory.GetFiles(dir))
                File.SetAttributes(f, FileAttributes.Normal);

            string lk = Path.Combine(dir, "lock.txt");
            // Attributes are reset first, so a read-only lock file can be deleted.
            if (File.Exists(lk)) File.Delete(lk);

            return true;
        }
        catch
        {
            return false;
        }
    }

    public static readonly string[] DerivedFiles =
        ["INDEX", "SIGN", "SIGN1", "CAS.IND", "compound.index", "subset.ind", "subset.sdb"];

    public static bool LockedByMeOrNone(string dir, string user)
    {
        string? by = LockedBy(dir);
        // An empty owner string is treated the same as no lock.
        return string.IsNullOrEmpty(by) || string.Equals(by, user, StringComparison.OrdinalIgnoreCase);
    }

    private static readonly string[] CoreFiles = ["ROOT", "HEADER", "HEADER.IND", "CONDENSE", "CONDENSE.IND", "FULL.D"];
}
