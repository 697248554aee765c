namespace Fast.Chart;

/// <summary>
/// A quality badge shown on the plot.
/// </summary>
public sealed class QualityIndicator
{
    /// <summary>
    /// Gets the badge text.
    /// </summary>
    public required string Text { get; init; }

    /// <summary>
    /// Gets the badge tone used to choose colors.
    /// </summary>
    public IndicatorTone Tone { get; init; }

    /// <summary>
    /// Gets optional tooltip text.
    /// </summary>
    public string? Tooltip { get; init; }
}
