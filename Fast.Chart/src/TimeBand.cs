using SkiaSharp;

namespace Fast.Chart;

/// <summary>
/// A tinted region covering a time window
/// [<see cref="Min"/>, <see cref="Max"/>].
/// </summary>
public readonly record struct TimeBand(
    double Min,
    double Max,
    SKColor Fill,
    SKColor Stroke);
