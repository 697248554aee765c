namespace LibraryEditor2.Core.Pbm;

/// <summary>
/// Selects the condensed (PBM) peaks of a full spectrum. The spectrum is taken at nominal mass
/// and scaled to a base peak of 10000; each peak gets its flag from the FLAG table by mass and
/// abundance class. Peaks with flag 0 (the excluded masses) are never kept. The
/// <see cref="Condenser.SelectLimit"/> peaks with the highest flag (then the stronger, then the
/// heavier) are kept, and the heaviest of the rest fill the record up to
/// <see cref="Condenser.MaxPeaks"/>. The index values come from <see cref="Condenser.ComputeFields"/>.
/// </summary>
public static class MsdaCondenser
{
    public readonly record struct Peak(int Mass, double Resp, int Flag);

    /// <summary>SkMass is the heaviest peak of the highest flag, MiIndex the 1-based position of
    /// the molecular ion (0 when absent), SortMass the heaviest condensed mass.</summary>
    public sealed record Result(string? Error, Peak[] Peaks, int LowMass = 0, int KVMax = 0,
        int SkMass = 0, int MiIndex = 0, int SortMass = 0);

    public static Result Condense(List<(double Mass, double Resp)> full, int nominalMw, string formula)
    {
        var nominal = full.Where(p => p.Resp > 0)
            .GroupBy(p => (int)Math.Round(p.Mass, MidpointRounding.AwayFromZero))
            .Where(g => g.Key is >= 1 and <= 2047)
            .Select(g => (Mass: g.Key, Resp: g.Sum(p => p.Resp))).OrderBy(p => p.Mass).ToArray();
        if (nominal.Length == 0) return new Result("no peaks between m/z 1 and 2047", []);
        double max = nominal.Max(p => p.Resp);
        var flagged = nominal.Select(p =>
        {
            int raw = Condenser.RawResp(p.Resp / max * 10000);
            return new Peak(p.Mass, p.Resp / max * 10000, Condenser.PeakFlag(p.Mass, raw));
        }).Where(p => p.Flag > 0).ToList();
        var pick = flagged.OrderByDescending(p => p.Flag).ThenByDescending(p => p.Resp)
            .ThenByDescending(p => p.Mass).Take(Condenser.SelectLimit).ToList();
        pick.AddRange(flagged.Except(pick).OrderByDescending(p => p.Mass).Take(Condenser.MaxPeaks - pick.Count));
        var peaks = pick.OrderBy(p => p.Mass).ToArray();
        // Without a molecular weight the formula gives the nominal mass of the molecular ion.
        var c = new Compound { MolWeight = nominalMw > 0 ? nominalMw : Formula.NominalMass(formula) };
        Condenser.ComputeFields(c, [.. peaks.Select(p => (p.Mass, Condenser.RawResp(p.Resp), p.Flag))],
            Condenser.LowMassOf(nominal, max));
        return peaks.Length == 0 ? new Result(null, [])
            : new Result(null, peaks, c.LowMass, c.KVMax, c.HighFlagMass, c.SK2MI & 31, peaks[^1].Mass);
    }
}
