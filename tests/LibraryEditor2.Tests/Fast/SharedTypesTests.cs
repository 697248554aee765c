using Fast;

namespace LibraryEditor2.Tests.FastCore;

public class SharedTypesTests
{
    [Fact]
    public void Colours_read_six_and_eight_digit_hex_and_keep_alpha()
    {
        Assert.Equal(FastColor.FromRgb(0xE5, 0x39, 0x35), FastColor.FromHex("E53935"));
        var translucent = FastColor.FromHex("#80112233");
        Assert.Equal(0x80, translucent.A);
        Assert.Equal("#80112233", translucent.ToHex());
        Assert.Throws<FormatException>(() => FastColor.FromHex("#abc"));
        Assert.Throws<FormatException>(() => FastColor.FromHex("#GG0000"));

        Assert.Equal(FastColor.FromRgb(0, 0, 0), FastColor.FromRgb(250, 250, 250).ContrastForeground());
        Assert.Equal(FastColor.FromRgb(255, 255, 255), FastColor.FromRgb(31, 41, 55).ContrastForeground());
    }

    [Theory]
    [InlineData("Dil exp", "Grid.DilExp")]
    [InlineData("|dRT|", "Grid.AbsDRT")]
    [InlineData("%Dev", "Grid.PctDev")]
    [InlineData("R²", "Grid.R2")]
    [InlineData("Conc+", "Grid.ConcPlus")]
    [InlineData("Δ %", "Grid.ΔPct")]
    [InlineData("ISTD d%", "Grid.ISTDDPct")]
    [InlineData(" - ", null)]
    public void Grid_keys_come_from_the_english_short_caption(string shortCaption, string? expected)
    {
        Assert.Equal(expected, Caption.GridKey(shortCaption));
    }

    [Fact]
    public void Captions_abbreviate_only_what_does_not_fit()
    {
        Assert.Equal("Dilution", Caption.Abbreviate("Dilution", 10));
        Assert.Equal("Acquisiti…", Caption.Abbreviate("Acquisition method", 10));
        Assert.Equal(new Caption("Sample key", "Sample key", "Sample key"), Caption.Complete("Sample key"));
        Assert.Equal("Compound name", Caption.Humanize("CompoundName"));
        Assert.Equal("XML file", Caption.Humanize("XMLFile"));
        Assert.Equal("RT", Caption.Humanize("RT"));
    }
}
