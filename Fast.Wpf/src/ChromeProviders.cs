/*
 * Holds the process-wide theme, language, layout and zoom providers that Bind installs, and lets
 * other code read them. Until Bind runs, Zoom falls back to UiZoom.Current, and the other
 * providers stay null.
 */
using System;
using Fast.Config;
using System.Windows;

namespace Fast.Wpf
{
    public static class ChromeProviders
    {
        private static UiZoom? _zoom;

        public static IThemeProvider? Themes { get; private set; }
        public static ILanguageProvider? Languages { get; private set; }
        public static ILayoutProvider? Layouts { get; private set; }
        public static UiZoom Zoom => _zoom ?? UiZoom.Current;
        public static event Action? Changed;

        /// <summary>
        /// With UI zoom disallowed the factor is exactly 1.0; otherwise the current zoom value is
        /// snapped first.
        /// </summary>
        public static double ZoomFactor(bool allowUiZoom = true) =>
            allowUiZoom ? UiZoom.Snap(Zoom.Value) : 1.0;

        /// <summary>
        /// A null or empty key skips the language provider and yields the fallback directly.
        /// </summary>
        public static string Translate(string key, string fallback) =>
            string.IsNullOrEmpty(key)
                ? fallback
                : LanguageText.OrFallback(Languages, key, fallback);

        /// <summary>
        /// Only bound providers overwrite the palette's own; Invalidate runs either way.
        /// </summary>
        public static void ApplyTo(ThemePalette palette)
        {
            ArgumentNullException.ThrowIfNull(palette);

            if (Themes is not null)
                palette.Theme = Themes;
            if (Layouts is not null)
                palette.Layout = Layouts;
            palette.Invalidate();
        }

        internal static void Bind(
            IThemeProvider themes,
            ILanguageProvider languages,
            ILayoutProvider layouts,
            UiZoom zoom)
        {
            Themes = themes;
            Languages = languages;
            Layouts = layouts;
            _zoom = zoom;
            // Raised only after all four fields are assigned, so handlers see a complete set.
            Changed?.Invoke();
        }
    }
}
