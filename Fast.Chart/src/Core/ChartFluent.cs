namespace Fast.Chart.Core;

/// <summary>Chainable setup for charts built in one expression.</summary>
public static class ChartFluent
{
    /// <summary>Sets the title and whether it shows; returns the chart.</summary>
    public static T WithTitle<T>(this T chart, string? title, bool show = true) where T : ChartBase
    {
        ArgumentNullException.ThrowIfNull(chart);
        chart.Title = title;
        chart.ShowTitle = show;
        return chart;
    }
}
