using Fast.Chart.Axes;

namespace Fast.Chart;

/// <summary>
/// Axis presentation options.
/// </summary>
public sealed class AxisOptions
{
    /// <summary>
    /// Gets or sets the axis title. Null or empty hides it.
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// Gets or sets the optional axis unit rendered as " [unit]".
    /// </summary>
    public string? Unit { get; set; }

    /// <summary>
    /// Gets or sets the tick label number style.
    /// </summary>
    public AxisLabelStyle LabelStyle { get; set; }

    /// <summary>
    /// Gets or sets the tick algorithm. Null uses the default provider for
    /// <see cref="LabelStyle"/>.
    /// </summary>
    public IAxisTickProvider? TickProvider { get; set; }

    /// <summary>
    /// Gets or sets whether the axis and margin are shown.
    /// </summary>
    public bool Visible { get; set; } = true;

    /// <summary>
    /// Gets or sets the default maximum target number of major ticks.
    /// Defaults to 6.
    /// </summary>
    public int MaxTicks { get; set; } = 6;

    /// <summary>
    /// Gets <see cref="Title"/> with <see cref="Unit"/> appended in brackets.
    /// </summary>
    public string? TitleWithUnit =>
        string.IsNullOrEmpty(this.Title)
            ? null
            : (string.IsNullOrEmpty(this.Unit) ? this.Title : $"{this.Title} [{this.Unit}]");

    /// <summary>
    /// Resolves the concrete tick provider for this axis.
    /// </summary>
    /// <returns>A non-null tick provider.</returns>
    public IAxisTickProvider ResolveTickProvider() =>
        this.TickProvider ?? (this.LabelStyle == AxisLabelStyle.ScientificMantissa
            ? ScientificMantissaTickProvider.Instance
            : HeckbertTickProvider.Instance);
}
