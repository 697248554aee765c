/*
 * Covers value logic that runs without WPF: FastColorText formatting, parsing and cycling,
 * HtmlLite parsing of caption markup, and CellTile slot geometry. It also covers
 * PropertySheetRows, built by reflection over the private Settings class, ValueConversion of typed
 * text, and the link and file-path checks of two viewers. The conversion test swaps
 * CultureInfo.CurrentCulture and restores it in finally, so other tests keep the original culture.
 */
using System.ComponentModel;
using System.Globalization;
using Fast;
using Fast.ColorPicker;
using Fast.Grid;
using Fast.Grid.Viewers;
using Fast.Model;

namespace LibraryEditor2.Tests.Grid;

/// <summary>
/// The grid's WPF-free value logic: colour text, the light HTML of caption cells, tile slots,
/// property-sheet rows and the conversion of pasted or typed text.
/// </summary>
public class GridValueTests
{
    [Fact]
    public void Colour_text_formats_as_name_or_hex_and_parses_back()
    {
        var red = FastColor.FromRgb(255, 0, 0);
        var odd = FastColor.FromRgb(0x12, 0x34, 0x56);
        // The with expression keeps the RGB channels and changes only alpha, to 0x80.
        var faint = odd with { A = 0x80 };

        // A named colour formats as its name and others as six hex digits. The half-transparent
        // one gets its alpha pair first, and every form parses back to an equal colour.
        Assert.Equal("Red", FastColorText.Format(red));
        Assert.Equal("#123456", FastColorText.Format(odd));
        Assert.Equal("#80123456", FastColorText.Format(faint));
        foreach (var color in new[] { red, odd, faint })
        {
            Assert.True(FastColorText.TryParse(FastColorText.Format(color), out var parsed));
            Assert.Equal(color, parsed);
        }
        // The known names include RebeccaPurple but not the system colour name ButtonFace.
        Assert.Contains("RebeccaPurple", FastColorText.KnownNames);
        Assert.DoesNotContain("ButtonFace", FastColorText.KnownNames);
    }

    [Fact]
    public void Colour_parsing_takes_names_in_any_case_short_hex_and_alpha()
    {
        FastColor c;
        // Names are trimmed and matched ignoring case. Three hex digits double each digit, so F80
        // becomes FF8800, four put alpha first, and the leading # is optional.
        Assert.True(FastColorText.TryParse(" dodgerBLUE ", out c));
        Assert.Equal(FastColor.FromRgb(0x1E, 0x90, 0xFF), c);
        Assert.True(FastColorText.TryParse("#F80", out c));
        Assert.Equal(FastColor.FromRgb(0xFF, 0x88, 0x00), c);
        Assert.True(FastColorText.TryParse("8F80", out c));
        Assert.Equal(FastColor.FromArgb(0x88, 0xFF, 0x88, 0x00), c);
        Assert.True(FastColorText.TryParse("#40FF8800", out c));
        Assert.Equal(FastColor.FromArgb(0x40, 0xFF, 0x88, 0x00), c);
        // Five digits, non-hex characters, empty text and null all fail.
        foreach (var bad in new[] { "", "#12345", "#GG0000", "not a colour", null })
            Assert.False(FastColorText.TryParse(bad, out _));
    }

    [Fact]
    public void A_colour_fill_steps_through_distinct_known_colours_and_wraps()
    {
        var aqua = FastColor.FromRgb(0, 255, 255);
        // Cyan has Aqua's value, so the step after Aqua skips it.
        var next = FastColorText.CycleDistinctKnown(aqua, 1);
        Assert.NotEqual(aqua, next);
        Assert.Equal("Aquamarine", FastColorText.KnownName(next));
        Assert.Equal("Aqua", FastColorText.KnownName(aqua));

        // Stepping once from an unknown colour lands on some known one. Stepping from that one 1
        // to 500 times must come back to it, and period is the step count at which it returns.
        var first = FastColorText.CycleDistinctKnown(FastColor.FromRgb(1, 2, 3), 1);
        var all = Enumerable.Range(1, 500).Select(i => FastColorText.CycleDistinctKnown(first, i)).ToList();
        int period = all.IndexOf(first) + 1;
        // Every colour within one period is distinct, so equal values under two names, like Aqua
        // and Cyan, appear only once per cycle.
        Assert.Equal(all.Take(period).Distinct().Count(), period);
        Assert.Equal(first, FastColorText.CycleDistinctKnown(first, period));
    }

    [Fact]
    public void Html_runs_cover_the_decoded_text()
    {
        // Entities are decoded and tags removed before offsets are counted. "a & " is 4
        // characters, so the bold run starts at 4; "a & b<c " is 8, so the italic d starts at 8.
        // The <br> becomes a newline.
        var (text, runs) = HtmlLite.Parse("a &amp; <b>b&lt;c</b> <i>d</i><br>e");

        Assert.Equal("a & b<c d\ne", text);
        Assert.Equal(
            [new HtmlLite.Run(4, 3, true, false, false), new HtmlLite.Run(8, 1, false, true, false)],
            runs);
        Assert.Equal("b<c", text.Substring(runs[0].Start, runs[0].Length));
        // ToClipboardText gives the same plain text, with the styles dropped.
        Assert.Equal("a & b<c d\ne", new HtmlContent("a &amp; <b>b&lt;c</b> <i>d</i><br>e").ToClipboardText());
    }

    [Fact]
    public void Html_styles_nest_and_a_run_continues_over_a_line_break()
    {
        // Within <b>, x is bold alone and y is bold and italic. After </i>, one bold run of length
        // 2 covers both the newline and z. The stray </u> changes nothing, and w after </b> gets
        // no run.
        var (text, runs) = HtmlLite.Parse("<b>x<i>y</i><br>z</b></u>w");

        Assert.Equal("xy\nzw", text);
        Assert.Equal(
            [new HtmlLite.Run(0, 1, true, false, false), new HtmlLite.Run(1, 1, true, true, false), new HtmlLite.Run(2, 2, true, false, false)],
            runs);
    }

    [Fact]
    public void Tile_slots_divide_the_cell_and_a_span_stops_at_the_last_column()
    {
        // Four columns by two rows over a 100×30 cell make 25×15 slots.
        var tile = new CellTile { Columns = 4, Rows = 2 };

        Assert.Equal((10d, 20d, 25d, 15d), tile.Slot(10, 20, 100, 30, 0, 0, 1));
        // Column 2 of row 1 starts at 10 + 2×25 = 60 and 20 + 15 = 35. A span of 9 is cut to the 2
        // columns left, so the slot is 50 wide.
        Assert.Equal((60d, 35d, 50d, 15d), tile.Slot(10, 20, 100, 30, 2, 1, 9));
        // A span of 0 still yields one slot's width, 25, here at column 1.
        Assert.Equal((35d, 20d, 25d, 15d), tile.Slot(10, 20, 100, 30, 1, 0, 0));
    }

    private enum Shade { Light, Dark }

    /// <summary>
    /// Holds one property of each kind the sheet is checked against: plain, categorised with a
    /// display name and description, a nullable enum, getter-only, [ReadOnly], [Browsable(false)]
    /// and an indexer.
    /// </summary>
    private sealed class Settings
    {
        public string Name { get; set; } = "";

        [Category("Look"), DisplayName("Colour shade"), Description("How dark the rows are.")]
        public Shade Shade { get; set; }

        [Category("Look")]
        public Shade? Accent { get; set; }

        public int Count { get; } = 3;

        [ReadOnly(true)]
        public double Mass { get; set; }

        [Browsable(false)]
        public string Hidden { get; set; } = "";

        [Category("Files")]
        public string RootPath { get; set; } = "";

        public string this[int i] => "";
    }

    [Fact]
    public void Property_rows_list_a_types_settings_under_their_categories()
    {
        // Properties without a category come first. Each category then follows as a header row
        // with a null PropertyName, then its properties. Hidden and the indexer produce no row.
        var rows = PropertySheetRows.For(typeof(Settings));

        Assert.Equal(
            ["Name", "Count", "Mass", null, "Shade", "Accent", null, "RootPath"],
            rows.Select(r => r.PropertyName));
        // DisplayName replaces the caption, and the joined name RootPath is split into Root path.
        Assert.Equal(["Name", "Count", "Mass", "Look", "Colour shade", "Accent", "Files", "Root path"], rows.Select(r => r.Caption));
        // Getter-only Count, [ReadOnly] Mass and the category headers are read-only.
        Assert.Equal([false, true, true, true, false, false, true, false], rows.Select(r => r.IsReadOnly));
        Assert.True(rows[3].IsCategory);
        Assert.Equal("How dark the rows are.", rows[4].Description);
        // Enum properties, nullable or not, offer their member names as choices, and a string
        // offers none.
        Assert.Equal(["Light", "Dark"], rows[4].Choices!);
        Assert.Equal(["Light", "Dark"], rows[5].Choices!);
        Assert.Null(rows[0].Choices);
    }

    [Fact]
    public void Pasted_text_converts_to_the_cells_type_in_the_current_culture()
    {
        var saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("nl-NL");
        try
        {
            // In nl-NL the comma is the decimal separator, and the surrounding spaces are trimmed.
            Assert.Equal(2.5, ValueConversion.ConvertTo(" 2,5 ", typeof(double)));
            Assert.Equal(42, ValueConversion.ConvertTo("42", typeof(int?)));
            // Blank text gives null for a nullable type, while for plain int it throws.
            Assert.Null(ValueConversion.ConvertTo(" ", typeof(int?)));
            Assert.Equal(Shade.Dark, ValueConversion.ConvertTo("dark", typeof(Shade)));
            Assert.Equal(true, ValueConversion.ConvertTo("True", typeof(bool)));
            // The date text is read day first, as nl-NL orders it.
            Assert.Equal(new DateTime(2026, 5, 9), ValueConversion.ConvertTo("9-5-2026", typeof(DateTime)));
            Assert.Equal(new FileName(@"C:\data\a.msp", false), ValueConversion.ConvertTo(@"C:\data\a.msp", typeof(FileName)));
            Assert.Equal(new CsvText("a, b"), ValueConversion.ConvertTo("a, b", typeof(CsvText)));
            // For object the text is returned as typed, spaces included.
            Assert.Equal(" x ", ValueConversion.ConvertTo(" x ", typeof(object)));

            Assert.ThrowsAny<Exception>(() => ValueConversion.ConvertTo("abc", typeof(int)));
            Assert.ThrowsAny<Exception>(() => ValueConversion.ConvertTo("", typeof(int)));
            // FastColor has no conversion here and throws NotSupportedException, though
            // FastColorText parses this same text.
            Assert.Throws<NotSupportedException>(() => ValueConversion.ConvertTo("#FF0000", typeof(FastColor)));
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }
    }

    [Fact]
    public void Only_one_word_web_and_mail_addresses_are_links_and_they_are_no_file_paths()
    {
        // A string counts as a link only when its trimmed text is one web or mail address. A Uri
        // type counts even with a null value, and a Uri value counts with no type.
        Assert.True(UrlViewer.IsUrl(typeof(string), "https://example.org/a/b"));
        Assert.True(UrlViewer.IsUrl(typeof(string), " mailto:lab@example.org "));
        Assert.True(UrlViewer.IsUrl(typeof(Uri), null));
        Assert.True(UrlViewer.IsUrl(null, new Uri("ftp://example.org/x")));
        // Windows and Unix paths, a sentence with an address inside it, and null are not links.
        Assert.False(UrlViewer.IsUrl(typeof(string), @"C:\data\a.msp"));
        Assert.False(UrlViewer.IsUrl(typeof(string), "/usr/share/data"));
        Assert.False(UrlViewer.IsUrl(typeof(string), "see https://example.org for more"));
        Assert.False(UrlViewer.IsUrl(typeof(string), null));

        // LooksLikeFilePath agrees: the address is no path, and the Unix path is one.
        Assert.False(FileNameViewer.LooksLikeFilePath("https://example.org/a/b"));
        Assert.True(FileNameViewer.LooksLikeFilePath("/usr/share/data"));
    }
}
