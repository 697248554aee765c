/*
 * Loads named color themes from the first worksheet of an xlsx workbook, or from a binary cache of
 * it, and answers color lookups for the selected theme. LoadFromWorkbook tries the cache first; on
 * a miss it parses the workbook and rewrites the cache via WriteCache, so the reader and writer
 * must keep one field order. SetTheme and Reload change the selection and raise ThemeChanged so
 * subscribers fetch colors again.
 */
using System.Collections.Frozen;

namespace Fast.Config;

public sealed class XlsxThemeProvider : IThemeProvider
{
    private readonly string _xlsxPath;
    private FrozenDictionary<string, FrozenDictionary<string, FastColor>> _themes;
    private List<string> _names;
    private string _current;

    public event Action ThemeChanged;

    public XlsxThemeProvider(string xlsxPath, string initialTheme = null)
    {
        _xlsxPath = xlsxPath;
        LoadFromWorkbook();
        _current = FastDefaults.Resolve(initialTheme, _names, "Light");
    }

    /// <summary>Re-reads the themes from disk and broadcasts a change so every
    /// subscriber re-resolves colors. Fire when the underlying workbook is edited.</summary>
    public void Reload()
    {
        // Keep the active name so the same theme can be re-resolved against the freshly loaded
        // list, which may no longer contain it.
        var active = _current;
        LoadFromWorkbook();
        _current = FastDefaults.Resolve(active, _names, "Light");
        ThemeChanged?.Invoke();
    }

    private void LoadFromWorkbook()
    {
        using var cache = XlsxConfigCache.TryOpenRead(_xlsxPath);
        if (cache is not null && TryLoadFromCache(cache))
            return;

        LoadFromWorkbookCore();
        XlsxConfigCache.Write(_xlsxPath, WriteCache);
    }

    private bool TryLoadFromCache(BinaryReader reader)
    {
        try
        {
            // Reads the layout WriteCache emits: names, then per theme its name, entry count, and
            // each key with A, R, G, B bytes.
            var nameCount = reader.ReadInt32();
            var names = new List<string>(nameCount);
            for (var i = 0; i < nameCount; i++)
                names.Add(reader.ReadString());

            var themeCount = reader.ReadInt32();
            var themes = new Dictionary<string, FrozenDictionary<string, FastColor>>(themeCount, StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < themeCount; i++)
            {
                var themeName = reader.ReadString();
                var entryCount = reader.ReadInt32();
                var map = new Dictionary<string, FastColor>(entryCount, StringComparer.OrdinalIgnoreCase);
                for (var j = 0; j < entryCount; j++)
                {
                    var key = reader.ReadString();
                    var a = reader.ReadByte();
                    var r = reader.ReadByte();
                    var g = reader.ReadByte();
                    var b = reader.ReadByte();
                    map[key] = new FastColor(a, r, g, b);
                }
                themes[themeName] = map.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
            }

            // An empty name list counts as a miss so the workbook is parsed instead; fields are
            // assigned only after a full read, so a failure leaves them untouched.
            if (names.Count == 0)
                return false;

            _names = names;
            _themes = themes.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
            return true;
        }
        catch
        {
            // Any read error, such as a truncated stream, falls back to parsing the workbook.
            return false;
        }
    }

    private void WriteCache(BinaryWriter writer)
    {
        writer.Write(_names.Count);
        foreach (var name in _names)
            writer.Write(name);

        writer.Write(_themes.Count);
        foreach (var (themeName, map) in _themes)
        {
            writer.Write(themeName);
            writer.Write(map.Count);
            foreach (var (key, color) in map)
            {
                writer.Write(key);
                writer.Write(color.A);
                writer.Write(color.R);
                writer.Write(color.G);
                writer.Write(color.B);
            }
        }
    }

    private void LoadFromWorkbookCore()
    {
        using var wb = XlsxConfigBase.OpenWorkbook(_xlsxPath);
        var ws = wb.Worksheets.First();
        _names = XlsxConfigBase.ReadProfileNames(ws);
        // Cells with no fill color come back null and are dropped, so a missing key reads as
        // absent rather than as a default color.
        var data = XlsxConfigBase.ReadTable<FastColor?>(ws, XlsxConfigBase.ReadFillColor);
        _themes = data.ToFrozenDictionary(
            kv => kv.Key,
            kv => kv.Value
                    .Where(e => e.Value.HasValue)
                    .ToFrozenDictionary(e => e.Key, e => e.Value!.Value, StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);

        // No profile names means no usable themes; the exception escapes the constructor or
        // Reload.
        if (_names.Count == 0)
            throw new InvalidOperationException($"No themes found in '{_xlsxPath}'.");
    }

    public IReadOnlyList<string> ThemeNames => _names;
    public string CurrentTheme => _current;

    public void SetTheme(string name)
    {
        // Matches case-insensitively and stores the list's own spelling; unknown names and the
        // already-current theme are ignored without raising the event.
        var match = _names.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        if (match is null || match == _current) return;
        _current = match;
        ThemeChanged?.Invoke();
    }

    public bool TryGetColor(string key, out FastColor color)
    {
        if (_themes.TryGetValue(_current, out var map) && map.TryGetValue(key, out color))
            return true;

        color = default;
        return false;
    }

    /// <summary>
    /// Reads from the named theme regardless of the current selection; an unknown theme or key
    /// yields default and false.
    /// </summary>
    public bool TryGetColor(string themeName, string key, out FastColor color)
    {
        if (_themes.TryGetValue(themeName, out var map) && map.TryGetValue(key, out color))
            return true;

        color = default;
        return false;
    }
}
