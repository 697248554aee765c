namespace Fast;

/// <summary>Named colour themes with one selected at a time.</summary>
public interface IThemeProvider
{
    event Action ThemeChanged;

    string CurrentTheme { get; }

    void SetTheme(string name);

    /// <summary>The colour of <paramref name="key"/> in the current theme.</summary>
    bool TryGetColor(string key, out FastColor color);
}
