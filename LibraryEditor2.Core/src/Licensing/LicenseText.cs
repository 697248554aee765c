using System.Text;

namespace LibraryEditor2.Core.Licensing;

/// <summary>Decodes license text files of unknown encoding, with ANSI (Windows-1252) as the last fallback.</summary>
public static class LicenseText
{
    /// <summary>
    /// Code page 1252 is only available after this registration; Ansi relies on it.
    /// </summary>
    static LicenseText() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static Encoding Ansi => Encoding.GetEncoding(1252);

    public static string Decode(byte[] b) => Decode(b, out _);

    /// <summary>Decodes text data: BOM (UTF-8, UTF-32 LE, UTF-16 LE/BE), UTF-16 without BOM by its zero bytes,
    /// strict UTF-8, otherwise Windows-1252. Line breaks are normalized to '\n' and the text to NFC.</summary>
    public static string Decode(byte[] b, out string encoding)
    {
        string text;
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
        {
            text = Encoding.UTF8.GetString(b, 3, b.Length - 3);
            encoding = "UTF-8 (BOM)";
        }
        else if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xFE && b[2] == 0 && b[3] == 0)
        {
            // Must precede the FF FE test below, since a UTF-32 LE BOM begins with those same two
            // bytes.
            text = Encoding.UTF32.GetString(b, 4, b.Length - 4);
            encoding = "UTF-32 LE";
        }
        else if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
        {
            text = Encoding.Unicode.GetString(b, 2, b.Length - 2);
            encoding = "UTF-16 LE";
        }
        else if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
        {
            text = Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            encoding = "UTF-16 BE";
        }
        else if (LooksUtf16(b, out var be))
        {
            // ASCII-only UTF-8 has no zero bytes, so testing this before the UTF-8 attempt does
            // not misread it.
            text = (be ? Encoding.BigEndianUnicode : Encoding.Unicode).GetString(b);
            encoding = be ? "UTF-16 BE (no BOM)" : "UTF-16 LE (no BOM)";
        }
        else
        {
            // strict UTF-8 throws on invalid bytes, then fall back to windows-1252
            try { text = new UTF8Encoding(false, true).GetString(b); encoding = "UTF-8"; }
            catch (DecoderFallbackException) { text = Ansi.GetString(b); encoding = "ANSI (Windows-1252)"; }
        }
        return text.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Normalize(NormalizationForm.FormC);
    }

    /// <summary>UTF-16 text without BOM: in the first 512 bytes of ASCII-like UTF-16 roughly every second byte is 0 -
    /// at odd positions for LE, at even positions for BE.</summary>
    private static bool LooksUtf16(byte[] b, out bool bigEndian)
    {
        bigEndian = false;
        // Capped at 512 and rounded down to even so b[i + 1] stays in range; 13 bytes give 12.
        var n = Math.Min(b.Length, 512) & ~1;
        if (n < 8) return false;
        int evenZero = 0, oddZero = 0;
        for (var i = 0; i < n; i += 2)
        {
            if (b[i] == 0) evenZero++;
            if (b[i + 1] == 0) oddZero++;
        }
        var pairs = n / 2.0;
        // With 256 pairs, LE needs over 102.4 zero odd bytes and under 12.8 zero even bytes.
        if (oddZero > pairs * 0.4 && evenZero < pairs * 0.05) return true;   // ASCII byte first, zero byte second: LE
        if (evenZero > pairs * 0.4 && oddZero < pairs * 0.05) { bigEndian = true; return true; } // BE
        return false;
    }
}
