/*
 * Implements IAppSettings over a dictionary, so tests can plant raw stored strings; GetString
 * returns null for a missing key.
 */
using Fast;

namespace LibraryEditor2.Tests.FastCore;

/// <summary>An in-memory settings store for tests.</summary>
public sealed class MemorySettings : IAppSettings
{
    public Dictionary<string, string> Values { get; } = new();

    public string? GetString(string key) => Values.GetValueOrDefault(key);

    public void SetString(string key, string value) => Values[key] = value;
}
