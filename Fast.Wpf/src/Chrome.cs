using System;
using Fast.Config;

namespace Fast.Wpf;

/// <summary>
/// Registers the app-wide providers in ChromeProviders. A LabeledBoolCheck created after Themes is
/// set styles itself in its constructor.
/// </summary>
public static class Chrome
{
    /// <summary>
    /// Convenience shim over <see cref="Bind(IThemeProvider, ILanguageProvider,
    /// ILayoutProvider, UiZoom)"/> that projects the four chrome-facing slices
    /// out of one <see cref="FastServices"/> bundle.
    /// </summary>
    public static void Bind(FastServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        Bind(services.Themes, services.Languages, services.Layouts, services.Zoom);
    }

    /// <summary>
    /// Register the chrome-wide <see cref="IThemeProvider"/> / <see cref="UiZoom"/>
    /// / <see cref="ILanguageProvider"/> / <see cref="ILayoutProvider"/> providers
    /// in <see cref="ChromeProviders"/>.
    /// </summary>
    /// <param name="themes">App-wide theme provider. Required.</param>
    /// <param name="languages">App-wide language provider. Required.</param>
    /// <param name="layouts">App-wide layout provider. Required.</param>
    /// <param name="zoom">Optional. Omitted binds <see cref="UiZoom.Current"/>.</param>
    internal static void Bind(IThemeProvider themes, ILanguageProvider languages,
        ILayoutProvider layouts, UiZoom? zoom = null)
    {
        ArgumentNullException.ThrowIfNull(themes);
        ArgumentNullException.ThrowIfNull(languages);
        ArgumentNullException.ThrowIfNull(layouts);
        // A null zoom falls back to the shared UiZoom.Current.
        zoom ??= UiZoom.Current;

        // Register the global corner attribute providers.
        ChromeCornersView.Ensure();
        // The corner views are ensured before the providers are bound, and scroll bars are bound
        // last.
        ControlCornersView.Ensure();

        // Register the chrome-wide providers.
        ChromeProviders.Bind(themes, languages, layouts, zoom);

        ScrollBarChrome.Bind();
    }
}
