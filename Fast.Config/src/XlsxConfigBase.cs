using ClosedXML.Excel;

namespace Fast.Config;

/// <summary>
/// Shared plumbing for the spreadsheet providers — one worksheet, one column per displayed name,
/// one row per key, first match decides. The concrete providers map the column vocabulary to
/// <see cref="UiOptions"/> and <see cref="FastTheme"/>.
/// </summary>
internal static class XlsxConfigBase
{
    /// <summary>
    /// Opens the workbook without ever failing on a half-saved file. Editors that keep the workbook
    /// open (Excel itself, or a file manager's preview) hold an exclusive Windows lock, and
    /// ClosedXML's file-based constructor demands a read/write handle it can never get — which
    /// reads as a spurious "file format is not supported" error while the spreadsheet is open.
    /// Reading the bytes through a shared handle works regardless of who holds the file; the copy
    /// to memory also means a save that lands mid-load can't truncate the data under ClosedXML.
    /// </summary>
    public static XLWorkbook OpenWorkbook(string xlsxPath)
    {
        // The stream is disposed on return, so this relies on the workbook having read everything
        // it needs during construction.
        using var source = OpenReadStream(xlsxPath);
        return new XLWorkbook(source);
    }

    /// <summary>Like <see cref="OpenWorkbook"/> but writable — the in-memory copy can be saved back.</summary>
    public static XLWorkbook OpenWorkbookForEdit(string xlsxPath)
    {
        using var source = OpenReadStream(xlsxPath);
        // The buffer is left undisposed on purpose: the workbook keeps reading from it and saves
        // back into it, so it has to outlive this method.
        var buffer = new MemoryStream();
        source.CopyTo(buffer);
        // Rewind after the copy, otherwise the workbook would start reading at the end of the
        // buffer and find nothing.
        buffer.Position = 0;
        return new XLWorkbook(buffer);
    }

    /// <summary>The shared-read stream — lets a caller's own reader parse the file directly.</summary>
    public static FileStream OpenReadStream(string xlsxPath) =>
        new(xlsxPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

    /// <summary>
    /// Row 1 holds the profile names from column 2 onward, and column 1 is the key column. Blank
    /// headers are dropped.
    /// </summary>
    public static List<string> ReadProfileNames(IXLWorksheet sheet)
    {
        var names = new List<string>();
        // An empty sheet gives 1, so the loop does not run and the result is an empty list.
        var lastColumn = sheet.LastColumnUsed()?.ColumnNumber() ?? 1;
        for (var column = 2; column <= lastColumn; column++)
        {
            var name = sheet.Cell(1, column).GetString().Trim();
            if (!string.IsNullOrEmpty(name)) names.Add(name);
        }

        return names;
    }

    /// <summary>One row per key, one column per profile; cells the reader returns null on are skipped.</summary>
    public static Dictionary<string, Dictionary<string, T>> ReadTable<T>(
        IXLWorksheet sheet, Func<IXLCell, T?> readValue)
    {
        // Keys and profile names are matched ignoring case. If two columns share a name up to
        // case, both write into the same inner dictionary, and the later column wins per key.
        var result = new Dictionary<string, Dictionary<string, T>>(StringComparer.OrdinalIgnoreCase);
        var names = ReadProfileNames(sheet);
        foreach (var name in names) result[name] = new(StringComparer.OrdinalIgnoreCase);

        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 1;
        var lastColumn = sheet.LastColumnUsed()?.ColumnNumber() ?? 1;
        for (var row = 2; row <= lastRow; row++)
        {
            var key = sheet.Cell(row, 1).GetString().Trim();
            if (string.IsNullOrEmpty(key)) continue;
            // Each value goes to the profile named above its own column; blank-header columns
            // are skipped.
            for (var column = 2; column <= lastColumn; column++)
            {
                var name = sheet.Cell(1, column).GetString().Trim();
                if (string.IsNullOrEmpty(name)) continue;
                var value = readValue(sheet.Cell(row, column));
                // A null reading leaves any value already stored for that key untouched. When a
                // key repeats in a later row, the later non-null value overwrites the earlier one.
                if (value is not null) result[name][key] = value;
            }
        }

        return result;
    }

    /// <summary>
    /// Colour of a value cell: a "#RRGGBB"/"#AARRGGBB" value wins, otherwise the cell's background
    /// fill counts, so the sheet can be read either as text or as a live colour legend. Null only
    /// when both are absent — an unreadable hex or an unfilled cell yields no colour.
    /// </summary>
    public static FastColor? ReadFillColor(IXLCell cell)
    {
        var text = cell.GetString().Trim();
        // Text that is not a hex value, such as "#abc" if FromHex rejects it, falls through to the
        // fill check rather than failing.
        if (text.StartsWith('#'))
        {
            try { return FastColor.FromHex(text); }
            catch { /* not a hex value — fall through */ }
        }

        var fill = cell.Style.Fill;
        if (fill.PatternType == XLFillPatternValues.None) return null;
        var background = fill.BackgroundColor;
        // Theme or indexed colours are not resolved here, so they count as no colour.
        if (background.ColorType != XLColorType.Color) return null;
        var color = background.Color;
        return FastColor.FromArgb(color.A, color.R, color.G, color.B);
    }
}
