using SkiaSharp;

namespace Fast.Chart;

/// <summary>
/// An arrow annotation anchored at X value with its tip a fixed number of
/// pixels above the plot's bottom edge.
/// </summary>
public sealed class ChartMarker
{
    /// <summary>
    /// Gets the data X position of the tip in axis units.
    /// </summary>
    public required double X { get; init; }

    /// <summary>
    /// Gets the distance in device pixels from the tip to the plot bottom.
    /// Defaults to 5.
    /// </summary>
    public float YPixels { get; init; } = 5f;

    /// <summary>
    /// Gets the arrow height in device pixels. Defaults to 8.
    /// </summary>
    public float Size { get; init; } = 8;

    /// <summary>
    /// Gets the marker color. Defaults to black.
    /// </summary>
    public SKColor Color { get; init; } = SKColors.Black;

    /// <summary>
    /// Gets the annotation text. Defaults to empty.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Converts the marker to the arrow tip pixel position.
    /// </summary>
    /// <param name="plot">Plot rectangle in device pixels.</param>
    /// <param name="viewXMin">Axis minimum for X in axis units.</param>
    /// <param name="viewXMax">Axis maximum for X in axis units.</param>
    /// <returns>The arrow tip position in device pixels.</returns>
    public SKPoint PixelCenter(SKRect plot, double viewXMin, double viewXMax)
    {
        double xSpan = viewXMax - viewXMin;
        // A zero span would divide by zero. The marker is centered horizontally instead.
        float px = xSpan == 0
            ? plot.MidX
            : (float)(plot.Left + (X - viewXMin) / xSpan * plot.Width);
        // Screen Y grows downward, so subtracting YPixels puts the tip above the bottom edge.
        return new SKPoint(px, plot.Bottom - YPixels);
    }
}
