/*
 * Covers LanguageText. When a provider returns the key itself, the text counts as untranslated and
 * the caller's fallback is used.
 */
using Fast;

namespace LibraryEditor2.Tests.FastCore;

public class LanguageTextTests
{
    /// <summary>
    /// Translates one key and returns any other key unchanged.
    /// </summary>
    private sealed class OneText(string key, string text) : ILanguageProvider
    {
        public event Action? LanguageChanged { add { } remove { } }
        public string CurrentLanguage => "en-US";
        public void SetLanguage(string code) { }
        public string Translate(string k, LocalizedField field = LocalizedField.Title) => k == key ? text : k;
    }

    [Fact]
    public void Untranslated_or_missing_text_gives_the_callers_fallback()
    {
        Assert.Equal("Fallback", LanguageText.OrFallback(null, "Dialog.X", "Fallback"));
        Assert.Equal("Fallback", LanguageText.OrFallback(new DefaultLanguageProvider(), "Dialog.X", "Fallback"));
        Assert.Equal("Zoeken", LanguageText.OrFallback(new OneText("Dialog.X", "Zoeken"), "Dialog.X", "Fallback"));

        var blank = new OneText("Dialog.X", "  ");
        // OrFallback keeps a blank translation, while OrFallbackBlank replaces a whitespace-only
        // one.
        Assert.Equal("  ", LanguageText.OrFallback(blank, "Dialog.X", "Fallback"));
        Assert.Equal("Fallback", LanguageText.OrFallbackBlank(blank, "Dialog.X", "Fallback"));
        Assert.True(LanguageText.IsUntranslated("Dialog.X", "Dialog.X"));
    }
}
