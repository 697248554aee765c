using System.Globalization;

namespace Fast;

/// <summary>
/// The process-wide UI zoom factor, kept in the settings under "Fast.UiZoom". Hosts follow it
/// through <see cref="Changed"/> (see UiZoomSync).
/// </summary>
public sealed class UiZoom
{
    private const string SettingsKey = "Fast.UiZoom";

    private UiZoom()
    {
    }

    public static UiZoom Current { get; } = new();

    /// <summary>The zoom factor; 1 is 100 %.</summary>
    public double Value { get; private set; } = 1.0;

    public event Action? Changed;

    /// <summary>Raised when a host asks for the app-wide zoom overlay instead of its own.</summary>
    public event Action? OverlayRequested;

    /// <summary>While true, hosts show no zoom overlay of their own and request the app-wide one.</summary>
    public bool SuppressLocalOverlays { get; set; }

    /// <summary>
    /// Rounds a zoom factor to whole 5 % steps, so layouts scale by a few stable factors; a
    /// missing, zero or negative factor reads as 1.
    /// </summary>
    public static double Snap(double zoom) =>
        !double.IsFinite(zoom) || zoom <= 0 ? 1.0 : Math.Round(zoom * 20, MidpointRounding.AwayFromZero) / 20;

    /// <summary>Reads the saved zoom (1 when none is saved), kept within 50 % to 200 %.</summary>
    public void AttachSettings(IAppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var value = double.TryParse(settings.GetString(SettingsKey), NumberStyles.Float, CultureInfo.InvariantCulture, out var saved)
            ? Math.Clamp(Snap(saved), 0.5, 2.0)
            : 1.0;
        if (value == Value)
        {
            return;
        }

        Value = value;
        Changed?.Invoke();
    }

    public void RequestOverlay() => OverlayRequested?.Invoke();
}
