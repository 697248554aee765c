using SkiaSharp;

namespace Fast.Chart.Charts;

/// <summary>
/// Defines an immutable measured label request for one chart data point.
/// </summary>
/// <param name="X">The point X coordinate in SkiaSharp pixels.</param>
/// <param name="Y">The point Y coordinate in SkiaSharp pixels.</param>
/// <param name="Width">The measured label width in pixels.</param>
/// <param name="Height">The measured label height in pixels.</param>
internal readonly record struct PointLabelRequest(float X, float Y, float Width, float Height);

/// <summary>
/// Defines the resolved placement of a single chart data-point label.
/// </summary>
/// <param name="Index">The zero-based chart data point index.</param>
/// <param name="Box">The rectangle occupied by the placed label.</param>
/// <param name="LeaderX0">The leader line start X coordinate.</param>
/// <param name="LeaderY0">The leader line start Y coordinate.</param>
/// <param name="LeaderX1">The leader line end X coordinate.</param>
/// <param name="LeaderY1">The leader line end Y coordinate.</param>
/// <param name="HasLeader">Whether a leader line should be drawn.</param>
internal readonly record struct PointLabelPlacement(
    int Index,
    SKRect Box,
    float LeaderX0,
    float LeaderY0,
    float LeaderX1,
    float LeaderY1,
    bool HasLeader);
