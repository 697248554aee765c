/*
 * Works out which spectral-library format a file holds by sniffing the start of its content, then
 * hands it to the matching reader: a line-based reader for MSP/MSL, JCAMP-DX, SDF and MGF, or a
 * streaming XML reader for MassHunter files. Each reader adds Compound objects to an ImportResult.
 * The line readers share the same helpers: Decode/ReadLines for text encoding, Num for lenient
 * numbers, Append for gathering extra fields into MiscInfo, ParsePeaks for mass/abundance pairs,
 * and Merge for binning peaks to 0.05 u. Import then drops peakless compounds, clips text,
 * normalises CAS numbers, fills a missing molecular weight and optionally condenses each spectrum.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace LibraryEditor2.Core;

/// <summary>
/// Reads the file formats a spectral library is exchanged in. CAS numbers are normalised to dashed form
/// whenever a CAS RN can be recovered.
/// </summary>
public static class LibraryImport
{
    /// <summary>
    /// Upper length for Name, MiscInfo and Company after import; Clip cuts longer strings to
    /// exactly this many characters.
    /// </summary>
    private const int MaxText = 4000;

    /// <summary>
    /// File extensions tied to the supported formats; Detect decides by content and uses the
    /// extension only to break ties.
    /// </summary>
    public static readonly string[] Extensions = [".msp", ".msl", ".csl", ".isl", ".jdx", ".dx", ".jcamp", ".sdf", ".mgf", ".xml", ".cid", ".txt"];

    /// <summary>
    /// Human-readable label for each format; Unknown and any other value map to an empty string.
    /// </summary>
    public static string Describe(ImportFormat f) => f switch
    {
        ImportFormat.NistMsp => "NIST MSP",
        ImportFormat.AmdisMsl => "AMDIS MSL/CSL",
        ImportFormat.Jcamp => "JCAMP-DX",
        ImportFormat.Sdf => "NIST SDF",
        ImportFormat.Mgf => "MGF",
        ImportFormat.MassHunterLibraryXml => "MassHunter library XML",
        ImportFormat.MassHunterReferenceXml => "MassHunter Quant reference library",
        ImportFormat.AmdisCid => "AMDIS CID (no spectra)",
        _ => "",
    };

    /// <summary>
    /// Tests run in a fixed order: XML root, JCAMP, MGF, SDF, CID, then MSP/MSL. The first match
    /// wins, and the extension or file name only settles ties inside a family. A failure while
    /// opening or reading the file yields Unknown.
    /// </summary>
    public static ImportFormat Detect(string file)
    {
        byte[] head;
        try
        {
            using var fs = File.OpenRead(file);
            // Only the head of the file is examined, at most 8192 bytes, so markers that first
            // appear later in the file are not seen.
            head = new byte[8192];
            int n = fs.Read(head, 0, head.Length);
            // An empty file cannot be classified.
            if (n == 0) return ImportFormat.Unknown;
            // Unless a UTF-16 byte-order mark is present, more than four NUL bytes in the first 512
            // bytes is treated as binary content, and the file is reported as Unknown.
            bool utf16 = n >= 2 && ((head[0] == 0xFF && head[1] == 0xFE) || (head[0] == 0xFE && head[1] == 0xFF));
            if (!utf16 && head.Take(Math.Min(n, 512)).Count(b => b == 0) > 4) return ImportFormat.Unknown;
            // Shrinks the buffer to the bytes actually read, so Decode does not treat unused
            // trailing zero bytes as text.
            head = head.AsSpan(0, n).ToArray();
        }
        catch { return ImportFormat.Unknown; }
        string s = Decode(head);
        string ext = Path.GetExtension(file).ToLowerInvariant();
        string nameL = Path.GetFileName(file).ToLowerInvariant();
        // Strips a decoded byte-order mark and leading whitespace so the start-anchored tests
        // below see the first real token.
        string trim = s.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        if (trim.StartsWith('<'))
        {
            // Captures the first element name, skipping "<?" declarations and "<!" comments or
            // doctypes. The namespace prefix is then dropped, so "x:LibraryDataSet" also matches.
            var root = Regex.Match(trim, @"<(?![?!])([\w:.-]+)");
            if (root.Success && root.Groups[1].Value.Split(':').Last() == "LibraryDataSet")
            {
                // A telling file-name suffix decides the MassHunter variant before any content
                // test.
                if (nameL.EndsWith(".reflibrary.xml")) return ImportFormat.MassHunterReferenceXml;
                if (nameL.EndsWith(".mslibrary.xml")) return ImportFormat.MassHunterLibraryXml;
                // Without such a suffix, a Library element whose LibraryID is -1 marks the
                // reference variant. Only the decoded head is searched.
                return Regex.IsMatch(s, @"<Library>\s*<LibraryID>\s*-1\s*<")
                    ? ImportFormat.MassHunterReferenceXml : ImportFormat.MassHunterLibraryXml;
            }
            // Any other XML root is not a supported format.
            return ImportFormat.Unknown;
        }
        // JCAMP is recognised by a leading ##TITLE= label, or by ##JCAMP anywhere in the head, in
        // any case.
        if (Regex.IsMatch(trim, @"^##\s*TITLE\s*=", RegexOptions.IgnoreCase) || s.Contains("##JCAMP", StringComparison.OrdinalIgnoreCase))
            return ImportFormat.Jcamp;
        if (Regex.IsMatch(s, @"^BEGIN IONS\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline))
            return ImportFormat.Mgf;
        // "M  END" ends a molfile and "> <" opens an SD data item. Either one suggests SDF.
        if (s.Contains("M  END") || Regex.IsMatch(s, @"^>\s*<", RegexOptions.Multiline))
        {
            // Plain structure files carry the same markers, so they count as SDF only with a .sdf
            // extension or a mass spectral peaks field.
            if (ext != ".sdf" && !s.Contains("MASS SPECTRAL PEAKS", StringComparison.OrdinalIgnoreCase))
                return ImportFormat.Unknown;
            return ImportFormat.Sdf;
        }
        // A CID file is only reported so that Import can warn; it is never read.
        if (trim.StartsWith("|C", StringComparison.Ordinal) || (ext == ".cid" && trim.StartsWith('|')))
            return ImportFormat.AmdisCid;
        // MSP and MSL share a leading NAME: line and a Num Peaks: line. The extension picks
        // between them, and otherwise a FORM: or CASNO: line at line start selects MSL.
        if (Regex.IsMatch(trim, @"^NAME\s*:", RegexOptions.IgnoreCase)
            && Regex.IsMatch(s, @"^NUM\s*PEAKS\s*:", RegexOptions.IgnoreCase | RegexOptions.Multiline))
        {
            if (ext is ".msl" or ".csl" or ".isl") return ImportFormat.AmdisMsl;
            if (ext == ".msp") return ImportFormat.NistMsp;
            return Regex.IsMatch(s, @"^(FORM|CASNO)\s*:", RegexOptions.IgnoreCase | RegexOptions.Multiline)
                ? ImportFormat.AmdisMsl : ImportFormat.NistMsp;
        }
        return ImportFormat.Unknown;
    }

    /// <summary>
    /// Detects the format, runs the matching reader, then post-processes every compound. With
    /// condense false, compounds stay flagged for later condensing. Progress units change partway:
    /// readers report lines (permille for XML), and the final loop reports compounds.
    /// </summary>
    public static ImportResult Import(string file, bool condense = true,
        IProgress<(int done, int total)>? p = null, CancellationToken ct = default)
    {
        var fmt = Detect(file);
        // Format is stored before dispatch because ReadMassHunter reads it back to tell the
        // reference variant apart.
        var res = new ImportResult { Format = fmt };
        switch (fmt)
        {
            case ImportFormat.NistMsp:
            case ImportFormat.AmdisMsl: ReadMsp(file, res, p, ct); break;
            case ImportFormat.Jcamp: ReadJcamp(file, res, p, ct); break;
            case ImportFormat.Sdf: ReadSdf(file, res, p, ct); break;
            case ImportFormat.Mgf: ReadMgf(file, res, p, ct); break;
            case ImportFormat.MassHunterLibraryXml:
            case ImportFormat.MassHunterReferenceXml: ReadMassHunter(file, res, p, ct); break;
            case ImportFormat.AmdisCid:
                // Returns at once with a warning and no compounds.
                res.Warnings.Add("AMDIS .CID files hold only names/CAS/RI/RT without spectra; import the matching .MSL instead.");
                return res;
            default:
                res.Warnings.Add("Unrecognised file format.");
                return res;
        }

        int raw = res.Compounds.Count;
        // Readers may add compounds whose Full spectrum is empty; these are dropped and counted
        // here. For example, 10 parsed with 2 empty gives SkippedNoPeaks = 2.
        res.Compounds.RemoveAll(c => c.Full.Length == 0);
        res.SkippedNoPeaks = raw - res.Compounds.Count;
        if (res.SkippedNoPeaks > 0)
            res.Warnings.Add($"{res.SkippedNoPeaks} entries without peaks skipped.");

        for (int i = 0; i < res.Compounds.Count; i++)
        {
            // Cancellation is checked once per compound, so a cancelled import throws rather than
            // returning a partial result.
            ct.ThrowIfCancellationRequested();
            var c = res.Compounds[i];
            c.Name = Clip(c.Name.Trim());
            c.MiscInfo = Clip(c.MiscInfo.Trim());
            c.Company = Clip(c.Company.Trim());
            c.CasNumber = NormalizeCas(c.CasNumber);
            // Missing weight falls back first to the formula's nominal mass, then to the rounded
            // largest m/z. Merge sorts Full ascending, so Full[^1] holds the largest m/z, e.g.
            // 150.05 → 150.
            if (c.MolWeight <= 0) c.MolWeight = Formula.NominalMass(c.Formula);
            if (c.MolWeight <= 0 && c.Full.Length > 0) c.MolWeight = Math.Round(c.Full[^1].Mass);
            // Flag is set for every compound, whether or not it is condensed in this loop.
            c.CondensedDirty = true;
            if (condense) Pbm.Condenser.Condense(c);
            // Reports at i = 0, 64, 128 and so on, since (i & 63) is zero only on multiples of 64.
            if ((i & 63) == 0) p?.Report((i, res.Compounds.Count));
        }
        p?.Report((res.Compounds.Count, res.Compounds.Count));
        return res;
    }

    /// <summary>
    /// Truncates to MaxText characters; shorter strings are returned unchanged.
    /// </summary>
    private static string Clip(string s) => s.Length <= MaxText ? s : s[..MaxText];

    /// <summary>Recovers "nnnn[nn]-nn-n" from any CAS RN string, registry-suffixed or not.</summary>
    public static string NormalizeCas(string? cas)
    {
        // Null, empty or blank input gives an empty string.
        if (string.IsNullOrWhiteSpace(cas)) return "";
        var s = cas.Trim();
        // Text from the first "-N" onward is cut off, in either case.
        int ri = s.IndexOf("-N", StringComparison.OrdinalIgnoreCase);
        if (ri >= 0) s = s[..ri];
        // Leading 'C', 'c', ':' and space characters are removed; any other non-digit text is
        // dropped by the digit filter below.
        s = s.TrimStart('C', 'c', ':', ' ').Trim();
        // Collects every digit regardless of separators, then strips leading zeros.
        var digits = new string(s.Where(char.IsDigit).ToArray()).TrimStart('0');
        // Fewer than 3 or more than 10 significant digits cannot form a CAS RN, so the result is
        // empty.
        if (digits.Length < 3 || digits.Length > 10) return "";
        // The last digit is the check digit, the two before it form the middle group, and the rest
        // lead. For example, "0000050-00-0" gives digits "50000", which becomes "50-00-0", and
        // "64175" becomes "64-17-5".
        return string.Concat(digits[..^3], "-", digits[^3..^1], "-", digits[^1].ToString());
    }

    /// <summary>
    /// Honors UTF-16 LE/BE and UTF-8 byte-order marks. Otherwise it tries strict UTF-8, which
    /// throws on invalid bytes, and falls back to Latin-1 so legacy 8-bit files still decode.
    /// </summary>
    private static string Decode(byte[] b)
    {
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        try { return new UTF8Encoding(false, true).GetString(b); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(b); }
    }
    /// <summary>
    /// CRLF and lone CR become LF before splitting, so every reader sees the same lines whatever
    /// the platform's line endings.
    /// </summary>
    private static string[] ReadLines(string file) => Decode(File.ReadAllBytes(file)).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Parses only the text before the first space, tab, ';', '(' or '[', using invariant culture.
    /// It retries with commas turned into dots for decimal commas. For example, "1234.5 (semi-std)"
    /// gives 1234.5 and "12,5" gives 12.5. Null or blank input returns false with v = 0.
    /// </summary>
    private static bool Num(string? s, out double v)
    {
        v = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim();
        int cut = s.IndexOfAny([' ', '\t', ';', '(', '[']);
        if (cut > 0) s = s[..cut];
        return double.TryParse(s, NumberStyles.Float, Inv, out v) || double.TryParse(s.Replace(',', '.'), NumberStyles.Float, Inv, out v);
    }

    /// <summary>
    /// Newlines become spaces and empty values are skipped. Entries read "label: value", or the
    /// bare value when the label is empty, and are joined with "; ". For example, Append("ID","5")
    /// then Append("","x") gives "ID: 5; x".
    /// </summary>
    private static void Append(Compound c, string label, string val)
    {
        val = val.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (val.Length == 0) return;
        string e = label.Length == 0 ? val : label + ": " + val;
        c.MiscInfo = c.MiscInfo.Length == 0 ? e : c.MiscInfo + "; " + e;
    }

    /// <summary>
    /// Keeps positive responses (or zero too, with keepZero) at masses between 0 and 3276. Each
    /// mass goes to the nearest 0.05 by rounding mass*20: 43.02 → 860.4 → 860 → 43.00, and 43.03 →
    /// 860.6 → 861 → 43.05. Responses in a bin are summed, and the result is sorted by mass.
    /// </summary>
    public static MassResp[] Merge(IEnumerable<MassResp> peaks, bool keepZero = false)
        => peaks.Where(x => keepZero ? x.Resp >= 0 : x.Resp > 0)
            .Where(x => x.Mass > 0 && x.Mass < 3276)
            .GroupBy(x => Math.Round(x.Mass * 20.0, MidpointRounding.AwayFromZero) / 20.0)
            .Select(g => new MassResp(g.Key, g.Sum(x => x.Resp), 0))
            .OrderBy(x => x.Mass).ToArray();
    /// <summary>
    /// Separators become spaces and text inside double quotes is dropped. Tokens are then taken in
    /// pairs, and a pair that does not parse advances by one token to resync. For example, "41 12;
    /// 43 999 \"C3H7\"" adds (41,12) and (43,999) and returns 2.
    /// </summary>
    private static int ParsePeaks(string line, List<MassResp> into)
    {
        var sb = new StringBuilder(line.Length);
        bool q = false;
        foreach (char ch in line)
        {
            if (ch == '"') { q = !q; sb.Append(' '); continue; }
            if (q) continue;
            sb.Append(ch is ',' or ':' or ';' or '(' or ')' or '[' or ']' or '\t' ? ' ' : ch);
        }
        var tok = sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int n = 0;
        for (int i = 0; i + 1 < tok.Length;)
        {
            if (double.TryParse(tok[i], NumberStyles.Float, Inv, out double m)
             && double.TryParse(tok[i + 1], NumberStyles.Float, Inv, out double a))
            { into.Add(new MassResp(m, a, 0)); n++; i += 2; }
            else i++;
        }
        return n;
    }

    /// <summary>
    /// A record runs from a NAME line to a blank line. A Num Peaks line switches to peak mode,
    /// where remaining counts the peaks still expected. Blank lines inside the peak block do not
    /// end the record while peaks are outstanding.
    /// </summary>
    private static void ReadMsp(string file, ImportResult r, IProgress<(int, int)>? p, CancellationToken ct)
    {
        var lines = ReadLines(file);
        Compound? cur = null;
        var peaks = new List<MassResp>();
        int remaining = 0;
        bool inPeaks = false;
        var synonyms = new List<string>();

        // Adds the current compound even without peaks, since Import drops those later. It also
        // resets all per-record state so the next NAME starts clean.
        void Flush()
        {
            if (cur != null)
            {
                cur.Full = Merge(peaks);
                // All synonyms of a record go into MiscInfo as one " | "-joined entry.
                if (synonyms.Count > 0) Append(cur, "Synonyms", string.Join(" | ", synonyms));
                r.Compounds.Add(cur);
            }
            cur = null; peaks = []; remaining = 0; inPeaks = false; synonyms = [];
        }

        for (int ln = 0; ln < lines.Length; ln++)
        {
            // Progress and cancellation are checked every 4096 lines ((ln & 0xFFF) == 0).
            if ((ln & 0xFFF) == 0) { p?.Report((ln, lines.Length)); ct.ThrowIfCancellationRequested(); }
            var line = lines[ln].Trim();
            if (line.Length == 0)
            {
                // A blank line ends the record unless peaks are still expected.
                if (!inPeaks || remaining <= 0) Flush();
                continue;
            }
            int colon = line.IndexOf(':');
            // The tag is the uppercased text before the first colon. It is empty when there is no
            // colon or the colon is the first character.
            string tag = colon > 0 ? line[..colon].Trim().ToUpperInvariant() : "";
            if (inPeaks)
            {
                // In peak mode, a line counts as peak data if it starts with a digit, '(' or '.',
                // or while peaks are still expected. A NAME line starts a new record even if the
                // count is not reached. Any other line leaves peak mode and is handled as a
                // header.
                bool isPeak = char.IsDigit(line[0]) || line[0] == '(' || line[0] == '.';
                if (tag == "NAME") { Flush(); /* fall through to header handling */ }
                else if (isPeak || remaining > 0) { remaining -= ParsePeaks(line, peaks); continue; }
                else inPeaks = false;
            }
            // Outside peak mode, lines without a tag are ignored.
            if (colon <= 0) continue;
            string val = line[(colon + 1)..].Trim();
            if (tag == "NAME") { Flush(); cur = new Compound { Name = val }; continue; }
            // Spaces and underscores are removed before matching, so "Num Peaks" and "NUM_PEAKS"
            // both become NUMPEAKS.
            switch (tag.Replace(" ", "").Replace("_", ""))
            {
                case "FORMULA" or "MOLFORM" or "FORM":
                    if (cur != null) cur.Formula = val.Replace(" ", ""); break;
                case "MW" or "NOMINALMASS" or "MOLWEIGHT":
                    if (cur != null && Num(val, out double mw)) cur.MolWeight = mw; break;
                case "EXACTMASS":
                    // Exact mass only fills an empty weight, rounded. A later MW line still
                    // overwrites it, but a later exact mass never replaces an MW.
                    if (cur != null && cur.MolWeight <= 0 && Num(val, out double em)) cur.MolWeight = Math.Round(em);
                    break;
                case "CAS#" or "CAS" or "CASNO":
                    if (cur != null)
                    {
                        // Only the first token is the CAS number, and text after the first ';'
                        // goes to MiscInfo. For example, "64-17-5; NIST#: 12345" sets "64-17-5"
                        // and appends "NIST#: 12345".
                        cur.CasNumber = val.Split([' ', ';', ','], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                        string comment = val.Contains(';') ? val[(val.IndexOf(';') + 1)..].Trim() : "";
                        if (comment.Length > 0) Append(cur, "", comment);
                    }
                    break;
                case "DBNO" or "ID" or "DB#" or "NIST#" or "NISTNO":
                    // The label is the uppercased original tag with its spaces, e.g. "NIST#".
                    if (cur != null) Append(cur, tag, val); break;
                case "COMMENT" or "COMMENTS":
                    // Only the part of a comment before the first '|' is kept.
                    if (cur != null) Append(cur, "", val.Split('|')[0]); break;
                case "SYNONYM" or "SYNON" or "SYNONYMS":
                    if (cur != null && !val.StartsWith("$:") && !val.StartsWith("$$")) synonyms.Add(val); break;
                case "LIBRARY" or "CONTRIBUTOR" or "SOURCE":
                    // The first LIBRARY, CONTRIBUTOR or SOURCE value becomes Company; later ones
                    // are appended to MiscInfo under their tag.
                    if (cur != null) { if (cur.Company.Length == 0) cur.Company = val; else Append(cur, tag, val); } break;
                case "RI" or "SEMISTDNP" or "KOVATS" or "RETINDEX" or "RETENTIONINDEX":
                    if (cur != null && Num(val, out double ri)) cur.RetentionIndex = ri; break;
                case "RETTIME" or "RT" or "RETENTIONTIME":
                    if (cur != null && Num(val, out double rt)) cur.RetentionTime = rt; break;
                case "IONMODE" or "PRECURSORMZ" or "SMILES" or "INCHIKEY" or "INSTRUMENTTYPE"
                    or "PRECURSORTYPE" or "COLLISIONENERGY" or "SPECTRUMTYPE":
                    if (cur != null) Append(cur, tag, val); break;
                case "NUMPEAK" or "NUMPEAKS":
                    if (cur != null)
                    {
                        // A non-numeric count leaves remaining at 0, so peak mode then lasts only
                        // while lines look like peaks.
                        remaining = Num(val, out double np) ? (int)np : 0;
                        inPeaks = true;
                    }
                    break;
            }
        }
        // The last record is flushed in case the file does not end with a blank line.
        Flush();
        p?.Report((lines.Length, lines.Length));
    }

    /// <summary>
    /// Blocks open at TITLE and close at END. The blocks counter tracks nesting, so linked
    /// multi-block files group correctly. A DATATYPE without MASS or LINK marks the block as
    /// non-MS, and its compound is discarded. A compound is flushed when a new TITLE or an END
    /// arrives after peaks were read, or when the outermost END closes.
    /// </summary>
    private static void ReadJcamp(string file, ImportResult r, IProgress<(int, int)>? p, CancellationToken ct)
    {
        var lines = ReadLines(file);
        Compound? cur = null;
        var peaks = new List<MassResp>();
        bool data = false;
        int blocks = 0;
        bool isMs = true;

        void Flush()
        {
            // Flush resets isMs, so each block is judged by its own DATATYPE.
            if (cur != null && isMs) { cur.Full = Merge(peaks); r.Compounds.Add(cur); }
            cur = null; peaks = []; data = false; isMs = true;
        }

        string block = "";
        for (int ln = 0; ln < lines.Length; ln++)
        {
            if ((ln & 0xFFF) == 0) { p?.Report((ln, lines.Length)); ct.ThrowIfCancellationRequested(); }
            var raw = lines[ln];
            // Text from "$$" onward is a JCAMP comment and is removed before trimming.
            int cc = raw.IndexOf("$$", StringComparison.Ordinal);
            var line = (cc >= 0 ? raw[..cc] : raw).Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith("##"))
            {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                // Labels drop spaces and the characters - / \ _, are uppercased, and lose a
                // leading '.' or '$'. For example, "##$RETENTION INDEX" becomes RETENTIONINDEX and
                // "##CAS REGISTRY NO" becomes CASREGISTRYNO.
                string lab = new string(line.Substring(2, eq - 2).Where(ch => !" -/\\_".Contains(ch)).ToArray())
                    .ToUpperInvariant().TrimStart('.', '$');
                string val = line[(eq + 1)..].Trim();
                // Every label line ends peak-data mode and records the current block for
                // continuation lines.
                block = lab; data = false;
                switch (lab)
                {
                    case "TITLE":
                        blocks++;
                        // A new TITLE flushes a compound only once it has peaks. Otherwise the
                        // same compound continues and keeps its first title, so an outer link
                        // title names the spectrum read in an inner block.
                        if (cur != null && peaks.Count > 0) Flush();
                        cur ??= new Compound();
                        if (cur.Name.Length == 0) cur.Name = val;
                        break;
                    case "END":
                        if (cur != null && peaks.Count > 0) Flush();
                        // Depth never goes below zero, so a stray END cannot unbalance later
                        // blocks.
                        blocks = Math.Max(0, blocks - 1);
                        if (blocks == 0) Flush();
                        break;
                    case "DATATYPE": isMs = val.Contains("MASS", StringComparison.OrdinalIgnoreCase)
                                         || val.Contains("LINK", StringComparison.OrdinalIgnoreCase); break;
                    case "NAMES" or "CASNAME":
                        // A non-empty CASNAME replaces the name; NAMES values, and CASNAME when
                        // empty, are appended as synonyms.
                        if (cur != null) { if (lab == "CASNAME" && val.Length > 0) cur.Name = val; else Append(cur, "Synonyms", val); }
                        break;
                    case "MOLFORM": if (cur != null) cur.Formula = val.Replace(" ", ""); break;
                    case "CASNO" or "CASREGISTRYNO":
                        if (cur != null) cur.CasNumber = val; break;
                    case "OWNER" or "SAMPLEDESCRIPTION" or "ORIGIN":
                        if (cur != null)
                        { if (lab == "ORIGIN" && cur.Company.Length == 0) cur.Company = val; else if (lab != "OWNER") Append(cur, "", val); }
                        break;
                    case "MW": if (cur != null && Num(val, out double mw)) cur.MolWeight = mw; break;
                    // Melting and boiling points at or below -300 are ignored.
                    case "MP": if (cur != null && Num(val, out double mp) && mp > -300) cur.MeltingPoint = mp; break;
                    case "BP": if (cur != null && Num(val, out double bp) && bp > -300) cur.BoilingPoint = bp; break;
                    case "RI" or "LIBRARYRI" or "RETENTIONINDEX":
                        if (cur != null && Num(val, out double ri)) cur.RetentionIndex = ri; break;
                    case "RETENTIONTIME" or "RT" or "LIBRARYRT":
                        if (cur != null && Num(val, out double rt)) cur.RetentionTime = rt; break;
                    case "LIBRARYUI": if (cur != null && Num(val, out double u)) cur.UserIndex = u; break;
                    case "PRECURSORTYPE" or "PRECURSORMZ" or "COLLISIONENERGY" or "IONIZATION" or "INSTRUMENT":
                        // The label is the original text between "##" and "=", with a leading '$'
                        // or '.' removed, rather than the normalised form.
                        if (cur != null) Append(cur, line.Substring(2, eq - 2).Trim().TrimStart('$', '.'), val);
                        break;
                    case "XYPOINTS" or "XYDATA" or "PEAKTABLE":
                        // Only XY-style values, or an empty value, enable reading; other data
                        // forms are skipped with a warning.
                        data = val.Contains("XY", StringComparison.OrdinalIgnoreCase) || val.Length == 0;
                        if (!data) r.Warnings.Add($"Compressed JCAMP data ({val}) in '{cur?.Name}' is not supported.");
                        break;
                    default: break;
                }
            }
            else if (data) { if (cur != null) ParsePeaks(line, peaks); }
            else if (cur != null && block == "NAMES") Append(cur, "", line);
        }
        // Handles a file that ends without a closing END.
        Flush();
        p?.Report((lines.Length, lines.Length));
    }

    /// <summary>
    /// Each record is a molfile block followed by "&gt; &lt;FIELD&gt;" data items and ends at
    /// "$$$$". The molfile's first line becomes the name, and the rest up to "M  END" is skipped.
    /// Value lines belong to the last field header until a blank line.
    /// </summary>
    private static void ReadSdf(string file, ImportResult r, IProgress<(int, int)>? p, CancellationToken ct)
    {
        var lines = ReadLines(file);
        Compound? cur = null;
        var peaks = new List<MassResp>();
        string? field = null;
        bool head = true;
        int lineInHead = 0;

        for (int ln = 0; ln < lines.Length; ln++)
        {
            if ((ln & 0xFFF) == 0) { p?.Report((ln, lines.Length)); ct.ThrowIfCancellationRequested(); }
            var line = lines[ln].TrimEnd();
            // A compound is created at the first line of each record, including the file's very
            // first line.
            if (cur == null) { cur = new Compound(); head = true; lineInHead = 0; peaks = []; }
            if (line.StartsWith("$$$$"))
            {
                cur.Full = Merge(peaks);
                r.Compounds.Add(cur);
                cur = null; field = null;
                continue;
            }
            if (head)
            {
                // The first head line names the compound; a NAME data field overrides it later.
                if (lineInHead++ == 0) cur.Name = line.Trim();
                if (line.StartsWith("M  END")) head = false;
                continue;
            }
            if (line.StartsWith('>'))
            {
                int lt = line.IndexOf('<'), gt = line.LastIndexOf('>');
                // The field name lies between the first '<' and the last '>', uppercased. A
                // malformed header gives null, so its values are skipped.
                field = lt >= 0 && gt > lt ? line[(lt + 1)..gt].Trim().ToUpperInvariant() : null;
                continue;
            }
            // A blank line closes the current field.
            if (field == null || line.Length == 0) { if (line.Length == 0) field = null; continue; }
            string val = line.Trim();
            switch (field)
            {
                // Only the first line of a NAME field is used; the placeholder "_" makes following
                // lines fall through unmatched.
                case "NAME": cur.Name = val; field = "_"; break;
                case "SYNONYMS" or "SYNONYM": Append(cur, "Synonym", val); break;
                case "FORMULA": cur.Formula = val.Replace(" ", ""); break;
                case "MW" or "NOMINAL MASS" or "MOLWEIGHT": if (Num(val, out double mw)) cur.MolWeight = mw; break;
                case "CASNO" or "CAS" or "CAS NUMBER": cur.CasNumber = val; break;
                case "RI" or "RETENTION INDEX":
                    // Uses the first token that parses as a number. For example, "approx 1234"
                    // gives 1234, while "approx" alone sets nothing.
                    if (Num(val.Split(' ').FirstOrDefault(x => Num(x, out _)) ?? val, out double ri)) cur.RetentionIndex = ri; break;
                case "RT" or "RETENTION TIME": if (Num(val, out double rt)) cur.RetentionTime = rt; break;
                case "COMMENTS" or "COMMENT": Append(cur, "", val); break;
                case "CONTRIBUTOR" or "SOURCE":
                    if (cur.Company.Length == 0) cur.Company = val; break;
                // Each line of a peaks field is parsed on its own, so pairs may be split across
                // many lines.
                case "PEAKS" or "MASS SPECTRAL PEAKS" or "MASS SPECTRUM": ParsePeaks(val, peaks); break;
            }
        }
        // A final record without "$$$$" is kept if it has peaks or a name. A trailing empty line
        // after the last "$$$$" creates a compound with an empty name, which is not added.
        if (cur != null && (peaks.Count > 0 || cur.Name.Length > 0)) { cur.Full = Merge(peaks); r.Compounds.Add(cur); }
        p?.Report((lines.Length, lines.Length));
    }

    /// <summary>
    /// Spectra sit between BEGIN IONS and END IONS. Inside them, key=value lines set fields and all
    /// other lines are read as peaks. Lines outside a block are ignored, and lines starting with !,
    /// #, ; or / are skipped.
    /// </summary>
    private static void ReadMgf(string file, ImportResult r, IProgress<(int, int)>? p, CancellationToken ct)
    {
        var lines = ReadLines(file);
        Compound? cur = null;
        var peaks = new List<MassResp>();
        for (int ln = 0; ln < lines.Length; ln++)
        {
            if ((ln & 0xFFF) == 0) { p?.Report((ln, lines.Length)); ct.ThrowIfCancellationRequested(); }
            var line = lines[ln].Trim();
            if (line.Length == 0 || line[0] is '!' or '#' or ';' or '/') continue;
            if (line.Equals("BEGIN IONS", StringComparison.OrdinalIgnoreCase)) { cur = new Compound(); peaks = []; continue; }
            if (line.Equals("END IONS", StringComparison.OrdinalIgnoreCase))
            {
                // An unnamed spectrum gets "Spectrum N", where N is its 1-based position among the
                // compounds read so far.
                if (cur != null) { cur.Full = Merge(peaks); if (cur.Name.Length == 0) cur.Name = $"Spectrum {r.Compounds.Count + 1}"; r.Compounds.Add(cur); }
                cur = null; continue;
            }
            if (cur == null) continue;
            int eq = line.IndexOf('=');
            // A line starting with a digit is never a key, so peak lines containing '=' still
            // parse as peaks.
            if (eq > 0 && !char.IsDigit(line[0]))
            {
                string key = line[..eq].Trim().ToUpperInvariant();
                string val = line[(eq + 1)..].Trim();
                switch (key)
                {
                    // TITLE only names a spectrum that has no name yet, while NAME and
                    // COMPOUND_NAME always overwrite, so they win in either order.
                    case "TITLE": case "NAME": case "COMPOUND_NAME": if (cur.Name.Length == 0 || key != "TITLE") cur.Name = val; break;
                    case "FORMULA": cur.Formula = val; break;
                    case "CASNO" or "CAS": cur.CasNumber = val; break;
                    // Seconds are converted to minutes: 754.2 s gives 12.57 min.
                    case "RTINSECONDS": if (Num(val, out double s)) cur.RetentionTime = s / 60.0; break;
                    case "RTINMINUTES" or "RT": if (Num(val, out double t)) cur.RetentionTime = t; break;
                    case "RI" or "RETENTIONINDEX": if (Num(val, out double ri)) cur.RetentionIndex = ri; break;
                    // Rounded to a whole number; the last of MW or EXACTMASS wins.
                    case "MW" or "EXACTMASS": if (Num(val, out double mw)) cur.MolWeight = Math.Round(mw); break;
                    case "PEPMASS" or "IONMODE" or "PRECURSORMZ" or "CHARGE" or "SMILES" or "INCHIKEY" or "SPECTRUMID":
                        Append(cur, key, val); break;
                }
                continue;
            }
            ParsePeaks(line, peaks);
        }
        p?.Report((lines.Length, lines.Length));
    }

    /// <summary>
    /// Each 8 bytes of the decoded base64 become one double in the machine's byte order, and
    /// trailing bytes short of 8 are ignored. Invalid base64 throws FormatException, which the
    /// caller catches.
    /// </summary>
    private static double[] B64Doubles(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return [];
        var b = Convert.FromBase64String(s.Trim());
        var d = new double[b.Length / 8];
        for (int i = 0; i < d.Length; i++) d[i] = BitConverter.ToDouble(b, i * 8);
        return d;
    }

    /// <summary>
    /// Holds one Spectrum element until all compounds are read, because spectra are joined to
    /// compounds by CompoundID afterwards.
    /// </summary>
    private sealed class MhSpectrum
    {
        public int CompoundId, SpectrumId;
        public double[] Mz = [], Ab = [];
        public double SelectedMz, CollisionEnergy, AcqRt;
        public string ScanType = "", Polarity = "", Ionization = "", Instrument = "";
    }

    /// <summary>
    /// Streams the root's depth-1 elements one at a time and flattens each one's child elements
    /// into a case-insensitive dictionary, where a repeated child name keeps the last value. A
    /// Library element sets the accurate-mass flag, Compound elements are kept in first-seen order
    /// by ID, and Spectrum elements are collected. After reading, spectra are joined to their
    /// compounds to build entries.
    /// </summary>
    private static void ReadMassHunter(string file, ImportResult r, IProgress<(int, int)>? p, CancellationToken ct)
    {
        bool reference = r.Format == ImportFormat.MassHunterReferenceXml;
        var comps = new Dictionary<int, Compound>();
        var order = new List<int>();
        var specs = new List<MhSpectrum>();

        using var fs = File.OpenRead(file);
        // DTDs are ignored and invalid characters are not checked, so files with stray control
        // characters still load.
        var settings = new XmlReaderSettings { CheckCharacters = false, IgnoreWhitespace = true, IgnoreComments = true, DtdProcessing = DtdProcessing.Ignore };
        using var xr = XmlReader.Create(fs, settings);
        int k = 0;
        bool accurate = false;
        xr.MoveToContent();
        while (!xr.EOF)
        {
            // XNode.ReadFrom moves the reader past the element, so Read is called only for nodes
            // that are not consumed.
            if (xr.NodeType != XmlNodeType.Element || xr.Depth != 1) { xr.Read(); continue; }
            // Every 256 elements, progress is reported as permille of the file position.
            if ((++k & 0xFF) == 0) { p?.Report(((int)(fs.Position * 1000 / Math.Max(1, fs.Length)), 1000)); ct.ThrowIfCancellationRequested(); }
            var el = (XElement)XNode.ReadFrom(xr);
            string name = el.Name.LocalName;
            var f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var child in el.Elements()) f[child.Name.LocalName] = child.Value;

            switch (name)
            {
                case "Library":
                    accurate = f.TryGetValue("AccurateMass", out var am) && am.Equals("true", StringComparison.OrdinalIgnoreCase);
                    break;
                case "Compound":
                {
                    // A missing or unparseable CompoundID falls back to the current count. A
                    // repeated ID replaces the earlier compound but keeps its original position.
                    int cid = f.TryGetValue("CompoundID", out var cidS) && int.TryParse(cidS, out int c) ? c : comps.Count;
                    var c0 = new Compound
                    {
                        Name = f.GetValueOrDefault("CompoundName", ""),
                        Formula = f.GetValueOrDefault("Formula", "").Trim(),
                        CasNumber = f.GetValueOrDefault("CASNumber", "")
                    };
                    // MolecularWeight is preferred; otherwise the monoisotopic mass is rounded.
                    if (Num(f.GetValueOrDefault("MolecularWeight"), out double mw)) c0.MolWeight = mw;
                    else if (Num(f.GetValueOrDefault("MonoisotopicMass"), out double mono)) c0.MolWeight = Math.Round(mono);
                    // Retention index and time are taken only when positive.
                    if (Num(f.GetValueOrDefault("RetentionIndex"), out double ri) && ri > 0) c0.RetentionIndex = ri;
                    if (Num(f.GetValueOrDefault("RetentionTimeRTL"), out double rt) && rt > 0) c0.RetentionTime = rt;
                    if (Num(f.GetValueOrDefault("BoilingPoint"), out double bp) && bp > -300) c0.BoilingPoint = bp;
                    if (Num(f.GetValueOrDefault("MeltingPoint"), out double mp) && mp > -300) c0.MeltingPoint = mp;
                    Append(c0, "", f.GetValueOrDefault("Description", ""));
                    string alt = f.GetValueOrDefault("AlternateNames", "");
                    if (alt.Length > 0) Append(c0, "Synonyms", alt.Replace("\r", "").Replace('\n', '|'));
                    Append(c0, "", f.GetValueOrDefault("UserDefined", ""));
                    if (!comps.ContainsKey(cid)) order.Add(cid);
                    comps[cid] = c0;
                    break;
                }
                case "Spectrum":
                {
                    var s = new MhSpectrum
                    {
                        CompoundId = int.TryParse(f.GetValueOrDefault("CompoundID"), out int ci) ? ci : -1,
                        SpectrumId = int.TryParse(f.GetValueOrDefault("SpectrumID"), out int si) ? si : 0,
                        ScanType = f.GetValueOrDefault("ScanType", ""),
                        Polarity = f.GetValueOrDefault("IonPolarity", ""),
                        Ionization = f.GetValueOrDefault("IonizationType", ""),
                        Instrument = f.GetValueOrDefault("InstrumentType", "")
                    };
                    try { s.Mz = B64Doubles(f.GetValueOrDefault("MzValues", "")); s.Ab = B64Doubles(f.GetValueOrDefault("AbundanceValues", "")); }
                    catch (FormatException) { r.Warnings.Add($"Bad spectrum data for compound {s.CompoundId}."); }
                    if (Num(f.GetValueOrDefault("SelectedMZ"), out double selMz)) s.SelectedMz = selMz;
                    if (Num(f.GetValueOrDefault("CollisionEnergy"), out double ce)) s.CollisionEnergy = ce;
                    if (Num(f.GetValueOrDefault("AcqRetentionTime"), out double art)) s.AcqRt = art;
                    specs.Add(s);
                    break;
                }
            }
        }

        if (accurate)
            r.Warnings.Add("Accurate-mass library: m/z values are kept at 0.05 u resolution in FULL.D; condensed spectra are nominal.");

        // Spectra whose CompoundID matches no compound, including the -1 fallback, are never used.
        var bySpec = specs.ToLookup(s => s.CompoundId);
        foreach (int cid in order)
        {
            ct.ThrowIfCancellationRequested();
            var c = comps[cid];
            var ss = bySpec[cid].OrderBy(s => s.SpectrumId).ToList();
            // A compound without spectra is added with an empty spectrum, which Import later
            // drops.
            if (ss.Count == 0) { r.Compounds.Add(c); continue; }

            // SIM-only compounds become one entry; every scan spectrum becomes an entry of its own.
            var groups = new List<List<MhSpectrum>>();
            var sim = ss.Where(s => s.ScanType.Equals("SelectedIon", StringComparison.OrdinalIgnoreCase)).ToList();
            var scan = ss.Except(sim).ToList();
            // When SIM and scan spectra are mixed, SIM spectra get no entry of their own, and
            // their ions are noted on the first entry.
            if (sim.Count > 0 && scan.Count == 0)
                groups.Add(sim);
            foreach (var s in scan) groups.Add([s]);

            // With a single group, the parsed compound is used directly and no copy is made.
            var baseC = groups.Count > 1 ? c.Clone() : c;
            for (int g = 0; g < groups.Count; g++)
            {
                // The first entry reuses the parsed compound; later entries start from a Clone of
                // it taken before any entry was filled.
                var c2 = g == 0 ? c : baseC.Clone();
                var pk = new List<MassResp>();
                foreach (var s in groups[g])
                    for (int i = 0; i < Math.Min(s.Mz.Length, s.Ab.Length); i++)
                        pk.Add(new MassResp(s.Mz[i], s.Ab[i], 0));
                // A multi-spectrum SIM group gets the mean per bin: summed responses divided by
                // the spectrum count, so a spectrum lacking a bin counts as zero. For example, 100
                // and 50 give 75, and 100 in only one of two spectra gives 50. A single spectrum
                // keeps zero-abundance peaks.
                c2.Full = groups[g].Count > 1
                    ? Merge(pk).Select(x => { x.Resp /= groups[g].Count; return x; }).ToArray()
                    : Merge(pk, keepZero: true);
                var first = groups[g][0];
                // Acquisition time from the first spectrum fills a missing retention time.
                if (c2.RetentionTime <= 0 && first.AcqRt > 0) c2.RetentionTime = first.AcqRt;
                if (sim.Count > 0 && g == 0)
                    Append(c2, "SIM ions", string.Join(" ", sim.Select(s => s.SelectedMz).Where(m => m > 0).Distinct().Select(m => m.ToString("0.##", Inv))));
                // For scan types other than Scan and SelectedIon, the type, precursor m/z and
                // collision energy are recorded.
                if (first.ScanType.Length > 0 && !first.ScanType.Equals("Scan", StringComparison.OrdinalIgnoreCase)
                    && !first.ScanType.Equals("SelectedIon", StringComparison.OrdinalIgnoreCase))
                {
                    Append(c2, "Scan", first.ScanType);
                    if (first.SelectedMz > 0) Append(c2, "Precursor", first.SelectedMz.ToString("0.####", Inv));
                    if (first.CollisionEnergy > 0) Append(c2, "CE", first.CollisionEnergy.ToString("0.#", Inv));
                }
                if (first.Polarity.Equals("Negative", StringComparison.OrdinalIgnoreCase)) Append(c2, "", "Negative");
                // Second and later entries get a suffix " [2]", " [3]" and so on, keeping names
                // apart.
                if (groups.Count > 1 && g > 0) c2.Name += $" [{g + 1}]";
                // Entries from the reference variant that have no Company get a fixed label.
                if (reference && c2.Company.Length == 0) c2.Company = "MassHunter Quant reference";
                r.Compounds.Add(c2);
            }
        }
        // The final report uses the same permille units as the reports during reading.
        p?.Report((1000, 1000));
    }
}
