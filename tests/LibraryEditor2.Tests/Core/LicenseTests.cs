/*
 * Checks licence handling from raw text to a status line. LicenseFile.Parse turns Key=Value lines
 * into fields. Canonical gives a text that does not depend on field order, and Validate and Verify
 * check the signature. LicenseText.Decode detects the byte encoding before LicenseFile.Load
 * parses. LicensePolicy turns install time and licence state into grace days, edit and write
 * permission and a status string. The expected strings pin down exact formats.
 */
using System.Text;
using LibraryEditor2.Core.Licensing;

namespace LibraryEditor2.Tests.Core;

public class LicenseTests
{
    /// <summary>
    /// Parse must skip the lines starting with # or ; and the blank line. The body has no Signature
    /// or Expires, so each test appends what it needs.
    /// </summary>
    const string Text = "# comment\n; other comment\n\nProgram=LibraryEditor2\nLicenseType=User\nUser=Renée\nIssued=2025-01-02\n";

    [Fact]
    public void Parse_reads_fields_and_refuses_bad_lines_and_duplicate_keys()
    {
        var lic = LicenseFile.Parse(Text + "Signature=abc\n");

        Assert.Equal(("LibraryEditor2", "Renée", "abc"), (lic.Program, lic.User, lic.Signature));
        Assert.Equal(new DateTime(2025, 1, 2), lic.Issued);
        Assert.Null(lic.Expires);
        // A line with no '=' must throw FormatException, and its message must mention Key=Value.
        Assert.Contains("Key=Value", Assert.Throws<FormatException>(() => LicenseFile.Parse(Text + "just text\n")).Message);
        // "user" differs from "User" only in case, yet it must count as a duplicate, so keys are
        // matched ignoring case.
        Assert.Contains("Duplicate", Assert.Throws<FormatException>(() => LicenseFile.Parse(Text + "user=Other\n")).Message);
    }

    [Fact]
    public void Canonical_text_is_the_same_whatever_the_field_order()
    {
        var a = LicenseFile.Parse("zeta=1\nUser=U\nProgram=P\nalpha=2\n");
        // The same four keys as a, but in a different order and letter case.
        var b = LicenseFile.Parse("program=P\nAlpha=2\nuser=U\nzeta=1\n");

        // Program and User come first with that exact spelling, even when the input wrote them in
        // lower case. The other keys keep their own spelling, which is why b's "Alpha" must be
        // lowered before the comparison below.
        Assert.Equal("Program=P\nUser=U\nalpha=2\nzeta=1\n", a.Canonical());
        Assert.Equal(a.Canonical(), b.Canonical().Replace("Alpha", "alpha"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("not base64!")]
    [InlineData("MEUCIQDNzc3Nzc3Nzc3Nzc3Nzc3Nzc3Nzc3Nzc3Nzc3NzQIgREREREREREREREREREREREREREREREREREREREQ=")]
    public void Validate_refuses_an_unsigned_or_changed_file(string? signature)
    {
        // A null case appends no Signature line at all. The other cases are a value that is not
        // base64 and a longer encoded value.
        var lic = LicenseFile.Parse(Text + (signature is null ? "" : "Signature=" + signature + "\n"));

        // All three cases must be reported as a mismatch. The check date lies after Issued, so the
        // dates play no part here.
        Assert.Contains("signature mismatch", lic.Validate(new DateTime(2025, 6, 1)));
        // A key text that cannot be used must give false rather than throw.
        Assert.False(lic.Verify("not a key"));
    }

    public static TheoryData<byte[], string> Encoded()
    {
        // "Renée" has a non-ASCII letter, so UTF-8, Latin-1 and UTF-16 give different bytes, and
        // that difference is what detection has to tell apart.
        const string s = "User=Renée\r\nProgram=LibraryEditor2\r\n";
        // Bom puts the encoding's own preamble before the text bytes. The entries without "BOM" in
        // their name skip it and give the raw bytes only.
        byte[] Bom(Encoding e) => [.. e.GetPreamble(), .. e.GetBytes(s)];
        return new()
        {
            { Bom(new UTF8Encoding(true)), "UTF-8 (BOM)" },
            { Bom(new UTF32Encoding(false, true)), "UTF-32 LE" },
            { Bom(Encoding.Unicode), "UTF-16 LE" },
            { Bom(Encoding.BigEndianUnicode), "UTF-16 BE" },
            { Encoding.Unicode.GetBytes(s), "UTF-16 LE (no BOM)" },
            { Encoding.BigEndianUnicode.GetBytes(s), "UTF-16 BE (no BOM)" },
            { Encoding.UTF8.GetBytes(s), "UTF-8" },
            { Encoding.Latin1.GetBytes(s), "ANSI (Windows-1252)" },
        };
    }

    [Theory, MemberData(nameof(Encoded))]
    public void LicenseText_decodes_each_encoding(byte[] bytes, string encoding)
    {
        // Decode must also turn each CRLF into \n.
        Assert.Equal("User=Renée\nProgram=LibraryEditor2\n", LicenseText.Decode(bytes, out var found));
        Assert.Equal(encoding, found);
        // Load from bytes must go through the same detection.
        Assert.Equal("Renée", LicenseFile.Load(bytes).User);
    }

    [Fact]
    public void Policy_counts_grace_days_and_limits_unlicensed_use()
    {
        // Installed at 18:00 on 1 March.
        var installed = new DateTime(2025, 3, 1, 18, 0, 0);

        // One hour after install 30 days are left, so the grace period is 30 days.
        Assert.Equal(30, LicensePolicy.DaysLeft(installed, installed.AddHours(1)));
        // At 01:00 on 11 March only about 9 days and 7 hours have passed, yet 20 days are left.
        // Days are counted by calendar date: 11 - 1 = 10 used.
        Assert.Equal(20, LicensePolicy.DaysLeft(installed, new DateTime(2025, 3, 11, 1, 0, 0)));
        // After 45 days the count stops at 0 and never goes negative.
        Assert.Equal(0, LicensePolicy.DaysLeft(installed, installed.AddDays(45)));
        // A clock set before the install time still gives the full 30 days, never more.
        Assert.Equal(30, LicensePolicy.DaysLeft(installed, installed.AddDays(-5)));

        // Without a licence, editing is allowed while at least one day is left and refused at
        // zero.
        Assert.True(LicensePolicy.CanEdit(false, 1));
        Assert.False(LicensePolicy.CanEdit(false, 0));
        // Without a licence, writing is allowed up to FreeLimit entries, including FreeLimit
        // itself.
        Assert.True(LicensePolicy.CanWrite(false, 5, LicensePolicy.FreeLimit));
        Assert.False(LicensePolicy.CanWrite(false, 5, LicensePolicy.FreeLimit + 1));
        // With no days left, even a single entry is refused.
        Assert.False(LicensePolicy.CanWrite(false, 0, 1));
        Assert.True(LicensePolicy.CanWrite(true, 0, 100_000));

        Assert.Equal("Unlicensed - 1 day left", LicensePolicy.Status(null, 1));
        Assert.Equal("Unlicensed - grace period expired", LicensePolicy.Status(null, 0));
        // With a licence, the status shows the licence type and user, and the days argument plays
        // no part.
        Assert.Equal("User license Renée", LicensePolicy.Status(LicenseFile.Parse(Text), 0));
    }
}
