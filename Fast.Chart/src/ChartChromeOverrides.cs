/*
 * Holds static, nullable colour overrides for chart parts, trace colours and peak fills. Setters
 * raise nothing, so callers assign values and then call NotifyChanged; Clear nulls all of them and
 * notifies.
 */
using System;
using SkiaSharp;

namespace Fast.Chart;

public static class ChartChromeOverrides
{
    public static SKColor? PlotBackground { get; set; }
    public static SKColor? AxisLine { get; set; }
    public static SKColor? AxisLabel { get; set; }
    public static SKColor? TitleBackground { get; set; }
    public static SKColor? SelectedPeakFill { get; set; }
    public static SKColor? AcceptedPeakFill { get; set; }
    public static SKColor? AlternatePeakFill { get; set; }
    public static SKColor? AutoIntegration { get; set; }
    public static SKColor? ManualIntegration { get; set; }
    public static SKColor? QuantTrace { get; set; }
    public static SKColor[]? QualifierTraces { get; set; }

    /// <summary>
    /// Raised only through NotifyChanged, never by the property setters.
    /// </summary>
    public static event Action? Changed;

    public static void Clear()
    {
        PlotBackground = null;
        AxisLine = null;
        AxisLabel = null;
        TitleBackground = null;
        SelectedPeakFill = null;
        AcceptedPeakFill = null;
        AlternatePeakFill = null;
        AutoIntegration = null;
        ManualIntegration = null;
        QuantTrace = null;
        QualifierTraces = null;
        // Called once after every reset, so handlers never see a half-cleared set.
        NotifyChanged();
    }

    /// <summary>
    /// With no subscribers, this does nothing.
    /// </summary>
    public static void NotifyChanged() => Changed?.Invoke();
}
