namespace Fast;

/// <summary>
/// The UI-text catalogue: the selected language and key lookups. Translate
/// hands back the key itself when the current language has no text for it.
/// </summary>
public interface ILanguageProvider
{
    event Action? LanguageChanged;

    string CurrentLanguage { get; }

    void SetLanguage(string code);

    string Translate(string key, LocalizedField field = LocalizedField.Title);
}
