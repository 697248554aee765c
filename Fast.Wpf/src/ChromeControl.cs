/*
 * Supplies derived controls with theme, language, layout and zoom through a ChromeProviderSupport,
 * which calls ApplyChrome on every change it reports. ApplyChrome pushes the providers into
 * Palette, scales the whole control by the returned zoom through one shared ScaleTransform, lets
 * the subclass restyle in OnApplyChrome, and then gives each descendant ScrollBar the inverse
 * scale so scroll bars keep their native size. Subscriptions follow Loaded and Unloaded, so an
 * unloaded control leaves no handlers on the provider and corner events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Fast.Config;

namespace Fast.Wpf;

/// <summary>
/// Base for chrome controls: hooks the static <see cref="ChromeProviders"/>
/// registry (or per-control overrides), keeps a <see cref="ThemePalette"/> in sync, applies
/// the snapped UI zoom as a layout transform and keeps scroll bars at their native size.
/// </summary>
public abstract class ChromeControl : System.Windows.Controls.UserControl, IFastAttachable<ChromeControl>
{
    /// <summary>
    /// One instance is set as LayoutTransform in the constructor and changed in place by
    /// ApplyChrome, so a zoom change needs no reassignment.
    /// </summary>
    private readonly System.Windows.Media.ScaleTransform _zoomTransform = new(1, 1);
    private readonly ChromeProviderSupport _hooks;
    private bool _layoutHooked;

    protected abstract void OnApplyChrome();

    protected ThemePalette Palette { get; } = new();

    protected ChromeControl()
    {
        Focusable = false;
        LayoutTransform = _zoomTransform;
        // ApplyChrome is the change callback, so any provider or corner event re-applies the whole
        // chrome.
        _hooks = new ChromeProviderSupport(Dispatcher, ApplyChrome);
        Loaded += (_, _) =>
        {
            _hooks.Attach();
            ApplyChrome();
            // Posted at Loaded priority so that scroll bars which enter the visual tree after this
            // handler runs are also compensated.
            Dispatcher.BeginInvoke(new System.Action(() => CompensateScrollBarZoom(_zoomTransform.ScaleX)),
                System.Windows.Threading.DispatcherPriority.Loaded);
            // A control can load, unload and load again; the flag stops the LayoutUpdated handler
            // from being added twice.
            if (!_layoutHooked)
            {
                // LayoutUpdated catches scroll bars that appear later; the early skip in
                // CompensateScrollBarZoom keeps this frequent handler from reassigning transforms.
                LayoutUpdated += OnLayoutUpdatedCompensateScrollBars;
                _layoutHooked = true;
            }
        };
        Unloaded += (_, _) =>
        {
            if (_layoutHooked)
            {
                LayoutUpdated -= OnLayoutUpdatedCompensateScrollBars;
                _layoutHooked = false;
            }
            _hooks.Detach();
        };
    }

    private void OnLayoutUpdatedCompensateScrollBars(object? sender, System.EventArgs e) =>
        CompensateScrollBarZoom(_zoomTransform.ScaleX);

    protected System.Windows.Media.ScaleTransform ZoomTransform => _zoomTransform;
    protected UiZoom Zoom => _hooks.Zoom;

    /// <summary>
    /// Changing the value re-runs ApplyChrome; when it is false ApplyPalette returns 1.0, so the
    /// control renders unscaled.
    /// </summary>
    public static readonly DependencyProperty AllowUiZoomProperty =
        DependencyProperty.Register(nameof(AllowUiZoom), typeof(bool), typeof(ChromeControl),
            new PropertyMetadata(true, (d, _) =>
            {
                if (d is ChromeControl chrome)
                    chrome.ApplyChrome();
            }));

    public bool AllowUiZoom
    {
        get => (bool)GetValue(AllowUiZoomProperty);
        set => SetValue(AllowUiZoomProperty, value);
    }

    /// <summary>
    /// Passes this control's effective providers, whether overrides or static defaults, to another
    /// control; Set rehooks the target's subscriptions before it re-applies.
    /// </summary>
    protected void CopyProvidersTo(ChromeControl target)
    {
        ArgumentNullException.ThrowIfNull(target);
        target._hooks.Set(_hooks.Themes, _hooks.Languages, _hooks.Layouts, _hooks.Zoom);
        target.ApplyChrome();
    }

    /// <summary>
    /// Set replaces the overrides and rehooks, then chrome is applied at once; returns this for
    /// chaining.
    /// </summary>
    public ChromeControl Attach(FastServices services)
    {
        _hooks.Set(services);
        ApplyChrome();
        return this;
    }

    /// <summary>
    /// The palette is refreshed before OnApplyChrome so the subclass reads current values, and
    /// scroll bars are compensated last so they use the new zoom.
    /// </summary>
    public virtual void ApplyChrome()
    {
        var z = _hooks.ApplyPalette(Palette, AllowUiZoom);
        _zoomTransform.ScaleX = z;
        _zoomTransform.ScaleY = z;
        OnApplyChrome();
        CompensateScrollBarZoom(z);
    }

    private void CompensateScrollBarZoom(double zoom)
    {
        // Example: zoom 1.25 gives each scroll bar 0.8, and 1.25 × 0.8 = 1, so it draws at native
        // size; a zoom at or below 1e-6 falls back to 1.0 rather than dividing.
        var targetScale = zoom > 1e-6 ? 1.0 / zoom : 1.0;
        foreach (var sb in VisualTree.Descendants<ScrollBar>(this))
        {
            // Bars already at the target scale are skipped, so repeated LayoutUpdated runs assign
            // no new transform and cause no further layout pass.
            if (sb.LayoutTransform is ScaleTransform current
                && Math.Abs(current.ScaleX - targetScale) < 1e-9
                && Math.Abs(current.ScaleY - targetScale) < 1e-9)
                continue;
            sb.LayoutTransform = Math.Abs(targetScale - 1.0) < 1e-9
                ? Transform.Identity
                : new ScaleTransform(targetScale, targetScale);
        }
    }

    protected string Translate(string key, string fallback) => _hooks.Translate(key, fallback);

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Only IsEnabled changes reach ApplyDisabledLook, which does nothing unless a subclass
        // overrides it.
        if (e.Property == UIElement.IsEnabledProperty)
            ApplyDisabledLook();
    }

    protected virtual void ApplyDisabledLook()
    {
    }

    /// <summary>
    /// Example: disabled gives opacity 0.45 and the arrow cursor; enabled gives opacity 1 and
    /// enabledCursor, or the hand cursor when that is null.
    /// </summary>
    protected void DimWhenDisabled(double disabledOpacity = 0.45, System.Windows.Input.Cursor? enabledCursor = null)
    {
        Opacity = IsEnabled ? 1.0 : disabledOpacity;
        Cursor = IsEnabled
            ? enabledCursor ?? System.Windows.Input.Cursors.Hand
            : System.Windows.Input.Cursors.Arrow;
    }
}
