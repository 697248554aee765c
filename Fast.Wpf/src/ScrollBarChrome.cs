/*
 * Keeps WPF scrollbar sizing and colour tokens in the application, subtree and per-bar resource
 * dictionaries in step with zoom, theme, language and layout. Bind subscribes once to provider and
 * corner changes, merges the ScrollBar.xaml dictionary through EnsureInstalled, then has Rehook
 * attach to the current providers and call Apply. Apply recomputes Metrics from the zoom factor
 * and writes them into app resources, along with a palette chosen by background luminance and
 * localized arrow tooltips. It moves onto the application dispatcher when called from another
 * thread. ApplyTo stamps the same tokens directly onto a host element and every ScrollBar found
 * beneath it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace Fast.Wpf;

/// <summary>Public facade for <see cref="ScrollBar"/> shared sizing and theme tokens.</summary>
public static class ScrollBarChrome
{
    /// <summary>
    /// Key used to find the style in the merged dictionary; if it is absent, the implicit
    /// ScrollBar-typed style from the same dictionary is used.
    /// </summary>
    public const string StyleKey = "Fast.ScrollBar";

    /// <summary>
    /// Brush keys written by WriteColors; an existing unfrozen SolidColorBrush under these keys is
    /// recoloured in place rather than replaced.
    /// </summary>
    public const string BackgroundKey = "Fast.ScrollBar.Background";
    public const string ForegroundKey = "Fast.ScrollBar.Foreground";
    public const string ThumbKey = "Fast.ScrollBar.Thumb";
    public const string ThumbHoverKey = "Fast.ScrollBar.ThumbHover";
    public const string TrackHoverKey = "Fast.ScrollBar.TrackHover";

    /// <summary>Application resource key for <see cref="Metrics.Thickness"/>.</summary>
    public const string ThicknessKey = "Fast.ScrollBar.Thickness";
    /// <summary>Application resource key for <see cref="Metrics.MinThumb"/>.</summary>
    public const string MinThumbKey = "Fast.ScrollBar.MinThumb";
    /// <summary>Application resource key for <see cref="Metrics.Corner"/>.</summary>
    public const string CornerRadiusKey = "Fast.ScrollBar.CornerRadius";

    /// <summary>Application resource key for <see cref="Metrics.ArrowMajor"/>.</summary>
    public const string ArrowMajorKey = "Fast.ScrollBar.ArrowMajor";
    /// <summary>Application resource key for <see cref="Metrics.ArrowMinor"/>.</summary>
    public const string ArrowMinorKey = "Fast.ScrollBar.ArrowMinor";
    /// <summary>Application resource key for <see cref="Metrics.ArrowBox"/>.</summary>
    public const string ArrowBoxKey = "Fast.ScrollBar.ArrowBox";
    /// <summary>Application resource key for <see cref="Metrics.ArrowStroke"/>.</summary>
    public const string ArrowStrokeKey = "Fast.ScrollBar.ArrowStroke";

    /// <summary>
    /// Brush key for the grip colour; the grip size keys follow.
    /// </summary>
    public const string GripKey = "Fast.ScrollBar.Grip";
    /// <summary>Application resource key for <see cref="Metrics.GripLength"/>.</summary>
    public const string GripLengthKey = "Fast.ScrollBar.GripLength";
    /// <summary>Application resource key for <see cref="Metrics.GripThickness"/>.</summary>
    public const string GripThicknessKey = "Fast.ScrollBar.GripThickness";
    /// <summary>Application resource key for <see cref="Metrics.GripGap"/>.</summary>
    public const string GripGapKey = "Fast.ScrollBar.GripGap";

    /// <summary>
    /// Tooltip string keys; EnsureInstalled seeds English text, and Apply replaces it with the
    /// results of ChromeProviders.Translate.
    /// </summary>
    public const string LineUpTipKey = "Fast.ScrollBar.LineUpTip";
    public const string LineDownTipKey = "Fast.ScrollBar.LineDownTip";
    public const string LineLeftTipKey = "Fast.ScrollBar.LineLeftTip";
    public const string LineRightTipKey = "Fast.ScrollBar.LineRightTip";

    /// <summary>Default thumb/cross-axis thickness at zoom <c>1.0</c>.</summary>
    public const double BaseThickness = 13;
    /// <summary>
    /// Base values are multiplied by zoom in ForZoom and then clamped to fixed floors.
    /// </summary>
    private const double BaseMinThumb = 20;

    public const double BaseArrowMajor = 27.3;
    public const double BaseArrowMinor = 15.6;
    /// <summary>Arrow stroke relative to zoom.</summary>
    public const double BaseArrowStroke = 2.85;
    /// <summary>
    /// Grip base sizes; in ForZoom the grip length is also capped at 72 % of the thumb's inner
    /// width.
    /// </summary>
    private const double BaseGripLength = 7.5;
    private const double BaseGripThickness = 1.6;
    private const double BaseGripGap = 1.4;

    /// <summary>
    /// Lazily created relative pack URI, compared against merged dictionary Sources so the chrome
    /// dictionary is merged only once.
    /// </summary>
    static Uri? _dictionaryUri;
    private static Uri DictionaryUri =>
        _dictionaryUri ??= new Uri("/Fast.Wpf;component/Themes/ScrollBar.xaml", UriKind.Relative);
    /// <summary>
    /// Providers currently subscribed to, kept so Rehook can detach from them before attaching to
    /// their replacements.
    /// </summary>
    private static IThemeProvider? _hookedThemes;
    private static ILanguageProvider? _hookedLanguages;
    private static ILayoutProvider? _hookedLayouts;
    private static UiZoom? _hookedZoom;
    /// <summary>
    /// Set only at the end of a completed EnsureInstalled pass on the UI thread; Refresh does
    /// nothing until then.
    /// </summary>
    private static bool _installed;
    /// <summary>
    /// Style taken from the chrome dictionary and assigned to bars by SizeBar; _chromeDict also
    /// receives the colours on every Apply.
    /// </summary>
    private static Style? _style;
    private static ResourceDictionary? _chromeDict;
    /// <summary>
    /// Guards the static event subscriptions so repeated Bind calls don't add duplicate handlers.
    /// </summary>
    private static bool _hooksAttached;

    internal static void Bind()
    {
        if (!_hooksAttached)
        {
            _hooksAttached = true;

            ChromeProviders.Changed += Rehook;
            ControlCorners.Current.Changed += OnChanged;
        }

        // Installation runs before Rehook so that the Apply it triggers finds _chromeDict set;
        // without an Application, both install and Apply return early.
        EnsureInstalled();
        Rehook();
    }

    /// <summary>Re-measures thumb / cross-axis tokens after zoom or theme-driven height changes.</summary>
    public static void Refresh()
    {
        if (!_installed)
            return;
        Apply();
    }

    private static void Rehook()
    {
        // Detaching from the old providers first keeps a replaced provider from still firing, and
        // keeps an unchanged one from ending up with two handlers.
        if (_hookedThemes is not null) _hookedThemes.ThemeChanged -= OnChanged;
        if (_hookedLanguages is not null) _hookedLanguages.LanguageChanged -= OnChanged;
        if (_hookedLayouts is not null) _hookedLayouts.LayoutChanged -= OnChanged;
        if (_hookedZoom is not null) _hookedZoom.Changed -= OnChanged;

        _hookedThemes = ChromeProviders.Themes;
        _hookedLanguages = ChromeProviders.Languages;
        _hookedLayouts = ChromeProviders.Layouts;
        _hookedZoom = ChromeProviders.Zoom;

        if (_hookedThemes is not null) _hookedThemes.ThemeChanged += OnChanged;
        if (_hookedLanguages is not null) _hookedLanguages.LanguageChanged += OnChanged;
        if (_hookedLayouts is not null) _hookedLayouts.LayoutChanged += OnChanged;
        _hookedZoom.Changed += OnChanged;
        // Applies immediately so the tokens reflect the new providers without waiting for their
        // next change event.
        Apply();
    }

    /// <summary>
    /// Every change source funnels into the same full recompute.
    /// </summary>
    private static void OnChanged() => Apply();

    private static void EnsureInstalled()
    {
        // Installation reruns while no style has been found, even if an earlier pass already set
        // _installed.
        if (_installed && _style is not null)
            return;

        var app = Application.Current;
        if (app is null)
            return;

        // Resource dictionaries belong to the UI thread, so calls from other threads are forwarded
        // synchronously with Invoke.
        if (!app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.Invoke(EnsureInstalled);
            return;
        }

        ResourceDictionary? chrome = null;
        // Reuse an already merged copy whose Source matches, so repeated installs don't merge the
        // dictionary twice.
        foreach (var merged in app.Resources.MergedDictionaries)
        {
            if (merged.Source == DictionaryUri)
            {
                chrome = merged;
                break;
            }
        }

        chrome ??= new ResourceDictionary { Source = DictionaryUri };
        if (!app.Resources.MergedDictionaries.Contains(chrome))
            app.Resources.MergedDictionaries.Add(chrome);

        _chromeDict = chrome;
        _style = (chrome[StyleKey] as Style) ?? (chrome[typeof(ScrollBar)] as Style);

        if (_style is not null)
        {
            // Storing the style under the type key makes it the implicit style for every ScrollBar
            // that resolves against app resources.
            app.Resources[typeof(ScrollBar)] = _style;
        }

        // Installation writes the 100 % metrics; the real zoom is applied by the Apply that Rehook
        // runs next.
        Write(app.Resources, ForZoom(1));
        WriteColors(app.Resources);
        // The chrome dictionary also gets the colours, so lookups resolved inside it see the
        // current palette.
        WriteColors(chrome);
        app.Resources[LineUpTipKey] = "Scroll up";
        app.Resources[LineDownTipKey] = "Scroll down";
        app.Resources[LineLeftTipKey] = "Scroll left";
        app.Resources[LineRightTipKey] = "Scroll right";
        _installed = true;
    }

    /// <summary>Proportional tokens for a logical zoom factor (<c>1.0</c> = 100 %).</summary>
    public static Metrics ForZoom(double zoom)
    {
        // A zoom below 0.5 is raised to 0.5 before any scaling.
        zoom = Math.Max(0.5, zoom);
        // Thickness floor protects keyboard / hit-testing at aggressive downscale.
        var thickness = Math.Max(6, BaseThickness * zoom);
        // Example at zoom 1: thickness 13, minThumb 20, button length 40, inner 10, arrow box 6.5,
        // stroke 2.85, grip length min(7.2, 7.5) = 7.2. At zoom 0.5: thickness 6.5 and minThumb
        // 10.
        var minThumb = Math.Max(8, BaseMinThumb * zoom);
        // Button length, which is passed as ThumbMetric, is twice the minimum thumb.
        var buttonLength = minThumb * 2;
        // Inner width leaves a 3-unit inset inside the bar and is floored at 4.
        var inner = Math.Max(4, thickness - 3);

        // Radius is the smaller of half the inner width and 35 % of the thickness, with a minimum
        // of 1.5, before ControlCorners adjusts it; at zoom 1 that is min(5, 4.55) = 4.55.
        var cornerRadius = ControlCorners.Current.Of(Math.Max(1.5, Math.Min(inner * 0.5, thickness * 0.35)));

        // Both arrow dimensions use the same half-thickness box.
        var arrowBox = Math.Max(4, thickness * 0.5);
        var arrowMajor = arrowBox;
        var arrowMinor = arrowBox;

        var stroke = Math.Max(1.5, BaseArrowStroke * zoom);
        var gripLength = Math.Max(4, Math.Min(inner * 0.72, BaseGripLength * zoom));
        var gripThickness = Math.Max(1, BaseGripThickness * zoom);
        var gripGap = Math.Max(0.75, BaseGripGap * zoom);

        return new Metrics(thickness, minThumb, buttonLength, new CornerRadius(cornerRadius), arrowMajor, arrowMinor, arrowBox, stroke, gripLength, gripThickness, gripGap);
    }

    /// <summary>Stamps tokens on a subtree (e.g. dialogs).</summary>
    public static void ApplyTo(FrameworkElement host, double zoom)
    {
        ArgumentNullException.ThrowIfNull(host);
        // Installing first makes _style known, so SizeBar can assign it.
        EnsureInstalled();
        var metrics = ForZoom(zoom);
        Write(host.Resources, metrics);
        WriteColors(host.Resources);
        // Descendants skips the root, so a ScrollBar passed as the host is sized separately.
        if (host is ScrollBar selfBar) SizeBar(selfBar, metrics);
        // Only bars already present in the visual tree are reached here.
        foreach (var bar in VisualTree.Descendants<ScrollBar>(host)) SizeBar(bar, metrics);
    }

    /// <summary>
    /// Writes the metric tokens into a <see cref="ResourceDictionary"/>.
    /// </summary>
    public static void Write(ResourceDictionary resources, Metrics metrics)
    {
        ArgumentNullException.ThrowIfNull(resources);
        SetIfChanged(resources, ThicknessKey, metrics.Thickness);
        SetIfChanged(resources, MinThumbKey, metrics.MinThumb);
        SetIfChanged(resources, CornerRadiusKey, metrics.Corner);
        SetIfChanged(resources, ArrowMajorKey, metrics.ArrowMajor);
        SetIfChanged(resources, ArrowMinorKey, metrics.ArrowMinor);
        SetIfChanged(resources, ArrowBoxKey, metrics.ArrowBox);
        SetIfChanged(resources, ArrowStrokeKey, metrics.ArrowStroke);
        SetIfChanged(resources, GripLengthKey, metrics.GripLength);
        SetIfChanged(resources, GripThicknessKey, metrics.GripThickness);
        SetIfChanged(resources, GripGapKey, metrics.GripGap);
        // Overriding these SystemParameters keys gives any template that references them
        // dynamically the same thickness.
        SetIfChanged(resources, SystemParameters.VerticalScrollBarWidthKey, metrics.Thickness);
        SetIfChanged(resources, SystemParameters.HorizontalScrollBarHeightKey, metrics.Thickness);
        // Button lengths for both orientations take ThumbMetric, which is twice MinThumb.
        SetIfChanged(resources, SystemParameters.VerticalScrollBarButtonHeightKey, metrics.ThumbMetric);
        SetIfChanged(resources, SystemParameters.HorizontalScrollBarButtonWidthKey, metrics.ThumbMetric);
        SetIfChanged(resources, SystemParameters.VerticalScrollBarThumbHeightKey, metrics.MinThumb);
        SetIfChanged(resources, SystemParameters.HorizontalScrollBarThumbWidthKey, metrics.MinThumb);
    }

    /// <summary>
    /// Writes <paramref name="value"/> at <paramref name="key"/> only when the stored value differs.
    /// When no change is needed the existing mapping is left untouched; otherwise the key is
    /// overwritten in place when present, or added via the indexer.
    /// </summary>
    private static void SetIfChanged(ResourceDictionary resources, object key, object value)
    {
        // Skipping equal values avoids needless resource invalidation on each Apply; Equals
        // compares the boxed doubles and CornerRadius by value.
        if (resources.Contains(key) && Equals(resources[key], value))
            return;

        resources[key] = value; // indexer replaces an existing key's value or adds a new key
    }

    private static void SizeBar(ScrollBar bar, Metrics metrics)
    {
        // The style is assigned only when it differs, because setting a Style re-templates the
        // bar.
        if (_style is not null && bar.Style != _style)
            bar.Style = _style;
        // Tokens written into the bar's own resources take precedence over ancestor values for
        // lookups that start at the bar.
        Write(bar.Resources, metrics);
        WriteColors(bar.Resources);
        // Only the cross-axis size is fixed; the length along the scroll direction stays free.
        if (bar.Orientation == Orientation.Vertical)
        {
            if (bar.Width != metrics.Thickness) bar.Width = metrics.Thickness;
            if (bar.MinWidth != metrics.Thickness) bar.MinWidth = metrics.Thickness;
        }
        else
        {
            if (bar.Height != metrics.Thickness) bar.Height = metrics.Thickness;
            if (bar.MinHeight != metrics.Thickness) bar.MinHeight = metrics.Thickness;
        }
    }

    private static void Apply()
    {
        var app = Application.Current;
        if (app is null)
            return;

        // Change events may arrive off the UI thread; the work is redone synchronously on the
        // dispatcher.
        if (!app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.Invoke(Apply);
            return;
        }

        // Only app-level and chrome-dictionary resources are updated here; subtrees stamped by
        // ApplyTo keep their local tokens until ApplyTo is called again.
        Write(app.Resources, ForZoom(ChromeProviders.ZoomFactor(true)));
        WriteColors(app.Resources);

        if (_chromeDict is not null)
            WriteColors(_chromeDict);

        // Tooltips are reassigned on every pass so a language change takes effect, with the
        // English text passed alongside each key.
        app.Resources[LineUpTipKey] = ChromeProviders.Translate("Scroll.LineUp", "Scroll up");
        app.Resources[LineDownTipKey] = ChromeProviders.Translate("Scroll.LineDown", "Scroll down");
        app.Resources[LineLeftTipKey] = ChromeProviders.Translate("Scroll.LineLeft", "Scroll left");
        app.Resources[LineRightTipKey] = ChromeProviders.Translate("Scroll.LineRight", "Scroll right");
    }

    private static void WriteColors(ResourceDictionary resources)
    {
        // The palette is resolved on each call, so every dictionary gets colours from the current
        // theme background.
        var (thumb, thumbHover, fore, gripColor, trackHover) = Palette();

        // The background is transparent for every theme.
        SetBrush(resources, BackgroundKey, Colors.Transparent);
        SetBrush(resources, ForegroundKey, fore);
        SetBrush(resources, ThumbKey, thumb);
        SetBrush(resources, ThumbHoverKey, thumbHover);
        SetBrush(resources, GripKey, gripColor);
        SetBrush(resources, TrackHoverKey, trackHover);
    }

    /// <summary>
    /// Resolves the scrollbar palette from the active theme's background.
    /// </summary>
    private static (Color Thumb, Color ThumbHover, Color Fore, Color Grip, Color TrackHover) Palette()
    {
        var themes = ChromeProviders.Themes;
        // A missing theme provider or Background colour falls back to white, which selects the
        // light palette.
        var bg = themes is not null ? ColorOf(themes, "Background", 255, 255, 255) : Color.FromRgb(255, 255, 255);
        // Backgrounds with luminance below 0.45 count as dark: dark themes get a light thumb that
        // lightens on hover, light themes a mid-grey thumb that darkens on hover.
        var darkBackground = FastColor.FromRgb(bg.R, bg.G, bg.B).Luminance < 0.45;

        var thumb = darkBackground ? Color.FromRgb(176, 176, 180) : Color.FromRgb(168, 168, 168);
        var thumbHover = darkBackground ? Lighten(thumb, 0.18) : Darken(thumb, 0.18);

        var arrow = darkBackground ? Color.FromRgb(176, 176, 180) : Color.FromRgb(136, 136, 136);

        var grip = darkBackground ? Color.FromRgb(240, 240, 244) : Color.FromRgb(74, 74, 74);
        // Track hover is a translucent overlay: white at alpha 40 on dark backgrounds, black at
        // alpha 20 on light ones.
        var trackHover = darkBackground ? Color.FromArgb(40, 255, 255, 255) : Color.FromArgb(20, 0, 0, 0);

        // The arrow colour is returned in the Fore slot and ends up under ForegroundKey.
        return (thumb, thumbHover, arrow, grip, trackHover);
    }

    private static void SetBrush(ResourceDictionary resources, string key, Color color)
    {
        // Read-only dictionaries are skipped without error.
        if (resources.IsReadOnly)
            return;

        // Recolouring the existing brush also reaches elements that took it through
        // StaticResource; replacing the entry would reach only DynamicResource users.
        if (TryUpdateBrush(resources, key, color))
            return;

        try
        {
            // The fallback replaces whatever is stored, including frozen brushes and non-brush
            // values.
            resources[key] = new SolidColorBrush(color);
        }
        catch (InvalidOperationException)
        {
            // Dictionary may be locking while another thread reads Resources.
        }
    }

    /// <summary>
    /// Returns true only when it finds an unfrozen SolidColorBrush usable from the current thread
    /// and that brush now has the colour; any other case makes SetBrush replace the entry.
    /// </summary>
    private static bool TryUpdateBrush(ResourceDictionary resources, string key, Color color)
    {
        try
        {
            if (!resources.Contains(key))
                return false;

            // Mutating a SolidColorBrush off its owner dispatcher throws.
            if (resources[key] is not SolidColorBrush brush)
                return false;

            var dispatcher = brush.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
                return false;

            // Frozen brushes are immutable, so the entry has to be replaced instead.
            if (brush.IsFrozen)
                return false;

            if (brush.Color != color)
                brush.Color = color;
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Theme colours are converted through ThemePalette; a missing key yields the given RGB
    /// fallback.
    /// </summary>
    private static Color ColorOf(IThemeProvider themes, string key, byte r, byte g, byte b) =>
        themes.TryGetColor(key, out var color) ? ThemePalette.ToColor(color) : Color.FromRgb(r, g, b);

    /// <summary>
    /// Lightening and darkening go through FastColor and rebuild the colour with FromRgb, so the
    /// result is always opaque.
    /// </summary>
    private static Color Lighten(Color c, double factor)
    {
        var lighter = FastColor.FromRgb(c.R, c.G, c.B).Lighten(factor);
        return Color.FromRgb(lighter.R, lighter.G, lighter.B);
    }

    private static Color Darken(Color c, double factor)
    {
        var darker = FastColor.FromRgb(c.R, c.G, c.B).Darken(factor);
        return Color.FromRgb(darker.R, darker.G, darker.B);
    }

    /// <summary>Chrome metrics for one resolved zoom factor.</summary>
    public readonly record struct Metrics(double Thickness, double MinThumb, double ThumbMetric,
        CornerRadius Corner, double ArrowMajor, double ArrowMinor, double ArrowBox, double ArrowStroke,
        double GripLength, double GripThickness, double GripGap);
}
