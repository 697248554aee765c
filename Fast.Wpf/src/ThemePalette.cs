using System.Windows;
using System.Windows.Media;

namespace Fast.Wpf;

/// <summary>
/// WPF brushes, pens, typefaces and metrics resolved from a theme and a layout provider. Colours
/// are read by theme key (Themes.xlsx), metrics by layout key (Layouts.xlsx, the key is the member
/// name). Everything resolved is cached until <see cref="Invalidate"/>.
/// </summary>
public sealed class ThemePalette
{
    private readonly Dictionary<string, SolidColorBrush> _brushes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<FastColor, SolidColorBrush> _colorBrushes = new();
    private readonly Dictionary<(string Key, double Thickness), Pen> _pens = new();
    private readonly Dictionary<(string? Family, bool Bold, bool Italic), Typeface> _typefaces = new();

    public IThemeProvider? Theme { get; set; }

    public ILayoutProvider? Layout { get; set; }

    /// <summary>Drops every cached brush, pen and typeface, so the next read follows the providers.</summary>
    public void Invalidate()
    {
        _brushes.Clear();
        _colorBrushes.Clear();
        _pens.Clear();
        _typefaces.Clear();
    }

    // ── Metrics (layout keys of the same name) ────────────────────────

    public double FontSize => Metric(nameof(FontSize), 12);
    public double HeaderFontSize => Metric(nameof(HeaderFontSize), 12);
    public double DefaultRowHeight => Metric(nameof(DefaultRowHeight), 22);
    public double HeaderRowHeight => Metric(nameof(HeaderRowHeight), 24);
    public double MinRowHeight => Metric(nameof(MinRowHeight), 20);
    public double RowHeaderWidth => Metric(nameof(RowHeaderWidth), 40);
    public double CellPaddingX => Metric(nameof(CellPaddingX), 4);
    public double CellPaddingY => Metric(nameof(CellPaddingY), 2);

    // ── Named theme colours ───────────────────────────────────────────

    public SolidColorBrush Foreground => Brush(nameof(Foreground));
    public SolidColorBrush BorderColor => Brush(nameof(BorderColor));
    public SolidColorBrush HeaderBackground => Brush(nameof(HeaderBackground));
    public SolidColorBrush HoverOverlay => Brush(nameof(HoverOverlay));
    public SolidColorBrush SelectionColor => Brush(nameof(SelectionColor));

    /// <summary>Tint over selected cell ranges.</summary>
    public SolidColorBrush SelectionRangeBrush => Tint("SelectionColor", 0x30);

    /// <summary>Tint over the selection anchor cell.</summary>
    public SolidColorBrush SelectionAnchorBrush => Tint("SelectionColor", 0x50);

    /// <summary>Tint over the headers of selected rows and columns.</summary>
    public SolidColorBrush SelectionHeaderBrush => Tint("SelectionColor", 0x40);

    // ── Lookups ───────────────────────────────────────────────────────

    /// <summary>
    /// The theme colour of <paramref name="key"/>. Without a theme, or for a key the theme lacks,
    /// text keys fall back to a dark ink, border keys to grey, the selection to blue and all
    /// others to white.
    /// </summary>
    public FastColor GridColorOf(string key)
    {
        if (Theme is { } theme && theme.TryGetColor(key, out var color))
            return color;
        if (key.EndsWith("Foreground", StringComparison.OrdinalIgnoreCase))
            return FastColor.FromRgb(0x1E, 0x29, 0x3B);
        if (key.EndsWith("BorderColor", StringComparison.OrdinalIgnoreCase))
            return FastColor.FromRgb(0x94, 0xA3, 0xB8);
        if (key.Equals("SelectionColor", StringComparison.OrdinalIgnoreCase))
            return FastColor.FromRgb(0x25, 0x63, 0xEB);
        return FastColor.FromRgb(0xFF, 0xFF, 0xFF);
    }

    public Color ColorOf(string key) => ToColor(GridColorOf(key));

    public SolidColorBrush Brush(string key)
    {
        if (!_brushes.TryGetValue(key, out var brush))
        {
            brush = BrushOf(GridColorOf(key));
            _brushes[key] = brush;
        }
        return brush;
    }

    /// <summary>A frozen brush of <paramref name="color"/>, shared per colour.</summary>
    public SolidColorBrush BrushOf(FastColor color)
    {
        if (!_colorBrushes.TryGetValue(color, out var brush))
        {
            brush = new SolidColorBrush(ToColor(color));
            brush.Freeze();
            _colorBrushes[color] = brush;
        }
        return brush;
    }

    public Pen Pen(string key, double thickness)
    {
        if (!_pens.TryGetValue((key, thickness), out var pen))
        {
            pen = new Pen(Brush(key), thickness);
            pen.Freeze();
            _pens[(key, thickness)] = pen;
        }
        return pen;
    }

    /// <summary>
    /// A typeface of <paramref name="family"/>, or of the layout's FontFamily (Segoe UI when the
    /// layout names none).
    /// </summary>
    public Typeface GetTypeface(string? family = null, bool bold = false, bool italic = false)
    {
        if (!_typefaces.TryGetValue((family, bold, italic), out var typeface))
        {
            var name = !string.IsNullOrWhiteSpace(family)
                ? family
                : Layout?.GetString("FontFamily") is { Length: > 0 } layoutFamily ? layoutFamily : "Segoe UI";
            typeface = new Typeface(new FontFamily(name),
                italic ? FontStyles.Italic : FontStyles.Normal,
                bold ? FontWeights.Bold : FontWeights.Normal,
                FontStretches.Normal);
            _typefaces[(family, bold, italic)] = typeface;
        }
        return typeface;
    }

    public static Color ToColor(FastColor color) => Color.FromArgb(color.A, color.R, color.G, color.B);

    private double Metric(string key, double fallback) => Layout?.GetDouble(key, fallback) ?? fallback;

    private SolidColorBrush Tint(string key, byte alpha) => BrushOf(GridColorOf(key) with { A = alpha });
}
