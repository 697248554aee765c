/*
 * Keeps two string lists under keys built from a prefix, storing each as a JSON array through the
 * settings' string getter and setter. Load reads both keys, Save overwrites both, and empty or
 * unreadable values come back as empty lists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Fast;

/// <summary>
/// Persists the pinned and recent quick-access launcher paths as JSON in
/// <see cref="IAppSettings"/>.
/// </summary>
public sealed class SettingsQuickAccessStore : IQuickAccessStore
{
    private IAppSettings _settings;
    private readonly string _pinnedKey;
    private readonly string _recentKey;

    /// <param name="settings">The settings store.</param>
    /// <param name="keyPrefix">Key namespace — one store can serve several launchers.</param>
    public SettingsQuickAccessStore(IAppSettings settings, string keyPrefix = "Fast.QuickAccess")
    {
        _settings = settings;
        // With the default prefix the keys are "Fast.QuickAccess.Pinned" and
        // "Fast.QuickAccess.Recent".
        _pinnedKey = keyPrefix + ".Pinned";
        _recentKey = keyPrefix + ".Recent";
    }

    /// <inheritdoc />
    public (List<string> Pinned, List<string> Recent) Load()
    {
        return (Read(_pinnedKey), Read(_recentKey));
    }

    /// <inheritdoc />
    public void Save(IReadOnlyList<string> pinned, IReadOnlyList<string> recent)
    {
        _settings.SetString(_pinnedKey, JsonSerializer.Serialize(pinned));
        _settings.SetString(_recentKey, JsonSerializer.Serialize(recent));
    }

    private List<string> Read(string key)
    {
        string json = _settings.GetString(key);
        if (string.IsNullOrEmpty(json))
        {
            return new List<string>();
        }

        try
        {
            // A JSON null gives an empty list, and null or whitespace-only entries are dropped, so
            // ["a", " ", null] loads as ["a"].
            return JsonSerializer.Deserialize<List<string>>(json)?.Where(p => !string.IsNullOrWhiteSpace(p)).ToList()
                   ?? new List<string>();
        }
        catch (JsonException)
        {
            // Malformed JSON counts as no saved data instead of failing the load.
            return new List<string>();
        }
    }
}
