/*
 * Builds small workbooks with ClosedXML and reads them through the Xlsx providers, directly or
 * through TempConfig. It covers numbers under a comma-decimal culture, a blank header column, the
 * order of language codes from the workbook and from the cache, and the merging of an older
 * language file.
 */
using System.Globalization;
using ClosedXML.Excel;
using Fast;
using Fast.Config;

namespace LibraryEditor2.Tests.Config;

[Collection("Fast singletons")]
public class WorkbookReadingTests
{
    /// <summary>
    /// Writes the rows to one sheet starting at A1: null becomes a blank cell, a double a number
    /// cell, and anything else text.
    /// </summary>
    private static void Write(string path, params object?[][] rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Sheet");
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                sheet.Cell(r + 1, c + 1).Value = rows[r][c] switch
                {
                    null => Blank.Value,
                    double d => d,
                    var o => o.ToString(),
                };
        workbook.SaveAs(path);
    }

    [Fact]
    public void Layout_numbers_typed_as_numbers_read_the_same_under_every_culture()
    {
        using var config = new TempConfig();
        Directory.CreateDirectory(config.Directory);
        var path = config.PathOf("Layouts.xlsx");
        Write(path, ["Key", "Compact"], ["FontSize", 12.5]);

        var culture = CultureInfo.CurrentCulture;
        try
        {
            // nl-NL uses a comma as decimal separator; the culture is restored in finally, so
            // later tests are not affected.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("nl-NL");
            Assert.Equal(12.5, new XlsxLayoutProvider(path).GetDouble("FontSize", 0));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void A_blank_header_column_does_not_shift_the_profiles_after_it()
    {
        using var config = new TempConfig();
        Directory.CreateDirectory(config.Directory);
        var path = config.PathOf("Themes.xlsx");
        // The third column has no header, so its #123456 belongs to no profile, and Night still
        // reads #000000.
        Write(path, ["Key", "Light", null, "Night"], ["Background", "#FFFFFF", "#123456", "#000000"]);

        var themes = new XlsxThemeProvider(path);
        Assert.Equal(["Light", "Night"], themes.ThemeNames);
        Assert.True(themes.TryGetColor("Night", "Background", out var night));
        Assert.Equal(FastColor.FromRgb(0, 0, 0), night);
    }

    [Fact]
    public void Language_codes_come_in_column_order_from_the_workbook_and_from_the_cache()
    {
        using var config = new TempConfig();
        config.Create();
        string[] expected = ["en-US", "nl-NL", "de-DE", "fr-FR", "es-ES", "it-IT", "zh-Hans", "zh-Hant"];
        Assert.Equal(expected, new XlsxLanguageProvider(config.PathOf("Languages.xlsx")).LanguageCodes);
        // Deleting the sidecar forces the next read to go to the workbook, and the read after that
        // must give the same order.
        File.Delete(config.PathOf("Languages.xlsx.bin"));
        Assert.Equal(expected, new XlsxLanguageProvider(config.PathOf("Languages.xlsx")).LanguageCodes);
        Assert.Equal(expected, new XlsxLanguageProvider(config.PathOf("Languages.xlsx")).LanguageCodes);
    }

    [Fact]
    public void An_older_three_column_language_file_keeps_its_dutch_column_when_merged()
    {
        using var config = new TempConfig();
        Directory.CreateDirectory(config.Directory);
        var path = config.PathOf("Languages.xlsx");
        // The file has only en-US and nl-NL and only Paste. Create, with seeding on, merges in the
        // seeded rows, so the Dutch Paste stays and Cut gets a Dutch text as well.
        Write(path, ["Key", "en-US", "nl-NL"], ["Paste", "Paste", "Plakken"]);

        var fast = config.Create();
        fast.Languages.SetLanguage("nl-NL");
        Assert.Equal("Plakken", fast.Languages.Translate("Paste"));
        Assert.Equal("Knippen", fast.Languages.Translate("Cut"));
    }
}
