namespace Fast.Chart.Charts;

/// <summary>
/// Standalone chromatogram with retention time / response axes.
/// </summary>
public sealed class AnalyteChromatogramChart : ChromatogramChart
{

    public AnalyteChromatogramChart()
    {
        // The titles and units set here are defaults and can be changed after construction through
        // XAxis and YAxis.
        XAxis.Title = "Retention time";
        XAxis.Unit = "min";
        YAxis.Title = "Response";
        YAxis.Unit = "counts";
    }
}
