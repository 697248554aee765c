/*
 * Builds and caches WPF FormattedText objects for grid text, measures them for auto-sizing, and
 * draws them aligned and clipped inside a cell, optionally rotated. Get is the core: Measure,
 * MeasureRotated, EllipsisPath and Draw all go through it, so a measurement and a later draw with
 * the same text, font, colour and width share one cached object. The static helpers turn measured
 * sizes into column widths and header sizes. PixelsPerDip is read only when a FormattedText is
 * created, so cached entries keep the value they were built with until Clear is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Fast.Grid;

/// <summary>
/// Кеш відрендерених FormattedText.
/// Ключ: текст + typeface + розмір + колір + обрізка.
/// </summary>
public sealed class TextRenderCache
{
    /// <summary>
    /// Extra slack added by AutoFitRowHeaderWidth.
    /// </summary>
    public const double AutoFitComfort = 2.0;

    /// <summary>
    /// Empties both the FormattedText cache and the path-ellipsis cache.
    /// </summary>
    public void Clear()
    {
        _cache.Clear();
        _ellipsisCache.Clear();
    }

    /// <summary>Побудувати (або взяти з кешу) FormattedText для рядка.</summary>
    public FormattedText Get(string text, Typeface typeface, double fontSize, Brush brush,
        double maxWidth = double.PositiveInfinity, bool wrap = false, bool underline = false)
    {
        // NaN or non-positive widths mean unconstrained; the key then stores -1 for the width.
        if (double.IsNaN(maxWidth) || maxWidth <= 0) maxWidth = double.PositiveInfinity;

        // Solid brushes are keyed by packed ARGB, so separate brush instances of one colour share
        // entries; opaque red gives 0xFFFF0000, a negative int, which is still a valid key. Other
        // brushes fall back to their hash code.
        int brushKey = brush is SolidColorBrush scb
            ? (scb.Color.A << 24) | (scb.Color.R << 16) | (scb.Color.G << 8) | scb.Color.B
            : brush.GetHashCode();

        // Weight collapses to one flag (true only for SemiBold or Bold) and style to an Italic
        // flag. Size rounds to 2 decimals and width to 1, so widths 100.04 and 100.0 share the
        // object built first.
        var key = (text,
            typeface.FontFamily.Source,
            Math.Round(fontSize, 2),
            typeface.Weight == FontWeights.SemiBold || typeface.Weight == FontWeights.Bold,
            typeface.Style == FontStyles.Italic,
            brushKey,
            double.IsInfinity(maxWidth) ? -1d : Math.Round(maxWidth, 1),
            (wrap, underline));

        if (_cache.TryGetValue(key, out var hit)) return hit;

        // Past 8000 entries the whole cache is dropped rather than evicted entry by entry.
        if (_cache.Count > 8000) _cache.Clear();

        var ft = new FormattedText(text,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            typeface,
            fontSize,
            brush,
            PixelsPerDip);

        if (!double.IsInfinity(maxWidth) && maxWidth > 0)
        {
            ft.MaxTextWidth = maxWidth;
            // Without wrap the text is one line, trimmed with a trailing ellipsis at MaxTextWidth.
            if (!wrap)
            {
                ft.MaxLineCount = 1;
                ft.Trimming = TextTrimming.CharacterEllipsis;
            }
        }

        if (underline) ft.SetTextDecorations(TextDecorations.Underline);

        _cache[key] = ft;
        return ft;
    }

    public double PixelsPerDip { get; set; } = 1;

    /// <summary>Виміряти розміри тексту (для автo-розміру колонок/рядків).</summary>
    public Size Measure(string text, Typeface typeface, double fontSize, bool wrap = false, double wrapWidth = double.PositiveInfinity)
    {
        // Size.Empty is the signal MeasureRotated checks for empty text.
        if (string.IsNullOrEmpty(text)) return Size.Empty;
        // A fixed black brush keeps all measurements on one colour key; a width limit applies only
        // when wrapping.
        var ft = Get(text, typeface, fontSize, Brushes.Black, wrap ? wrapWidth : double.PositiveInfinity, wrap);
        // Trailing spaces count towards the width.
        return new Size(ft.WidthIncludingTrailingWhitespace, ft.Height);
    }

    /// <summary>
    /// Розмір тексту (Width + Height) після повороту на degrees.
    /// </summary>
    public Size MeasureRotated(string text, Typeface typeface, double fontSize, double degrees, bool wrap = false, double wrapWidth = double.PositiveInfinity)
    {
        var size = Measure(text, typeface, fontSize, wrap, wrapWidth);
        if (size.IsEmpty) return Size.Empty;
        // Vertical text swaps axes later, so its line-box height would become the width; the
        // tighter glyph height is used instead.
        if (IsVerticalTextRotation(degrees))
        {
            // Для вертикального тексту беремо висоту гліфів, а не line box.
            size = new Size(size.Width, TightGlyphHeight(size.Height, fontSize));
        }
        return RotatedBounds(size, degrees);
    }

    /// <summary>
    /// Висота гліфів у вертикальному тексті — НЕ line box FormattedText.
    /// Line box може бути значно вищим за кегль, тому висоту обмежуємо кеглем.
    /// </summary>
    public static double TightGlyphHeight(double measuredHeight, double fontSize)
    {
        // The negated test also returns the measured height for a NaN font size.
        if (!(fontSize > 0)) return measuredHeight;
        return Math.Min(measuredHeight, fontSize);
    }

    /// <summary>
    /// Ширина колонки за її вмістом: ширина повернутого тексту
    /// плюс paddingX з обох боків і місце для маркера сортування.
    /// </summary>
    public static double AutoFitColumnWidth(Size rotatedBounds, double paddingX, double sortExtra = 0)
    {
        return rotatedBounds.Width + (2 * paddingX) + sortExtra;
    }

    /// <summary>
    /// Ширина заголовка рядка: текст + padding + колірний відступ + 2.
    /// </summary>
    public static double AutoFitRowHeaderWidth(double textBreadth, double paddingX, double swatchWidthInset)
    {
        // Example: breadth 40, padding 4, inset 6 gives 40 + 8 + 6 + 2 = 56.
        return textBreadth + (2 * paddingX) + Math.Max(0, swatchWidthInset) + AutoFitComfort;
    }

    /// <summary>
    /// Висота заголовка колонки за вмістом, у 90°-повороті: довжина вертикального рядка +
    /// padding + колірний відступ + sort-marker.
    /// </summary>
    public static double AutoFitColumnHeaderHeight(double textLength, double paddingY, double swatchHeightInset, bool sorted)
    {
        // A sorted column gets 4 extra units for the marker.
        return textLength + (2 * paddingY) + Math.Max(0, swatchHeightInset) + (sorted ? 4 : 0);
    }

    /// <summary>
    /// Довжина вертикального тексту заголовка: перенесена довжина, якщо вона
    /// додатна й коротша за природну, інакше природна.
    /// </summary>
    public static double VerticalHeaderTextLength(double naturalLength, double columnWrappedLength)
    {
        // Negated comparisons send NaN to the natural length. Natural 120, wrapped 80 gives 80;
        // wrapped 150 gives 120.
        if (!(columnWrappedLength > 0) || !(columnWrappedLength < naturalLength))
            return naturalLength;
        return columnWrappedLength;
    }

    /// <summary>Повертає розмір bounding box для повернутого на degrees тексту
    /// (для 90° і 270° ширина й висота міняються місцями).</summary>
    public static Size RotatedBounds(Size size, double degrees)
    {
        // Normalises into [0, 360) for negative angles too: -90 becomes 270.
        double a = ((degrees % 360) + 360) % 360;
        // Exact quarter turns swap sides directly, avoiding tiny cos/sin residue.
        if (a == 90 || a == 270)
            return new Size(size.Height, size.Width);

        // General case: 100×20 at 45° gives about 84.9 × 84.9.
        double rad = degrees * Math.PI / 180.0;
        double cos = Math.Abs(Math.Cos(rad)), sin = Math.Abs(Math.Sin(rad));
        return new Size(size.Width * cos + size.Height * sin,
                        size.Width * sin + size.Height * cos);
    }

    /// <summary>true, якщо після повороту текст ближчий до вертикального
    /// (кут між 45° і 135° або між 225° і 315°).</summary>
    public static bool IsVerticalTextRotation(double degrees)
    {
        double a = ((degrees % 360) + 360) % 360;
        // Exactly 45°, 135°, 225° and 315° count as horizontal.
        return a > 45 && a < 135 || a > 225 && a < 315;
    }

    /// <summary>Малює текст усередині комірки з обрізанням по прямокутнику
    /// (clip). Вирівнювання горизонтальне: Left/Center/Right; вертикальне:
    /// Top/Center/Bottom.</summary>
    public void Draw(DrawingContext dc, Rect cellRect, in TextSpec spec)
    {
        if (string.IsNullOrEmpty(spec.Text)) return;
        if (!RenderBounds.IsFinite(cellRect)) return;
        // Cells one unit wide or high, or smaller, draw nothing.
        if (cellRect.Width <= 1 || cellRect.Height <= 1) return;

        var inner = new Rect(cellRect.X + spec.PaddingX,
                             cellRect.Y + spec.PaddingY,
                             Math.Max(0, cellRect.Width - 2 * spec.PaddingX),
                             Math.Max(0, cellRect.Height - 2 * spec.PaddingY));
        if (inner.Width <= 0 || inner.Height <= 0) return;

        // Angles within 0.01° of zero take the unrotated path.
        bool rotated = Math.Abs(spec.Rotation) > 0.01;

        FormattedText ft;
        if (!rotated)
        {
            ft = Get(spec.Text, spec.Typeface, spec.FontSize, spec.Brush,
                     maxWidth: inner.Width, wrap: spec.Wrap, underline: spec.Underline);
        }
        else
        {
            // Для wrap-режиму межею ширини є діагональ внутрішньої області.
            double wrapLimit = spec.Wrap
                ? Math.Sqrt(inner.Width * inner.Width + inner.Height * inner.Height)
                : double.PositiveInfinity;
            // Rotated text without wrap is never trimmed; the cell clip cuts any overflow.
            ft = Get(spec.Text, spec.Typeface, spec.FontSize, spec.Brush,
                     maxWidth: wrapLimit,
                     wrap: spec.Wrap, underline: spec.Underline);
        }

        // The clip is the whole cell, not the padded inner area, so text may extend into the
        // padding; it is popped at the end.
        dc.PushClip(new RectangleGeometry(cellRect));

        {
            double w = ft.Width, h = ft.Height;
            double x, y;
            if (!rotated)
            {
                // Horizontal placement uses width capped to the inner area, while vertical
                // placement uses the full height, so tall wrapped text can start above the inner
                // top and be clipped.
                double drawW = Math.Min(w, inner.Width);
                x = spec.HAlign switch
                {
                    HAlign.Center => inner.X + (inner.Width - drawW) / 2,
                    HAlign.Right  => inner.X + inner.Width - drawW,
                    _             => inner.X
                };
                y = spec.VAlign switch
                {
                    VAlign.Center => inner.Y + (inner.Height - h) / 2,
                    VAlign.Bottom => inner.Y + inner.Height - h,
                    _             => inner.Y
                };
                dc.DrawText(ft, new Point(x, y));
            }
            else
            {
                // This unrotated size, which includes trailing whitespace, is what gets rotated
                // and centred.
                var normalSize = new Size(ft.WidthIncludingTrailingWhitespace,
                    // Для вертикального тексту беремо висоту гліфів, а не line box.
                    IsVerticalTextRotation(spec.Rotation) ? TightGlyphHeight(ft.Height, spec.FontSize) : ft.Height);
                // Alignment uses the rotated bounding box, not the text's own box.
                var logicalRotated = RotatedBounds(normalSize, spec.Rotation);
                x = spec.HAlign switch
                {
                    HAlign.Center => inner.X + (inner.Width - logicalRotated.Width) / 2,
                    HAlign.Right  => inner.X + inner.Width - logicalRotated.Width,
                    _             => inner.X
                };
                y = spec.VAlign switch
                {
                    VAlign.Center => inner.Y + (inner.Height - logicalRotated.Height) / 2,
                    VAlign.Bottom => inner.Y + inner.Height - logicalRotated.Height,
                    _             => inner.Y
                };
                var center = new Point(x + logicalRotated.Width / 2, y + logicalRotated.Height / 2);
                // WPF treats positive angles as clockwise, so negating makes positive degrees turn
                // the text anticlockwise about the box centre.
                dc.PushTransform(new RotateTransform(-spec.Rotation, center.X, center.Y));
                // The text's unrotated box is centred on that point, so rotation keeps it centred
                // in the aligned box.
                dc.DrawText(ft, new Point(center.X - normalSize.Width / 2, center.Y - normalSize.Height / 2));
                dc.Pop();
            }
        }

        dc.Pop();
    }

    /// <summary>Обрізає шлях посередині через "..." так, щоб вмістився в
    /// maxWidth. Кеш результатів.</summary>
    public string EllipsisPath(string path, Typeface typeface, double fontSize, double maxWidth)
    {
        // The key covers path, font family, size to 1 decimal and width to a whole unit; weight
        // and style are not part of it.
        var ck = (path + "|" + typeface.FontFamily.Source + "|" + Math.Round(fontSize, 1), Math.Round(maxWidth, 0));
        if (_ellipsisCache.TryGetValue(ck, out var hit)) return hit;

        string result = path;
        // Paths of 8 characters or fewer are returned whole even when too wide.
        if (Measure(path, typeface, fontSize).Width > maxWidth && path.Length > 8)
        {
            // Backslash wins if present anywhere; otherwise slash.
            char sep = path.Contains('\\') ? '\\' : '/';
            var parts = path.Split(sep);
            if (parts.Length >= 3)
            {
                string prefix = parts[0] + sep, suffix = parts[^1];
                // First and last segments are kept: "C:\a\b\file.txt" becomes "C:\...\file.txt".
                result = prefix + "..." + sep + suffix;
                // Characters are then cut from the front of the last segment, giving forms like
                // "C:\...\...ile.txt", until it fits, one character remains, or the result is at
                // most prefix length + 5.
                while (suffix.Length > 1 &&
                       result.Length > prefix.Length + 5 &&
                       Measure(result, typeface, fontSize).Width > maxWidth)
                {
                    suffix = suffix[1..];
                    result = prefix + "..." + sep + "..." + suffix;
                }
            }
            else
            {
                // With fewer than three segments the middle is cut: length 20 gives keep 18, half
                // 9, so 9 characters + "..." + 9. An odd keep drops one more, and the loop stops
                // once keep is 4 or less.
                int keep = path.Length;
                while (keep > 4 && Measure(result, typeface, fontSize).Width > maxWidth)
                {
                    keep -= 2;
                    int half = keep / 2;
                    result = path[..half] + "..." + path[^half..];
                }
            }
        }

        // Past 2000 entries the ellipsis cache is dropped wholesale before the new result is
        // stored.
        if (_ellipsisCache.Count > 2000) _ellipsisCache.Clear();
        _ellipsisCache[ck] = result;
        return result;
    }

    /// <summary>
    /// Tuple order matches the key built in Get.
    /// </summary>
    private readonly Dictionary<(string, string, double, bool, bool, int, double, (bool, bool)), FormattedText> _cache = new();
    private readonly Dictionary<(string, double), string> _ellipsisCache = new();
}
