/*
 * Reads and writes compound spectral libraries as text: MSL and MSP, a two-line CID listing,
 * JCAMP-DX, and MassHunter library XML with base64 spectra. Every exporter walks its list through
 * Each, which runs one per-compound writer and reports progress, and takes the written retention
 * value from Ri. The two importers parse line by line into a current Compound and collect its peak
 * pairs. At each record boundary, Flush stores those peaks through Merge, marks the condensed
 * spectrum dirty and adds the compound to the result. ImportMsp strips the index suffix that the
 * MSL and CID writers append to CAS numbers.
 */
using System.Globalization;
using System.Text;

namespace LibraryEditor2.Core;

public static class LibraryIO
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Picks which stored property is written as the retention index; any source not listed falls
    /// back to the retention time.
    /// </summary>
    static double Ri(Compound c, RetentionIndexSource s) => s switch { RetentionIndexSource.UserIndex => c.UserIndex, RetentionIndexSource.RetentionIndex => c.RetentionIndex, RetentionIndexSource.BoilingPoint => c.BoilingPoint, RetentionIndexSource.MeltingPoint => c.MeltingPoint, _ => c.RetentionTime };
    /// <summary>
    /// Turns CR and LF into spaces and cuts to 120 characters, so a multi-line name or comment
    /// cannot break the one-field-per-line layout.
    /// </summary>
    static string OneLine(string s, int max = 120) { s = s.Replace('\r', ' ').Replace('\n', ' '); return s.Length > max ? s[..max] : s; }
    static void Each(IList<Compound> list, IProgress<(int, int)>? p, Action<int, Compound> a)
    {
        // Progress is reported at items 0, 64, 128 and so on, and once more with the full count
        // when the loop ends, so a listener always sees completion, even for an empty list.
        for (int i = 0; i < list.Count; i++) { a(i, list[i]); if ((i & 63) == 0) p?.Report((i, list.Count)); }
        p?.Report((list.Count, list.Count));
    }

    // ---- NIST MSP ---------------------------------------------------------
    static string Peaks(Compound c, out int n)
    {
        // Builds the peak block shared by the MSL and MSP writers and returns the number of peaks
        // written through n, which the caller prints as NUM PEAKS.
        var sb = new StringBuilder(); int col = 0; n = 0;
        // Only normalized peaks with a response of at least 10 are kept, and each is written as
        // response / 10 with no decimals; a response of 999 prints as 100.
        foreach (var p in c.Normalized().Where(p => p.Resp >= 10))
        {
            // Starts a new CRLF-separated line after every fifth pair, so 12 peaks take three
            // lines holding 5, 5 and 2 pairs.
            if (++col > 5) { sb.Append("\r\n"); col = 1; }
            n++; sb.Append(string.Format(Inv, "({0,3:0} {1,4:0}) ", p.Mass, p.Resp / 10.0));
        }
        return sb.ToString();
    }

    public static void ExportMsl(string file, IList<Compound> list, RetentionIndexSource ri, IProgress<(int, int)>? p = null)
    {
        // Latin-1 output cannot hold characters above U+00FF, so the encoder replaces them with
        // "?".
        using var w = new StreamWriter(file, false, Encoding.Latin1);
        Each(list, p, (i, c) =>
        {
            w.WriteLine("NAME: " + OneLine(c.Name));
            w.WriteLine("COMMENTS: " + OneLine(c.MiscInfo));
            w.WriteLine("FORM: " + c.Formula);
            // Appends "-N" and the one-based, six-digit record number to the CAS number, so the
            // third compound with CAS 64-17-5 becomes "64-17-5-N000003"; ImportMsp cuts the suffix
            // off again.
            w.WriteLine($"CASNO: {c.CasNumber}-N{i + 1:000000}");
            w.WriteLine("RI: " + Ri(c, ri).ToString("0", Inv));
            // RT, RC, RF and RSN are written as empty fields.
            w.WriteLine("RT:");
            w.WriteLine("RC:");
            w.WriteLine("RF:");
            w.WriteLine("RSN:");
            var list = Peaks(c, out int n);
            w.WriteLine("NUM PEAKS: " + n);
            w.WriteLine(list);
            w.WriteLine();
        });
    }

    public static void ExportMsp(string file, IList<Compound> list, RetentionIndexSource ri, IProgress<(int, int)>? p = null)
    {
        using var w = new StreamWriter(file, false, Encoding.Latin1);
        Each(list, p, (i, c) =>
        {
            w.WriteLine("NAME: " + OneLine(c.Name));
            w.WriteLine("COMMENTS: " + OneLine(c.MiscInfo));
            w.WriteLine("FORMULA: " + c.Formula);
            // MW is written with one decimal from the stored value and is not recomputed from the
            // formula.
            w.WriteLine("MW: " + c.MolWeight.ToString("0.0", Inv));
            w.WriteLine("CAS: " + c.CasNumber);
            w.WriteLine($"DB: {i + 1:000000}");
            w.WriteLine("RI: " + Ri(c, ri).ToString("0", Inv));
            var list = Peaks(c, out int n);
            w.WriteLine("NUM PEAKS: " + n);
            w.WriteLine(list);
            w.WriteLine();
        });
    }

    public static void ExportCid(string file, IList<Compound> list, RetentionIndexSource ri, IProgress<(int, int)>? p = null)
    {
        using var w = new StreamWriter(file, false, Encoding.Latin1);
        // Each compound takes two lines: a header that joins the CAS number, the same "-N" record
        // suffix used for MSL and the retention value with six decimals, then the single-line
        // name.
        Each(list, p, (i, c) => { w.WriteLine($"|C{c.CasNumber}-N{i + 1:000000} |RI{Ri(c, ri).ToString("0.000000", Inv)}"); w.WriteLine(OneLine(c.Name)); });
    }

    public static void ExportJcamp(string file, IList<Compound> list, RetentionIndexSource ri, IProgress<(int, int)>? p = null)
    {
        using var w = new StreamWriter(file, false, Encoding.Latin1);
        Each(list, p, (i, c) =>
        {
            // Name and description are written as they are, without OneLine, unlike in the MSP and
            // MSL writers.
            w.WriteLine("##TITLE=" + c.Name);
            w.WriteLine("##JCAMPDX=Revision 4.10");
            w.WriteLine("##DATA TYPE=MASS SPECTRUM");
            w.WriteLine("##SAMPLE DESCRIPTION=" + c.MiscInfo);
            w.WriteLine("##ORIGIN=" + c.Company);
            w.WriteLine("##CAS NAME=" + c.Name);
            w.WriteLine("##MOLFORM=" + c.Formula);
            w.WriteLine("##CAS REGISTRY NO=" + c.CasNumber);
            // ##LE holds the zero-based position in the list, while the MSL and MSP writers number
            // records from one.
            w.WriteLine("##LE=" + i);
            w.WriteLine("##MP=" + c.MeltingPoint.ToString("0.0", Inv));
            w.WriteLine("##BP=" + c.BoilingPoint.ToString("0.0", Inv));
            w.WriteLine("##MW=" + c.MolWeight.ToString("0.0", Inv));
            w.WriteLine("##Library_RI=" + Ri(c, ri).ToString("0", Inv));
            w.WriteLine("##Library_RT=" + c.RetentionTime.ToString("0.00", Inv));
            w.WriteLine("##Library_UI=" + c.UserIndex.ToString("0.0000", Inv));
            // The whole Full spectrum is written here, one "mass response" pair per line, with
            // none of the filtering or scaling used in the MSP peak block.
            w.WriteLine("##NPOINTS=" + c.Full.Length);
            w.WriteLine("##XYDATA=(XY..XY)");
            foreach (var q in c.Full) w.WriteLine(q.Mass.ToString("0.0", Inv) + " " + q.Resp.ToString("0", Inv));
            w.WriteLine("##END=");
        });
    }

    // ---- MassHunter Quantitative Compound Library (XML + base64 spectra) ---
    static string Xml(string s)
    {
        var sb = new StringBuilder();
        // Escapes the five XML special characters, turns en and em dashes into a plain hyphen and
        // writes every character at or above 160 as a decimal character reference, so the output
        // stays ASCII.
        foreach (char c in s)
            sb.Append(c switch { '&' => "&amp;", '<' => "&lt;", '>' => "&gt;", '"' => "&quot;", '\'' => "&apos;", '–' or '—' => "-", _ => c >= 160 ? $"&#{(int)c};" : c.ToString() });
        return sb.ToString();
    }

    /// <summary>
    /// Each value becomes eight bytes from BitConverter in the machine's byte order; the arrays are
    /// joined and base64-encoded, so two peaks give 16 bytes and 24 characters.
    /// </summary>
    static string B64(IEnumerable<double> v) => Convert.ToBase64String(v.SelectMany(BitConverter.GetBytes).ToArray());

    public static void ExportMassHunterXml(string file, IList<Compound> list, RetentionIndexSource ri,
        IProgress<(int, int)>? p = null) => ExportMassHunter(file, list, ri, p, false);

    public static void ExportMassHunterReference(string file, IList<Compound> list, RetentionIndexSource ri,
        IProgress<(int, int)>? p = null) => ExportMassHunter(file, list, ri, p, true);

    /// <summary>
    /// The default "R" format prints the shortest text that parses back to the same double.
    /// </summary>
    static string D(double v, string f = "R") => v.ToString(f, Inv);

    public static void ExportMassHunter(string file, IList<Compound> list, RetentionIndexSource ri,
        IProgress<(int, int)>? p, bool reference, string? source = null)
    {
        // A reference library gets LibraryID -1 and a normal one gets 1; every Compound and
        // Spectrum element repeats this ID.
        string id = reference ? "-1" : "1";
        // A single timestamp with the UTC offset is taken once and used for every creation and
        // edit time in the file.
        string now = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz", Inv);
        string name = Path.GetFileName(file);
        // The library name is the file name with a trailing ".xml" removed, matched in any case.
        if (name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        // UTF-8 is written without a byte-order mark, and NewLine is set to CRLF to match the
        // "\r\n" appended by hand inside each record.
        using var w = new StreamWriter(file, false, new UTF8Encoding(false)) { NewLine = "\r\n" };
        w.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        w.WriteLine("<LibraryDataSet SchemaVersion=\"2\" xmlns=\"Quantitation.LibraryDatabase\">");
        w.WriteLine("  <Library>");
        w.WriteLine("    <LibraryID>" + id + "</LibraryID>");
        w.WriteLine("    <AccurateMass>false</AccurateMass>");
        w.WriteLine("    <CreationDateTime>" + now + "</CreationDateTime>");
        w.WriteLine("    <LastEditDateTime>" + now + "</LastEditDateTime>");
        w.WriteLine("    <LibraryName>" + Xml(name) + "</LibraryName>");
        if (!string.IsNullOrEmpty(source)) w.WriteLine("    <LibrarySource>" + Xml(source) + "</LibrarySource>");
        w.WriteLine("  </Library>");
        // One builder is reused for every compound; it is cleared at the start of each record and
        // written out whole at the end.
        var sb = new StringBuilder();
        Each(list, p, (i, c) =>
        {
            sb.Clear();
            var pk = c.Full;
            sb.Append("  <Compound>\r\n");
            sb.Append($"    <LibraryID>{id}</LibraryID>\r\n");
            // CompoundID and SpectrumID are both the zero-based list position, which links each
            // spectrum to its compound.
            sb.Append($"    <CompoundID>{i}</CompoundID>\r\n");
            // Zero values and blank strings are treated as missing, and their elements are left
            // out; the name is always written.
            if (c.BoilingPoint != 0) sb.Append($"    <BoilingPoint>{D(c.BoilingPoint)}</BoilingPoint>\r\n");
            if (!string.IsNullOrWhiteSpace(c.CasNumber)) sb.Append($"    <CASNumber>{Xml(c.CasNumber)}</CASNumber>\r\n");
            sb.Append($"    <CompoundName>{Xml(c.Name)}</CompoundName>\r\n");
            if (!string.IsNullOrWhiteSpace(c.MiscInfo)) sb.Append($"    <Description>{Xml(c.MiscInfo)}</Description>\r\n");
            if (!string.IsNullOrWhiteSpace(c.Formula)) sb.Append($"    <Formula>{Xml(c.Formula)}</Formula>\r\n");
            sb.Append($"    <LastEditDateTime>{now}</LastEditDateTime>\r\n");
            if (c.MeltingPoint != 0) sb.Append($"    <MeltingPoint>{D(c.MeltingPoint)}</MeltingPoint>\r\n");
            if (c.MolWeight != 0) sb.Append($"    <MolecularWeight>{D(c.MolWeight)}</MolecularWeight>\r\n");
            double r = Ri(c, ri); if (r != 0) sb.Append($"    <RetentionIndex>{D(r)}</RetentionIndex>\r\n");
            if (c.RetentionTime != 0) sb.Append($"    <RetentionTimeRTL>{D(c.RetentionTime)}</RetentionTimeRTL>\r\n");
            sb.Append("  </Compound>\r\n");
            if (pk.Length > 0)
            {
                // The base peak is the first peak with the highest response, because a later peak
                // replaces it only when strictly greater.
                var bp = pk[0]; foreach (var q in pk) if (q.Resp > bp.Resp) bp = q;
                // The lowest and highest m/z values are searched across all peaks, so Full does
                // not need to be sorted.
                double lo = pk[0].Mass, hi = pk[0].Mass;
                foreach (var q in pk) { if (q.Mass < lo) lo = q.Mass; if (q.Mass > hi) hi = q.Mass; }
                sb.Append("  <Spectrum>\r\n");
                sb.Append($"    <LibraryID>{id}</LibraryID>\r\n");
                sb.Append($"    <CompoundID>{i}</CompoundID>\r\n");
                sb.Append($"    <SpectrumID>{i}</SpectrumID>\r\n");
                // Abundance and m/z arrays are encoded in the same peak order, so the value at
                // each position belongs to the same peak.
                sb.Append($"    <AbundanceValues>{B64(pk.Select(x => x.Resp))}</AbundanceValues>\r\n");
                sb.Append($"    <BasePeakAbundance>{D(bp.Resp)}</BasePeakAbundance>\r\n");
                sb.Append($"    <BasePeakMZ>{D(bp.Mass)}</BasePeakMZ>\r\n");
                sb.Append($"    <HighestMz>{D(hi)}</HighestMz>\r\n");
                sb.Append("    <IonPolarity>Positive</IonPolarity>\r\n");
                // Only the reference variant writes an instrument type.
                if (reference) sb.Append("    <InstrumentType>SingleQuadrupole</InstrumentType>\r\n");
                sb.Append($"    <LastEditDateTime>{now}</LastEditDateTime>\r\n");
                sb.Append($"    <LowestMz>{D(lo)}</LowestMz>\r\n");
                sb.Append($"    <MzValues>{B64(pk.Select(x => x.Mass))}</MzValues>\r\n");
                sb.Append($"    <NumberOfPeaks>{pk.Length}</NumberOfPeaks>\r\n");
                sb.Append("    <ScanType>Scan</ScanType>\r\n");
                sb.Append("  </Spectrum>\r\n");
            }
            w.Write(sb);
        });
        w.WriteLine("</LibraryDataSet>");
    }
    // ---- importers ---------------------------------------------------------
    public static List<Compound> ImportMsp(string file, IProgress<(int, int)>? p = null)
    {
        var list = new List<Compound>();
        var lines = File.ReadAllLines(file, Encoding.Latin1);
        // cur is the record being built, peaks gathers its pairs, and remaining counts the pairs
        // still expected after NUM PEAKS.
        Compound? cur = null; var peaks = new List<MassResp>(); int remaining = 0;
        // Flush does nothing to the list when no record is open, but it always resets the peak
        // buffer and counter, so it is harmless to call twice.
        void Flush() { if (cur != null) { cur.Full = Merge(peaks); cur.CondensedDirty = true; list.Add(cur); } cur = null; peaks = new(); remaining = 0; }
        for (int i = 0; i < lines.Length; i++)
        {
            if ((i & 1023) == 0) p?.Report((i, lines.Length));
            var line = lines[i].Trim();
            // A blank line ends a record only when no peaks are still expected, so blank lines
            // inside a peak block are skipped.
            if (line.Length == 0) { if (remaining <= 0) Flush(); continue; }
            if (remaining > 0)
            {
                // Brackets, semicolons, commas and colons all become spaces, so "(43 999) (57
                // 500)" and "43:999; 57:500" both give the tokens 43 999 57 500, that is, two
                // peaks.
                var t = line.Replace('(', ' ').Replace(')', ' ').Replace(';', ' ').Replace(',', ' ').Replace(':', ' ').Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                // Tokens are read in pairs; an odd token at the end of a line is dropped, and each
                // pair that parses lowers the remaining count by one.
                for (int k = 0; k + 1 < t.Length; k += 2)
                    if (double.TryParse(t[k], NumberStyles.Float, Inv, out double m) && double.TryParse(t[k + 1], NumberStyles.Float, Inv, out double r)) { peaks.Add(new MassResp(m, r)); remaining--; }
                continue;
            }
            int colon = line.IndexOf(':'); if (colon < 0) continue;
            string key = line[..colon].Trim().ToUpperInvariant(), val = line[(colon + 1)..].Trim();
            // NAME closes any open record and starts a new one, so records need no blank line
            // between them.
            if (key == "NAME") { Flush(); cur = new Compound { Name = val }; continue; }
            // Keyed lines that come before the first NAME are ignored.
            if (cur == null) continue;
            switch (key)
            {
                case "FORMULA" or "FORM": cur.Formula = val; break;
                case "MW": if (double.TryParse(val, NumberStyles.Float, Inv, out double mw)) cur.MolWeight = mw; break;
                // Keeps the first token and cuts it at "-N", undoing the index
                // suffix the MSL and CID writers add.
                case "CAS#" or "CAS" or "CASNO": string cs = val.Split([' ', ';'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? ""; int d = cs.IndexOf("-N", StringComparison.OrdinalIgnoreCase); if (d >= 0) cs = cs[..d]; cur.CasNumber = cs; break;
                case "COMMENT" or "COMMENTS": cur.MiscInfo = val; break;
                case "RI" or "RETENTION_INDEX": if (double.TryParse(val, NumberStyles.Float, Inv, out double ri)) cur.RetentionIndex = ri; break;
                case "RT": if (double.TryParse(val, NumberStyles.Float, Inv, out double rt)) cur.RetentionTime = rt; break;
                // A missing or unparsable count leaves remaining at 0, so no lines are read as
                // peaks for that record.
                case "NUM PEAKS": remaining = int.TryParse(val, out int n) ? n : 0; break;
            }
        }
        // This final Flush stores the last record when the file has no blank line after it.
        Flush();
        // A compound whose MW was missing or zero gets the nominal mass from its formula, which
        // stays 0 when the formula holds an unknown element.
        foreach (var c in list) if (c.MolWeight == 0) c.MolWeight = Formula.NominalMass(c.Formula);
        p?.Report((lines.Length, lines.Length));
        return list;
    }

    public static List<Compound> ImportJcamp(string file, IProgress<(int, int)>? p = null)
    {
        var list = new List<Compound>();
        var lines = File.ReadAllLines(file, Encoding.Latin1);
        // data is true while the lines after a PEAK TABLE or XYDATA label are being read as peak
        // pairs.
        Compound? cur = null; var peaks = new List<MassResp>(); bool data = false;
        void Flush() { if (cur != null) { cur.Full = Merge(peaks); cur.CondensedDirty = true; list.Add(cur); } cur = null; peaks = new(); data = false; }
        for (int i = 0; i < lines.Length; i++)
        {
            if ((i & 1023) == 0) p?.Report((i, lines.Length));
            string line = lines[i].Trim();
            if (line.StartsWith("##"))
            {
                // The key is the text between "##" and the first "=", or the rest of the line when
                // there is none; it is trimmed and uppercased before matching.
                int eq = line.IndexOf('=');
                string key = (eq > 0 ? line[2..eq] : line[2..]).Trim().ToUpperInvariant();
                string val = eq > 0 ? line[(eq + 1)..].Trim() : "";
                // Any label line ends the current data block, so the next label after XYDATA stops
                // peak reading.
                data = false;
                switch (key)
                {
                    // TITLE closes any open record and starts a new one, so a record still ends
                    // even without a "##END=" line.
                    case "TITLE": Flush(); cur = new Compound { Name = val }; break;
                    case "END": Flush(); break;
                    // Spaces are removed from the formula, so "C2 H6 O" is stored as "C2H6O".
                    case "MOLFORM": if (cur != null) cur.Formula = val.Replace(" ", ""); break;
                    case "CAS REGISTRY NO": if (cur != null) cur.CasNumber = val; break;
                    case "SAMPLE DESCRIPTION": if (cur != null) cur.MiscInfo = val; break;
                    // The company comes from the NAMES label.
                    case "NAMES": if (cur != null) cur.Company = val; break;
                    case "MW" or "MP" or "BP" or "RI" or "LIBRARY_RI" or "LIBRARY_RT" or "LIBRARY_UI":
                        if (cur != null && double.TryParse(val, NumberStyles.Float, Inv, out double d))
                        {
                            if (key == "MW") cur.MolWeight = d;
                            else if (key == "MP") cur.MeltingPoint = d;
                            else if (key == "BP") cur.BoilingPoint = d;
                            else if (key is "RI" or "LIBRARY_RI") cur.RetentionIndex = d;
                            else if (key == "LIBRARY_RT") cur.RetentionTime = d;
                            else cur.UserIndex = d;
                        }
                        break;
                    case "PEAK TABLE" or "XYDATA": data = true; break;
                }
                continue;
            }
            // Data lines that come outside a data block or before any TITLE are ignored.
            if (!data || cur == null) continue;
            var t = line.Replace(',', ' ').Replace(';', ' ').Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            for (int k = 0; k + 1 < t.Length; k += 2)
                if (double.TryParse(t[k], NumberStyles.Float, Inv, out double m) && double.TryParse(t[k + 1], NumberStyles.Float, Inv, out double r))
                    peaks.Add(new MassResp(m, r));
        }
        Flush();
        p?.Report((lines.Length, lines.Length));
        return list;
    }
    /// <summary>
    /// Drops peaks with zero or negative response, merges masses that match after rounding to two
    /// decimals by summing their responses, and sorts by mass. For example, 43.001 (100) and 43.004
    /// (50) become one peak at 43.00 with 150.
    /// </summary>
    static MassResp[] Merge(List<MassResp> peaks) => peaks.Where(x => x.Resp > 0)
        .GroupBy(x => Math.Round(x.Mass, 2)).Select(g => new MassResp(g.Key, g.Sum(x => x.Resp))).OrderBy(x => x.Mass).ToArray();
}
