namespace Fast;

// Translation lookups the ILanguageProvider contract leaves to its callers: Translate hands back
// the requested key unchanged for an untranslated language, so "is this text there" has to be
// asked rather than betrayed by the fallback.
public static class LanguageText
{
    /// <summary>True when <paramref name="text"/> is the raw key Translate falls back to.</summary>
    public static bool IsUntranslated(string? text, string key) =>
        string.IsNullOrEmpty(text) || string.Equals(text, key, StringComparison.Ordinal);

    /// <summary>The translated text, or <paramref name="fallback"/> when the catalogue has none.</summary>
    public static string OrFallback(ILanguageProvider? language, string key, string fallback,
        LocalizedField field = LocalizedField.Title)
    {
        // Without a provider every caller gets its built-in text.
        if (language is null)
        {
            return fallback;
        }

        var translated = language.Translate(key, field);
        return IsUntranslated(translated, key) ? fallback : translated;
    }

    /// <summary>
    /// Unlike OrFallback, whitespace-only translations also count as missing, and only the Title
    /// field is asked.
    /// </summary>
    public static string OrFallbackBlank(ILanguageProvider? language, string key, string fallback)
    {
        if (language is null)
        {
            return fallback;
        }

        var translated = language.Translate(key, LocalizedField.Title);
        return !string.IsNullOrWhiteSpace(translated) && !string.Equals(translated, key, StringComparison.Ordinal)
            ? translated
            : fallback;
    }
}
