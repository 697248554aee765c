using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fast.Chart.Core;
using Fast.Config;
using SkiaSharp;

namespace Fast.Chart;

/// <summary>
/// WPF host of one chart: draws it with Skia into a bitmap it shows, hands mouse and wheel to the
/// chart's pointer API in device-independent pixels, and shows the cursor the chart asks for.
/// Attached to the services, the chart takes the current theme colours and language.
/// </summary>
public sealed class ChartControl : FrameworkElement, IFastAttachable<ChartControl>
{
    IChart? _chart;
    FastServices? _services;
    WriteableBitmap? _bitmap;

    public ChartControl()
    {
        Focusable = true;
        // The overrides are static, so the control listens only while it is in a window.
        Loaded += (_, _) => ChartChromeOverrides.Changed += InvalidateVisual;
        Unloaded += (_, _) => ChartChromeOverrides.Changed -= InvalidateVisual;
    }

    /// <summary>The chart shown; null shows nothing.</summary>
    public IChart? Chart
    {
        get => _chart;
        set
        {
            if (ReferenceEquals(_chart, value)) return;
            if (_chart is not null) _chart.NeedsRepaint -= InvalidateVisual;
            // A chart let go returns to the default language, so the app-wide provider does not
            // keep every chart shown before alive through its LanguageChanged handler.
            if (_services is not null && _chart is ChartBase old) old.Localization.Provider = null!;
            _chart = value;
            if (_chart is not null) _chart.NeedsRepaint += InvalidateVisual;
            ApplyServices();
            InvalidateVisual();
        }
    }

    public ChartControl Attach(FastServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        if (_services is not null) _services.Themes.ThemeChanged -= ApplyTheme;
        _services = services;
        services.Themes.ThemeChanged += ApplyTheme;
        ApplyServices();
        return this;
    }

    /// <summary>The chart as drawn now, at the screen's pixel density; null without a chart or a size.</summary>
    public BitmapSource? CaptureBitmap()
    {
        if (_chart is null || RenderBitmap(null) is not { } bitmap) return null;
        bitmap.Freeze();
        return bitmap;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill makes the whole area hit-testable, so the mouse reaches the chart.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (_chart is null || RenderBitmap(_bitmap) is not { } bitmap) return;
        _bitmap = bitmap;
        dc.DrawImage(bitmap, new Rect(RenderSize));
    }

    /// <summary>Draws the chart into <paramref name="reuse"/> when it has the right size, else into a new bitmap.</summary>
    WriteableBitmap? RenderBitmap(WriteableBitmap? reuse)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        if (_chart is null || !ChartBitmapBudget.TryGetPixelSize(ActualWidth, ActualHeight,
                dpi.DpiScaleX, dpi.DpiScaleY, out int w, out int h))
            return null;
        var bitmap = reuse is not null && reuse.PixelWidth == w && reuse.PixelHeight == h
            ? reuse
            : new WriteableBitmap(w, h, 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32, null);
        bitmap.Lock();
        try
        {
            var info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul);
            using (var surface = SKSurface.Create(info, bitmap.BackBuffer, bitmap.BackBufferStride))
            {
                var canvas = surface.Canvas;
                canvas.Clear(SKColors.Transparent);
                // The chart works in device-independent pixels, like the mouse positions it gets;
                // the budget may have shrunk the bitmap, so the scale comes from the real size.
                float dipW = (float)ChartBitmapBudget.FiniteDip(ActualWidth), dipH = (float)ChartBitmapBudget.FiniteDip(ActualHeight);
                canvas.Scale(w / dipW, h / dipH);
                _chart.Draw(canvas, SKRect.Create(0, 0, dipW, dipH));
                canvas.Flush();
            }
            bitmap.AddDirtyRect(new Int32Rect(0, 0, w, h));
        }
        finally
        {
            bitmap.Unlock();
        }
        return bitmap;
    }

    void ApplyServices()
    {
        if (_services is null || _chart is not ChartBase chart) return;
        chart.Localization.Provider = _services.Languages;
        chart.Theme.Apply(_services.Themes);
    }

    void ApplyTheme()
    {
        if (_services is not null && _chart is ChartBase chart) chart.Theme.Apply(_services.Themes);
    }

    static SKPoint Point(MouseEventArgs e, IInputElement relativeTo)
    {
        var p = e.GetPosition(relativeTo);
        return new SKPoint((float)p.X, (float)p.Y);
    }

    static bool Ctrl => Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        if (_chart is null || ToButton(e.ChangedButton) is not { } button) return;
        Focus();
        if (e.ClickCount == 2)
            _chart.OnPointerDoubleClick(Point(e, this), button);
        else
        {
            CaptureMouse();
            _chart.OnPointerDown(Point(e, this), button, Ctrl);
        }
        Cursor = ChartCursors.FromHint(_chart.CursorHint);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_chart is null) return;
        _chart.OnPointerMove(Point(e, this), Ctrl);
        Cursor = ChartCursors.FromHint(_chart.CursorHint);
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        base.OnMouseUp(e);
        if (_chart is null || ToButton(e.ChangedButton) is not { } button) return;
        _chart.OnPointerUp(Point(e, this), button);
        if (IsMouseCaptured) ReleaseMouseCapture();
        Cursor = ChartCursors.FromHint(_chart.CursorHint);
        e.Handled = true;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        if (_chart is null) return;
        _chart.OnMouseWheel(Point(e, this), e.Delta, Ctrl, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        e.Handled = true;
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        _chart?.OnMouseLeave();
    }

    static ChartPointerButton? ToButton(MouseButton b) => b switch
    {
        MouseButton.Left => ChartPointerButton.Left,
        MouseButton.Right => ChartPointerButton.Right,
        _ => null,
    };
}
