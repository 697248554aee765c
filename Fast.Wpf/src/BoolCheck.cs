using System.Windows;
using System.Windows.Media;

namespace Fast.Wpf;

/// <summary>Draws a check box (or radio) glyph, as grid cells and <see cref="BoolCheckElement"/> show it.</summary>
public static class BoolCheckRender
{
    /// <summary>The glyph's side at zoom 1.</summary>
    public const double BoxSize = 14;

    /// <summary>
    /// The glyph's square inside <paramref name="bounds"/>: placed by <paramref name="hAlign"/>
    /// (Auto centres) with <paramref name="paddingX"/> from a left or right edge, centred
    /// vertically. False when the bounds are empty.
    /// </summary>
    public static bool TryGetVisualRect(Rect bounds, HAlign hAlign, double paddingX, double zoom, out Rect rect)
    {
        rect = Rect.Empty;
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
            return false;
        double size = BoxSize * (zoom > 0 ? zoom : 1);
        double x = hAlign switch
        {
            HAlign.Left => bounds.X + paddingX,
            HAlign.Right => bounds.Right - paddingX - size,
            _ => bounds.X + (bounds.Width - size) / 2,
        };
        rect = new Rect(Math.Round(x), Math.Round(bounds.Y + (bounds.Height - size) / 2), size, size);
        return true;
    }

    /// <summary>
    /// Draws the glyph: an optional <paramref name="halo"/> ring, the box (or circle for a radio)
    /// filled with <paramref name="background"/> and outlined with <paramref name="border"/>, and
    /// the mark in <paramref name="foreground"/>. A disabled glyph is drawn faded.
    /// </summary>
    public static void Render(DrawingContext dc, Rect bounds, bool value, Brush border, Brush foreground,
        HAlign hAlign, double paddingX, double zoom, bool indeterminate, Brush? background, bool radio,
        Brush? halo, bool disabled)
    {
        ArgumentNullException.ThrowIfNull(dc);
        if (!TryGetVisualRect(bounds, hAlign, paddingX, zoom, out var box))
            return;
        double z = zoom > 0 ? zoom : 1;
        if (disabled)
            dc.PushOpacity(0.45);

        double radius = radio ? box.Width / 2 : ControlCornersView.Radius(2) * z;
        if (halo is not null)
        {
            var ring = box;
            ring.Inflate(2 * z, 2 * z);
            dc.DrawRoundedRectangle(halo, null, ring, radius + 2 * z, radius + 2 * z);
        }

        var outline = new Pen(border, Math.Max(1, z));
        var inner = box;
        inner.Inflate(-0.5 * outline.Thickness, -0.5 * outline.Thickness);
        dc.DrawRoundedRectangle(background ?? Brushes.Transparent, outline, inner, radius, radius);

        if (indeterminate)
        {
            var dot = box;
            dot.Inflate(-box.Width * 0.3, -box.Height * 0.3);
            dc.DrawRectangle(foreground, null, dot);
        }
        else if (value && radio)
        {
            dc.DrawEllipse(foreground, null, new Point(box.X + box.Width / 2, box.Y + box.Height / 2), box.Width * 0.25, box.Height * 0.25);
        }
        else if (value)
        {
            var mark = new StreamGeometry();
            using (var g = mark.Open())
            {
                g.BeginFigure(new Point(box.X + box.Width * 0.22, box.Y + box.Height * 0.52), false, false);
                g.LineTo(new Point(box.X + box.Width * 0.42, box.Y + box.Height * 0.72), true, false);
                g.LineTo(new Point(box.X + box.Width * 0.78, box.Y + box.Height * 0.30), true, false);
            }
            mark.Freeze();
            dc.DrawGeometry(null, new Pen(foreground, 1.8 * z) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, mark);
        }

        if (disabled)
            dc.Pop();
    }
}

/// <summary>A check (or radio) glyph element; its host turns input into <see cref="Toggle"/>.</summary>
public sealed class BoolCheckElement : FrameworkElement
{
    private bool _isChecked;
    private bool _isIndeterminate;
    private bool _isRadio;

    public HAlign HAlign { get; set; } = HAlign.Center;

    public double Zoom { get; set; } = 1.0;

    public Brush? CheckBackground { get; set; }

    public Brush CheckForeground { get; set; } = Brushes.Black;

    public Brush CheckBorderBrush { get; set; } = Brushes.Gray;

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // Setting a value clears the indeterminate state, so the glyph shows what was set.
            if (_isChecked == value && !_isIndeterminate) return;
            _isChecked = value;
            _isIndeterminate = false;
            InvalidateVisual();
            IsCheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsIndeterminate
    {
        get => _isIndeterminate;
        set { _isIndeterminate = value; InvalidateVisual(); }
    }

    public bool IsRadio
    {
        get => _isRadio;
        set { _isRadio = value; InvalidateVisual(); }
    }

    public event EventHandler? IsCheckedChanged;

    /// <summary>Flips the value; a radio only ever turns on.</summary>
    public void Toggle() => IsChecked = IsRadio || !IsChecked;

    protected override Size MeasureOverride(Size availableSize) => new(BoolCheckRender.BoxSize * Zoom, BoolCheckRender.BoxSize * Zoom);

    protected override void OnRender(DrawingContext dc) =>
        BoolCheckRender.Render(dc, new Rect(RenderSize), IsChecked, CheckBorderBrush, CheckForeground, HAlign, 0, Zoom,
            IsIndeterminate, CheckBackground, IsRadio, null, false);
}
