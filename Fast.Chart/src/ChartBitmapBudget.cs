using System;

namespace Fast.Chart;

/// <summary>
/// Caps WriteableBitmap size so large chart panels never throw OutOfMemoryException
/// during WPF layout.
/// </summary>
internal static class ChartBitmapBudget
{
    /// <summary>Largest DIP extent accepted per edge.</summary>
    public const double MaxDip = 8192;
    /// <summary>
    /// Edge clamping uses MaxDip, which has the same value of 8192. The two constants must change
    /// together.
    /// </summary>
    public const int MaxEdgePixels = 8192;
    /// <summary>
    /// The budget is 64 MiB at 4 bytes per pixel, which is about 16.7 million pixels, for example
    /// 4096×4096.
    /// </summary>
    public const long MaxBytes = 64L * 1024L * 1024L;

    /// <summary>True for finite values of at least 1.</summary>
    public static bool IsPositiveFinite(double value) => double.IsFinite(value) && value >= 1;

    /// <summary>Finite DIP boundary for external effective sizes.  Non-finite or
    /// non-positive values give 0; larger values are capped at <see cref="MaxDip"/>.</summary>
    public static double FiniteDip(double value)
    {
        if (!double.IsFinite(value) || value <= 0) return 0;
        return Math.Min(value, MaxDip);
    }

    /// <summary>Converts a DIP size and DPI scale to a pixel size within the edge and
    /// byte budgets.  Returns false when the result would be empty.</summary>
    public static bool TryGetPixelSize(double dipWidth, double dipHeight,
                                       double dpiScaleX, double dpiScaleY,
                                       out int pixelWidth, out int pixelHeight)
    {
        pixelWidth = 0;
        pixelHeight = 0;
        dipWidth = FiniteDip(dipWidth);
        dipHeight = FiniteDip(dipHeight);
        // Sizes under one DIP give no bitmap, so the caller gets false instead of a zero-sized
        // allocation.
        if (dipWidth < 1 || dipHeight < 1) return false;
        // DPI scales that are non-finite, not positive, or above 16 fall back to 1 instead of
        // failing.
        if (!IsUsableScale(dpiScaleX)) dpiScaleX = 1;
        if (!IsUsableScale(dpiScaleY)) dpiScaleY = 1;
        double rawWidth = dipWidth * dpiScaleX;
        double rawHeight = dipHeight * dpiScaleY;
        if (!double.IsFinite(rawWidth) || !double.IsFinite(rawHeight)) return false;
        pixelWidth = ClampEdge(rawWidth);
        pixelHeight = ClampEdge(rawHeight);
        if (pixelWidth < 1 || pixelHeight < 1) return false;
        long bytes = (long)pixelWidth * pixelHeight * 4L;
        if (bytes > MaxBytes)
        {
            // Both edges shrink by the same factor to keep the aspect ratio. For example,
            // 8192×8192 (256 MiB) gives s = 0.5, which is 4096×4096. Truncation keeps the result
            // at or under the budget.
            double s = Math.Sqrt(MaxBytes / (double)bytes);
            pixelWidth = Math.Max(1, (int)(pixelWidth * s));
            pixelHeight = Math.Max(1, (int)(pixelHeight * s));
        }
        return pixelWidth >= 1 && pixelHeight >= 1;
    }

    private static bool IsUsableScale(double scale)
        => double.IsFinite(scale) && scale > 0 && scale <= 16;

    private static int ClampEdge(double rawPixels)
    {
        if (!double.IsFinite(rawPixels) || rawPixels < 1) return 0;
        // Ceiling rounds fractional pixels up, so the bitmap is never smaller than the scaled
        // area.
        return (int)Math.Min(MaxDip, Math.Ceiling(rawPixels));
    }
}
