using System.Globalization;
using System.Windows.Media;

namespace Fast.ColorPicker;

/// <summary>
/// Colour text for media colours: the named colours, "#AARRGGBB" and "#RRGGBB" formatting, and
/// parsing of names and hex. The rules are <see cref="FastColorText"/>'s.
/// </summary>
public static class ColorFormatting
{
    public static IReadOnlyList<string> KnownColorNamesList => FastColorText.KnownNames;

    /// <summary>The colour's name when it has one, else "#RRGGBB" when opaque, else "#AARRGGBB".</summary>
    public static string Format(Color color) => FastColorText.Format(ToGridColor(color));

    public static string FormatHexArgb(Color color) => ToGridColor(color).ToHex();

    /// <summary>"#RRGGBB"; the alpha is dropped.</summary>
    public static string FormatHexRgb(Color color) => FastColorText.FormatHexRgb(ToGridColor(color));

    /// <summary>Reads a colour name (any case) or hex text into <paramref name="color"/>; false, with it unchanged, otherwise.</summary>
    public static bool TryParse(string text, ref Color color)
    {
        if (!FastColorText.TryParse(text, out var parsed))
            return false;
        color = ToMediaColor(parsed);
        return true;
    }

    public static FastColor ToGridColor(Color color) => new(color.A, color.R, color.G, color.B);

    public static Color ToMediaColor(FastColor color) => Color.FromArgb(color.A, color.R, color.G, color.B);

    public static string? TryGetKnownName(Color color) => FastColorText.KnownName(ToGridColor(color));

    /// <summary>The known colour <paramref name="step"/> places after <paramref name="source"/>; see <see cref="FastColorText.CycleDistinctKnown"/>.</summary>
    public static Color CycleDistinctKnown(Color source, int step) =>
        ToMediaColor(FastColorText.CycleDistinctKnown(ToGridColor(source), step));
}

/// <summary>The colour text rules of <see cref="ColorFormatting"/>, on <see cref="FastColor"/> and free of WPF.</summary>
internal static class FastColorText
{
    /// <summary>The web colour names of .NET (system colours left out), in name order.</summary>
    private static readonly (string Name, FastColor Color)[] Known = Enum.GetValues<System.Drawing.KnownColor>()
        .Select(System.Drawing.Color.FromKnownColor)
        .Where(c => !c.IsSystemColor)
        .Select(c => (c.Name, new FastColor(c.A, c.R, c.G, c.B)))
        .OrderBy(k => k.Name, StringComparer.OrdinalIgnoreCase)
        .ToArray();

    /// <summary>Each known colour value once (Aqua and Cyan are one), in name order.</summary>
    private static readonly FastColor[] DistinctKnown = Known.Select(k => k.Color).Distinct().ToArray();

    public static IReadOnlyList<string> KnownNames { get; } = Known.Select(k => k.Name).ToArray();

    public static string Format(FastColor color) =>
        KnownName(color) ?? (color.A == 255 ? FormatHexRgb(color) : color.ToHex());

    public static string FormatHexRgb(FastColor color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>A colour name in any case, or hex: "#RGB", "#ARGB", "#RRGGBB" or "#AARRGGBB", the '#' optional.</summary>
    public static bool TryParse(string? text, out FastColor color)
    {
        color = default;
        var s = text?.Trim() ?? string.Empty;
        foreach (var (name, known) in Known)
        {
            if (string.Equals(name, s, StringComparison.OrdinalIgnoreCase))
            {
                color = known;
                return true;
            }
        }

        var digits = s.StartsWith('#') ? s[1..] : s;
        if (digits.Length is not (3 or 4 or 6 or 8)
            || !uint.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
            return false;
        if (digits.Length <= 4)
        {
            // Short forms double each digit: "#F80" is "#FF8800".
            uint wide = 0;
            for (int shift = (digits.Length - 1) * 4; shift >= 0; shift -= 4)
                wide = (wide << 8) | (((value >> shift) & 0xF) * 0x11);
            value = wide;
        }
        var alpha = digits.Length is 4 or 8 ? (byte)(value >> 24) : (byte)255;
        color = new FastColor(alpha, (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        return true;
    }

    /// <summary>The first name (in name order) of a colour with exactly this value, alpha included; null when none.</summary>
    public static string? KnownName(FastColor color)
    {
        foreach (var (name, known) in Known)
            if (known == color)
                return name;
        return null;
    }

    /// <summary>
    /// The known colour <paramref name="step"/> places after <paramref name="source"/> in name order,
    /// counting each colour value once and wrapping at the end; a colour with no name counts from
    /// before the first.
    /// </summary>
    public static FastColor CycleDistinctKnown(FastColor source, int step)
    {
        int index = Array.IndexOf(DistinctKnown, source);
        int next = (index + step) % DistinctKnown.Length;
        return DistinctKnown[next < 0 ? next + DistinctKnown.Length : next];
    }
}
