using System;
using SkiaSharp;

namespace Fast.Chart;

/// <summary>
/// An XY series rendered into a chart plot area.
/// </summary>
public sealed class ChartSeries
{
    /// <summary>
    /// Gets the X samples in axis units.
    /// </summary>
    public required double[] X { get; init; }

    /// <summary>
    /// Gets the Y samples in axis units.
    /// </summary>
    public required double[] Y { get; init; }

    /// <summary>
    /// Gets the number of points that can be rendered.
    /// </summary>
    public int Count => Math.Min(X.Length, Y.Length);

    /// <summary>
    /// Gets or sets the legend and label name.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the stroke color. Null uses the palette color for the series index.
    /// </summary>
    public SKColor? Color { get; set; }

    /// <summary>
    /// Gets or sets the line stroke width in device-independent pixels.
    /// </summary>
    public float StrokeWidth { get; set; } = 1.6f;

    /// <summary>
    /// Gets or sets a value indicating whether the line is dashed.
    /// </summary>
    public bool Dashed { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this series appears in plot legends.
    /// </summary>
    public bool VisibleInLegend { get; set; } = true;

    /// <summary>
    /// Gets or sets the rendering kind for this series.
    /// </summary>
    public SeriesKind Kind { get; set; }

    /// <summary>
    /// Gets or sets the analytical role of this series.
    /// </summary>
    public SignalRole Role { get; set; }

    /// <summary>
    /// Gets or sets the cycle index this series belongs to.
    /// </summary>
    public int CycleIndex { get; set; }

    /// <summary>
    /// Gets or sets whether this series should be ignored when fitting the
    /// Y axis.
    /// </summary>
    public bool SkipWhenFittingY { get; set; }
}
