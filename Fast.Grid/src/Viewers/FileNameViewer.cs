using System.IO;
using System.Windows;
using System.Windows.Media;
using Fast.Model;
using Fast.Wpf;

namespace Fast.Grid.Viewers;

/// <summary>
/// Draws file-path cells with the path shortened from the middle to fit, and a pin glyph in a
/// trailing slot when the value is a pinned FileName.
/// </summary>
public sealed class FileNameViewer : ICellViewer
{
    private const string PinGlyph = "\uE718";
    private const string PinFont = "Segoe Fluent Icons, Segoe MDL2 Assets";

    public bool CanRender(Type valueType, object? value) => IsFileName(valueType, value);

    /// <summary>
    /// True for FileName values or columns typed FileName (nullable stripped), and for strings that
    /// pass LooksLikeFilePath.
    /// </summary>
    public static bool IsFileName(Type valueType, object? value)
    {
        if (value is FileName || TypeUtil.Strip(valueType) == typeof(FileName))
        {
            return true;
        }

        return value is string s && LooksLikeFilePath(s);
    }

    /// <summary>
    /// Any string is accepted as a path here without the LooksLikeFilePath test; a FileName with a
    /// null Path yields an empty string but still returns true.
    /// </summary>
    public static bool TryGetPath(object? value, out string path)
    {
        switch (value)
        {
            case FileName fn:
                path = fn.Path ?? string.Empty;
                return true;
            case string s:
                path = s;
                return true;
            default:
                path = string.Empty;
                return false;
        }
    }

    /// <summary>
    /// Ordered from strongest to weakest evidence; every early true skips the numeric and extension
    /// checks below.
    /// </summary>
    public static bool LooksLikeFilePath(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return false;
        }

        // Don't hijack URLs into the file path style.
        if (UrlViewer.IsUrl(typeof(string), s))
        {
            return false;
        }

        // Drive letter, backslash, or UNC — definitely a path.
        if (s.Length >= 3 && char.IsAsciiLetter(s[0]) && s[1] == ':' && IsSep(s[2]))
        {
            return true;
        }

        if (s.StartsWith(@"\\", StringComparison.Ordinal) || s.StartsWith("//", StringComparison.Ordinal))
        {
            return true;
        }

        if (s.Contains('\\'))
        {
            return true;
        }

        // Leading forward slash → POSIX absolute.
        if (s[0] == '/')
        {
            return true;
        }

        // Pure numeric/path text such as 2026/5/9 and 0001/99 is data, not a
        // local path.
        var slashCount = 0;
        // Counts forward slashes only; backslashes already returned true above.
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == '/')
            {
                slashCount++;
            }
        }

        // Text such as "2026/5/9" has slashes but no letters or backslashes, so it is treated as
        // data.
        if (slashCount == 0 || LooksLikeNumericSlashText(s))
        {
            return false;
        }

        // Inference must be conservative; a forward slash by itself must never
        // turn ordinary text into a file-name cell. Require a clearly filename-
        // shaped tail: at least two slashes (a real path), or a final segment
        // ending in a recognised/sane file extension.
        if (slashCount >= 2)
        {
            return true;
        }

        // With exactly one slash, the tail after it must carry an extension of one to five
        // characters: "docs/a.txt" passes, "and/or" and "a/.bashrc" do not.
        var last = s.LastIndexOf('/');
        var tail = last >= 0 ? s[(last + 1)..] : s;
        var dot = tail.LastIndexOf('.');
        return dot > 0 && dot < tail.Length - 1 && tail.Length - dot <= 6;
    }

    private static bool IsSep(char c) => c == '/' || c == '\\';

    /// <summary>
    /// True only when the text has at least one slash and no letters or backslashes; digits, dots
    /// and spaces are allowed.
    /// </summary>
    private static bool LooksLikeNumericSlashText(string s)
    {
        var hasSlash = false;
        foreach (var c in s)
        {
            if (c == '/')
            {
                hasSlash = true;
                continue;
            }

            if (c == '\\' || char.IsAsciiLetter(c))
            {
                return false;
            }
        }

        return hasSlash;
    }

    public void Render(DrawingContext dc, Rect bounds, CellRenderContext ctx)
    {
        if (!TryGetPath(ctx.Value, out var text) || text.Length == 0)
        {
            return;
        }

        // The swatch is decorative only.
        bounds = IdentityColorPaint.ApplySwatch(dc, bounds, ctx);
        // The pin slot is carved from the right of the post-swatch bounds, so the text box shrinks
        // by pinWidth.
        var (pinWidth, pinTypeface, pinFontSize) = PinLayout(ctx);
        var textBounds = pinWidth > 0
            ? new Rect(bounds.X, bounds.Y, Math.Max(0, bounds.Width - pinWidth), bounds.Height)
            : bounds;
        // Reserve the same trailing pad Draw uses so truncation leaves no clipped gap.
        var innerWidth = Math.Max(0, textBounds.Width - (2 * ctx.PaddingX));
        // Text is shortened to the width left after padding on both sides, so it never runs under
        // the pin slot.
        var ellipsized = ctx.TextCache.EllipsisPath(text, ctx.Typeface, ctx.FontSize, innerWidth);

        ctx.TextCache.Draw(dc, textBounds, ctx.TextSpec(ellipsized));
        if (pinWidth <= 0)
        {
            return;
        }

        // Must match TryGetPinHitRect, which builds the same rect from ContentBounds, so clicks
        // land where the pin is drawn.
        var pinBounds = new Rect(bounds.Right - pinWidth, bounds.Y, pinWidth, bounds.Height);
        ctx.TextCache.Draw(
            dc,
            pinBounds,
            ctx.TextSpec(PinGlyph) with
            {
                Typeface = pinTypeface,
                FontSize = pinFontSize,
                HAlign = HAlign.Center,
                PaddingX = Math.Max(2, ctx.PaddingX * 0.5),
            });
    }

    /// <summary>
    /// Hit-test rectangle of the pin icon when the cell is a pinned file name, in
    /// the same coordinates as <paramref name="cellBounds"/>; a default rect when
    /// not pinned. The caller uses this to decide whether a click opens the
    /// editor (outside) or toggles the pin (inside).
    /// </summary>
    public static bool TryGetPinHitRect(Rect cellBounds, CellRenderContext ctx, out Rect pinBounds)
    {
        pinBounds = default;
        // ContentBounds gives the same inset ApplySwatch returns in Render, without painting.
        var bounds = IdentityColorPaint.ContentBounds(cellBounds, ctx);
        var (pinWidth, _, _) = PinLayout(ctx);
        if (pinWidth <= 0)
        {
            return false;
        }

        pinBounds = new Rect(bounds.Right - pinWidth, bounds.Y, pinWidth, bounds.Height);
        return true;
    }

    /// <summary>
    /// Width is text plus swatch plus pin; an empty measured content counts as zero so the pin slot
    /// alone still reserves space.
    /// </summary>
    public System.Windows.Size MeasureContent(CellRenderContext ctx)
    {
        TryGetPath(ctx.Value, out var text);

        // Reserve a fixed trailing pin slot when pinned so the cell is sized for
        // text PLUS the pin hit area, and a click on the pin can never land in the
        // value text and start an edit (routed to pin-toggle by the grid).
        var content = IdentityColorPaint.Measure(
            ctx.TextCache.Measure(text, ctx.Typeface, ctx.FontSize, wrap: false),
            ctx);

        var (pinWidth, _, _) = PinLayout(ctx);
        if (pinWidth <= 0)
        {
            return content;
        }

        var width = content.IsEmpty ? 0 : Math.Max(0, content.Width);
        var height = content.IsEmpty ? 0 : Math.Max(0, content.Height);
        return new System.Windows.Size(width + pinWidth, height);
    }

    /// <summary>
    /// Returns width 0 for anything but a pinned FileName; callers treat width &lt;= 0 as no pin.
    /// </summary>
    private static (double Width, Typeface Typeface, double FontSize) PinLayout(CellRenderContext ctx)
    {
        if (ctx.Value is not FileName fn || !fn.IsPinned)
        {
            return (0, ctx.Typeface, ctx.FontSize);
        }

        var pinTypeface = ctx.Palette.GetTypeface(PinFont, bold: false);
        // The pin is one point smaller than the text, but never under 10.
        var pinFontSize = Math.Max(10, ctx.FontSize - 1);
        // Adds 6 to the glyph width as a margin around the pin.
        var width = ctx.TextCache.Measure(PinGlyph, pinTypeface, pinFontSize, wrap: false).Width + 6;
        return (width, pinTypeface, pinFontSize);
    }
}
