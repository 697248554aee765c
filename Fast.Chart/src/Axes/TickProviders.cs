namespace Fast.Chart.Axes;

/// <summary>Chooses the major ticks of an axis and their labels.</summary>
public interface IAxisTickProvider
{
    /// <summary>
    /// Ticks inside [min, max], at most about <paramref name="maxTicks"/>, ascending. Exponent is
    /// the power of ten the labels are divided by (shown once as ×10ⁿ), or null when the labels are
    /// full values.
    /// </summary>
    (IReadOnlyList<(double Value, string Label)> Ticks, int? Exponent) GetTicks(
        double min, double max, int maxTicks, ChartLocalization localization);
}

/// <summary>Heckbert's "nice numbers": steps of 1, 2, 5 or 10 times a power of ten.</summary>
public sealed class HeckbertTickProvider : IAxisTickProvider
{
    public static HeckbertTickProvider Instance { get; } = new();

    public (IReadOnlyList<(double Value, string Label)> Ticks, int? Exponent) GetTicks(
        double min, double max, int maxTicks, ChartLocalization localization)
    {
        var (values, step) = NiceTicks(min, max, maxTicks);
        var ticks = new List<(double, string)>(values.Count);
        foreach (var v in values)
            ticks.Add((v, localization.AxisNumber(v, Decimals(step))));
        return (ticks, null);
    }

    /// <summary>Tick values inside [min, max] and their step; none for an empty or non-finite range.</summary>
    internal static (List<double> Values, double Step) NiceTicks(double min, double max, int maxTicks)
    {
        var values = new List<double>();
        if (!double.IsFinite(min) || !double.IsFinite(max) || max <= min) return (values, 1);
        double range = Nice(max - min, round: false);
        double step = Nice(range / Math.Max(1, maxTicks - 1), round: true);
        // Steps run from an integer multiple, so ticks land on round values; the small slack keeps
        // a tick that sits on an edge despite rounding.
        double slack = step * 1e-9;
        for (double k = Math.Ceiling((min - slack) / step); k * step <= max + slack; k++)
        {
            double v = k * step;
            // Rounding noise around zero would print "-0".
            values.Add(Math.Abs(v) < slack ? 0 : v);
        }
        return (values, step);
    }

    /// <summary>Decimals a tick step needs: 0.05 → 2, 5 → 0.</summary>
    internal static int Decimals(double step) => Math.Max(0, -(int)Math.Floor(Math.Log10(step) + 1e-9));

    static double Nice(double x, bool round)
    {
        double exp = Math.Floor(Math.Log10(x));
        double f = x / Math.Pow(10, exp);
        double nf = round
            ? (f < 1.5 ? 1 : f < 3 ? 2 : f < 7 ? 5 : 10)
            : (f <= 1 ? 1 : f <= 2 ? 2 : f <= 5 ? 5 : 10);
        return nf * Math.Pow(10, exp);
    }
}

/// <summary>
/// Nice ticks whose labels are mantissas: from 10³ up (or under 10⁻²) the labels are divided by a
/// shared power of ten, so 0 … 2 000 000 reads 0 … 2 with ×10⁶.
/// </summary>
public sealed class ScientificMantissaTickProvider : IAxisTickProvider
{
    public static ScientificMantissaTickProvider Instance { get; } = new();

    public (IReadOnlyList<(double Value, string Label)> Ticks, int? Exponent) GetTicks(
        double min, double max, int maxTicks, ChartLocalization localization)
    {
        var (values, step) = HeckbertTickProvider.NiceTicks(min, max, maxTicks);
        double top = Math.Max(Math.Abs(min), Math.Abs(max));
        int exp = top > 0 && double.IsFinite(top) ? (int)Math.Floor(Math.Log10(top)) : 0;
        if (exp > -3 && exp < 3) exp = 0;
        double scale = Math.Pow(10, exp);
        var ticks = new List<(double, string)>(values.Count);
        foreach (var v in values)
            ticks.Add((v, localization.Number(v / scale, HeckbertTickProvider.Decimals(step / scale))));
        return (ticks, exp);
    }
}
