using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using ClosedXML.Excel;

namespace Fast.Config;

public static partial class SampleConfigGenerator
{
    // Seed versions. `Themes.xlsx` / `Languages.xlsx` carry normal user columns, so generated columns are merged into
    // existing files.
    private const int SeedVersion = 11;

    private static bool SeedStampMatches(string directory)
    {
        try
        {
            var stampPath = SeedStampPath(directory);
            // Any failure to read or parse the stamp counts as a mismatch, so the merges run
            // again.
            return File.Exists(stampPath) && int.TryParse(File.ReadAllText(stampPath).Trim(), out var v) && v == SeedVersion;
        }
        catch
        {
            return false;
        }
    }

    private static void WriteSeedStamp(string directory)
    {
        try
        {
            // A failed write is ignored. The next call then sees no matching stamp and merges
            // again.
            File.WriteAllText(SeedStampPath(directory), SeedVersion.ToString());
        }
        catch
        {
        }
    }

    public static void EnsureAll(string directory, bool overwrite = false)
    {
        Directory.CreateDirectory(directory);
        var themesPath = Path.Combine(directory, "Themes.xlsx");
        var languagesPath = Path.Combine(directory, "Languages.xlsx");
        var layoutsPath = Path.Combine(directory, "Layouts.xlsx");
        // True when overwrite is set or the stamp is missing, unreadable or from another
        // SeedVersion. Only then do existing Themes and Languages files get merged.
        var seedCurrent = overwrite || !SeedStampMatches(directory);

        if (overwrite || !File.Exists(themesPath))
        {
            GenerateThemes(themesPath);
        }
        else if (seedCurrent)
        {
            // Additive: merge generated theme columns onto existing user rows. The stamp makes this run once per seed bump.
            MergeMissingThemeKeys(themesPath);
        }

        if (overwrite || !File.Exists(languagesPath))
        {
            GenerateLanguages(languagesPath);
        }
        else if (seedCurrent)
        {
            MergeMissingLanguageKeys(languagesPath);
        }

        // Layouts.xlsx is only created when missing or on overwrite. It is never merged.
        if (overwrite || !File.Exists(layoutsPath))
        {
            GenerateLayouts(layoutsPath);
        }
        // Written after both merges have run, so the stamp records a version only once its merges
        // have been attempted.
        if (seedCurrent)
        {
            WriteSeedStamp(directory);
        }
    }

    private static string SeedStampPath(string directory) => Path.Combine(directory, ".seed-version");

    public static void GenerateThemes(string path)
    {
        var themeNames = CanonicalThemeNames;
        var rows = ThemeColorRows();
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Themes");
        sheet.Cell(1, 1).Value = "Key";
        for (var i = 0; i < themeNames.Length; i++)
        {
            var cell = sheet.Cell(1, i + 2);
            cell.Value = themeNames[i];
            cell.Style.Font.Bold = true;
        }

        // Row 1 holds the theme names, so seed rows start at row 2.
        for (var row = 0; row < rows.Length; row++)
        {
            sheet.Cell(row + 2, 1).Value = rows[row].Key;
            for (var col = 0; col < themeNames.Length; col++)
            {
                // Requires every seed row to have at least as many values as there are theme
                // names.
                WriteThemeColorCell(sheet.Cell(row + 2, col + 2), rows[row].Values[col]);
            }
        }

        sheet.Column(1).Width = 24;
        for (var col = 0; col < themeNames.Length; col++)
        {
            sheet.Column(col + 2).Width = 14;
        }
        workbook.SaveAs(path);
    }

    /// Additive, column-aware seeding: merges any canonical theme columns missing from `Themes.xlsx` (backfilling their
    /// keys from the built-in colors), adds any theme-color keys the file lacks, then realigns the alternate row
    /// colors. Never renames, resets, or deletes existing user columns/rows, so rows and themes added by hand are
    /// preserved. Only runs when the seed version changes (see caller).
    private static void MergeMissingThemeKeys(string path)
    {
        try
        {
            using var workbook = XlsxConfigBase.OpenWorkbookForEdit(path);
            // Only the first worksheet is read or changed.
            var sheet = workbook.Worksheets.First();
            // A sheet with no theme names in its header is left as is.
            var header = XlsxConfigBase.ReadProfileNames(sheet);
            if (header.Count == 0)
            {
                return;
            }

            var rows = ThemeColorRows();
            // Exact seed colors for canonical themes (used when backfilling a brand-new column).
            var colorIndex = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < CanonicalThemeNames.Length; i++)
            {
                colorIndex[CanonicalThemeNames[i]] = i;
            }
            var sampleRows = rows.ToDictionary(r => r.Key, r => r.Values, System.StringComparer.OrdinalIgnoreCase);
            var changed = false;

            // Exact canonical names missing from the file become new theme columns, backfilled from the canonical colors.
            foreach (var name in CanonicalThemeNames)
            {
                // Matching ignores case, so a column named "light" stops a canonical "Light"
                // column from being added.
                if (header.Any(t => string.Equals(t, name, System.StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // The new column goes after the last used column. An empty sheet gives column 2.
                var col = (sheet.LastColumnUsed()?.ColumnNumber() ?? 1) + 1;
                var header0 = sheet.Cell(1, col);
                header0.Value = name;
                header0.Style.Font.Bold = true;
                // Same width as GenerateThemes gives theme columns.
                sheet.Column(col).Width = 14;
                var index = colorIndex[name];
                var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 1;
                for (var row = 2; row <= lastRow; row++)
                {
                    var key = sheet.Cell(row, 1).GetString();
                    // Only rows whose key is a seed key get a color. User-added keys stay blank in
                    // the new column.
                    if (!string.IsNullOrWhiteSpace(key) && sampleRows.TryGetValue(key, out var values) && index < values.Length)
                    {
                        WriteThemeColorCell(sheet.Cell(row, col), values[index]);
                    }
                }

                // Keeps header index i paired with sheet column i + 2. The key rows appended below
                // rely on that pairing to pick each column's color.
                header.Add(name);
                changed = true;
            }

            // Add any theme-color keys missing from `Themes.xlsx` under "Key"; existing keys keep their row and values.
            var existingKeys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // Recounted after any column additions. New columns do not add rows, so appends start
            // right under the last existing row.
            var existingLastRow = sheet.LastRowUsed()?.RowNumber() ?? 1;
            for (var row = 2; row <= existingLastRow; row++)
            {
                var key = sheet.Cell(row, 1).GetString();
                if (!string.IsNullOrWhiteSpace(key))
                {
                    existingKeys.Add(key);
                }
            }

            var appendRow = existingLastRow;
            foreach (var (key, values) in rows)
            {
                if (existingKeys.Contains(key))
                {
                    continue;
                }

                appendRow++;
                sheet.Cell(appendRow, 1).Value = key;
                for (var i = 0; i < header.Count; i++)
                {
                    // Columns for themes the user added by hand have no seed index and are left
                    // blank for new keys.
                    if (colorIndex.TryGetValue(header[i], out var index) && index < values.Length)
                    {
                        WriteThemeColorCell(sheet.Cell(appendRow, i + 2), values[index]);
                    }
                }

                changed = true;
            }

            // Runs after the key appends, so a freshly appended AlternateRowBackground row is
            // checked too.
            if (RefreshCollapsedAlternateRowColors(sheet))
            {
                changed = true;
            }

            if (changed)
            {
                // Saving only on change leaves an already up-to-date file untouched.
                workbook.SaveAs(path);
            }
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (IOException)
        {
        }
    }

    /// Realigns `AlternateRowBackground` with the per-theme sample colors wherever it still matches `Background`, so
    /// the even rows get their own theme color.
    private static bool RefreshCollapsedAlternateRowColors(IXLWorksheet sheet)
    {
        var colorIndex = CanonicalThemeNames.Select((n, i) => (n, i)).ToDictionary(t => t.n, t => t.i, System.StringComparer.OrdinalIgnoreCase);
        var sampleRows = ThemeColorRows().ToDictionary(r => r.Key, r => r.Values, System.StringComparer.OrdinalIgnoreCase);

        return ApplyDistinctAlternate(sheet, "Background", "AlternateRowBackground", sampleRows, colorIndex);
    }

    /// Replaces `alternateKey` with the sample colors in columns where its fill is missing or identical to
    /// `primaryKey`. Distinct fills (including existing user variants) are left alone.
    private static bool ApplyDistinctAlternate(
        IXLWorksheet sheet,
        string primaryKey,
        string alternateKey,
        Dictionary<string, string[]> sampleRows,
        Dictionary<string, int> colorIndex)
    {
        if (!sampleRows.TryGetValue(alternateKey, out var sampleValues))
        {
            return false;
        }

        var primaryRow = FindThemeKeyRow(sheet, primaryKey);
        var alternateRow = FindThemeKeyRow(sheet, alternateKey);
        if (primaryRow < 0 || alternateRow < 0)
        {
            return false;
        }

        var changed = false;
        var lastColumn = sheet.LastColumnUsed()?.ColumnNumber() ?? 1;
        for (var col = 2; col <= lastColumn; col++)
        {
            var header = sheet.Cell(1, col).GetString();
            // Only canonical theme columns have sample colors. User columns are skipped.
            if (string.IsNullOrWhiteSpace(header) || !colorIndex.TryGetValue(header, out var index) || index >= sampleValues.Length)
            {
                continue;
            }

            var primaryFill = XlsxConfigBase.ReadFillColor(sheet.Cell(primaryRow, col));
            // Without a Background fill there is nothing to compare, so the column is left alone.
            if (primaryFill is null)
            {
                continue;
            }

            var alternateFill = XlsxConfigBase.ReadFillColor(sheet.Cell(alternateRow, col));
            // Only RGB is compared, alpha is ignored. A missing alternate fill, or one with the
            // same RGB as Background, is replaced by the sample color.
            if (alternateFill is { } af
                && (af.R != primaryFill.Value.R || af.G != primaryFill.Value.G || af.B != primaryFill.Value.B))
            {
                continue;
            }

            WriteThemeColorCell(sheet.Cell(alternateRow, col), sampleValues[index]);
            changed = true;
        }

        return changed;
    }

    private static int FindThemeKeyRow(IXLWorksheet sheet, string key)
    {
        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 1;
        for (var row = 2; row <= lastRow; row++)
        {
            if (string.Equals(sheet.Cell(row, 1).GetString(), key, System.StringComparison.OrdinalIgnoreCase))
            {
                return row;
            }
        }

        // -1 means the key is absent. With duplicate keys, the first row wins.
        return -1;
    }

    /// Built-in theme colors for `Themes.xlsx`, aligned index-for-index with `CanonicalThemeNames`; each row's length
    /// must match `CanonicalThemeNames`.
    private static (string Key, string[] Values)[] ThemeColorRows() => new[]
    {
        ("Background", HexRow("FFFFFF", "F8FAF5", "FFFBF5", "FFFEF7", "F7FBFF", "FFFFFF", "1F2937", "1F2937", "1F2937", "1F2937", "1F2937")),
        ("Foreground", HexRow("3F2A2A", "1F2A1F", "3F2E1F", "3D2F0F", "1E2A3F", "1E293B", "F3F4F6", "F3F4F6", "F3F4F6", "F3F4F6", "F3F4F6")),
        ("BorderColor", HexRow("F0DDE0", "D8E5D8", "EDE1D0", "EDE4C8", "D4E6F7", "E2E8F0", "374151", "4C1D24", "1F3D2A", "3B3158", "3F3A1F")),
        ("SelectionColor", HexRow("E11D48", "16A34A", "D97706", "CA8A04", "2563EB", "2563EB", "60A5FA", "F43F5E", "4ADE80", "A78BFA", "FBBF24")),
        ("HeaderBackground", HexRow("F8E8EB", "E6F0E6", "F5EDE0", "F8F1D9", "E8F1FC", "F1F5F9", "374151", "3F1D24", "1F3328", "2E2648", "3A3420")),
        ("HeaderForeground", HexRow("6B3A42", "2F4632", "5C4632", "5C4A1F", "2A4159", "475569", "D1D5DB", "FECDD3", "BBF7D0", "DDD6FE", "FDE68A")),
        ("CurrentCellColor", HexRow("BE123C", "15803D", "B45309", "A16207", "1D4ED8", "1E40AF", "93C5FD", "FB7185", "22C55E", "C4B5FD", "FCD34D")),
        ("EditBorderColor", HexRow("EA580C", "B45309", "DC2626", "DC2626", "EA580C", "EA580C", "FBBF24", "FBBF24", "FBBF24", "FBBF24", "F59E0B")),
        ("SortGlyphColor", HexRow("E11D48", "16A34A", "D97706", "CA8A04", "2563EB", "2563EB", "93C5FD", "FB7185", "4ADE80", "C4B5FD", "FCD34D")),
        ("SortNumberColor", HexRow("9F6B72", "5E735E", "9A7A5E", "8A7A4A", "5C7AA3", "64748B", "9CA3AF", "9CA3AF", "9CA3AF", "9CA3AF", "9CA3AF")),
        ("CheckBoxBorderColor", HexRow("9F6B72", "5E735E", "9A7A5E", "8A7A4A", "5C7AA3", "94A3B8", "6B7280", "6B7280", "6B7280", "6B7280", "6B7280")),
        ("GridBackground", HexRow("FFF5F7", "F1F7F1", "FDF8F1", "FFFDF4", "F0F7FF", "F8FAFC", "111827", "111827", "111827", "111827", "111827")),
        ("AlternateRowBackground", HexRow("F8F0F2", "EEF3EE", "F7F0E8", "F7F4E8", "EEF4FA", "F3F4F6", "18212F", "18212F", "18212F", "18212F", "18212F")),
        ("FindRowBackground", HexRow("FFF59D", "FFF59D", "FFF3B0", "FFF59D", "FFF59D", "FFF59D", "5C4B16", "5C4B16", "5C4B16", "5C4B16", "5C4B16")),
        ("InputBackground", HexRow("FFFFFF", "F8FAF5", "FFFBF5", "FFFEF7", "F7FBFF", "FFFFFF", "2D2D30", "2D2D30", "2D2D30", "2D2D30", "2D2D30")),
        ("InputForeground", HexRow("3F2A2A", "1F2A1F", "3F2E1F", "3D2F0F", "1E2A3F", "1E293B", "F3F4F6", "F3F4F6", "F3F4F6", "F3F4F6", "F3F4F6")),
        ("OverlayBackground", Same("D2282828")),
        ("OverlayForeground", Same("FFFFFF")),
        ("HoverOverlay", Same("28808080")),
        ("CaptionCloseBackground", Same("E81123")),
        ("CaptionCloseForeground", Same("FFFFFF")),
        ("MessageError", Same("D13438")),
        ("MessageWarning", Same("F1A10A")),
        ("LinkColor", HexRow("BE123C", "15803D", "B45309", "A16207", "1D4ED8", "0669C5", "93C5FD", "FB7185", "4ADE80", "C4B5FD", "FCD34D")),
        ("RatingColor", HexRow("CA8A04", "CA8A04", "D97706", "CA8A04", "CA8A04", "D4A017", "FBBF24", "FBBF24", "FBBF24", "FBBF24", "FBBF24")),
        ("Chart.SelectedPeakFill", Same("0000FF")),
        ("Chart.AcceptedPeak", Same("00FF00")),
        ("Chart.AlternatePeak", Same("FFFF00")),
        ("Chart.QuantTrace", Same("000000")),
        ("ChartColor1", Same("0000FF")),
        ("ChartColor2", Same("008000")),
        ("ChartColor3", Same("FFA500")),
        ("Chart.AutoIntegration", Same("000000")),
        ("Chart.ManualIntegration", Same("FF0000")),
        ("Chart.TooltipBackground", HexRow("F02D2D30", "F02D2D30", "F02D2D30", "F02D2D30", "F02D2D30", "F02D2D30", "E62A3441", "E62A3441", "E62A3441", "E62A3441", "E62A3441")),
        ("Chart.TooltipForeground", HexRow("FFFFFF", "FFFFFF", "FFFFFF", "FFFFFF", "FFFFFF", "FFFFFF", "F3F4F6", "F3F4F6", "F3F4F6", "F3F4F6", "F3F4F6")),
        ("Chart.Positive", HexRow("2E7D32", "2E7D32", "2E7D32", "2E7D32", "2E7D32", "2E7D32", "78C882", "78C882", "78C882", "78C882", "78C882")),
        ("Chart.Negative", HexRow("C62828", "C62828", "C62828", "C62828", "C62828", "C62828", "F0786E", "F0786E", "F0786E", "F0786E", "F0786E")),
        ("Chart.Low", HexRow("1976D2", "1976D2", "1976D2", "1976D2", "1976D2", "1976D2", "64B5F6", "64B5F6", "64B5F6", "64B5F6", "64B5F6")),
        ("KeyReview.QualifiedFill", HexRow("C8E6C9", "C8E6C9", "C8E6C9", "C8E6C9", "C8E6C9", "C8E6C9", "1B4332", "1B4332", "1B4332", "1B4332", "1B4332")),
        ("KeyReview.ChosenFill", HexRow("BBDEFB", "BBDEFB", "BBDEFB", "BBDEFB", "BBDEFB", "BBDEFB", "1E3A5F", "1E3A5F", "1E3A5F", "1E3A5F", "1E3A5F")),
        ("KeyReview.EmptyFill", HexRow("FAFAFA", "FAFAFA", "FAFAFA", "FAFAFA", "FAFAFA", "FAFAFA", "1A2332", "1A2332", "1A2332", "1A2332", "1A2332")),
        ("KeyReview.FailFill", HexRow("FFFFFF", "FFFFFF", "FFFFFF", "FFFFFF", "FFFFFF", "FFFFFF", "1F2937", "1F2937", "1F2937", "1F2937", "1F2937")),
        ("KeyReview.Concentration", HexRow("1565C0", "1565C0", "1565C0", "1565C0", "1565C0", "1565C0", "90CAF9", "90CAF9", "90CAF9", "90CAF9", "90CAF9")),
        ("KeyReview.Pass", HexRow("2E7D32", "2E7D32", "2E7D32", "2E7D32", "2E7D32", "2E7D32", "81C784", "81C784", "81C784", "81C784", "81C784")),
        ("KeyReview.Fail", HexRow("C62828", "C62828", "C62828", "C62828", "C62828", "C62828", "EF9A9A", "EF9A9A", "EF9A9A", "EF9A9A", "EF9A9A")),
        ("KeyReview.TooHigh", HexRow("E53935", "E53935", "E53935", "E53935", "E53935", "E53935", "FF5252", "FF5252", "FF5252", "FF5252", "FF5252")),
        ("KeyReview.Muted", HexRow("424242", "424242", "424242", "424242", "424242", "424242", "B0BEC5", "B0BEC5", "B0BEC5", "B0BEC5", "B0BEC5")),
    };

    private static string[] HexRow(params string[] colors) => colors;

    /// <summary>
    /// Eleven copies, matching the eleven values in every HexRow entry. GenerateThemes indexes each
    /// row by CanonicalThemeNames, so a shorter row throws there.
    /// </summary>
    private static string[] Same(string color) => HexRow(color, color, color, color, color, color, color, color, color, color, color);

    private static void WriteThemeColorCell(IXLCell cell, string color)
    {
        var fast = FastColor.FromHex(color);
        // Excel fills are opaque, so only RGB goes into the fill. Any alpha is kept only in the
        // cell text.
        cell.Style.Fill.SetBackgroundColor(XLColor.FromArgb(fast.R, fast.G, fast.B));
        // Opaque colors are shown as #RRGGBB. Others use ToHex so their alpha is kept.
        cell.Value = fast.A == 255 ? $"#{fast.R:X2}{fast.G:X2}{fast.B:X2}" : fast.ToHex();
        // Picks readable text over the fill. For example, a luminance of 0.6 gives 153, above 140,
        // so black; 0.5 gives 127.5, so white.
        cell.Style.Font.FontColor = fast.Luminance * 255 > 140 ? XLColor.Black : XLColor.White;
    }

    /// <summary>
    /// Writes <c>Layouts.xlsx</c>: one column per layout profile, one row per metric that
    /// ThemePalette reads (the key is the metric's name). Values are written as text, so they read
    /// back the same under every culture.
    /// </summary>
    public static void GenerateLayouts(string path)
    {
        string[] names = ["Compact", "Comfortable"];
        (string Key, string[] Values)[] rows =
        [
            ("FontFamily", ["Segoe UI", "Segoe UI"]),
            ("FontSize", ["12", "13"]),
            ("HeaderFontSize", ["12", "13"]),
            ("DefaultRowHeight", ["22", "26"]),
            ("HeaderRowHeight", ["24", "28"]),
            ("MinRowHeight", ["20", "22"]),
            ("RowHeaderWidth", ["40", "44"]),
            ("CellPaddingX", ["4", "6"]),
            ("CellPaddingY", ["2", "3"]),
        ];
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Layouts");
        sheet.Cell(1, 1).Value = "Key";
        for (var i = 0; i < names.Length; i++)
        {
            sheet.Cell(1, i + 2).Value = names[i];
        }

        for (var row = 0; row < rows.Length; row++)
        {
            sheet.Cell(row + 2, 1).Value = rows[row].Key;
            for (var col = 0; col < names.Length; col++)
            {
                sheet.Cell(row + 2, col + 2).Value = rows[row].Values[col];
            }
        }

        sheet.Row(1).Style.Font.Bold = true;
        sheet.Column(1).Width = 24;
        workbook.SaveAs(path);
    }

    /// <summary>
    /// The long (title) captions of the six foreign packs, keyed like <c>Languages.xlsx</c>. Their
    /// translations are not part of this source, so the map starts empty and every foreign title
    /// falls back to English.
    /// </summary>
    private static Dictionary<string, ExtraPack> BuildExtra() => new(StringComparer.Ordinal);

    /// <summary>
    /// Adds the per-qualifier short captions Grid.Q1 … Grid.Q12CoeR (see GridHeaderRows). They are
    /// codes, so every language shows them as English does. An existing key is kept unless
    /// <paramref name="overwrite"/> is set.
    /// </summary>
    private static void AddQnPacks(Dictionary<string, ExtraPack> map, bool overwrite)
    {
        string[] suffixes = ["", "Exp", "Act", "Diff", "Res", "Rev", "Coe", "CoeR"];
        for (var k = 1; k <= 12; k++)
        {
            foreach (var suffix in suffixes)
            {
                var code = $"Q{k}{suffix}";
                var key = "Grid." + code;
                if (overwrite || !map.ContainsKey(key))
                {
                    map[key] = new ExtraPack(code, code, code, code, code, code);
                }
            }
        }
    }

    /// <summary>The foreign title of <paramref name="key"/> in <paramref name="code"/>, or the English text.</summary>
    private static string ExtraTitle(string key, string code, string englishFallback) =>
        Extra.TryGetValue(key, out var pack) && Caption.NonBlank(PackText(pack, code)) is { } text
            ? text
            : englishFallback;

    /// <summary>
    /// The foreign short caption: the short-alias seed first, then the foreign title abbreviated
    /// as chrome rows are, then the English short.
    /// </summary>
    private static string ExtraShort(string key, string code, string englishShortFallback)
    {
        if (ExtraShorts.TryGetValue(key, out var shortPack) && Caption.NonBlank(PackText(shortPack, code)) is { } text)
        {
            return text;
        }

        return Extra.TryGetValue(key, out var pack) && Caption.NonBlank(PackText(pack, code)) is { } title
            ? Caption.Abbreviate(title, 10)
            : englishShortFallback;
    }

    private static string? PackText(ExtraPack pack, string code) => code switch
    {
        "de-DE" => pack.De,
        "fr-FR" => pack.Fr,
        "es-ES" => pack.Es,
        "it-IT" => pack.It,
        "zh-Hans" => pack.ZhHans,
        "zh-Hant" => pack.ZhHant,
        _ => null,
    };

    public static void GenerateLanguages(string path)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Languages");
        WriteLanguageHeaders(sheet);
        var row = 2;
        foreach (var pair in LanguageRows())
        {
            WriteChromeLanguageRow(sheet, row, pair.Key, pair.En, pair.Nl);
            row++;
        }

        foreach (var grid in GridHeaderRows())
        {
            WriteGridLanguageRow(sheet, row, grid);
            row++;
        }

        sheet.Columns(1, LanguageColumnCount).Width = 28;
        workbook.SaveAs(path);
    }

    /// Additive merge into an existing `Languages.xlsx`. Missing keys are appended; when the file already has the
    /// full column layout, existing seeded rows whose texts differ from the seed are rewritten.
    private static void MergeMissingLanguageKeys(string path)
    {
        try
        {
            using var workbook = XlsxConfigBase.OpenWorkbookForEdit(path);
            var sheet = workbook.Worksheets.First();
            var existingRowByKey = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 1;
            for (var row = 2; row <= lastRow; row++)
            {
                var key = sheet.Cell(row, 1).GetString();
                if (!string.IsNullOrWhiteSpace(key))
                {
                    // With duplicate keys, the last row wins and is the one compared or rewritten.
                    existingRowByKey[key] = row;
                }
            }

            // New keys are appended below the last used row in seed order, chrome texts first,
            // then grid headers.
            var nextRow = lastRow;
            // Measured before EnsureExtraLanguageHeaders rewrites row 1, because afterwards the
            // header reaches past column 7. Seven columns means Key plus the en-US and
            // nl-NL Title/ShortTitle/Tooltip triples. An empty sheet falls back to 3, so it counts
            // as the older three-column layout.
            var hasExtraColumns = (sheet.LastColumnUsed()?.ColumnNumber() ?? 3) >= 7;
            // Row 1 is rewritten unless the file is an older three-column one, which keeps its
            // English and Dutch headers over its own columns. This only reports a change when an
            // extra language code had no column; a header rewrite on its own does not cause a save.
            var changed = (hasExtraColumns || sheet.LastColumnUsed() is null) && EnsureExtraLanguageHeaders(sheet);
            if (changed)
            {
                // LanguageColumnCount is 1 + 6 + 3 per extra code. With two extra codes that is 13
                // columns.
                sheet.Columns(1, LanguageColumnCount).Width = 28;
            }

            foreach (var pair in LanguageRows())
            {
                var key = pair.Key;
                var en = pair.En;
                var nl = pair.Nl;
                if (existingRowByKey.TryGetValue(key, out var existingRow))
                {
                    // Only rows whose key is a seed key are compared. In a full-layout file, any
                    // text that differs from the seed is overwritten. Rows with the user's own
                    // keys are never touched.
                    if (hasExtraColumns && ChromeLanguageRowDiffers(sheet, existingRow, key, en, nl))
                    {
                        WriteChromeLanguageRow(sheet, existingRow, key, en, nl);
                        changed = true;
                    }

                    continue;
                }

                nextRow++;
                // Recording the new row means a key that appears again in GridHeaderRows is
                // treated as existing instead of being appended a second time.
                existingRowByKey[key] = nextRow;
                changed = true;
                // Older three-column files only get Key, English and Dutch appended, and their
                // existing rows are never rewritten.
                if (hasExtraColumns)
                {
                    WriteChromeLanguageRow(sheet, nextRow, key, en, nl);
                }
                else
                {
                    sheet.Cell(nextRow, 1).Value = key;
                    sheet.Cell(nextRow, 2).Value = en;
                    sheet.Cell(nextRow, 3).Value = nl;
                }
            }

            foreach (var grid in GridHeaderRows())
            {
                if (existingRowByKey.TryGetValue(grid.Key, out var existingRow))
                {
                    if (hasExtraColumns && GridLanguageRowDiffers(sheet, existingRow, grid))
                    {
                        WriteGridLanguageRow(sheet, existingRow, grid);
                        changed = true;
                    }

                    continue;
                }

                nextRow++;
                existingRowByKey[grid.Key] = nextRow;
                changed = true;
                if (hasExtraColumns)
                {
                    WriteGridLanguageRow(sheet, nextRow, grid);
                }
                else
                {
                    sheet.Cell(nextRow, 1).Value = grid.Key;
                    sheet.Cell(nextRow, 2).Value = grid.EnTitle;
                    sheet.Cell(nextRow, 3).Value = grid.NlTitle;
                }
            }

            if (changed)
            {
                workbook.SaveAs(path);
            }
        }
        catch (UnauthorizedAccessException)
        {
        }
        catch (System.IO.IOException)
        {
        }
    }

    /// Total columns in `Languages.xlsx`: `Key` + (en-US, nl-NL and extra codes) x (Title, ShortTitle, Tooltip).
    private static int LanguageColumnCount => 1 + (2 * 3) + (ExtraLanguageCodes.Length * 3);

    /// Writes header cells for `Languages.xlsx`: `Key`, then Title/ShortTitle/Tooltip for en-US, nl-NL and each extra code.
    private static void WriteLanguageHeaders(IXLWorksheet sheet)
    {
        sheet.Cell(1, 1).Value = "Key";
        var col = 2;
        // This column order must match the writers: Key, en-US at columns 2 to 4, nl-NL at 5 to 7,
        // extras from column 8.
        string[] codes = ["en-US", "nl-NL", .. ExtraLanguageCodes];
        foreach (var code in codes)
        {
            sheet.Cell(1, col++).Value = $"{code}.Title";
            sheet.Cell(1, col++).Value = $"{code}.ShortTitle";
            sheet.Cell(1, col++).Value = $"{code}.Tooltip";
        }

        sheet.Row(1).Style.Font.Bold = true;
    }

    /// Rewrites the header row; returns true when any extra language code had no column yet.
    private static bool EnsureExtraLanguageHeaders(IXLWorksheet sheet)
    {
        // A code counts as present when any used header cell starts with "code.", ignoring case.
        var needsHeaders = ExtraLanguageCodes.Any(code => sheet.Row(1).CellsUsed().All(c => !c.GetString().StartsWith(code + ".", System.StringComparison.OrdinalIgnoreCase)));
        WriteLanguageHeaders(sheet);
        return needsHeaders;
    }

    /// Seeds Title / ShortTitle / Tooltip for non-EN/NL languages from the English texts.
    private static void WriteExtraLanguageCells(IXLWorksheet sheet, int row, string key, string enTitle, string enShort, string enTip)
    {
        // Column 8 is the first one after Key and the en-US and nl-NL triples.
        var col = 8;
        foreach (var code in ExtraLanguageCodes)
        {
            sheet.Cell(row, col++).Value = ExtraTitle(key, code, enTitle);
            sheet.Cell(row, col++).Value = ExtraShort(key, code, enShort);
            // The extra Tooltip is seeded from the English tooltip through ExtraTitle.
            sheet.Cell(row, col++).Value = ExtraTitle(key, code, enTip);
        }
    }

    /// Writes a chrome row: en-US and nl-NL columns, plus Title/ShortTitle/Tooltip for each extra language code.
    private static void WriteChromeLanguageRow(IXLWorksheet sheet, int row, string key, string en, string nl)
    {
        // Chrome rows use the full text for both Title and Tooltip. Only ShortTitle is
        // abbreviated.
        var enShort = Caption.Abbreviate(en, 10);
        var nlShort = Caption.Abbreviate(nl, 10);
        sheet.Cell(row, 1).Value = key;
        sheet.Cell(row, 2).Value = en;
        sheet.Cell(row, 3).Value = enShort;
        sheet.Cell(row, 4).Value = en;
        sheet.Cell(row, 5).Value = nl;
        sheet.Cell(row, 6).Value = nlShort;
        sheet.Cell(row, 7).Value = nl;
        WriteExtraLanguageCells(sheet, row, key, en, enShort, en);
    }

    /// Writes a grid header row: en-US.Title = full name, en-US.ShortTitle = abbreviation, Tooltip = full name,
    /// nl-NL likewise, plus the extra-language triples.
    private static void WriteGridLanguageRow(IXLWorksheet sheet, int row, (string Key, string EnTitle, string NlTitle, string EnShort, string NlShort, string EnTip, string NlTip) grid)
    {
        sheet.Cell(row, 1).Value = grid.Key;
        sheet.Cell(row, 2).Value = grid.EnTitle;
        sheet.Cell(row, 3).Value = grid.EnShort;
        sheet.Cell(row, 4).Value = grid.EnTip;
        sheet.Cell(row, 5).Value = grid.NlTitle;
        sheet.Cell(row, 6).Value = grid.NlShort;
        sheet.Cell(row, 7).Value = grid.NlTip;
        WriteExtraLanguageCells(sheet, row, grid.Key, grid.EnTitle, grid.EnShort, grid.EnTip);
    }

    private static bool ChromeLanguageRowDiffers(IXLWorksheet sheet, int row, string key, string en, string nl)
    {
        // This must abbreviate exactly as WriteChromeLanguageRow does. Otherwise every seeded row
        // would look changed and be rewritten on each merge.
        var enShort = Caption.Abbreviate(en, 10);
        var nlShort = Caption.Abbreviate(nl, 10);
        // Ordinal, case-sensitive comparison, so a change in letter case alone counts as a
        // difference and triggers a rewrite.
        if (sheet.Cell(row, 1).GetString() != key || sheet.Cell(row, 2).GetString() != en ||
            sheet.Cell(row, 3).GetString() != enShort || sheet.Cell(row, 4).GetString() != en ||
            sheet.Cell(row, 5).GetString() != nl || sheet.Cell(row, 6).GetString() != nlShort ||
            sheet.Cell(row, 7).GetString() != nl)
        {
            return true;
        }

        return ExtraLanguageCellsDiffer(sheet, row, key, en, enShort, en);
    }
}
