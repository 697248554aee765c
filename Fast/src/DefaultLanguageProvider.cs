using System.Globalization;

namespace Fast;

/// <summary>
/// The language provider used before any catalogue is attached: it holds no texts, so every key
/// translates to itself, and its language is the machine culture's.
/// </summary>
public sealed class DefaultLanguageProvider : ILanguageProvider
{
    private string _current = CultureInfo.CurrentCulture.Name is { Length: > 0 } name ? name : "en-US";

    public event Action? LanguageChanged;

    public string CurrentLanguage => _current;

    /// <summary>Switches to any valid culture name; anything else is ignored.</summary>
    public void SetLanguage(string code)
    {
        if (string.IsNullOrWhiteSpace(code) || string.Equals(code, _current, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            _current = CultureInfo.GetCultureInfo(code).Name;
        }
        catch (CultureNotFoundException)
        {
            return;
        }

        LanguageChanged?.Invoke();
    }

    public string Translate(string key, LocalizedField field = LocalizedField.Title) => key;
}
