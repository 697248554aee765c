using SkiaSharp;

namespace Fast.Chart;

/// <summary>
/// Shades the signal between its baseline and the curve over an X range — the
/// small chromatography convention for marking an integrated peak.
/// </summary>
public sealed class PeakIntegration
{
    /// <summary>
    /// Gets or sets the integration range start.
    /// </summary>
    public required double BegX { get; set; }

    /// <summary>
    /// Gets or sets the integration range end.
    /// </summary>
    public required double EndX { get; set; }

    /// <summary>
    /// Gets or sets the baseline value at <see cref="BegX"/>.
    /// </summary>
    public required double BegBaseline { get; set; }

    /// <summary>
    /// Gets or sets the baseline value at <see cref="EndX"/>.
    /// </summary>
    public required double EndBaseline { get; set; }

    /// <summary>
    /// Gets or sets the integration method used to publish this peak.
    /// </summary>
    public IntegrationKind Kind { get; set; }

    /// <summary>
    /// Gets or sets how the integrated peak is rendered.
    /// </summary>
    public PeakFillKind Fill { get; set; }

    /// <summary>
    /// Gets or sets an explicit peak fill color. Null uses the default fill.
    /// </summary>
    public SKColor? FillColor { get; set; }

    /// <summary>
    /// Gets or sets an explicit marker/baseline/envelope color.
    /// </summary>
    public SKColor? MarkerColor { get; set; }

    /// <summary>
    /// Gets or sets whether this peak is the unmodified automatic overlay.
    /// </summary>
    public bool IsOriginalAutoOverlay { get; set; }

    /// <summary>
    /// Gets or sets the zero-based series index of this peak.
    /// </summary>
    public int SeriesIndex { get; set; }

    /// <summary>
    /// Gets or sets the detected-peak label.
    /// </summary>
    public string? Label { get; set; }

    /// <summary>
    /// Gets or sets a caller-owned object linked to this peak.
    /// </summary>
    public object? Tag { get; set; }

    /// <summary>
    /// Evaluates the linear baseline at an X coordinate. Zero-width or
    /// reversed ranges return the start baseline.
    /// </summary>
    /// <param name="x">X position in axis units.</param>
    /// <returns>Baseline value at <paramref name="x"/>.</returns>
    public double BaselineAt(double x)
    {
        // A zero-width or reversed range would give a zero or negative divisor. The start baseline
        // is returned unchanged in that case.
        if (EndX <= BegX)
        {
            return BegBaseline;
        }

        // frac is not clamped, so an x outside the range extrapolates along the same line. For
        // example, BegX 2, EndX 4, baselines 10 and 20, x 3 gives frac 0.5 and 15, and x 5 gives
        // 25.
        double frac = (x - BegX) / (EndX - BegX);
        return BegBaseline + ((EndBaseline - BegBaseline) * frac);
    }
}
