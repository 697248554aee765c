/*
 * Resolves theme, language, layout and zoom for one control, preferring overrides given to Set and
 * otherwise reading the static ChromeProviders defaults on every access. Attach hooks one callback
 * to the change events of the effective providers, the static registry and the two corner
 * singletons, and remembers the exact instances it hooked so Detach removes those same handlers.
 * Notifications raised off the owning thread are posted to the dispatcher before the callback
 * runs. When the static registry changes, the hooks are rebuilt so they follow the new default
 * instances.
 */
using System;
using System.Windows.Threading;
using Fast.Config;

namespace Fast.Wpf;

/// <summary>
/// Per-control view of <see cref="ChromeProviders"/> with isolated overrides, used by
/// <see cref="ChromeControl"/>.
///
/// Attaches to theme/language/layout/zoom and corner changes and marshals cross-thread
/// callbacks back to the control's dispatcher.
/// </summary>
internal sealed class ChromeProviderSupport
{
    private IThemeProvider           _themes;
    private ILanguageProvider        _languages;
    private ILayoutProvider          _layouts;
    /// <summary>
    /// A null override means the matching static default is used.
    /// </summary>
    private UiZoom                   _zoom;
    // References we are subscribed to — tracked so detach/attach/refresh unsubscribe the
    // exact instances we hooked.
    private IThemeProvider           _hookedThemes;
    private ILanguageProvider        _hookedLanguages;
    private ILayoutProvider          _hookedLayouts;
    private UiZoom                   _hookedZoom;
    private bool                     _hooked;
    private readonly Action          _onChanged;
    private readonly Dispatcher      _dispatcher;

    public ChromeProviderSupport(Dispatcher dispatcher, Action onChanged)
    {
        _dispatcher = dispatcher;
        _onChanged  = onChanged;
    }

    /// <summary>
    /// Resolved on each read, so an unset override always follows whatever ChromeProviders
    /// currently holds.
    /// </summary>
    public IThemeProvider    Themes    => _themes    ?? ChromeProviders.Themes;
    public ILanguageProvider Languages => _languages ?? ChromeProviders.Languages;
    public ILayoutProvider   Layouts   => _layouts   ?? ChromeProviders.Layouts;
    public UiZoom            Zoom      => _zoom      ?? ChromeProviders.Zoom;

    public void Set(FastServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        Set(services.Themes, services.Languages, services.Layouts, services.Zoom);
    }

    public void Set(IThemeProvider themes, ILanguageProvider languages,
        ILayoutProvider layouts, UiZoom zoom)
    {
        // Detach first takes the handlers off the old instances, then Attach hooks the new ones; a
        // null argument restores the static default for that provider alone.
        Detach();
        _themes    = themes;
        _languages = languages;
        _layouts   = layouts;
        _zoom      = zoom;
        Attach();
    }

    /// <summary>
    /// Applies effective providers to a consumer palette and returns the snapped UI zoom.
    /// </summary>
    public double ApplyPalette(ThemePalette palette, bool allowUiZoom = true)
    {
        // Attach returns at once when already hooked; calling it here means applying chrome before
        // Loaded already starts listening.
        Attach();
        if (Themes is IThemeProvider themes)
            palette.Theme = themes;
        if (Layouts is ILayoutProvider layouts)
            palette.Layout = layouts;
        palette.Invalidate();
        // The raw zoom is passed through UiZoom.Snap; with allowUiZoom false the result is 1.0
        // whatever the zoom value.
        return allowUiZoom ? UiZoom.Snap(Zoom.Value) : 1.0;
    }

    /// <summary>
    /// A null or empty key skips the lookup and returns the fallback.
    /// </summary>
    public string Translate(string key, string fallback) =>
        string.IsNullOrEmpty(key)
            ? fallback
            : LanguageText.OrFallback(Languages, key, fallback, LocalizedField.Text);

    public void Attach()
    {
        // The flag stops repeated Attach calls from adding duplicate handlers.
        if (_hooked)
            return;
        _hooked = true;
        ChromeProviders.Changed += OnStaticProvidersChanged;
        // Snapshot of the hooked instances: Detach unsubscribes from these rather than from what
        // the properties return later, since the static defaults may have changed in between.
        _hookedThemes    = Themes;
        _hookedLanguages = Languages;
        _hookedLayouts   = Layouts;
        _hookedZoom      = Zoom;
        if (_hookedThemes != null)
            _hookedThemes.ThemeChanged += Raise;
        if (_hookedLanguages != null)
            _hookedLanguages.LanguageChanged += Raise;
        if (_hookedLayouts != null)
            _hookedLayouts.LayoutChanged += Raise;
        _hookedZoom.Changed += Raise;
        // Corners are app-level, not per provider set: changing shape must restyle chrome.
        ChromeCorners.Current.Changed += Raise;
        ControlCorners.Current.Changed += Raise;
    }

    public void Detach()
    {
        if (!_hooked)
            return;
        _hooked = false;
        ChromeProviders.Changed -= OnStaticProvidersChanged;
        if (_hookedThemes != null)
            _hookedThemes.ThemeChanged -= Raise;
        if (_hookedLanguages != null)
            _hookedLanguages.LanguageChanged -= Raise;
        if (_hookedLayouts != null)
            _hookedLayouts.LayoutChanged -= Raise;
        if (_hookedZoom != null)
            _hookedZoom.Changed -= Raise;
        ChromeCorners.Current.Changed -= Raise;
        ControlCorners.Current.Changed -= Raise;
        _hookedThemes    = null;
        _hookedLanguages = null;
        _hookedLayouts   = null;
        _hookedZoom      = null;
    }

    // ============ CHANGE PROPAGATION ============

    private void OnStaticProvidersChanged()
    {
        // A call from another thread is posted asynchronously to the owning dispatcher, where this
        // method runs again and passes the check.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(new Action(OnStaticProvidersChanged));
            return;
        }
        // Rehooking moves the subscriptions from the old static instances to the new ones before
        // chrome is re-applied.
        Detach();
        Attach();
        _onChanged();
    }

    private void Raise()
    {
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(new Action(Raise));
            return;
        }
        _onChanged();
    }
}
