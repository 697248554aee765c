using SkiaSharp;

namespace Fast.Chart;

/// <summary>
/// A single calibration point: the <see cref="Concentration"/> as X and the
/// detector <see cref="Response"/> as Y.
/// </summary>
public sealed class CalibrationPoint
{
    /// <summary>
    /// Gets the concentration used as the calibration X value.
    /// </summary>
    public required double Concentration { get; init; }

    /// <summary>
    /// Gets the detector response used as the calibration Y value.
    /// </summary>
    public required double Response { get; init; }

    /// <summary>
    /// Gets or sets the label text. Defaults to empty.
    /// </summary>
    public string Label { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets whether the point is excluded from the fit.
    /// </summary>
    public bool Excluded { get; set; }

    /// <summary>
    /// Gets a value indicating whether toggling the exclusion is allowed.
    /// </summary>
    public bool AllowToggle { get; init; } = true;

    /// <summary>
    /// Gets an explicit dot color, or null for the palette-by-index color.
    /// </summary>
    public SKColor? Color { get; init; }
}
