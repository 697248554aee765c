namespace LibraryEditor2;

/// <summary>A row of the compare window's peak table.</summary>
public sealed class ComparePeakRow
{
    public double Mass { get; set; }
    public double Reference { get; set; }
    public double Selected { get; set; }
    /// <summary>Reference minus selected.</summary>
    public double Difference { get; set; }
    /// <summary>"Ref" or "Sel" for a peak only in that spectrum, otherwise empty.</summary>
    public string Flag { get; set; } = "";
}
