using Fast.Config;
using System.Globalization;

namespace Fast.Chart;

/// <summary>
/// Chart-local localization bridge. Always non-null and safe to use: defaults
/// to <see cref="DefaultLanguageProvider"/> and the machine culture.
/// </summary>
public sealed class ChartLocalization
{
    private static readonly DefaultLanguageProvider Fallback = new DefaultLanguageProvider();

    private ILanguageProvider _provider = Fallback;
    private CultureInfo _culture = CultureInfo.CurrentCulture;
    private readonly Action _onLanguageChanged;

    /// <summary>
    /// The handler is built once and kept, so the same delegate can later be removed with -=. A
    /// fresh lambda would not unsubscribe.
    /// </summary>
    public ChartLocalization() => _onLanguageChanged = () =>
    {
        ResolveCulture();
        Changed?.Invoke();
    };

    /// <summary>
    /// Raised when <see cref="Provider"/>, the provider's
    /// <see cref="Fast.Config.ILanguageProvider.CurrentLanguage"/>, or
    /// <see cref="Culture"/> changes.
    /// </summary>
    public event Action? Changed;

    public ILanguageProvider Provider
    {
        get => _provider;
        set
        {
            if (ReferenceEquals(_provider, value)) return;

            // Detach from the old provider first, so its language changes no longer reach this
            // chart.
            _provider.LanguageChanged -= _onLanguageChanged;
            // A null provider is replaced by the shared static fallback.
            _provider = value ?? Fallback;
            _provider.LanguageChanged += _onLanguageChanged;

            ResolveCulture();
            Changed?.Invoke();
        }
    }

    public CultureInfo Culture => _culture;

    public string Translate(string key, LocalizedField field = LocalizedField.Value)
        => _provider.Translate(key, field);

    /// <summary>N-format with a clamped decimal count (0..15).</summary>
    public string Number(double value, int decimals)
        => value.ToString("N" + Math.Clamp(decimals, 0, 15), _culture);

    public string Number(double value, string format)
        => value.ToString(format, _culture);

    /// <summary>
    /// Axis-label formatting: fixed-point for ordinary magnitudes, exponential
    /// for very large or very small values so ticks stay readable.
    /// </summary>
    public string AxisNumber(double value, int decimals)
    {
        double magnitude = Math.Abs(value);
        // Zero stays fixed-point. In an English culture, 2500000 gives "2.5e+6" and 0.00005 gives
        // "5e-5".
        if (magnitude >= 1e6 || (magnitude > 0 && magnitude < 1e-4))
            return value.ToString("0.##e+0", _culture);

        return value.ToString("N" + Math.Clamp(decimals, 0, 15), _culture);
    }

    public string Date(DateTime value, string? format = null)
        => value.ToString(format ?? "g", _culture);

    private void ResolveCulture()
    {
        try
        {
            _culture = CultureInfo.GetCultureInfo(_provider.CurrentLanguage);
        }
        catch (CultureNotFoundException)
        {
            // An unknown language name falls back to the machine culture instead of throwing.
            _culture = CultureInfo.CurrentCulture;
        }
    }
}
