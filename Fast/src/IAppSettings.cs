namespace Fast;

/// <summary>
/// A per-user key/value store for preferences. Values are strings; a key that was never saved
/// reads as null.
/// </summary>
public interface IAppSettings
{
    string? GetString(string key);

    void SetString(string key, string value);
}
