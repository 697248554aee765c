namespace Fast.Chart;

/// <summary>
/// Analytical role of a trace or stick. Quant and Total take the theme's fixed colours, Overlay a
/// translucent quant colour; the others use their own colour or the palette.
/// </summary>
public enum SignalRole
{
    Primary,
    Secondary,
    Quant,
    Overlay,
    Total,
}

public enum SeriesKind
{
    Line,
    Markers,
    LineAndMarkers,
}

/// <summary>Badge tone of a <see cref="QualityIndicator"/>.</summary>
public enum IndicatorTone
{
    WithinLimits,
    PositiveError,
    NegativeError,
}

public enum IntegrationKind
{
    Auto,
    Manual,
}

public enum PeakFillKind
{
    None,
    SelectedRt,
    Accepted,
    Alternate,
}

/// <summary>Fields shown in the text above a chromatogram peak.</summary>
[Flags]
public enum PeakLabelContent
{
    None = 0,
    Name = 1,
    Rt = 2,
    Height = 4,
    Area = 8,
}

public enum SpectrumAbundance
{
    /// <summary>Each stick set is scaled so its base peak reads 100.</summary>
    Percent,
    /// <summary>Abundances are drawn as given.</summary>
    Raw,
}

public enum TooltipPlacement
{
    NearPointer,
    BottomCenter,
}

public enum CursorReadoutCorner
{
    TopLeft,
    TopRight,
}

/// <summary>Preferred corner of the plot for quality indicators.</summary>
public enum IndicatorEdge
{
    Right,
    TopLeft,
}

/// <summary>What a finished manual-integration gesture meant.</summary>
public enum IntegrationGesture
{
    None,
    Split,
    Baseline,
    Box,
    TimeRange,
    ClickTwo,
}

/// <summary>Number style of axis tick labels.</summary>
public enum AxisLabelStyle
{
    /// <summary>Plain decimal ticks.</summary>
    Decimal,
    /// <summary>Mantissas with one shared ×10ⁿ marker.</summary>
    ScientificMantissa,
}
