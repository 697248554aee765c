/*
 * Loads localized text from the first worksheet of an xlsx file into case-insensitive frozen
 * dictionaries, keyed by language code and then by text key. Column A of that sheet holds the
 * keys, and each row-1 header names a language, optionally with a field suffix. The constructor
 * and Reload both go through LoadFromWorkbook. It first tries the binary cache from
 * XlsxConfigCache, and otherwise parses the sheet with ClosedXML and writes a fresh cache through
 * WriteCache. After loading, _current is resolved against the codes actually found. Translate and
 * TryGetText look up the current language and fall back to the key itself when the language or the
 * key is missing.
 */
using System.Collections.Frozen;
using System.Runtime.InteropServices;
using ClosedXML.Excel;

namespace Fast.Config;

public sealed class XlsxLanguageProvider : ILanguageProvider
{
    public event Action? LanguageChanged;
    private string _current = "";
    private readonly string _xlsxPath;
    /// <summary>
    /// Outer key is the language code and inner key is the text key, both compared ignoring case.
    /// </summary>
    private FrozenDictionary<string, FrozenDictionary<string, LocalizedText>> _languages;
    /// <summary>
    /// Distinct language codes in column order; WriteCache walks this list, and SetLanguage only
    /// accepts codes from it.
    /// </summary>
    private List<string> _codes;

    public XlsxLanguageProvider(string xlsxPath, string? initialLanguage = null)
    {
        _xlsxPath = xlsxPath;
        LoadFromWorkbook();
        // Resolution runs after loading, so the initial language is chosen from the codes the
        // workbook really contains.
        _current = FastDefaults.Resolve(initialLanguage, _codes, FastDefaults.LanguageCandidates);
    }

    /// <summary>
    /// Hot-reload after the xlsx has been edited: re-reads the workbook (regenerating
    /// the cache) and notifies subscribers.
    /// </summary>
    public void Reload()
    {
        // The previous selection is passed to Resolve as the preferred code. The event fires even
        // when the language is unchanged, because the texts themselves may have changed.
        var current = _current;
        LoadFromWorkbook();
        _current = FastDefaults.Resolve(current, _codes, FastDefaults.LanguageCandidates);
        LanguageChanged?.Invoke();
    }

    private void LoadFromWorkbook()
    {
        using var reader = XlsxConfigCache.TryOpenRead(_xlsxPath);
        // The cache is used only if it opens and yields at least one language; otherwise the
        // workbook is parsed and the cache rewritten.
        if (reader is not null && TryLoadFromCache(reader))
            return;

        LoadFromWorkbookCore();
        XlsxConfigCache.Write(_xlsxPath, WriteCache);
    }

    private bool TryLoadFromCache(BinaryReader reader)
    {
        try
        {
            // Layout mirrors WriteCache: an Int32 language count, then for each language its code,
            // an Int32 row count, and per row the key, title, short title and tooltip strings.
            int languageCount = reader.ReadInt32();
            var builder = new Dictionary<string, FrozenDictionary<string, LocalizedText>>(
                languageCount, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < languageCount; i++)
            {
                string code = reader.ReadString();
                int rowCount = reader.ReadInt32();
                var rows = new Dictionary<string, LocalizedText>(rowCount, StringComparer.OrdinalIgnoreCase);
                for (int r = 0; r < rowCount; r++)
                {
                    string key = reader.ReadString();
                    rows[key] = new LocalizedText(reader.ReadString(), reader.ReadString(), reader.ReadString());
                }
                builder[code] = rows.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
            }

            var codes = new List<string>(builder.Keys);
            // An empty cache is rejected so the workbook is parsed instead, and that path throws
            // when no languages exist.
            if (codes.Count == 0) return false;
            _languages = builder.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
            _codes = codes;
            return true;
        }
        catch
        {
            // Corrupt cache: fall back to ClosedXML below.
            return false;
        }
    }

    private void WriteCache(BinaryWriter writer)
    {
        // Written in column order, so the cache reads the codes back in that order.
        writer.Write(_codes.Count);
        foreach (var code in _codes)
        {
            var rows = _languages[code];
            writer.Write(code);
            writer.Write(rows.Count);
            foreach (var (key, text) in rows)
            {
                writer.Write(key);
                // Null fields are stored as empty strings, which Translate treats like null and
                // replaces with Title.
                writer.Write(text.Title ?? string.Empty);
                writer.Write(text.ShortTitle ?? string.Empty);
                writer.Write(text.Tooltip ?? string.Empty);
            }
        }
    }

    private void LoadFromWorkbookCore()
    {
        using var wb = XlsxConfigBase.OpenWorkbook(_xlsxPath);
        var sheet = wb.Worksheets.First();
        _languages = ReadLocalizedTable(sheet);
        // The frozen dictionary has no order of its own; the codes follow the columns.
        _codes = [.. ReadLanguageColumns(sheet).Select(c => c.lang).Distinct(StringComparer.OrdinalIgnoreCase)];
        if (_codes.Count == 0)
            throw new InvalidOperationException($"No languages found in '{_xlsxPath}'.");
    }

    /// <summary>
    /// Language codes available from the spreadsheet, in column order.
    /// </summary>
    public IReadOnlyList<string> LanguageCodes => _codes;

    /// <summary>
    /// Currently selected locale code (e.g. "en" or "zh").
    /// </summary>
    public string CurrentLanguage => _current;

    /// <summary>
    /// Switch locale.
    /// </summary>
    public void SetLanguage(string code)
    {
        var match = _codes.FirstOrDefault(c =>
            string.Equals(c, code, StringComparison.OrdinalIgnoreCase));
        // An unknown code or the already selected one returns without raising the event. The
        // stored value keeps the column's casing, so "EN" selects "en".
        if (match is null || match == _current)
            return;

        _current = match;

        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// Resolve the raw key against the current language for the requested field.
    /// </summary>
    public string Translate(string key, LocalizedField field = LocalizedField.Title)
    {
        // A missing language or key returns the key unchanged, so untranslated keys stay visible.
        if (!_languages.TryGetValue(_current, out var rows) ||
            !rows.TryGetValue(key, out var text))
            return key;

        // For example, a row with Title "Save" and an empty ShortTitle returns "Save" when
        // ShortTitle is requested.
        return field switch
        {
            LocalizedField.ShortTitle => string.IsNullOrEmpty(text.ShortTitle) ? text.Title : text.ShortTitle,
            LocalizedField.Tooltip => string.IsNullOrEmpty(text.Tooltip) ? text.Title : text.Tooltip,
            _ => text.Title
        };
    }

    public bool TryGetText(string key, out LocalizedText text)
    {
        if (_languages.TryGetValue(_current, out var rows) &&
            rows.TryGetValue(key, out text))
            return true;

        // On a miss, every field is filled with the key so callers still get displayable text.
        text = new LocalizedText(key, key, key);
        return false;
    }

    /// <summary>
    /// Parse a table whose header row is <c>key</c> followed by one column per
    /// language code (e.g. <c>en</c>, <c>zh</c>). Returns a dictionary from
    /// language code -> (key -> translated text).
    /// </summary>
    private static FrozenDictionary<string, FrozenDictionary<string, LocalizedText>> ReadLocalizedTable(IXLWorksheet sheet)
    {
        var columns = ReadLanguageColumns(sheet);
        var result = new Dictionary<string, Dictionary<string, LocalizedText>>(StringComparer.OrdinalIgnoreCase);
        // Several columns can share one code, such as "en" and "en.tip", so each language
        // dictionary is created only once.
        foreach (var (code, _, _) in columns)
            if (!result.ContainsKey(code))
                result[code] = new Dictionary<string, LocalizedText>(StringComparer.OrdinalIgnoreCase);

        // Data starts at row 2; a sheet with only a header gives lastRow 1, and the loop does not
        // run.
        int lastRow = sheet.LastRowUsed()?.RowNumber() ?? 1;
        for (int r = 2; r <= lastRow; r++)
        {
            string key = sheet.Cell(r, 1).GetString().Trim();
            if (string.IsNullOrEmpty(key)) continue;

            foreach (var (code, field, col) in columns)
            {
                string text = sheet.Cell(r, col).GetString();
                // Empty cells are skipped, so a language holds only keys with at least one
                // non-empty cell in its columns.
                if (string.IsNullOrEmpty(text)) continue;
                var rows = result[code];
                // A new entry starts with the key in all three fields, and each column overwrites
                // just its own field. With columns "en" = "Save" and "en.tip" = "Save file", the
                // result is Title "Save", ShortTitle "key", Tooltip "Save file".
                var existing = rows.TryGetValue(key, out var previous)
                    ? previous
                    : new LocalizedText(key, key, key);
                rows[key] = field switch
                {
                    LocalizedField.ShortTitle => existing with { ShortTitle = text },
                    LocalizedField.Tooltip => existing with { Tooltip = text },
                    _ => existing with { Title = text }
                };
            }
        }

        return result.ToFrozenDictionary(
            kv => kv.Key,
            kv => kv.Value.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Classifies each header in row 1: bare locale code (<c>en</c>) is Title;
    /// <c>&lt;lang&gt;.suffix</c> sets the aspect for that language column.
    /// </summary>
    private static List<(string lang, LocalizedField field, int col)> ReadLanguageColumns(IXLWorksheet sheet)
    {
        var cols = new List<(string, LocalizedField, int)>();
        // Scanning starts at column 2 because column 1 holds the keys.
        int lastCol = sheet.LastColumnUsed()?.ColumnNumber() ?? 1;
        for (int c = 2; c <= lastCol; c++)
        {
            string header = sheet.Cell(1, c).GetString().Trim();
            if (string.IsNullOrEmpty(header))
                continue;

            if (!header.Contains('.'))
            {
                cols.Add((header, LocalizedField.Title, c));
                continue;
            }

            // The last dot splits language from suffix, so "en.tooltip" gives language "en" with
            // Tooltip. An unrecognised suffix falls back to Title, so "zh.CN" becomes the Title
            // column of "zh".
            int dot = header.LastIndexOf('.');
            string lang = header[..dot].Trim();
            string suffix = header[(dot + 1)..].Trim().ToLowerInvariant();
            var field = suffix switch
            {
                "shorttitle" or "short" => LocalizedField.ShortTitle,
                "tooltip" or "tip" => LocalizedField.Tooltip,
                _ => LocalizedField.Title
            };
            cols.Add((lang, field, c));
        }

        return cols;
    }

}
