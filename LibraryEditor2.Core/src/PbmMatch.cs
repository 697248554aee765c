/*
 * Scores a query spectrum against every compound's condensed spectrum. The query is binned once
 * into an integer-mass vector, and the compounds are then scored in parallel, one block at a time.
 */
namespace LibraryEditor2.Core;

public static partial class PbmMatch
{
    const int MaxFlagged = 3;
    const int LowMassCutoff = 29;
    const int MaxMass = 4096;
    const double MinFraction = 0.1;
    const double WindowFactor = 3.0;
    const double Halving = 130.0;

    // Bin a query into an integer-mass vector; returns base peak.
    public static double[] Bin(MassResp[] query, out double basePeak)
    {
        var b = new double[MaxMass]; basePeak = 0;
        foreach (var q in query)
        {
            // Masses are rounded half away from zero, so 42.5 goes to bin 43; masses outside
            // 1–4095 and non-positive responses are dropped.
            int i = (int)Math.Round(q.Mass, MidpointRounding.AwayFromZero);
            if (i < 1 || i >= MaxMass || q.Resp <= 0) continue;
            b[i] += q.Resp;
        }
        foreach (var v in b) if (v > basePeak) basePeak = v;
        return b;
    }

    static double WindowTolerance(int abundanceClass) => abundanceClass switch
    {
        0 => 0.71,
        1 => 0.51,
        2 => 0.46,
        3 => 0.39,
        _ => 0.30
    };

    /// <summary>
    /// Maps a percentage to classes 0–7; a value of 5.0 is at least 3.4 and below 9.0, so it falls
    /// in class 3.
    /// </summary>
    static int AbundanceClass(double pct) =>
        pct < 0.24 ? 0 : pct < 1.0 ? 1 : pct < 3.4 ? 2 : pct < 9.0 ? 3 :
        pct < 19.0 ? 4 : pct < 38.0 ? 5 : pct < 73.0 ? 6 : 7;

    /// <summary>
    /// Masses below 29 get 1; above that the value grows by one for every 130 mass units, so m/z 94
    /// gives round(1.5) = 2.
    /// </summary>
    static int Uniqueness(double mz) =>
        mz < LowMassCutoff ? 1 : Math.Max(1, (int)Math.Round(1.0 + (mz - LowMassCutoff) / Halving, MidpointRounding.AwayFromZero));

    // Returns a parallel score array for the whole list (-1 = no condensed spectrum).
    public static int[] Search(IReadOnlyList<Compound> list, MassResp[] query, CancellationToken ct = default)
    {
        double qBase; var q = Bin(query, out qBase);
        var scores = new int[list.Count];
        const int Chunk = MaxMass;
        // Compounds are split into blocks of 4096, so 10,000 compounds make 3 blocks. Each block
        // writes only its own indices in scores, so no locking is needed, and a cancelled token
        // stops the loop with OperationCanceledException.
        Parallel.For(0, (list.Count + Chunk - 1) / Chunk, new ParallelOptions { CancellationToken = ct }, chunk =>
        {
            int end = Math.Min(list.Count, (chunk + 1) * Chunk);
            for (int g = chunk * Chunk; g < end; g++)
            {
                var cond = list[g].Condensed;
                scores[g] = cond.Length == 0 ? -1
                    : (int)Math.Round(Score(q, qBase, cond), MidpointRounding.AwayFromZero);
            }
        });
        return scores;
    }
}
