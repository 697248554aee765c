using System;

namespace Fast;

/// Whether a listboxrow's identity color is shown as the curated-swatch
/// strip at the row's left edge, or as the whole row's background. Like the
/// grid link line and the contrast mode, it is a user preference: it
/// changes nothing about the model, so it renders from cached state rather
/// than flowing through the algebra.
public sealed class IdentityColorDisplay
{
    public const string SwatchValue = "Swatch";
    public const string BackgroundValue = "Background";
    public const string HaloValue = "Halo";
    public const string NoneValue = "None";

    /// <summary>
    /// Null until AttachSettings runs. Until then, Set and SetCheckbox change only the in-memory
    /// modes and persist nothing.
    /// </summary>
    IAppSettings? _settings;
    public IdentityColorMode Mode { get; private set; }
    /// True when identity is conveyed by the row's left-edge swatch.
    public bool UseSwatch => Mode == IdentityColorMode.Swatch;
    /// True when identity is conveyed by tinting the whole row.
    public bool UseBackground => Mode == IdentityColorMode.Background;

    /// <summary>
    /// Raised after the new mode is stored and persisted, so handlers read the updated state.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Reads both stored preferences. A missing or unrecognized value falls back through Parse and
    /// ParseCheckbox. Changed is not raised here.
    /// </summary>
    public void AttachSettings(IAppSettings settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        Mode = Parse(settings.GetString("Fast.Grid.IdentityColorMode"));
        CheckboxMode = ParseCheckbox(settings.GetString("Fast.Grid.CheckboxIdentityColorMode"));
    }

    public void Set(IdentityColorMode mode)
    {
        // An unchanged mode is still written back to settings, but Changed fires only on a real
        // change.
        if (Mode == mode)
        {
            _settings?.SetString("Fast.Grid.IdentityColorMode", Format(mode));
            return;
        }
        Mode = mode;
        _settings?.SetString("Fast.Grid.IdentityColorMode", Format(mode));
        Changed?.Invoke();
    }

    /// How a row's CheckBox column identity color is conveyed: the
    /// default Halo ring, leaving the scheme declared color
    /// intact, or the same swatch/row modes the wider columns use -- which
    /// repurposes the CheckBox's own declared color, an explicit contrast
    /// downgrade. Its own preference, parallel to Mode above.
    public CheckboxIdentityMode CheckboxMode { get; private set; } = CheckboxIdentityMode.Swatch;

    /// <summary>
    /// Follows the same rule as Set: always persist, and notify only when the value differs.
    /// </summary>
    public void SetCheckbox(CheckboxIdentityMode mode)
    {
        if (CheckboxMode == mode)
        {
            _settings?.SetString("Fast.Grid.CheckboxIdentityColorMode", FormatCheckbox(mode));
            return;
        }
        CheckboxMode = mode;
        _settings?.SetString("Fast.Grid.CheckboxIdentityColorMode", FormatCheckbox(mode));
        Changed?.Invoke();
    }

    /// The fallback is the default swatch mode; None is accepted.
    public static IdentityColorMode Parse(string? stored) =>
        string.Equals(stored, BackgroundValue, StringComparison.OrdinalIgnoreCase)
            ? IdentityColorMode.Background
            : string.Equals(stored, NoneValue, StringComparison.OrdinalIgnoreCase)
                ? IdentityColorMode.None
                : IdentityColorMode.Swatch;

    /// <summary>
    /// Null or unrecognized text falls back to Swatch. Unlike Parse, this also recognizes Halo.
    /// </summary>
    public static CheckboxIdentityMode ParseCheckbox(string? stored) =>
        string.Equals(stored, HaloValue, StringComparison.OrdinalIgnoreCase)
            ? CheckboxIdentityMode.Halo
            : string.Equals(stored, BackgroundValue, StringComparison.OrdinalIgnoreCase)
                ? CheckboxIdentityMode.Background
                : string.Equals(stored, NoneValue, StringComparison.OrdinalIgnoreCase)
                    ? CheckboxIdentityMode.None
                    : CheckboxIdentityMode.Swatch;

    /// <summary>
    /// Swatch and any unlisted mode are stored as SwatchValue, which Parse reads back as Swatch.
    /// </summary>
    public static string Format(IdentityColorMode mode) => mode switch
    {
        IdentityColorMode.Background => BackgroundValue,
        IdentityColorMode.None => NoneValue,
        _ => SwatchValue,
    };

    /// <summary>
    /// Halo and any unlisted mode are stored as HaloValue.
    /// </summary>
    public static string FormatCheckbox(CheckboxIdentityMode mode) => mode switch
    {
        CheckboxIdentityMode.Swatch => SwatchValue,
        CheckboxIdentityMode.Background => BackgroundValue,
        CheckboxIdentityMode.None => NoneValue,
        _ => HaloValue,
    };

    /// Process-wide preference, defaulted to the swatch strip, attached to
    /// the process-wide settings store at startup.
    public static IdentityColorDisplay Current { get; set; } = new();
}
