/*
 * Holds one host's zoom-follow flags, subscribes to the shared UiZoom change event at most once,
 * and adds helpers for snapping zoom and fading the overlay.
 */
namespace Fast;

// Per-host state for following the process-wide UI zoom: hooks the app zoom change event and decides
// whether a local zoom overlay should be shown for an app zoom change.
internal sealed class UiZoomSync
{
    public const double OverlayFadeStep = 0.08;
    public static readonly System.TimeSpan OverlayHold = System.TimeSpan.FromMilliseconds(700);

    public bool SyncAppZoom { get; set; } = true;
    public bool AllowUiZoom { get; set; } = true;
    public bool IsHooked { get; private set; }
    public bool PendingOverlay { get; set; } = true;

    /// <summary>
    /// Marks the state hooked before subscribing; returns false if sync is off or already hooked.
    /// </summary>
    public bool TryHook(System.Action onChanged)
    {
        ArgumentNullException.ThrowIfNull(onChanged);
        if (!SyncAppZoom || IsHooked)
            return false;
        IsHooked = true;
        UiZoom.Current.Changed += onChanged;
        return true;
    }

    /// <summary>
    /// Unhook must get the same delegate passed to TryHook, or the subscription stays in place.
    /// </summary>
    public void Unhook(System.Action onChanged)
    {
        ArgumentNullException.ThrowIfNull(onChanged);
        if (!IsHooked)
            return;
        IsHooked = false;
        UiZoom.Current.Changed -= onChanged;
    }

    /// <summary>
    /// The overlay shows only if one was pending and the host is loaded; PendingOverlay is set back
    /// to true after each accepted change.
    /// </summary>
    public bool TryConsumeAppChange(bool isLoaded, out bool showOverlay)
    {
        showOverlay = false;
        if (!SyncAppZoom || !AllowUiZoom)
            return false;
        showOverlay = PendingOverlay && isLoaded;
        PendingOverlay = true;
        return true;
    }

    public static double Normalize(double zoom) => System.Math.Clamp(UiZoom.Snap(zoom), 0.5, 2.0);

    /// <summary>
    /// When local overlays are suppressed, the request goes to the shared UiZoom instead and this
    /// returns false.
    /// </summary>
    public static bool BeginLocalOverlay(bool requested)
    {
        if (!requested)
            return false;
        if (UiZoom.Current.SuppressLocalOverlays)
        {
            UiZoom.Current.RequestOverlay();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Opacity falls by 0.08 per step with a floor of 0; from 1.0 it reaches 0 on the thirteenth
    /// step.
    /// </summary>
    public static double StepOverlayOpacity(double opacity) => System.Math.Max(0, opacity - OverlayFadeStep);
}
