namespace Fast.Chart.Charts;

/// <summary>Peak label text and size, label headroom, and the integrated peak area.</summary>
internal static class PeakMetrics
{
    /// <summary>
    /// Data-unit height of <paramref name="lines"/> text lines plus <paramref name="extraPx"/>
    /// pixels, for a plot of <paramref name="plotH"/> pixels showing <paramref name="span"/>.
    /// </summary>
    public static double LabelMarginY(double span, double plotH, float fontSize, int lines, double lineFactor, double extraPx)
        => plotH > 0 ? (lines * fontSize * lineFactor + extraPx) / plotH * span : 0;

    /// <summary>One line per chosen field: series name, RT, apex height, area.</summary>
    public static string BuildLabel(PeakLabelContent fields, string seriesName, double apexX, double apexY, double area,
        ChartLocalization loc)
    {
        var lines = new List<string>(4);
        if (fields.HasFlag(PeakLabelContent.Name) && !string.IsNullOrWhiteSpace(seriesName))
            lines.Add(seriesName);
        if (fields.HasFlag(PeakLabelContent.Rt))
            lines.Add($"{loc.Translate("RT", LocalizedField.Title)}: {loc.Number(apexX, 3)}");
        if (fields.HasFlag(PeakLabelContent.Height))
            lines.Add(loc.AxisNumber(apexY, 0));
        if (fields.HasFlag(PeakLabelContent.Area))
            lines.Add($"{loc.Translate("Area", LocalizedField.Title)}: {loc.AxisNumber(area, 0)}");
        return string.Join('\n', lines);
    }

    /// <summary>Axis-aligned size of a w × h box turned by <paramref name="deg"/> degrees.</summary>
    public static (float W, float H) RotatedSize(float w, float h, float deg)
    {
        float r = deg * MathF.PI / 180f;
        float c = Math.Abs(MathF.Cos(r)), s = Math.Abs(MathF.Sin(r));
        return (w * c + h * s, w * s + h * c);
    }

    /// <summary>
    /// Trapezoid area between the trace and the straight baseline from (begX, begBase) to
    /// (endX, endBase); the trace is interpolated at both ends. X must ascend.
    /// </summary>
    public static double Area(double[] x, double[] y, double begX, double endX, double begBase, double endBase)
    {
        int n = Math.Min(x.Length, y.Length);
        if (n == 0 || endX <= begX) return 0;
        double Height(double xv, double yv) => yv - (begBase + (endBase - begBase) * (xv - begX) / (endX - begX));
        double px = begX, ph = Height(begX, Interpolate(x, y, n, begX)), area = 0;
        for (int i = Rendering.SortedSearch.UpperBound(x, n, begX); i < n && x[i] < endX; i++)
        {
            double h = Height(x[i], y[i]);
            area += (x[i] - px) * (ph + h) / 2;
            (px, ph) = (x[i], h);
        }
        area += (endX - px) * (ph + Height(endX, Interpolate(x, y, n, endX))) / 2;
        return area;
    }

    static double Interpolate(double[] x, double[] y, int n, double v)
    {
        int i = Rendering.SortedSearch.LowerBound(x, n, v);
        if (i <= 0) return y[0];
        if (i >= n) return y[n - 1];
        double dx = x[i] - x[i - 1];
        return dx < 1e-15 ? y[i] : y[i - 1] + (y[i] - y[i - 1]) * (v - x[i - 1]) / dx;
    }
}
