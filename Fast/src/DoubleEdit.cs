using System.Globalization;

namespace Fast;

// Numeric editing core: decimal-place rounding, formatting, parsing, and stepping.
public static class DoubleEdit
{
    /// <summary>
    /// Upper bound for every decimal-places argument; ClampPlaces forces callers' values into
    /// 0..15.
    /// </summary>
    public const int MaxDecimalPlaces = 15;

    public static int ClampPlaces(int decimalPlaces) =>
        Math.Clamp(decimalPlaces, 0, MaxDecimalPlaces);

    // Rounds to N decimal places, away from zero at ties (the usual human rule, and
    // what the user expects: 2.345 -> 2.35, 2.4449 -> 2.44).
    public static double RoundToDecimals(double value, int decimalPlaces)
    {
        // NaN and infinities collapse to 0, so callers always get a finite number back.
        if (!double.IsFinite(value))
        {
            return 0;
        }

        decimalPlaces = ClampPlaces(decimalPlaces);
        // Decimal rounding is exact where doubles only approximate. Fall back when the
        // value is out of decimal's range.
        if (TryToDecimal(value, out var exact))
        {
            return (double)decimal.Round(exact, decimalPlaces, MidpointRounding.AwayFromZero);
        }

        // Beyond decimal's range a double has no fractional digits to round, so Math.Round only
        // has to keep the value as is.
        return Math.Round(value, decimalPlaces, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Converts a rounded double to an integer, saturating instead of wrapping or
    /// throwing.
    /// </summary>
    public static int ToInt(double value)
    {
        if (!double.IsFinite(value))
        {
            return 0;
        }

        // Saturates before the cast: a double at or past int.MaxValue would otherwise give an
        // unspecified int rather than the limit.
        return value >= int.MaxValue ? int.MaxValue
             : value <= int.MinValue ? int.MinValue
             : (int)Math.Round(value, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Same contract as ToInt for 64-bit values: non-finite reads as 0, out-of-range values clamp
    /// to the nearest limit.
    /// </summary>
    public static long ToInt64(double value)
    {
        if (!double.IsFinite(value))
        {
            return 0;
        }

        // Both bounds are exact powers of two, so the comparison is safe; every value
        // strictly between them converts without overflow.
        if (value >= long.MaxValue)
        {
            return long.MaxValue;
        }

        if (value <= long.MinValue)
        {
            return long.MinValue;
        }

        // Kept as a guard: a value just under long.MaxValue can round up past it, and the
        // conversion then falls back to the matching limit.
        try
        {
            return (long)Math.Round(value, MidpointRounding.AwayFromZero);
        }
        catch (OverflowException)
        {
            return value > 0 ? long.MaxValue : long.MinValue;
        }
    }

    /// <summary>
    /// Rounds to the grid and keeps the result inside [min, max]. The bounds snap onto
    /// the grid with ceil/floor rather than rounding, so the result never leaves the limits:
    /// with Min=0.004 and two places, a value below it settles on 0.01 rather than 0.00,
    /// which would sit below the minimum.
    /// </summary>
    public static double Normalize(double value, int decimalPlaces, bool useMin, double min, bool useMax, double max)
    {
        decimalPlaces = ClampPlaces(decimalPlaces);
        // Rounding first means a value already inside the limits comes back on the grid even when
        // no bound applies.
        value = RoundToDecimals(value, decimalPlaces);
        if (useMin && double.IsFinite(min) && value < min)
        {
            value = CeilToGrid(min, decimalPlaces);
        }

        // Max is checked after min, so with min above max the result lands on max's grid point.
        if (useMax && double.IsFinite(max) && value > max)
        {
            value = FloorToGrid(max, decimalPlaces);
        }

        return value;
    }

    // Adds the step through decimal so 1.16 + 0.01 stays 1.17, then normalizes.
    public static double Step(double value, double delta, int decimalPlaces, bool useMin, double min, bool useMax, double max)
    {
        // A zero or non-finite step leaves the value where it is, only snapped and clamped.
        if (!double.IsFinite(delta) || delta == 0)
        {
            return Normalize(value, decimalPlaces, useMin, min, useMax, max);
        }

        double next;
        if (TryToDecimal(value, out var dec) && TryToDecimal(delta, out var d))
        {
            next = (double)(dec + d);
        }
        else
        {
            // A non-finite starting value restarts from 0 rather than carrying NaN into the field.
            next = double.IsFinite(value) ? value + delta : 0;
        }

        return Normalize(next, decimalPlaces, useMin, min, useMax, max);
    }

    public static string Format(double value, int decimalPlaces, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        decimalPlaces = ClampPlaces(decimalPlaces);
        // Rounding away from zero before "F" formatting keeps the displayed digits equal to the
        // stored value, e.g. 2.345 with two places shows 2.35.
        value = RoundToDecimals(value, decimalPlaces);
        return value.ToString(
            "F" + decimalPlaces.ToString(CultureInfo.InvariantCulture),
            culture);
    }

    /// <summary>Parses user input in the given culture (the current one by default).</summary>
    public static bool TryParse(string? text, int decimalPlaces, out double value, CultureInfo? culture = null)
    {
        value = 0;
        culture ??= CultureInfo.CurrentCulture;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        const NumberStyles styles =
            NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint |
            NumberStyles.AllowThousands | NumberStyles.AllowExponent;
        // Rejects overflow to infinity as well as malformed text, so a too-large entry fails
        // instead of becoming infinity.
        if (!double.TryParse(text.Trim(), styles, culture, out var parsed) || !double.IsFinite(parsed))
        {
            return false;
        }

        // The parsed value is stored already on the grid, so reformatting shows exactly what was
        // kept.
        value = RoundToDecimals(parsed, decimalPlaces);
        return true;
    }

    /// <summary>
    /// Best-effort decimal places for a numeric format string: standard ("F2") or custom
    /// ("0.##", "#,##0.00##").
    /// </summary>
    public static int DecimalPlacesFromFormat(string? format, int fallback)
    {
        fallback = ClampPlaces(fallback);
        if (string.IsNullOrWhiteSpace(format))
        {
            return fallback;
        }

        format = format.Trim();
        // Standard format with precision: D2, F3, ...
        if (format.Length >= 2 && IsStandardFormat(format[0]) &&
            int.TryParse(format.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var precision))
        {
            return ClampPlaces(precision);
        }

        // Custom format: count the '#'/'0' placeholders after the decimal separator.
        var dot = format.IndexOf('.');
        if (dot < 0)
        {
            // Only integer digits -> no decimals ("0", "#,##0").
            foreach (var ch in format)
            {
                if (ch is '#' or '0')
                {
                    return 0;
                }
            }

            // No digit placeholders at all, e.g. "G" alone, gives the caller's fallback.
            return fallback;
        }

        var places = 0;
        for (var i = dot + 1; i < format.Length; i++)
        {
            var ch = format[i];
            if (ch is not ('#' or '0'))
            {
                // Counting stops at the first non-placeholder, so "0.00 %" yields 2 and the text
                // after it is ignored.
                break;
            }

            places++;
        }

        return ClampPlaces(places);
    }

    // The grid step is 10^-decimalPlaces. Decimal keeps the neighbours exact where the
    // bounds are, e.g. CeilToGrid(1.21, 1) is exactly 1.3.

    public static double CeilToGrid(double value, int decimalPlaces)
    {
        if (!double.IsFinite(value))
        {
            return 0;
        }

        decimalPlaces = ClampPlaces(decimalPlaces);
        var rounded = RoundToDecimals(value, decimalPlaces);
        // Nearly treats rounding noise as already on the grid, so 1.3 does not climb to 1.4
        // through a tiny representation error.
        return rounded >= value || Nearly(rounded, value)
            ? rounded
            : RoundToDecimals(AddUnits(rounded, decimalPlaces, 1), decimalPlaces);
    }

    public static double FloorToGrid(double value, int decimalPlaces)
    {
        if (!double.IsFinite(value))
        {
            return 0;
        }

        decimalPlaces = ClampPlaces(decimalPlaces);
        var rounded = RoundToDecimals(value, decimalPlaces);
        // Mirror of CeilToGrid: FloorToGrid(0.129, 2) rounds to 0.13, above the value, and steps
        // down to 0.12.
        return rounded <= value || Nearly(rounded, value)
            ? rounded
            : RoundToDecimals(AddUnits(rounded, decimalPlaces, -1), decimalPlaces);
    }

    private static bool IsStandardFormat(char c) =>
        c is 'C' or 'D' or 'E' or 'F' or 'N' or 'P' or 'c' or 'd' or 'e' or 'f' or 'n' or 'p';

    private static double AddUnits(double value, int places, int units)
    {
        if (TryToDecimal(value, out var dec))
        {
            var unit = decimal.One;
            for (var i = 0; i < places; i++)
            {
                unit /= 10;
            }

            // The unit is built by repeated division so 10^-places stays exact in decimal, e.g.
            // places 2 gives 0.01.
            return (double)checked(dec + unit * units);
        }

        var factor = Math.Pow(10, places);
        // Fallback for huge magnitudes, where decimal cannot hold the value.
        return (Math.Round(value * factor) + units) / factor;
    }

    private static bool Nearly(double a, double b)
    {
        // The tolerance is relative above magnitude 1 and absolute 1e-9 below it, so both large
        // and tiny values compare sensibly.
        var scale = Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));
        return Math.Abs(a - b) <= scale * 1e-9;
    }

    private static bool TryToDecimal(double value, out decimal result)
    {
        result = default;
        if (!double.IsFinite(value))
        {
            return false;
        }

        // decimal's range is about ±7.9e28; anything near the edge overflows.
        if (value is <= -7.9228162514264337e28 or >= 7.9228162514264337e28)
        {
            return false;
        }

        try
        {
            result = (decimal)value;
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }
}
