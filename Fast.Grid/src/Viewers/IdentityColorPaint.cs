/*
 * Decides how a cell's identity colour from CellStyle.Swatch is shown, either as a background fill
 * or as a small square chip, according to the global IdentityColorDisplay settings, with bool
 * cells following their own checkbox mode. Viewers call ApplySwatch before drawing: it paints the
 * chip and returns narrowed content bounds, while Measure adds the same inset to a measured size
 * so layout and drawing agree. Header and checkbox variants place the chip elsewhere. A zoom of
 * zero or below is treated as 1 throughout.
 */
using System.Windows;
using System.Windows.Media;
using Fast.Model;
using Fast.Wpf;

namespace Fast.Grid.Viewers;

// One decorative colour-identity paint path for every model/style type. Plain or
// model-driven style colours drive this. The appearance is chosen by the
// global IdentityColorDisplay (Background vs Swatch).
internal static class IdentityColorPaint
{
    /// <summary>
    /// Chip edge and the gap after it, in unzoomed units; at zoom 1.5 content shifts by (10 + 6) *
    /// 1.5 = 24.
    /// </summary>
    public const double SwatchSize = 10;
    public const double SwatchGap = 6;

    /// <summary>
    /// Non-bool cells show a chip when the global display uses swatches.
    /// </summary>
    public static bool UseChip => IdentityColorDisplay.Current.UseSwatch;

    /// <summary>Boolean presentation: identity is painted as a halo behind the checkbox.</summary>
    public static bool UseCheckboxHalo =>
        IdentityColorDisplay.Current.CheckboxMode == CheckboxIdentityMode.Background;

    public static bool UseCheckboxSwatch =>
        IdentityColorDisplay.Current.CheckboxMode == CheckboxIdentityMode.Swatch;

    /// <summary>
    /// In Chip mode the swatch colour becomes the checkbox cell's fill, as FillColor shows.
    /// </summary>
    public static bool UseCheckboxBackground =>
        IdentityColorDisplay.Current.CheckboxMode == CheckboxIdentityMode.Chip;

    public static bool IsBoolCell(Type? valueType, object? value = null) =>
        value is bool || TypeUtil.Strip(valueType) == typeof(bool);

    /// <summary>
    /// An explicit Background with non-zero alpha always wins; otherwise a visible Swatch becomes
    /// the fill only when the matching display mode asks for a background, else null so no fill is
    /// painted.
    /// </summary>
    public static FastColor? FillColor(CellStyle? style, Type? valueType = null, object? value = null)
    {
        if (style?.Background is { A: > 0 } configuredFill)
        {
            return configuredFill;
        }

        if (style?.Swatch is not { A: > 0 } color)
        {
            return null;
        }

        // Bool cells take the swatch as fill only in checkbox background mode.
        if (IsBoolCell(valueType, value))
        {
            return UseCheckboxBackground ? color : null;
        }

        return IdentityColorDisplay.Current.UseBackground ? color : null;
    }

    public static Brush? FillBrush(
        CellStyle? style,
        ThemePalette palette,
        Type? valueType = null,
        object? value = null) =>
        FillColor(style, valueType, value) is { } color ? palette.BrushOf(color) : null;

    /// <summary>
    /// True when the style has a visible swatch and the current mode wants a chip: checkbox swatch
    /// mode for bool cells, the global swatch mode for all others.
    /// </summary>
    public static bool HasSwatch(CellRenderContext ctx)
    {
        if (ctx.Style?.Swatch is not { A: > 0 })
        {
            return false;
        }

        // Bool cells follow the checkbox mode.
        if (IsBoolCell(ctx.ValueType, ctx.Value))
        {
            return UseCheckboxSwatch;
        }

        return UseChip;
    }

    /// <summary>
    /// Bool cells keep their full bounds, so their content is never shifted by the chip column.
    /// </summary>
    public static Rect ContentBounds(Rect bounds, CellRenderContext ctx) =>
        !HasSwatch(ctx) || IsBoolCell(ctx.ValueType, ctx.Value)
            ? bounds
            : new Rect(
                bounds.X + ((SwatchSize + SwatchGap) * (ctx.Zoom > 0 ? ctx.Zoom : 1)),
                bounds.Y,
                Math.Max(0, bounds.Width - ((SwatchSize + SwatchGap) * (ctx.Zoom > 0 ? ctx.Zoom : 1))),
                bounds.Height);

    /// <summary>
    /// Paints the chip at the left padding and returns the bounds for content; when no chip applies
    /// the bounds come back unchanged.
    /// </summary>
    public static Rect ApplySwatch(DrawingContext dc, Rect bounds, CellRenderContext ctx)
    {
        if (!HasSwatch(ctx) || ctx.Style?.Swatch is not { } color)
        {
            return bounds;
        }

        var zoom = ctx.Zoom > 0 ? ctx.Zoom : 1;
        // Square, fixed-size, vertically centred.
        var size = SwatchSize * zoom;
        var chipX = bounds.X + ctx.PaddingX;
        // Vertically centred: e.g. height 24 and size 10 give chipY = Y + 7.
        var chipY = bounds.Y + ((bounds.Height - size) / 2);
        DrawChip(
            dc,
            ctx.Palette.BrushOf(color),
            color,
            new Rect(chipX, chipY, size, size),
            zoom);
        return ContentBounds(bounds, ctx);
    }

    /// <summary>
    /// Header version. Horizontal headers place the chip beside the title; vertical
    /// headers place it at the vertical-writing start so it never collides
    /// with text or resize affordances.
    /// </summary>
    public static Rect ApplyHeaderSwatch(DrawingContext dc, Rect bounds, CellRenderContext ctx)
    {
        if (!HasSwatch(ctx) || ctx.Style?.Swatch is not { } color)
        {
            return bounds;
        }

        var zoom = ctx.Zoom > 0 ? ctx.Zoom : 1;
        var size = SwatchSize * zoom;
        var inset = (SwatchSize + SwatchGap) * zoom;
        var vertical = TextRenderCache.IsVerticalTextRotation(ctx.Rotation);
        // Vertical headers, and horizontal ones too narrow for inset, chip and both paddings, get
        // a horizontally centred chip instead of the left-side one.
        if (vertical || bounds.Width < inset + size + (ctx.PaddingX * 2))
        {
            var chipX = bounds.X + ((bounds.Width - size) / 2);
            // For vertical text the chip sits at the bottom, but never above the top padding.
            var chipY = vertical
                ? Math.Max(bounds.Y + ctx.PaddingY, bounds.Bottom - ctx.PaddingY - size)
                : bounds.Y + ctx.PaddingY;
            DrawChip(
                dc,
                ctx.Palette.BrushOf(color),
                color,
                new Rect(chipX, chipY, size, size),
                zoom);
            // A narrow horizontal header has its chip drawn at the top and takes no inset.
            if (!vertical)
            {
                return bounds;
            }

            // A vertical header gives up the inset height at its bottom, where the chip is.
            return new Rect(bounds.X, bounds.Y, bounds.Width, Math.Max(0, bounds.Height - inset));
        }

        return ApplySwatch(dc, bounds, ctx);
    }

    /// <summary>
    /// Width reserved by a header chip for horizontal text; zero for vertical text or when no chip
    /// applies.
    /// </summary>
    public static double HeaderSwatchWidthInset(CellRenderContext ctx) =>
        HasSwatch(ctx) && !TextRenderCache.IsVerticalTextRotation(ctx.Rotation)
            ? (SwatchSize + SwatchGap) * (ctx.Zoom > 0 ? ctx.Zoom : 1)
            : 0;

    public static double HeaderSwatchHeightInset(CellRenderContext ctx) =>
        HasSwatch(ctx) && TextRenderCache.IsVerticalTextRotation(ctx.Rotation)
            ? (SwatchSize + SwatchGap) * (ctx.Zoom > 0 ? ctx.Zoom : 1)
            : 0;

    /// <summary>
    /// Boolean opt-in mode: paint the identity swatch beside the checkbox glyph.
    /// </summary>
    public static void ApplyCheckboxSwatch(
        DrawingContext dc,
        Rect bounds,
        CellRenderContext ctx)
    {
        if (!HasSwatch(ctx) || ctx.Style?.Swatch is not { } color)
        {
            return;
        }

        // When the checkbox glyph has no visual rect, no chip is drawn.
        if (!TryGetCheckboxSwatchRect(
            bounds,
            ctx.HAlign,
            ctx.PaddingX,
            ctx.Zoom,
            out var swatchRect))
        {
            return;
        }

        var zoom = ctx.Zoom > 0 ? ctx.Zoom : 1;
        DrawChip(dc, ctx.Palette.BrushOf(color), color, swatchRect, zoom);
    }

    private static void DrawChip(DrawingContext dc, Brush brush, FastColor color, Rect rect, double zoom) =>
        ColorSwatchChrome.Paint(dc, brush, ThemePalette.ToColor(color), rect, zoom);

    /// <summary>Square mark beside the checkbox glyph; false when the glyph has no visual rect.</summary>
    public static bool TryGetCheckboxSwatchRect(
        Rect bounds,
        HAlign hAlign,
        double paddingX,
        double zoom,
        out Rect swatchRect)
    {
        swatchRect = default;
        var z = zoom > 0 ? zoom : 1;
        if (!BoolCheckRender.TryGetVisualRect(bounds, hAlign, paddingX, z, out var cb))
        {
            return false;
        }

        var size = SwatchSize * z;
        // The chip starts one zoomed gap right of the checkbox glyph and is vertically centred in
        // the cell.
        swatchRect = new Rect(
            cb.Right + (SwatchGap * z),
            bounds.Y + ((bounds.Height - size) / 2),
            size,
            size);
        return true;
    }

    /// <summary>
    /// Adds the chip column to the width and makes the height at least one chip; e.g. content 50x14
    /// at zoom 2 gives 50 + 32 = 82 wide and max(14, 20) = 20 high.
    /// </summary>
    public static System.Windows.Size Measure(System.Windows.Size content, CellRenderContext ctx)
    {
        if (!HasSwatch(ctx))
        {
            return content;
        }

        var z = ctx.Zoom > 0 ? ctx.Zoom : 1;
        return new System.Windows.Size(
            NonNegative(content.Width) + ((SwatchSize + SwatchGap) * z),
            Math.Max(NonNegative(content.Height), SwatchSize * z));
    }

    /// <summary>
    /// NaN, infinities and negatives, such as the infinite-negative sides of an empty Size, all
    /// count as 0.
    /// </summary>
    private static double NonNegative(double value) =>
        double.IsFinite(value) && value > 0 ? value : 0;

    /// <summary>Background halo for checkbox cells, or null when not in halo mode.</summary>
    public static Brush? HaloBrush(CellRenderContext ctx) =>
        UseCheckboxHalo && ctx.Style?.Swatch is { A: > 0 } color
            ? ctx.Palette.BrushOf(color)
            : null;
}
