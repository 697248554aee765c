namespace LibraryEditor2.Core;

/// <summary>One peak: mass, response and the PBM flag of a condensed peak (0 elsewhere).</summary>
public record struct MassResp(double Mass, double Resp, int Flag = 0);

/// <summary>One library entry: header fields, full and condensed spectra, and the raw bytes
/// kept from a PBM read so an unchanged entry is written back verbatim.</summary>
public sealed class Compound
{
    public string Name { get; set; } = "";
    public string Formula { get; set; } = "";
    public string CasNumber { get; set; } = "";
    public string MiscInfo { get; set; } = "";
    public string Company { get; set; } = "";
    public double MolWeight { get; set; }
    public double RetentionTime { get; set; }
    public double RetentionIndex { get; set; }
    public double UserIndex { get; set; }
    public double BoilingPoint { get; set; }
    public double MeltingPoint { get; set; }
    public bool Off { get; set; }

    public MassResp[] Full { get; set; } = [];
    public MassResp[] Condensed { get; set; } = [];
    public bool CondensedDirty { get; set; }
    public bool CondensedRegenerated { get; set; }
    public bool SkPositive { get; set; }
    public ushort SK2MI { get; set; }
    public ushort LowMass { get; set; }
    public ushort KVMax { get; set; }
    public int HighFlagMass { get; set; }
    public int SortMass { get; set; }
    public int HeaderIndex { get; set; }
    public int CondenseIndex { get; set; }
    public uint HeaderUnknown14 { get; set; }
    public uint HeaderUnknown22 { get; set; }

    public byte[]? RawCondensed { get; set; }
    public byte[]? RawHeader { get; set; }
    public byte[]? RawFull { get; set; }
    public MassResp[]? RawFullOf { get; set; }
    public string? RawHeaderSignature { get; set; }

    /// <summary>The header fields as one text; a change to any of them changes the text.</summary>
    public string HeaderSignature() => string.Join("\u001F", Name, Formula, CasNumber, MiscInfo, Company,
        MolWeight, RetentionTime, RetentionIndex, UserIndex, BoilingPoint, MeltingPoint, Off,
        HeaderUnknown14, HeaderUnknown22);

    /// <summary>The full spectrum scaled so its base peak is 10000, the scale that
    /// <see cref="SpectrumMatch.Search"/> brings every library entry to.</summary>
    public MassResp[] Normalized()
    {
        double max = Full.Length == 0 ? 0 : Full.Max(p => p.Resp);
        return max > 0 ? Full.Select(p => p with { Resp = p.Resp * 10000 / max }).ToArray() : [.. Full];
    }

    public Compound Clone()
    {
        var c = (Compound)MemberwiseClone();
        c.Full = [.. Full];
        c.Condensed = [.. Condensed];
        return c;
    }
}

/// <summary>What one import read: the format, the compounds, and the warnings to show.</summary>
public sealed class ImportResult
{
    public ImportFormat Format { get; init; }
    public List<Compound> Compounds { get; } = [];
    public List<string> Warnings { get; } = [];
    public int SkippedNoPeaks { get; set; }
}
