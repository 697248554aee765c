namespace Fast;

/// <summary>
/// The UI-text catalogue: the available languages, the selected one, and key lookups. Translate
/// hands back the key itself when the current language has no text for it.
/// </summary>
public interface ILanguageProvider
{
    event Action? LanguageChanged;

    IReadOnlyList<string> LanguageCodes { get; }

    string CurrentLanguage { get; }

    void SetLanguage(string code);

    string Translate(string key, LocalizedField field = LocalizedField.Title);

    bool TryGetText(string key, out LocalizedText text);
}
