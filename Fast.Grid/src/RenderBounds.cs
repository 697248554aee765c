using System;
using System.Windows;

namespace Fast.Grid;

/// <summary>
/// Обмежує розміри, яким дозволено потрапляти в DrawingContext / FormattedText.
/// WPF не тримає геометрію з NaN/Infinity та дуже великими прямокутниками
/// (~тисячі DIU) — інакше CreateStreamGeometryContext / DrawDrawing кидають
/// ArgumentException / COMException 0x8899000E (часто зсередини Window.OnMouseMove).
/// </summary>
public static class RenderBounds
{
    /// <summary>Макс. сторона видимої області (тільки область, не контент прокрутки).</summary>
    public const double MaxViewportExtent = 8192.0;

    /// <summary>Макс. кількість комірок, які малюємо за раз по однiй осi.</summary>
    public const int MaxPaintedCellsPerAxis = 512;

    public static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);

    public static bool IsFinite(Rect rect) =>
        !rect.IsEmpty && IsFinite(rect.X) && IsFinite(rect.Y) && IsFinite(rect.Width) && IsFinite(rect.Height);

    /// <summary>Зменшує вимiрювання рамки до безпечного для WPF; NaN/∞ → 0.</summary>
    public static double ClampViewportExtent(double extent)
    {
        // NaN, infinity, zero and negative extents all become 0, so callers can treat 0 as "draw
        // nothing".
        if (!IsFinite(extent) || extent <= 0) return 0;
        return Math.Min(extent, MaxViewportExtent);
    }

    /// <summary>
    /// Обрiзає inclusive-дiапазон до не бiльше maxCount комiрок.
    /// </summary>
    public static (int First, int Last) CapInclusiveRange(int first, int last, int maxCount = MaxPaintedCellsPerAxis)
    {
        // A non-positive maxCount is raised to 1 so the capped range always keeps at least the
        // first cell.
        if (maxCount < 1) maxCount = 1;
        // An empty or reversed range is passed through unchanged; callers must handle Last < First
        // themselves.
        if (last < first) return (first, last);
        if (last - first + 1 <= maxCount) return (first, last);
        // Keeps the start and cuts the tail, e.g. first=10, last=2000, maxCount=512 gives (10,
        // 521).
        return (first, first + maxCount - 1);
    }
}
