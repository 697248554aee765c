namespace Fast;

/// <summary>Named colour themes with one selected at a time.</summary>
public interface IThemeProvider
{
    event Action ThemeChanged;

    IReadOnlyList<string> ThemeNames { get; }

    string CurrentTheme { get; }

    void SetTheme(string name);

    /// <summary>The colour of <paramref name="key"/> in the current theme.</summary>
    bool TryGetColor(string key, out FastColor color);

    bool TryGetColor(string themeName, string key, out FastColor color);
}
