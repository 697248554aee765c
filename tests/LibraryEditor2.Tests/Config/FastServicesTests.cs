/*
 * Exercises FastServices as TempConfig builds it: the seeded Themes, Languages and Layouts
 * workbooks, their providers, change events, keeping the selection in the settings store,
 * RegenerateConfig and ReloadLanguages, the .bin sidecar cache and JsonAppSettings. Each test
 * works in its own temp folder with its own MemorySettings. EditCell edits a workbook on disk with
 * ClosedXML and moves its write time ahead, so that a later read sees it as changed.
 */
using ClosedXML.Excel;
using Fast;
using Fast.Config;

namespace LibraryEditor2.Tests.Config;

[Collection("Fast singletons")]
public class FastServicesTests
{
    [Fact]
    public void Create_seeds_the_workbooks_and_the_providers_read_them_back()
    {
        using var config = new TempConfig();
        // A saved theme the workbook no longer holds falls back to Light.
        config.Settings.SetString("Fast.Theme", "Removed");
        var fast = config.Create();

        // Seeding also writes .seed-version next to the three workbooks.
        foreach (var file in new[] { "Themes.xlsx", "Languages.xlsx", "Layouts.xlsx", ".seed-version" })
            Assert.True(File.Exists(config.PathOf(file)), file);

        Assert.Equal("Light", fast.Themes.CurrentTheme);
        Assert.True(fast.Themes.TryGetColor("Background", out var light));
        Assert.Equal(FastColor.FromRgb(0xFF, 0xFF, 0xFF), light);

        Assert.Equal("en-US", fast.Languages.CurrentLanguage);
        // Translate returns the key itself for an unknown key, and the ShortTitle field can differ
        // from the default title.
        Assert.Equal("Paste", fast.Languages.Translate("Paste"));
        Assert.Equal("Dilution exponent", fast.Languages.Translate("Grid.DilExp"));
        Assert.Equal("Dil exp", fast.Languages.Translate("Grid.DilExp", LocalizedField.ShortTitle));
        Assert.Equal("Unknown.Key", fast.Languages.Translate("Unknown.Key"));

        Assert.Equal("Compact", fast.Layouts.CurrentLayout);
        Assert.Equal(22, fast.Layouts.GetDouble("DefaultRowHeight", 0));
        // A missing layout key gives back the default passed in, here 7.
        Assert.Equal(7, fast.Layouts.GetDouble("NoSuchKey", 7));
    }

    [Fact]
    public void Switching_raises_the_events_and_the_selection_survives_a_restart()
    {
        using var config = new TempConfig();
        var fast = config.Create();
        var events = new List<string>();
        fast.Themes.ThemeChanged += () => events.Add("theme");
        fast.Languages.LanguageChanged += () => events.Add("language");
        fast.Layouts.LayoutChanged += () => events.Add("layout");

        // The lowercase "dark" is accepted and stored as "Dark".
        fast.Themes.SetTheme("dark");
        fast.Languages.SetLanguage("nl-NL");
        fast.Layouts.SetLayout("Comfortable");
        // An unknown layout raises no event, so the list holds exactly three entries.
        fast.Layouts.SetLayout("No such layout");
        Assert.Equal(["theme", "language", "layout"], events);

        Assert.Equal("Dark", fast.Themes.CurrentTheme);
        Assert.True(fast.Themes.TryGetColor("Background", out var dark));
        Assert.Equal(FastColor.FromHex("1F2937"), dark);
        Assert.Equal("Plakken", fast.Languages.Translate("Paste"));
        Assert.Equal("Verd exp", fast.Languages.Translate("Grid.DilExp", LocalizedField.ShortTitle));
        Assert.Equal(26, fast.Layouts.GetDouble("DefaultRowHeight", 0));

        var snapshot = HostAttachment.Require(fast);
        // PersistSelection writes the current selection into the settings store that TempConfig
        // shares with the next Create.
        HostAttachment.PersistSelection(snapshot);
        Assert.Equal("nl-NL", config.Settings.GetString("Fast.Language"));

        // A second Create over the same settings starts with the saved selection.
        var again = config.Create();
        Assert.Equal("Dark", again.Themes.CurrentTheme);
        Assert.Equal("nl-NL", again.Languages.CurrentLanguage);
        Assert.Equal("Comfortable", again.Layouts.CurrentLayout);

        again.Themes.SetTheme("Light");
        // Light was never persisted, so RestoreSelection brings back the stored Dark.
        HostAttachment.RestoreSelection(HostAttachment.Require(again));
        Assert.Equal("Dark", again.Themes.CurrentTheme);
    }

    [Fact]
    public void Foreign_languages_get_their_short_captions_and_english_elsewhere()
    {
        using var config = new TempConfig();
        var fast = config.Create();
        fast.Languages.SetLanguage("de-DE");
        // de-DE gives the same short caption as nl-NL, while the full title stays English.
        Assert.Equal("Verd exp", fast.Languages.Translate("Grid.DilExp", LocalizedField.ShortTitle));
        Assert.Equal("Dilution exponent", fast.Languages.Translate("Grid.DilExp"));
    }

    [Fact]
    public void RegenerateConfig_replaces_an_edited_workbook_and_ReloadLanguages_picks_up_an_edit()
    {
        using var config = new TempConfig();
        var fast = config.Create();
        var languageEvents = 0;
        fast.Languages.LanguageChanged += () => languageEvents++;

        EditCell(config.PathOf("Languages.xlsx"), "Paste", "en-US.Title", "Insert");
        // An edit on disk is not seen until ReloadLanguages, and that reload raises
        // LanguageChanged exactly once.
        Assert.Equal("Paste", fast.Languages.Translate("Paste"));
        fast.ReloadLanguages();
        Assert.Equal("Insert", fast.Languages.Translate("Paste"));
        Assert.Equal(1, languageEvents);

        EditCell(config.PathOf("Themes.xlsx"), "Background", "Light", "#000000");
        // With seed: false, Create leaves the edited workbook alone, so fresh services read
        // #000000.
        Assert.True(config.Create(seed: false).Themes.TryGetColor("Background", out var edited));
        Assert.Equal(FastColor.FromRgb(0, 0, 0), edited);

        // RegenerateConfig replaces both edited workbooks: the language text and the theme colour
        // come back to the seeded values.
        fast.RegenerateConfig();
        Assert.Equal("Paste", fast.Languages.Translate("Paste"));
        Assert.True(fast.Themes.TryGetColor("Background", out var restored));
        Assert.Equal(FastColor.FromRgb(0xFF, 0xFF, 0xFF), restored);
    }

    [Fact]
    public void The_sidecar_cache_serves_a_second_start_and_is_ignored_once_the_workbook_changes()
    {
        using var config = new TempConfig();
        config.Create();
        var layouts = config.PathOf("Layouts.xlsx");
        // Create leaves a Layouts.xlsx.bin sidecar beside the workbook.
        Assert.True(File.Exists(layouts + ".bin"));

        // Same length and time stamp, but no workbook inside: only the sidecar can answer.
        var original = File.ReadAllBytes(layouts);
        var stamp = File.GetLastWriteTimeUtc(layouts);
        // Zero bytes of the same length with the old time stamp: the size and time still match the
        // sidecar, but the file holds no workbook.
        File.WriteAllBytes(layouts, new byte[original.Length]);
        File.SetLastWriteTimeUtc(layouts, stamp);
        Assert.Equal(22, config.Create(seed: false).Layouts.GetDouble("DefaultRowHeight", 0));

        File.WriteAllBytes(layouts, original);
        // After restoring the bytes, EditCell moves the time stamp forward, so the sidecar is
        // passed over and the new 30 is read.
        EditCell(layouts, "DefaultRowHeight", "Compact", "30");
        Assert.Equal(30, config.Create(seed: false).Layouts.GetDouble("DefaultRowHeight", 0));
    }

    [Fact]
    public void Json_settings_are_written_to_settings_json_and_read_again()
    {
        using var config = new TempConfig();
        // TempConfig does not create its folder, so it is made here before the settings file is
        // written.
        System.IO.Directory.CreateDirectory(config.Directory);
        var path = config.PathOf("settings.json");
        var settings = new JsonAppSettings(path);
        settings.SetString("Fast.Theme", "Dark");
        settings.SetDouble("Zoom", 1.25);
        settings.Save();

        var reread = new JsonAppSettings(path);
        Assert.Equal("Dark", reread.GetString("Fast.Theme"));
        Assert.Equal(1.25, reread.GetDouble("Zoom"));
        Assert.Null(reread.GetString("Missing"));

        // A change alone is written by the debounced save.
        reread.SetString("Fast.Layout", "Comfortable");
        // The debounced write lands later, so the file is polled every 50 ms for up to 5 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (new JsonAppSettings(path).GetString("Fast.Layout") is null && DateTime.UtcNow < deadline)
            Thread.Sleep(50);
        Assert.Equal("Comfortable", new JsonAppSettings(path).GetString("Fast.Layout"));

        // Unreadable JSON gives an empty store, so the key reads as null.
        File.WriteAllText(path, "{ broken");
        Assert.Null(new JsonAppSettings(path).GetString("Fast.Theme"));
    }

    /// <summary>
    /// Finds the header's column in row 1 and the key's row in column 1 of the first sheet, and
    /// sets that cell; First throws if either is absent.
    /// </summary>
    internal static void EditCell(string path, string key, string header, string value)
    {
        using (var workbook = new XLWorkbook(path))
        {
            var sheet = workbook.Worksheets.First();
            var column = sheet.Row(1).CellsUsed().First(c => c.GetString() == header).Address.ColumnNumber;
            var row = sheet.Column(1).CellsUsed().First(c => c.GetString() == key).Address.RowNumber;
            sheet.Cell(row, column).Value = value;
            workbook.Save();
        }

        // A save within the same clock tick as the sidecar must still look changed.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(2));
    }
}
