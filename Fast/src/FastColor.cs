using System.Globalization;

namespace Fast;

/// <summary>A platform-free ARGB colour, as the theme workbooks and grid styles hold it.</summary>
public readonly record struct FastColor(byte A, byte R, byte G, byte B)
{
    public static FastColor FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);

    public static FastColor FromRgb(byte r, byte g, byte b) => new(255, r, g, b);

    /// <summary>
    /// Reads "RRGGBB" or "AARRGGBB", with or without a leading '#'; anything else throws a
    /// FormatException.
    /// </summary>
    public static FastColor FromHex(string hex)
    {
        ArgumentNullException.ThrowIfNull(hex);
        var digits = hex.Trim().TrimStart('#');
        if ((digits.Length != 6 && digits.Length != 8)
            || !uint.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
        {
            throw new FormatException($"'{hex}' is not a #RRGGBB or #AARRGGBB colour.");
        }

        var a = digits.Length == 8 ? (byte)(value >> 24) : (byte)255;
        return new FastColor(a, (byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }

    /// <summary>"#AARRGGBB", alpha included.</summary>
    public string ToHex() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";

    /// <summary>Perceived brightness from 0 (black) to 1 (white); alpha is ignored.</summary>
    public double Luminance => (0.299 * R + 0.587 * G + 0.114 * B) / 255.0;

    /// <summary>Black or white, whichever reads better on this colour.</summary>
    public FastColor ContrastForeground() =>
        Luminance * 255 > 140 ? FromRgb(0, 0, 0) : FromRgb(255, 255, 255);

    /// <summary>Moves each channel toward black by <paramref name="amount"/> (0..1).</summary>
    public FastColor Darken(double amount)
    {
        var keep = 1 - Math.Clamp(amount, 0, 1);
        return new FastColor(A, Channel(R * keep), Channel(G * keep), Channel(B * keep));
    }

    /// <summary>Moves each channel toward white by <paramref name="amount"/> (0..1).</summary>
    public FastColor Lighten(double amount)
    {
        var t = Math.Clamp(amount, 0, 1);
        return new FastColor(A, Channel(R + (255 - R) * t), Channel(G + (255 - G) * t), Channel(B + (255 - B) * t));
    }

    private static byte Channel(double value) => (byte)Math.Clamp(Math.Round(value), 0, 255);
}
