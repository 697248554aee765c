/*
 * Links a host element's lifetime to the theme, language and layout change events of an attached
 * services snapshot. On each change it saves the current selection and then calls the matching
 * optional callback. Attach takes the snapshot, restores its saved selection and hooks. Loaded
 * re-hooks and Unloaded unhooks, and _hooked keeps each subscription single. Handlers move to the
 * host's dispatcher before running. UiZoomSync decides whether a zoom change reaches
 * AppZoomChanged.
 */
using System.Windows;
using Fast.Config;

namespace Fast.Wpf;

/// <summary>Unhooked no-op state before Attach; hooks on host Loaded and unhooks on host Unloaded.</summary>
internal sealed class HostProviderHooks
{
    private readonly FrameworkElement _host;

    private HostAttachment.Snapshot? _snapshot;
    /// <summary>
    /// Guards Hook and Unhook, so repeated Loaded events or Attach calls never subscribe a handler
    /// twice.
    /// </summary>
    private bool _hooked;

    public HostProviderHooks(FrameworkElement host, UiZoomSync zoomSync)
    {
        _host = host;
        ZoomSync = zoomSync;
        host.Loaded += (_, _) => Hook();
        host.Unloaded += (_, _) => Unhook();
    }

    public UiZoomSync ZoomSync { get; }

    public HostAttachment.Snapshot? Snapshot => _snapshot;

    public Action? ThemeChanged { get; set; }

    public Action? LanguageChanged { get; set; }

    public Action? LayoutChanged { get; set; }

    /// <summary>Current main-window UI zoom and <c>adjustLayout</c> intent for hosts to apply.</summary>
    public Action<double, bool>? AppZoomChanged { get; set; }

    public Action? Hooked { get; set; }

    public Action? Unhooked { get; set; }

    public HostAttachment.Snapshot Attach(FastServices services)
    {
        HostAttachment.Snapshot snapshot = HostAttachment.Require(services);
        // Detaches handlers from the previous snapshot's providers before the new snapshot
        // replaces it, so nothing stays subscribed to the old one.
        Unhook();
        _snapshot = snapshot;
        // Runs before Hook, so any change events raised while restoring are not seen by these
        // handlers.
        HostAttachment.RestoreSelection(snapshot);
        Hook();
        return snapshot;
    }

    public void PersistSelection()
    {
        if (_snapshot is HostAttachment.Snapshot snapshot)
        {
            HostAttachment.PersistSelection(snapshot);
        }
    }

    public void Hook()
    {
        // Does nothing until Attach has supplied a snapshot, so a Loaded event before Attach is
        // harmless; Attach hooks later.
        if (_hooked || _snapshot is not HostAttachment.Snapshot snapshot)
        {
            return;
        }

        _hooked = true;
        snapshot.Themes.ThemeChanged += OnThemeChanged;
        snapshot.Languages.LanguageChanged += OnLanguageChanged;
        snapshot.Layouts.LayoutChanged += OnLayoutChanged;
        Hooked?.Invoke();
        // Pushes the current zoom only when TryHook succeeds, with adjustLayout false, so hosts
        // apply the value without a relayout.
        if (ZoomSync.TryHook(OnAppZoomChanged))
        {
            AppZoomChanged?.Invoke(UiZoom.Current.Value, false);
        }
    }

    public void Unhook()
    {
        if (!_hooked || _snapshot is not HostAttachment.Snapshot snapshot)
        {
            return;
        }

        _hooked = false;
        snapshot.Themes.ThemeChanged -= OnThemeChanged;
        snapshot.Languages.LanguageChanged -= OnLanguageChanged;
        snapshot.Layouts.LayoutChanged -= OnLayoutChanged;
        Unhooked?.Invoke();
        ZoomSync.Unhook(OnAppZoomChanged);
    }

    private void OnThemeChanged()
    {
        Run(() =>
        {
            Persist(ThemeChanged);
        });
    }

    private void OnLanguageChanged()
    {
        Run(() =>
        {
            Persist(LanguageChanged);
        });
    }

    private void OnLayoutChanged()
    {
        Run(() =>
        {
            Persist(LayoutChanged);
        });
    }

    /// <summary>
    /// Saves the selection before the host callback runs, so the callback sees the saved state.
    /// </summary>
    private void Persist(Action? handler)
    {
        PersistSelection();
        handler?.Invoke();
    }

    private void OnAppZoomChanged()
    {
        // Zoom changes may arrive off the UI thread; the re-posted call passes CheckAccess and
        // continues below.
        if (!_host.Dispatcher.CheckAccess())
        {
            _ = _host.Dispatcher.BeginInvoke(OnAppZoomChanged);

            return;
        }

        // Passes whether the host is loaded; a false result drops this notification entirely.
        if (!ZoomSync.TryConsumeAppChange(_host.IsLoaded, out bool adjustLayout))
        {
            return;
        }

        AppZoomChanged?.Invoke(UiZoom.Current.Value, adjustLayout);
    }

    /// <summary>
    /// Runs handler on the host's UI thread, re-queuing itself through BeginInvoke when called
    /// elsewhere, in which case the handler runs after the caller has returned.
    /// </summary>
    private void Run(Action handler)
    {
        if (!_host.Dispatcher.CheckAccess())
        {
            _ = _host.Dispatcher.BeginInvoke(
                () => Run(handler));

            return;
        }

        handler();
    }
}
