using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace Fast.Config;

/// <summary>
/// Tiny JSON-backed settings file stored per user (Windows: %LocalAppData%\&lt;app&gt;\settings.json).
/// Values are stored as strings; numbers are round-tripped with the invariant culture.
/// </summary>
public sealed class JsonAppSettings : IAppSettings
{
    private readonly string _path;
    private readonly Dictionary<string, string> _values;
    private readonly object _gate = new();
    // Coalesce bursts of changes: each save is a full rewrite of the file, so saves are
    // debounced into one trailing write. Save() forces the write out synchronously.
    private Timer? _saveTimer;
    /// <summary>
    /// Every change restarts this 300 ms window. A steady stream of changes spaced less than 300 ms
    /// apart delays the write until they stop.
    /// </summary>
    private const int DebounceMs = 300;

    public JsonAppSettings(string path)
    {
        _path = path;
        // Loading happens once, here. Edits made to the file afterwards are not seen by this
        // instance.
        _values = Load(path);
    }

    /// <summary>Per-user store at %LocalAppData%\&lt;appName&gt;\settings.json.</summary>
    public static JsonAppSettings ForApplication(string appName)
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName);
        // CreateDirectory does nothing if the folder already exists, so Save can write without
        // creating it first.
        Directory.CreateDirectory(folder);
        return new JsonAppSettings(Path.Combine(folder, "settings.json"));
    }

    private static Dictionary<string, string> Load(string path)
    {
        try
        {
            // Deserialize returns null for a literal "null" document, and an empty dictionary is
            // used in that case.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                       ?? new Dictionary<string, string>();
        }
        catch
        {
            // Corrupt or unreadable settings are simply discarded.
        }
        // A missing or unreadable file gives an empty store, and the next save replaces it.
        return new Dictionary<string, string>();
    }

    public string? GetString(string key)
        => _values.GetValueOrDefault(key);

    public void SetString(string key, string value)
    {
        _values[key] = value;
        ScheduleSave();
    }

    /// <summary>
    /// The invariant culture means "1.25" parses the same way under every locale. Values that are
    /// missing or not numeric read as null.
    /// </summary>
    public double? GetDouble(string key)
        => _values.TryGetValue(key, out string? raw)
           && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
           ? v : null;

    public void SetDouble(string key, double value)
        => SetString(key, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>Schedule a debounced write of the store; a later schedule folds in the earlier.</summary>
    public void ScheduleSave()
    {
        lock (_gate)
        {
            // Disposing the pending timer cancels its write, so only the newest schedule fires.
            _saveTimer?.Dispose();
            _saveTimer = new Timer(_ =>
            {
                // The callback clears its own timer under the gate before saving, so a schedule
                // arriving during the write starts a fresh timer.
                lock (_gate) { _saveTimer?.Dispose(); _saveTimer = null; }
                Save();
            }, null, DebounceMs, Timeout.Infinite);
        }
    }

    /// <summary>Write the store now, cancelling any scheduled debounced write.</summary>
    public void Save()
    {
        // The timer is cancelled first so a pending debounced write does not repeat this one.
        lock (_gate) { _saveTimer?.Dispose(); _saveTimer = null; }
        try
        {
            // The whole file is rewritten on every save, so a failure midway can leave a truncated
            // file. Load would then discard it.
            File.WriteAllText(_path, JsonSerializer.Serialize(
                _values, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Settings persistence is best-effort; never crash the UI over it.
        }
    }

    /// <summary>Cancel any scheduled write and discard every value held in memory.</summary>
    public void Clear()
    {
        // Only memory is cleared. The file on disk keeps its old contents until the next save.
        lock (_gate) { _saveTimer?.Dispose(); _saveTimer = null; _values.Clear(); }
    }
}
