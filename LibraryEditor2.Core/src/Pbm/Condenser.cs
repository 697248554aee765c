using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;

namespace LibraryEditor2.Core.Pbm;

/// <summary>
/// PBMSearch "COND": selection of the condensed peaks per compound.
/// FLAG and FRAC tables per mass and abundance class are loaded from embedded resources,
/// with exclusions 18,28,32; masses without a table entry use the FLAG of the nearest
/// known mass (the lower one on ties).
/// FRAC is the mass fraction of isotopic satellites (i+1).
/// </summary>
public static class Condenser
{
    /// <summary>
    /// Upper bound on condensed peaks per compound; no shown code here reads it.
    /// </summary>
    public const int MaxPeaks = 26;
    public const int SelectLimit = 23;
    /// <summary>
    /// Raw-response class boundaries: the class is the count of edges reached, giving 0..7; raw
    /// 5000 reaches 3200 and 4606, so class 2.
    /// </summary>
    public static readonly int[] ClassEdges = [3200, 4606, 5832, 6804, 7552, 8244, 8897];

    // Low mass: first peak whose raw response reaches this threshold.
    public const int LowMassThreshold = 3689;

    /// <summary>
    /// These masses get no fill from neighbours in the static constructor, so an unloaded entry
    /// stays 0 and reads as flag 0, fraction 0.
    /// </summary>
    public static readonly int[] ExcludedMasses = [18, 28, 32];

    /// <summary>
    /// Indexed [mass, abundance class]; entries below zero mean no table data and are filled or
    /// clamped to 0.
    /// </summary>
    private static readonly int[,] _flag = new int[2048, 8];
    private static readonly double[,] _frac = new double[2048, 8];

    static Condenser()
    {
        Load("flagtab.tsv", (m, a, s) => _flag[m, a] = int.Parse(s, CultureInfo.InvariantCulture));
        Load("kvfrac.tsv", (m, a, s) => _frac[m, a] = double.Parse(s, CultureInfo.InvariantCulture));
        // Fill runs after both tables load, because it copies FLAG and FRAC together from the
        // chosen known mass.
        for (var a = 0; a < 8; a++) // masses without an entry: i uses FLAG of the nearest known mass
        {
            var known = Enumerable.Range(0, 2048).Where(m => _flag[m, a] >= 0).ToArray();
            // A class with no known mass anywhere keeps its negative or zero entries; PeakFlag
            // then returns 0.
            if (known.Length == 0) continue; // class excluded for all masses
            var end = known[^1];
            var last = -1;
            for (var i = 0; i < 2048; i++)
            {
                if (_flag[i, a] >= 0) last = i;
                else if (!ExcludedMasses.Contains(i)) // excluded masses keep no data
                {
                    // Past the last known mass the lower one always wins; elsewhere a tie in
                    // distance also picks the lower, e.g. gap 10..14 fills 12 from 10.
                    var k = last >= 0 && (i > end || i - last <= NextKnown(known, i) - i) ? last : NextKnown(known, i);
                    _flag[i, a] = _flag[k, a];
                    _frac[i, a] = _frac[k, a];
                }
            }
        }
    }

    /// <summary>
    /// First known mass above m; returns the last known one when none is above.
    /// </summary>
    private static int NextKnown(int[] known, int m)
    {
        foreach (var x in known) if (x > m) return x;
        return known[^1];
    }

    /// <summary>
    /// Each line is a mass then eight tab-separated class values; a missing resource or short line
    /// throws during type initialisation.
    /// </summary>
    private static void Load(string name, Action<int, int, string> set)
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)!;
        using var r = new StreamReader(s);
        for (string? line; (line = r.ReadLine()) != null;)
        {
            var t = line.Split('\t');
            var m = int.Parse(t[0], CultureInfo.InvariantCulture);
            for (var a = 0; a < 8; a++)
                set(m, a, t[a + 1]);
        }
    }

    /// <summary>
    /// Edges are ascending, so the count is the highest class reached.
    /// </summary>
    public static int AbundanceClass(int raw) { var c = 0; foreach (var e in ClassEdges) if (raw >= e) c++; return c; }

    /// <summary>
    /// Out-of-range masses and negative table entries both yield flag 0.
    /// </summary>
    public static int PeakFlag(int mass, int raw) => mass is >= 0 and <= 2047 ? Math.Max(0, _flag[mass, AbundanceClass(raw)]) : 0;

    public static double PeakFraction(int mass, int raw) => mass is >= 0 and <= 2047 ? _frac[mass, AbundanceClass(raw)] : 0;

    /// PBMSearch storage onto 1/1000 log grid: round(ln(resp10000)*1000), capped at 9210; below 1 gives 0.
    public static int RawResp(double resp10000) => resp10000 < 1 ? 0 : (int)Math.Min(9210, Math.Round(Math.Log(resp10000) * 1000));

    /// <summary>
    /// Inverse of RawResp on the 1/1000 log grid: raw 4605 gives round(e^4.605) = 100; raw 9210 and
    /// above saturates at 9999.
    /// </summary>
    public static double RespFromRaw(int raw) => raw <= 0 ? 0 : raw >= 9210 ? 9999 : Math.Floor(Math.Exp(raw / 1000.0) + 0.5);

    public static void Condense(Compound c)
    {
        // Molecular weight is rounded half away from zero so the molecular-ion index matches a
        // nominal mass.
        var r = MsdaCondenser.Condense(
            c.Full.Select(p => (p.Mass, p.Resp)).ToList(),
            (int)Math.Round(c.MolWeight, MidpointRounding.AwayFromZero), c.Formula);
        // On error or no peaks the fixed empty-case index values are stored, matching
        // ComputeFields for an empty list.
        if (r.Error != null || r.Peaks.Length == 0)
        {
            c.Condensed = [];
            c.HighFlagMass = 1; c.SK2MI = 65504; c.KVMax = 65533; c.LowMass = 0; c.SortMass = 0;
            c.CondensedDirty = false;
            c.CondensedRegenerated = true;
            c.SkPositive = false;
            c.RawCondensed = null;
            return;
        }
        // stored, not recomputable values (low mass, skmass/miindex, kvmax, sortmass)
        c.Condensed = r.Peaks.Select(p => new MassResp(p.Mass, p.Resp, p.Flag)).ToArray();
        c.LowMass = (ushort)r.LowMass;
        c.KVMax = (ushort)r.KVMax;
        // SkMass is stored negated in the upper 11 bits, MiIndex in the low 5; only the low 16
        // bits are kept.
        c.SK2MI = (ushort)(((-r.SkMass << 5) | (r.MiIndex & 31)) & 0xFFFF);
        // Reads the mass back from the upper bits, the inverse of 2048 - mass used in
        // ComputeFields.
        c.HighFlagMass = 2048 - (c.SK2MI >> 5);
        c.SortMass = r.SortMass;
        c.CondensedDirty = false;
        c.CondensedRegenerated = true;
        c.SkPositive = false;
        c.RawCondensed = null;
    }

    /// <summary>
    /// Responses are scaled to the base peak on a 0..10000 scale before the log-grid threshold
    /// test; 0 when no peak reaches it.
    /// </summary>
    internal static ushort LowMassOf((int Mass, double Resp)[] nominal, double max)
    {
        foreach (var p in nominal)
            if (RawResp(p.Resp / max * 10000) >= LowMassThreshold) return (ushort)p.Mass;
        return 0;
    }

    /// Computes the mass indexes (SK2MI, HighFlagMass, KVMax) from the condensed peaks
    /// and stores the given low mass.
    public static void ComputeFields(Compound c, (int Mass, int Raw, int Flag)[] peaks, ushort lowMass)
    {
        c.CondensedRegenerated = true;
        c.SkPositive = false; // stale display flag; condensed may no longer be sorted descending
        c.RawCondensed = null; // typed as recomputable, no longer original source bytes
        // Empty list stores the same sentinel values as Condense uses on failure.
        if (peaks.Length == 0) { c.HighFlagMass = 1; c.SK2MI = 65504; c.KVMax = 65533; c.LowMass = 0; return; }
        var maxFlag = peaks.Max(p => p.Flag);
        // Heaviest of the peaks sharing the highest flag.
        var hi = peaks.Where(p => p.Flag == maxFlag).Max(p => p.Mass);
        var mw = (int)Math.Round(c.MolWeight, MidpointRounding.AwayFromZero);
        // One-based position of the molecular ion; 0 when no peak has that mass.
        var mi = Array.FindIndex(peaks, p => p.Mass == mw) + 1;
        double frac = peaks.Sum(p => PeakFraction(p.Mass, p.Raw));
        // KVMax = sum of flags + 3*count - 3 + rounded sum of peak fractions
        var kvMax = peaks.Sum(p => p.Flag) + 3 * peaks.Length - 3 + (int)Math.Round(frac, MidpointRounding.AwayFromZero);
        c.HighFlagMass = Math.Clamp(hi, 1, 2047);
        // Mass in bits 5..15 as 2048 minus mass, so heavier masses give smaller values; index
        // above 31 is truncated to 5 bits.
        c.SK2MI = (ushort)(((2048 - c.HighFlagMass) << 5) | (mi & 31));
        c.KVMax = (ushort)kvMax;
        c.LowMass = lowMass;
    }
}
