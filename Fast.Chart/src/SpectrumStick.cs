using SkiaSharp;

namespace Fast.Chart;

/// <summary>
/// One m/z–abundance stick of a spectrum: pure data. The drawing position of each stick is
/// produced at draw time by the chart's projection and is never stored here.
/// </summary>
/// <param name="Mz">The stick's m/z.</param>
/// <param name="Abundance">The stick's abundance (height).</param>
public readonly record struct SpectrumStick(double Mz, double Abundance)
{
    /// <summary>The signal role of the stick; quant sticks by default.</summary>
    public SignalRole Role { get; init; } = SignalRole.Quant;

    /// <summary>The cycle the stick belongs to.</summary>
    public int CycleIndex { get; init; }

    /// <summary>An explicit stick color, or <c>null</c> for the series default.</summary>
    public SKColor? Color { get; init; }

    /// <summary>An explicit stroke width; 0 uses the series default.</summary>
    public float StrokeWidth { get; init; }

    /// <summary>Whether the stick is drawn dashed.</summary>
    public bool Dashed { get; init; }

    /// <summary>An optional label drawn at the stick.</summary>
    public string Label { get; init; }

    /// <summary>Arbitrary caller data carried with the stick.</summary>
    public object Tag { get; init; }
}
