using System.Globalization;
using ClosedXML.Excel;

namespace Fast.Config;

/// <summary>
/// Full UI layouts from a spreadsheet: rows are keys, columns are layouts. Everything is baked up
/// front — a layout flip swaps one string dictionary, and GetDouble goes through a small cache so
/// the flip doesn't re-parse dozens of cells.
/// </summary>
public sealed class XlsxLayoutProvider : ILayoutProvider
{
    private readonly string _xlsxPath;
    private Dictionary<string, Dictionary<string, string>> _layouts = null!;
    private List<string> _names = null!;
    private string _current = null!;

    public XlsxLayoutProvider(string xlsxPath, string? initialLayout = null)
    {
        _xlsxPath = xlsxPath;
        LoadFromWorkbook();
        // An unknown or null initial layout falls back to DefaultLayout through Resolve.
        _current = FastDefaults.Resolve(initialLayout, _names, new[] { DefaultLayout });
    }

    /// <summary>
    /// The layout picked when the requested one isn't in the file.
    /// </summary>
    private const string DefaultLayout = "Compact";

    /// <summary>Re-read the file (live edit); same profile when it still exists.</summary>
    public void Reload()
    {
        var wanted = _current;
        LoadFromWorkbook();
        // Cached doubles are keyed by layout name and key, so entries from the old file would
        // otherwise survive the reload.
        _doubleCache.Clear();
        // If the previous layout disappeared from the file, the current layout moves to the
        // fallback. LayoutChanged fires even when nothing changed.
        _current = FastDefaults.Resolve(wanted, _names, new[] { DefaultLayout });
        LayoutChanged?.Invoke();
    }

    // The sidecar is tried first; on a miss the workbook is parsed and the sidecar rewritten.
    private void LoadFromWorkbook()
    {
        // The reader's header has already been checked, and it is disposed whether or not the body
        // is accepted.
        using var cached = XlsxConfigCache.TryOpenRead(_xlsxPath);
        // A rejected body leaves the previous _names and _layouts in place, because they are only
        // assigned after the whole body has been read.
        if (cached is not null && TryLoadFromCache(cached)) return;

        LoadFromWorkbookCore();
        // The sidecar is written only after a successful parse. A throw from the core load skips
        // it.
        XlsxConfigCache.Write(_xlsxPath, WriteCache);
    }

    // Any damage at all means "parse the workbook", so a corrupt cache body can never leak through as a layout.
    private bool TryLoadFromCache(BinaryReader reader)
    {
        try
        {
            var nameCount = reader.ReadInt32();
            // A garbage count throws here, for example a negative capacity, and the catch turns
            // that into a cache miss.
            var names = new List<string>(nameCount);
            for (var i = 0; i < nameCount; i++) names.Add(reader.ReadString());

            var rowCount = reader.ReadInt32();
            var layouts = new Dictionary<string, Dictionary<string, string>>(rowCount, StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < rowCount; i++)
            {
                var key = reader.ReadString();
                var columnCount = reader.ReadInt32();
                var row = new Dictionary<string, string>(columnCount, StringComparer.OrdinalIgnoreCase);
                for (var j = 0; j < columnCount; j++) row[reader.ReadString()] = reader.ReadString();
                layouts[key] = row;
            }

            // An empty name list is rejected, because the workbook path would throw for it rather
            // than accept it.
            if (names.Count == 0) return false;
            _names = names;
            _layouts = layouts;
            return true;
        }
        catch { return false; }
    }

    private void WriteCache(BinaryWriter writer)
    {
        writer.Write(_names.Count);
        foreach (var name in _names) writer.Write(name);

        writer.Write(_layouts.Count);
        // The outer keys are layout names, not row keys, because ReadTable indexes by profile. The
        // reader mirrors that same layout → key → value shape.
        foreach (var (key, row) in _layouts)
        {
            writer.Write(key);
            writer.Write(row.Count);
            foreach (var (name, value) in row)
            {
                writer.Write(name);
                writer.Write(value);
            }
        }
    }

    private void LoadFromWorkbookCore()
    {
        using var workbook = XlsxConfigBase.OpenWorkbook(_xlsxPath);
        var sheet = workbook.Worksheets.First();
        _names = XlsxConfigBase.ReadProfileNames(sheet);
        _layouts = XlsxConfigBase.ReadTable(sheet, cell =>
        {
            // A number typed into the sheet is kept in invariant form, which GetDouble parses.
            var text = cell.DataType == XLDataType.Number
                ? cell.GetDouble().ToString(CultureInfo.InvariantCulture)
                : cell.GetString();
            return string.IsNullOrEmpty(text) ? null : text;
        });
        // Names are assigned before this check, so a failed load still replaces _names with an
        // empty list.
        if (_names.Count == 0)
            throw new InvalidOperationException($"No layouts found in '{_xlsxPath}'.");
    }

    public IReadOnlyList<string> LayoutNames => _names;
    public string CurrentLayout => _current;

    public void SetLayout(string name)
    {
        var match = _names.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        // Unknown names are ignored silently, and re-selecting the current layout raises no event.
        if (match is null || match == _current) return;
        _current = match;
        LayoutChanged?.Invoke();
    }

    public event Action? LayoutChanged;

    private readonly Dictionary<(string Layout, string Key), double?> _doubleCache = new();

    public double GetDouble(string key, double fallback)
    {
        if (!_doubleCache.TryGetValue((_current, key), out var value))
        {
            // Unparseable or missing values are cached as null too, so repeated misses skip the
            // parse. For example, "1.5" parses to 1.5, while "1,5" yields the fallback.
            value = _layouts.TryGetValue(_current, out var row) && row.TryGetValue(key, out var text)
                && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : null;
            _doubleCache[(_current, key)] = value;
        }

        return value ?? fallback;
    }

    public string? GetString(string key) =>
        _layouts.TryGetValue(_current, out var row) && row.TryGetValue(key, out var text) ? text : null;
}
