using SkiaSharp;

namespace Fast.Chart;

/// <summary>
/// Colours of one chart. Starts with a light built-in set; <see cref="Apply"/> takes the colours
/// of the current theme (keys "Background", "Foreground" and the "Chart.*" keys of Themes.xlsx),
/// and a colour set in <see cref="ChartChromeOverrides"/> wins over both.
/// </summary>
public sealed class ChartTheme
{
    SKColor _background = SKColors.White;
    SKColor _foreground = new(33, 33, 33);
    SKColor _quantTrace = new(220, 30, 30);
    SKColor _selectedPeakFill = new(0, 0, 255);
    SKColor _acceptedPeakFill = new(0, 255, 0);
    SKColor _alternatePeakFill = new(255, 255, 0);
    SKColor _autoIntegration = SKColors.Black;
    SKColor _manualIntegration = new(255, 0, 0);
    readonly SKColor[] _palette =
    [
        new(0, 0, 255), new(0, 128, 0), new(255, 165, 0), new(128, 0, 128), new(0, 139, 139),
        new(165, 42, 42), new(255, 0, 255), new(128, 128, 0), new(70, 130, 180), new(105, 105, 105),
    ];

    public event Action? Changed;

    public SKColor Background => _background;
    public SKColor PlotBackground => ChartChromeOverrides.PlotBackground ?? _background;
    public SKColor Foreground => _foreground;
    public SKColor MutedForeground => Blend(_foreground, _background, 0.4);
    public SKColor AxisLine => ChartChromeOverrides.AxisLine ?? Blend(_foreground, _background, 0.5);
    public SKColor QuantTrace => ChartChromeOverrides.QuantTrace ?? _quantTrace;
    public SKColor PositiveIndicator { get; private set; } = new(46, 125, 50);
    public SKColor NegativeIndicator { get; private set; } = new(198, 40, 40);
    public SKColor LowIndicator { get; private set; } = new(25, 118, 210);
    public SKColor SelectionRectFill => new(0, 120, 215, 40);
    public SKColor SelectionRectBorder => new(0, 120, 215);
    public SKColor TooltipBackground { get; private set; } = new(45, 45, 48, 240);
    public SKColor TooltipForeground { get; private set; } = SKColors.White;
    public SKColor SelectedPeakFill => ChartChromeOverrides.SelectedPeakFill ?? _selectedPeakFill;
    public SKColor AcceptedPeakFill => ChartChromeOverrides.AcceptedPeakFill ?? _acceptedPeakFill;
    public SKColor AlternatePeakFill => ChartChromeOverrides.AlternatePeakFill ?? _alternatePeakFill;
    public SKColor AutoIntegration => ChartChromeOverrides.AutoIntegration ?? _autoIntegration;
    public SKColor ManualIntegration => ChartChromeOverrides.ManualIntegration ?? _manualIntegration;
    public SKColor ExpectedRt => new(0, 150, 136);
    public SKColor RtRecognitionWindow => Blend(_foreground, _background, 0.55);
    public SKColor AreaThreshold => new(255, 140, 0);

    /// <summary>True when the plot background is dark (luminance under one half).</summary>
    public bool IsDarkPlot
    {
        get
        {
            var c = PlotBackground;
            return 0.2126 * c.Red + 0.7152 * c.Green + 0.0722 * c.Blue < 128;
        }
    }

    /// <summary>Peak fills darken a light plot and lighten a dark one, so traces under them stay readable.</summary>
    public SKBlendMode PeakFillBlendMode => IsDarkPlot ? SKBlendMode.Screen : SKBlendMode.Multiply;

    /// <summary>Palette colour for a trace cycle; the palette repeats.</summary>
    public SKColor Series(int cycleIndex)
    {
        var palette = ChartChromeOverrides.QualifierTraces is { Length: > 0 } q ? q : _palette;
        return palette[((cycleIndex % palette.Length) + palette.Length) % palette.Length];
    }

    /// <summary>Linear mix of two colours, alpha included: t = 0 gives a, 1 gives b.</summary>
    public static SKColor Blend(SKColor a, SKColor b, double t)
    {
        static byte Mix(byte x, byte y, double t) => (byte)Math.Round(x + (y - x) * Math.Clamp(t, 0, 1));
        return new SKColor(Mix(a.Red, b.Red, t), Mix(a.Green, b.Green, t), Mix(a.Blue, b.Blue, t), Mix(a.Alpha, b.Alpha, t));
    }

    /// <summary>The translucency a peak fill is drawn with; overlay peaks are fainter.</summary>
    public SKColor AdaptPeakFill(SKColor color, bool overlay)
        => color.WithAlpha(overlay ? (byte)(IsDarkPlot ? 60 : 45) : (byte)(IsDarkPlot ? 110 : 80));

    /// <summary>Takes the colours the theme defines; keys it lacks keep their current colour.</summary>
    public void Apply(IThemeProvider themes)
    {
        ArgumentNullException.ThrowIfNull(themes);
        SKColor Get(string key, SKColor current)
            => themes.TryGetColor(key, out var c) ? new SKColor(c.R, c.G, c.B, c.A) : current;
        _background = Get("Background", _background);
        _foreground = Get("Foreground", _foreground);
        _quantTrace = Get("Chart.QuantTrace", _quantTrace);
        _selectedPeakFill = Get("Chart.SelectedPeakFill", _selectedPeakFill);
        _acceptedPeakFill = Get("Chart.AcceptedPeak", _acceptedPeakFill);
        _alternatePeakFill = Get("Chart.AlternatePeak", _alternatePeakFill);
        _autoIntegration = Get("Chart.AutoIntegration", _autoIntegration);
        _manualIntegration = Get("Chart.ManualIntegration", _manualIntegration);
        for (int i = 0; i < 3; i++)
            _palette[i] = Get("ChartColor" + (i + 1), _palette[i]);
        TooltipBackground = Get("Chart.TooltipBackground", TooltipBackground);
        TooltipForeground = Get("Chart.TooltipForeground", TooltipForeground);
        PositiveIndicator = Get("Chart.Positive", PositiveIndicator);
        NegativeIndicator = Get("Chart.Negative", NegativeIndicator);
        LowIndicator = Get("Chart.Low", LowIndicator);
        Changed?.Invoke();
    }
}
