namespace LibraryEditor2.Core;

/// <summary>
/// Spectrum matching on <see cref="Compound"/> (already-parsed <see cref="MassResp"/> records):
/// <see cref="Spectrum"/> selects the condensed or normalised full spectrum,
/// <see cref="XCorr(MassResp[], MassResp[])"/> and <see cref="Dot(MassResp[], MassResp[])"/>
/// score a pair, and <see cref="Search"/> scores a query against a whole library in parallel.
/// Inputs are sorted defensively by mass before the merge scans.
/// </summary>
public static class SpectrumMatch
{
    /// <summary>Search the whole library: per candidate, both xcorr and dot against the
    /// query. Parallel over chunks of 4096 compounds; full spectra are scaled to a maximum
    /// response of 10000 for xcorr, condensed spectra are scored as they are. Candidates with
    /// no peaks (or no positive response) score 0. Cancelling <paramref name="ct"/> throws
    /// OperationCanceledException, so partial arrays are never returned.</summary>
    public static (int[] Xcorr, int[] Dot) Search(IReadOnlyList<Compound> list, MassResp[] query,
        bool condensed, CancellationToken ct = default)
    {
        // The query is sorted once outside the loop; each candidate is sorted inside its chunk.
        var q = Sorted(query);
        var xcorr = new int[list.Count];
        var dot = new int[list.Count];
        const int Chunk = 4096;
        // Chunk count is a ceiling division, e.g. 10000 compounds make 3 chunks of at most 4096.
        // Each index is written by one chunk only.
        Parallel.For(0, (list.Count + Chunk - 1) / Chunk, new ParallelOptions { CancellationToken = ct }, chunk =>
        {
            int end = Math.Min(list.Count, (chunk + 1) * Chunk);
            for (int i = chunk * Chunk; i < end; i++)
            {
                var c = Sorted(condensed ? list[i].Condensed : list[i].Full);
                // Skipped candidates keep the array default of 0 for both scores.
                if (c.Length == 0 || q.Length == 0) continue;
                double scale = 1;
                if (!condensed)
                {
                    double max = 0;
                    foreach (MassResp p in c)
                        if (p.Resp > max) max = p.Resp;
                    // A non-positive maximum would give a zero, negative or infinite scale, so
                    // such candidates keep score 0.
                    if (max <= 0) continue;
                    // Example: a peak maximum of 250 gives scale 40, bringing that peak to 10000.
                    // Only xcorr uses the scale; dot is scale-invariant.
                    scale = 10000 / max;
                }
                xcorr[i] = XCorr(q, c, scale);
                dot[i] = Dot(q, c);
            }
        });
        return (xcorr, dot);
    }

    /// <summary>Returns the spectrum sorted by mass (as is when already sorted).</summary>
    private static MassResp[] Sorted(MassResp[] s)
    {
        for (int i = 1; i < s.Length; i++)
            if (s[i].Mass < s[i - 1].Mass) return s.OrderBy(p => p.Mass).ToArray();
        return s;
    }

    public const double Tol = 0.3;   // m/z match window

    /// <summary>Spectrum per the mode: condensed or the normalised full spectrum.</summary>
    public static MassResp[] Spectrum(Compound c, bool condensed)
        => condensed ? c.Condensed : c.Normalized();

    public static int XCorr(MassResp[] s1, MassResp[] s2)
        => XCorr(Sorted(s1), Sorted(s2), 1);

    /// <summary>
    /// Taxicab score over the merged m/z scan of two mass-sorted spectra: 1000 minus the
    /// per-mille share of the absolute response difference in the total response (not
    /// normalised by the average). <paramref name="f2"/> scales <paramref name="s2"/>'s responses.
    /// </summary>
    private static int XCorr(MassResp[] s1, MassResp[] s2,
                                            double f2)
    {
        double totalDiff = 0, totalInt = 0;
        for (int i = 0, j = 0; i < s1.Length || j < s2.Length; )
        {
            // A peak more than Tol below the other side's current peak is unmatched and counts
            // fully toward both the difference and the total.
            if (j >= s2.Length || (i < s1.Length && s2[j].Mass - s1[i].Mass > Tol))
            { totalDiff += s1[i].Resp; totalInt += s1[i].Resp; ++i; continue; }
            if (i >= s1.Length || s1[i].Mass - s2[j].Mass > Tol)
            { totalDiff += s2[j].Resp * f2; totalInt += s2[j].Resp * f2; ++j; continue; }
            // Pairs match greedily one-to-one in scan order; a second peak within Tol of an
            // already paired peak is handled on later iterations.
            while (i < s1.Length && j < s2.Length && Math.Abs(s2[j].Mass - s1[i].Mass) <= Tol)
            {
                double r = s2[j].Resp * f2;
                totalDiff += Math.Abs(s1[i].Resp - r);
                totalInt += s1[i].Resp + r;
                ++i; ++j;
            }
        }
        // The negated comparison also catches a NaN total, returning 0 instead of casting NaN.
        if (!(totalInt > 0)) return 0;
        // Example: a difference of 300 against a total of 2000 floors to 150, giving 850.
        // Identical spectra score 1000; spectra with no matched peaks score 0.
        return 1000 - (int)Math.Floor(1000 * totalDiff / totalInt);
    }

    /// <summary>One aligned peak: mz plus each spectrum's resp (0 ⇒ unmatched on that side;
    /// a REAL matched resp of 0 is indistinguishable here).</summary>
    public record AlignedPeak(double Mz, double A, double B);

    /// <summary>Full-window merge of the two SORTED peak lists. Sorted defensively like the scans.</summary>
    public static List<AlignedPeak> Align(MassResp[] a, MassResp[] b)
    {
        a = Sorted(a); b = Sorted(b);
        var rows = new List<AlignedPeak>(a.Length + b.Length);
        int i = 0, j = 0;
        while (i < a.Length || j < b.Length)
        {
            if (j >= b.Length || (i < a.Length && b[j].Mass - a[i].Mass > Tol))
            { rows.Add(new AlignedPeak(a[i].Mass, a[i].Resp, 0)); ++i; continue; }
            if (i >= a.Length || a[i].Mass - b[j].Mass > Tol)
            { rows.Add(new AlignedPeak(b[j].Mass, 0, b[j].Resp)); ++j; continue; }
            rows.Add(new AlignedPeak(a[i].Mass, a[i].Resp, b[j].Resp));
            ++i; ++j;
        }
        return rows;
    }

    /// <summary>Squared cosine of sqrt-intensity * m/z vectors, with peaks paired only
    /// within tol of a peak on the other side; 0-999 scale. Sorted defensively like the scans.</summary>
    public static int Dot(MassResp[] a, MassResp[] b)
    {
        // Negative responses are clamped to 0 before the square root, so no NaN enters the sums.
        double W(MassResp p) => Math.Sqrt(Math.Max(0, p.Resp)) * p.Mass;
        a = Sorted(a); b = Sorted(b);
        double dot = 0, na = 0, nb = 0;
        for (int i = 0, j = 0; i < a.Length || j < b.Length; )
        {
            if (j >= b.Length || (i < a.Length && b[j].Mass - a[i].Mass > Tol))
            { na += W(a[i]) * W(a[i]); ++i; continue; }
            if (i >= a.Length || a[i].Mass - b[j].Mass > Tol)
            { nb += W(b[j]) * W(b[j]); ++j; continue; }
            double x = W(a[i]), y = W(b[j]);
            dot += x * y; na += x * x; nb += y * y; ++i; ++j;
        }
        if (!(na > 0) || !(nb > 0)) return 0;
        // Example: dot 6, na 9, nb 4 gives 36/36, which scores 999.
        return (int)Math.Round(999.0 * dot * dot / (na * nb));
    }

    /// <summary>XCorr + dot + shared/unique peak counts in one call: the pair order is in
    /// the arguments (A = query).</summary>
    public static MatchScore Score(MassResp[] a, MassResp[] b)
    {
        var al = Align(a, b);                             // align sorts defensively
        a = Sorted(a); b = Sorted(b);
        return new MatchScore(
            XCorr(a, b),
            Dot(a, b),
            al.Count(p => p.A > 0 && p.B > 0),
            al.Count(p => p.B <= 0),
            al.Count(p => p.A <= 0));
    }
}

/// <summary>Per-pair match scores: xcorr, dot, and the aligned peak counts (shared, unique
/// to A, unique to B).</summary>
public record struct MatchScore(int Xcorr, int Dot, int Shared, int UniqueA, int UniqueB);
