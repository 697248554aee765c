namespace LibraryEditor2.Core;

public static partial class PbmMatch
{
    /// <summary>
    /// Reverse-search reliability (0..100 %) of one library entry: each condensed peak weighs its
    /// uniqueness plus its abundance class. A peak counts when the query holds it at no less than
    /// <see cref="MinFraction"/> % of the query's base peak and within the abundance window: at
    /// most WindowTolerance (log10 units, narrower for stronger query peaks) below the reference
    /// abundance and <see cref="WindowFactor"/> times that above it. The score is the counted
    /// share of the weight; more than <see cref="MaxFlagged"/> missed peaks score 0.
    /// </summary>
    public static double Score(double[] binnedQuery, double queryBase, MassResp[] condensed)
    {
        double refBase = condensed.Length == 0 ? 0 : condensed.Max(p => p.Resp);
        if (queryBase <= 0 || refBase <= 0) return 0;
        double total = 0, hit = 0; int flagged = 0;
        foreach (var p in condensed)
        {
            int m = (int)Math.Round(p.Mass, MidpointRounding.AwayFromZero);
            if (m < 1 || m >= MaxMass || p.Resp <= 0) continue;
            double rPct = p.Resp / refBase * 100, qPct = binnedQuery[m] / queryBase * 100;
            double w = Uniqueness(m) + AbundanceClass(rPct);
            total += w;
            double d = qPct < MinFraction ? double.NegativeInfinity : Math.Log10(qPct / rPct);
            double tol = WindowTolerance(AbundanceClass(qPct));
            if (d < -tol || d > tol * WindowFactor) flagged++;
            else hit += w;
        }
        return total <= 0 || flagged > MaxFlagged ? 0 : 100 * hit / total;
    }
}
