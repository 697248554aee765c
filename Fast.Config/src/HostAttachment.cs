using System;

namespace Fast.Config;

/// <summary>
/// Helpers for Fast hosts: attaching to a <see cref="FastServices"/>, capturing its
/// providers, and persisting / restoring the user's selection.
/// </summary>
public static class HostAttachment
{
    /// <summary>
    /// The provider instances a host presents to forms and controls, captured from a
    /// <see cref="FastServices"/>.
    /// </summary>
    public readonly record struct Snapshot(
        IThemeProvider Themes,
        ILanguageProvider Languages,
        ILayoutProvider Layouts,
        IAppSettings Settings,
        UiZoom Zoom);

    /// <summary>
    /// Validate the arguments and let the host attach itself to the services.
    /// </summary>
    public static T Attach<T>(T host, FastServices services)
        where T : class, IFastAttachable<T>
    {
        // Both checks run before host.Attach, so a host implementation never sees a null argument.
        ArgumentNullException.ThrowIfNull(host);
        Require(services);
        return host.Attach(services);
    }

    /// <summary>
    /// Build a <see cref="Snapshot"/> of the providers a host consumes. The value carries
    /// references only.
    /// </summary>
    /// <returns>The capture.</returns>
    public static Snapshot Require(FastServices services)
    {
        // The providers are copied by reference only. Calling Reload on FastServices is therefore
        // visible through an earlier snapshot.
        ArgumentNullException.ThrowIfNull(services);
        return new Snapshot(services.Themes, services.Languages, services.Layouts,
                            services.Settings, services.Zoom);
    }

    /// <summary>Persist what the user picked so the next run matches.</summary>
    public static void PersistSelection(Snapshot snapshot)
    {
        // Each SetString schedules a debounced save. The three calls are written out together in
        // one trailing file write.
        snapshot.Settings.SetString("Fast.Theme", snapshot.Themes.CurrentTheme);
        snapshot.Settings.SetString("Fast.Language", snapshot.Languages.CurrentLanguage);
        snapshot.Settings.SetString("Fast.Layout", snapshot.Layouts.CurrentLayout);
    }

    /// <summary>Restore the last-used theme/language/layout.</summary>
    public static void RestoreSelection(Snapshot snapshot)
    {
        // Keys that were never persisted are skipped, so the providers keep their current
        // selection. A saved name that no longer exists in a workbook is still passed to the
        // provider.
        string? theme = snapshot.Settings.GetString("Fast.Theme");
        if (theme is not null) snapshot.Themes.SetTheme(theme);
        string? language = snapshot.Settings.GetString("Fast.Language");
        if (language is not null) snapshot.Languages.SetLanguage(language);
        string? layout = snapshot.Settings.GetString("Fast.Layout");
        if (layout is not null) snapshot.Layouts.SetLayout(layout);
    }
}
