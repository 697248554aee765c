using System;
using System.IO;

namespace Fast.Config;

/// <summary>
/// One-liner bootstrap for applications: theme, language, layout and settings, wired up.
///
///     var fast = FastServices.Create();          // Public Documents\Fast\Config + settings.json
///     HostAttachment.Attach(myForm, fast);       // any IFastAttachable host
///     fast.ReloadLanguages();                    // pick up edits to the workbooks
///
/// Create() also anchors <see cref="UiZoom"/> and the other display options to the settings,
/// and hands the last saved theme, language and layout selection to the providers.
/// </summary>
public sealed class FastServices
{
    /// <summary>
    /// Concrete fields back the interface properties below, so callers see only the interfaces
    /// while this class can still reload.
    /// </summary>
    private readonly XlsxThemeProvider _themes;
    private readonly XlsxLanguageProvider _languages;
    private readonly XlsxLayoutProvider _layouts;

    /// <summary>The theme catalogue.</summary>
    public IThemeProvider Themes => _themes;

    public ILanguageProvider Languages => _languages;
    public ILayoutProvider Layouts => _layouts;
    /// <summary>
    /// Shared with the providers and the display options; all of them read and write the same
    /// store.
    /// </summary>
    public IAppSettings Settings { get; }
    public UiZoom Zoom { get; }

    /// <summary>The folder holding the configuration workbooks.</summary>
    public string ConfigDirectory { get; }

    private FastServices(XlsxThemeProvider themes,
                         XlsxLanguageProvider languages, XlsxLayoutProvider layouts,
                         IAppSettings settings, UiZoom zoom, string configDirectory)
    {
        _themes = themes;
        _languages = languages;
        _layouts = layouts;
        Settings = settings;
        Zoom = zoom;
        ConfigDirectory = configDirectory;
    }

    /// <summary>
    /// Build the configuration service.
    ///
    /// <paramref name="configure"/> is optional; by default everything lives in
    /// <c>Public Documents\Fast\Config</c> with settings.json in %LocalAppData%\Fast.
    /// </summary>
    public static FastServices Create(Action<FastServicesOptions>? configure = null)
    {
        var options = new FastServicesOptions();
        configure?.Invoke(options);

        // An explicit ConfigDirectory wins outright. ApplicationName then only affects where the
        // default settings file goes.
        string configDirectory = options.ConfigDirectory ?? ConfigPaths.ForApplication(options.ApplicationName);
        // Seeding runs before the providers are built so they find the workbooks on first start.
        // With overwrite false, edited workbooks are never replaced here.
        if (options.EnsureSampleConfig)
            SampleConfigGenerator.EnsureAll(configDirectory, overwrite: false);

        // Settings must exist before the providers, because each provider receives its saved
        // selection at construction.
        IAppSettings settings = options.Settings ?? JsonAppSettings.ForApplication(options.ApplicationName);

        // The last saved theme is passed in as the initial selection. GetString returns null when
        // no value was ever saved.
        var themes = new XlsxThemeProvider(Path.Combine(configDirectory, "Themes.xlsx"),
                                           settings.GetString("Fast.Theme"));
        var languages = new XlsxLanguageProvider(Path.Combine(configDirectory, "Languages.xlsx"),
                                                 settings.GetString("Fast.Language"));
        var layouts = new XlsxLayoutProvider(Path.Combine(configDirectory, "Layouts.xlsx"),
                                             settings.GetString("Fast.Layout"));

        // UiZoom and the display options are process-wide singletons. Calling Create a second time
        // reattaches them to the newer settings store.
        var zoom = UiZoom.Current;
        zoom.AttachSettings(settings);
        IdentityColorDisplay.Current.AttachSettings(settings);
        ChromeCorners.Current.AttachSettings(settings);
        ControlCorners.Current.AttachSettings(settings);

        // The providers are kept as concrete types so that RegenerateConfig and ReloadLanguages
        // can call Reload, which the public interfaces do not expose.
        return new FastServices(themes, languages, layouts, settings, zoom, configDirectory);
    }

    /// <summary>Re-read Languages.xlsx.</summary>
    public void ReloadLanguages() => _languages.Reload();

    /// <summary>
    /// Re-seed the config folder (replacing the workbooks) and reload everything.
    /// </summary>
    public void RegenerateConfig()
    {
        // This overwrites any edits the user made to the workbooks. The reloads must follow so the
        // providers stop showing the replaced content.
        SampleConfigGenerator.EnsureAll(ConfigDirectory, overwrite: true);
        _themes.Reload();
        _layouts.Reload();
        _languages.Reload();
    }
}

/// <summary>Optional knobs for <see cref="FastServices.Create"/>.</summary>
public sealed class FastServicesOptions
{
    /// <summary>
    /// The per-application subfolder used by <see cref="FastServices.Create"/> when
    /// <see cref="ConfigDirectory"/> is not set —
    /// <c>Public Documents\&lt;ApplicationName&gt;\Config</c>; Fast's base config is "Fast".
    /// </summary>
    public string ApplicationName { get; set; } = "Fast";

    /// <summary>
    /// Directory holding the configuration workbooks. When set, takes precedence over
    /// <see cref="ApplicationName"/>.
    /// </summary>
    public string? ConfigDirectory { get; set; }

    /// <summary>Where the per-user selections are saved. Defaults to settings.json under %LocalAppData%\&lt;ApplicationName&gt;.</summary>
    public IAppSettings? Settings { get; set; }

    /// <summary>Generate any missing sample workbooks on start-up (default: true).</summary>
    public bool EnsureSampleConfig { get; set; } = true;
}
