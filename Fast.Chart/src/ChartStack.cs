/*
 * Shows a scrolling window of chart panes beside a vertical scrollbar and keeps every chart's X
 * range locked to one shared window. Setting Charts subscribes to each chart's viewport changes.
 * When the user changes one chart's X, OnViewportChanged records the new window and ApplyX pushes
 * it to every other chart, refitting Y where asked. Sync sets _syncing around those SetView calls
 * so the viewport events they raise are ignored instead of feeding back. Layout fills a reusable
 * pool of bordered panes with the charts from FirstPane onward and updates the scrollbar, and
 * ApplyFrames marks the highlighted charts with a coloured border.
 */
using Fast.Chart.Charts;
using Fast.Chart.Core;
using Fast.Config;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TBorder = System.Windows.Controls.Border;

namespace Fast.Chart;

/// <summary>Visible chart panes, each with shared X and individual Y.</summary>
public sealed class ChartStack : Grid, IFastAttachable<ChartStack>
{
    /// <summary>
    /// Holds only the visible pane borders, one star-sized row each, and is rebuilt on every
    /// Layout.
    /// </summary>
    private readonly Grid _panes = new();
    private readonly ScrollBar _scroll = new() { Orientation = Orientation.Vertical };
    /// <summary>
    /// Pool of panes that grows in Layout and never shrinks; panes beyond the visible count stay
    /// here but are detached from the grid.
    /// </summary>
    private readonly List<(TBorder Host, ChartControl Control)> _controls = [];
    /// <summary>
    /// Keyed by reference so each chart instance maps to its own delegate, which must be the same
    /// object to unsubscribe it later.
    /// </summary>
    private readonly Dictionary<ChartBase, Action> _viewportHandlers = new(ReferenceEqualityComparer.Instance);
    private FastServices? _services;
    private IReadOnlyList<ChartBase> _charts = Array.Empty<ChartBase>();
    private IReadOnlyCollection<ChartBase> _highlighted = Array.Empty<ChartBase>();
    /// <summary>
    /// Null means the full range: XWindow then falls back to FullX and follows whatever the
    /// providers report.
    /// </summary>
    private (double Min, double Max)? _xWindow;
    private int _visiblePanes = 4;
    private int _firstPane;
    /// <summary>
    /// True while Sync runs an action; OnViewportChanged ignores every change raised in that time.
    /// </summary>
    private bool _syncing;

    public ChartStack()
    {
        ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Grid.SetColumn(_scroll, 1);
        Children.Add(_panes);
        Children.Add(_scroll);
        _scroll.SmallChange = 1;
        // The scrollbar value is a double; rounding turns the thumb position into a pane index,
        // which the FirstPane setter then normalizes.
        _scroll.Scroll += (_, e) => FirstPane = (int)Math.Round(e.NewValue);
        PreviewMouseWheel += OnPreviewMouseWheel;
        Layout();
    }

    /// <summary>Charts from top to bottom. All X ranges stay locked together.</summary>
    public IReadOnlyList<ChartBase> Charts
    {
        get => _charts;
        set
        {
            // Old subscriptions are removed first, so charts dropped from the list no longer move
            // the shared window.
            foreach (var (chart, handler) in _viewportHandlers) chart.Viewport.Changed -= handler;
            _viewportHandlers.Clear();
            _charts = value ?? Array.Empty<ChartBase>();
            foreach (var chart in _charts)
            {
                // A chart listed twice is subscribed only once, so its changes are not handled
                // twice.
                if (_viewportHandlers.ContainsKey(chart)) continue;
                var handler = () => OnViewportChanged(chart);
                _viewportHandlers[chart] = handler;
                chart.Viewport.Changed += handler;
            }
            // The index is recomputed for the new chart count before Layout uses it to index
            // _charts.
            _firstPane = ChartStackScale.FirstPane(_firstPane, _charts.Count, _visiblePanes);
            // Pushes the current shared window onto the new charts before they are laid out.
            ApplyX();
            Layout();
        }
    }

    /// <summary>Number of panes rendered at once. More charts are reached by scrolling.</summary>
    public int VisiblePanes
    {
        get => _visiblePanes;
        set
        {
            // Values below one become one, so a pane row is always shown when any chart exists.
            _visiblePanes = Math.Max(1, value);
            _firstPane = ChartStackScale.FirstPane(_firstPane, _charts.Count, _visiblePanes);
            Layout();
        }
    }

    /// <summary>Index of the first visible chart.</summary>
    public int FirstPane
    {
        get => _firstPane;
        set
        {
            var first = ChartStackScale.FirstPane(value, _charts.Count, _visiblePanes);
            // Skips the relayout and the event when the normalized index is unchanged, for example
            // when scrolling past the end.
            if (first == _firstPane) return;
            _firstPane = first;
            Layout();
            FirstPaneChanged?.Invoke();
        }
    }

    /// <summary>Point ranges in a chart that should not influence auto-scaling.</summary>
    public Func<ChartBase, IReadOnlyList<(double Start, double End)>?>? IgnoredWhenFittingY { get; set; }

    /// <summary>When true, X zoom or scroll also re-fits every chart's Y range.</summary>
    public bool AutoFitY { get; set; } = true;

    /// <summary>When true, the mouse wheel without modifier keys scrolls through the charts.</summary>
    public bool WheelScrollsPanes { get; set; } = true;

    public IReadOnlyCollection<ChartBase> Highlighted
    {
        get => _highlighted;
        set { _highlighted = value ?? Array.Empty<ChartBase>(); ApplyFrames(); }
    }

    /// <summary>
    /// The explicit window if one is set, otherwise the union of all charts' full ranges.
    /// </summary>
    public (double Min, double Max) XWindow => _xWindow ?? FullX();

    /// <summary>Fires if the user scrolls through the chart list.</summary>
    public event Action? FirstPaneChanged;
    /// <summary>Fires when a pane is clicked.</summary>
    public event Action<ChartBase>? PaneClicked;
    /// <summary>Fires when the shared X interval changes.</summary>
    public event Action? XWindowChanged;

    public ChartStack Attach(FastServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        _services = services;
        foreach (var pane in _controls) pane.Control.Attach(services);
        services.Themes.ThemeChanged += ApplyFrames;
        ApplyFrames();
        return this;
    }

    public (double Min, double Max) FullX()
    {
        // Starts inverted so the first reported range replaces both ends; charts with no provider,
        // or whose provider returns null, are skipped.
        var min = double.MaxValue;
        var max = double.MinValue;
        foreach (var chart in _charts)
            if (chart.Viewport.FullRangeProvider?.Invoke() is { XMin: var a, XMax: var b })
            {
                min = Math.Min(min, a);
                max = Math.Max(max, b);
            }
        // Falls back to (0, 1) when no chart reports a range or all ranges collapse to one point,
        // e.g. XMin = XMax = 5.
        return min < max ? (min, max) : (0, 1);
    }

    /// <summary>Show a shared X interval and fit visible points in every chart.</summary>
    public void ShowX(double min, double max)
    {
        // Windows narrower than 1e-12, or reversed, are ignored: the window, the charts and the
        // event stay untouched.
        if (max - min < 1e-12) return;
        _xWindow = (min, max);
        ApplyX();
        XWindowChanged?.Invoke();
    }

    /// <summary>Show the full available range in every chart.</summary>
    public void ZoomAll()
    {
        _xWindow = null;
        // fitY is forced so Y rescales to the full range even when AutoFitY is off.
        ApplyX(fitY: true);
        XWindowChanged?.Invoke();
    }

    /// <summary>Fit the Y range of every stacked chart to the current shared X interval.</summary>
    public void FitY()
    {
        // Runs inside Sync so the SetView calls do not come back through OnViewportChanged.
        Sync(() =>
        {
            var (from, to) = XWindow;
            foreach (var chart in _charts) FitY(chart, from, to);
        });
    }

    /// <summary>Fit one chart's Y range to points within an explicit shared X interval.</summary>
    public void FitY(ChartBase chart, double xMin, double xMax)
    {
        ArgumentNullException.ThrowIfNull(chart);
        // The chart gets the shared window as its X; xMin and xMax only choose which points fit Y.
        // If no range is found, the chart is left as it was.
        var (min, max) = XWindow;
        if (ChartStackScale.FitY(chart.Series, xMin, xMax,
                IgnoredWhenFittingY?.Invoke(chart)) is { } range)
            Sync(() => chart.SetView(min, max, range.Min, range.Max));
    }

    /// <summary>Copy the source's current Y range to all target panes.</summary>
    public void CopyY(ChartBase source, IEnumerable<ChartBase> targets)
    {
        ArgumentNullException.ThrowIfNull(source); ArgumentNullException.ThrowIfNull(targets);
        // Y is read before any target changes, so the source may also be one of the targets.
        source.Viewport.EnsureView();
        var yMin = source.ViewYMin;
        var yMax = source.ViewYMax;
        var (min, max) = XWindow;
        Sync(() =>
        {
            foreach (var target in targets) target.SetView(min, max, yMin, yMax);
        });
    }

    /// <summary>Zoom the shared X range around its center; below 1, show less data.</summary>
    public void ZoomX(double factor)
    {
        // Zoom, Scroll and Center all receive FullX as a bound, and their result goes through
        // ShowX, so a too-narrow result is dropped.
        var (min, max) = ChartStackScale.Zoom(XWindow, factor, FullX());
        ShowX(min, max);
    }

    /// <summary>Shift the shared X range by part of its width; negative moves earlier.</summary>
    public void ScrollX(double fraction)
    {
        var (min, max) = ChartStackScale.Scroll(XWindow, fraction, FullX());
        ShowX(min, max);
    }

    /// <summary>Move the shared X range around x while keeping its width.</summary>
    public void CenterX(double x)
    {
        var (min, max) = ChartStackScale.Center(XWindow, x, FullX());
        ShowX(min, max);
    }

    /// <summary>Scroll through the chart list by pane rows; negative panes moves upward.</summary>
    public void ScrollPanes(int panes) => FirstPane = _firstPane + panes;

    /// <summary>Bring one chart into view without changing the shared X range.</summary>
    public void EnsureVisible(ChartBase chart)
    {
        // With 10 charts, 4 visible and first pane 2, index 7 sets FirstPane to 4 (panes 4 to 7),
        // and index 1 sets it to 1.
        var index = IndexOf(chart);
        if (index < 0) return;
        if (index < _firstPane)
            FirstPane = index;
        else if (index >= _firstPane + _visiblePanes)
            FirstPane = index - _visiblePanes + 1;
    }

    /// <summary>Render currently visible panes stacked in one bitmap.</summary>
    public BitmapSource? CaptureBitmap()
    {
        // A non-null Parent selects the panes currently in the grid, so pool extras are skipped;
        // the order is top to bottom.
        var images = _controls.Where(c => c.Host.Parent is not null && c.Control.Chart is not null)
            .Select(c => c.Control.CaptureBitmap())
            .OfType<BitmapSource>()
            .ToList();
        if (images.Count == 0) return null;
        var width = images.Max(i => i.PixelWidth);
        var height = images.Sum(i => i.PixelHeight);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The white fill shows beside images narrower than the widest one; images are
            // left-aligned and stacked without gaps.
            dc.DrawRectangle(Brushes.White, null, new(0, 0, width, height));
            double y = 0;
            foreach (var image in images)
            {
                dc.DrawImage(image, new(0, y, image.PixelWidth, image.PixelHeight));
                y += image.PixelHeight;
            }
        }
        // At 96 DPI one unit equals one pixel, matching the pixel-sized rectangles drawn above;
        // Freeze makes the result read-only.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private int IndexOf(ChartBase chart)
    {
        for (var i = 0; i < _charts.Count; i++)
            if (ReferenceEquals(_charts[i], chart)) return i;
        return -1;
    }

    private void OnViewportChanged(ChartBase chart)
    {
        // Only X changes spread to the stack; a Y-only change stays on its own chart.
        if (_syncing || !chart.Viewport.LastChangedAxes.HasFlag(ChartViewAxes.X)) return;
        chart.Viewport.EnsureView();
        // A zoomed chart sets the new shared window; an unzoomed one returns the whole stack to
        // the full range with Y refit.
        if (chart.IsZoomed)
        {
            _xWindow = (chart.ViewXMin, chart.ViewXMax);
            // The source chart is refit only when AutoFitY is on and X alone changed, so a Y the
            // user set on it together with X is kept.
            ApplyX(chart, AutoFitY, AutoFitY && chart.Viewport.LastChangedAxes == ChartViewAxes.X);
        }
        else
        {
            _xWindow = null;
            ApplyX(fitY: true);
        }
        XWindowChanged?.Invoke();
    }

    /// <summary>
    /// Each chart except the optional source gets the shared X; Y is refit when fitY or AutoFitY is
    /// set and a range is found, otherwise the current Y is reapplied.
    /// </summary>
    private void ApplyX(ChartBase? source = null, bool fitY = false, bool fitSource = false)
        => Sync(() =>
        {
            var (min, max) = XWindow;
            foreach (var chart in _charts)
            {
                if (ReferenceEquals(chart, source) && !fitSource) continue;
                if ((fitY || AutoFitY) && ChartStackScale.FitY(chart.Series, min, max,
                        IgnoredWhenFittingY?.Invoke(chart)) is { } range)
                    chart.SetView(min, max, range.Min, range.Max);
                else
                {
                    chart.Viewport.EnsureView();
                    chart.SetView(min, max, chart.ViewYMin, chart.ViewYMax);
                }
            }
        });

    private void Sync(Action action)
    {
        // Nested calls run directly so only the outermost call clears the flag; finally resets it
        // even if the action throws.
        if (_syncing) { action(); return; }
        _syncing = true;
        try { action(); }
        finally
        {
            _syncing = false;
        }
    }

    private void Layout()
    {
        // With 2 charts and 4 visible panes, only 2 rows are shown.
        var rows = Math.Min(_visiblePanes, _charts.Count);
        while (_controls.Count < rows) _controls.Add(CreatePane());
        // Rows and children are rebuilt each time so the row indices match the pool order.
        _panes.Children.Clear(); _panes.RowDefinitions.Clear();
        for (var i = 0; i < _controls.Count; i++)
        {
            var (host, control) = _controls[i];
            // Panes that are not shown lose their chart, so CaptureBitmap and ApplyFrames treat
            // them as empty.
            if (i >= rows) { control.Chart = null; continue; }
            _panes.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
            Grid.SetRow(host, i);
            _panes.Children.Add(host);
            // Needs _firstPane + rows to stay within the chart count, which the first-pane
            // normalization is relied on to keep.
            control.Chart = _charts[_firstPane + i];
        }

        _scroll.Minimum = 0;
        // The maximum is the last possible first pane: 10 charts with 4 visible gives 0 to 6, and
        // ViewportSize sizes the thumb.
        _scroll.Maximum = Math.Max(0, _charts.Count - _visiblePanes);
        _scroll.ViewportSize = _visiblePanes;
        _scroll.LargeChange = _visiblePanes;
        _scroll.Value = _firstPane;
        // Hidden when every chart fits at once.
        _scroll.Visibility = _scroll.Maximum > 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyFrames();
    }

    private (TBorder Host, ChartControl Control) CreatePane()
    {
        var control = new ChartControl
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // Panes created before Attach get the services in Attach; panes created later get them
        // here.
        if (_services is not null) control.Attach(_services);
        var host = new TBorder { BorderThickness = new(2), Child = control };
        // The Preview event reports the click before the chart control handles the mouse, and it
        // is not marked handled, so the chart still gets it.
        host.PreviewMouseLeftButtonDown += (_, _) =>
        {
            if (control.Chart is ChartBase chart) PaneClicked?.Invoke(chart);
        };
        return (host, control);
    }

    private void ApplyFrames()
    {
        Brush highlight = Brushes.LightSkyBlue;
        // A theme colour named SelectionColor replaces the default light blue, and a new brush is
        // built on each call.
        if (_services?.Themes.TryGetColor("SelectionColor", out var c) == true)
            highlight = new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B));
        foreach (var (host, control) in _controls)
        {
            // Frames follow the chart shown in each pane, so they move with scrolling because
            // Layout calls this method.
            var on = control.Chart is ChartBase chart && _highlighted.Contains(chart);
            host.BorderBrush = on ? highlight : Brushes.Transparent;
        }
    }

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (!WheelScrollsPanes || Keyboard.Modifiers != ModifierKeys.None) return;
        // A positive delta (wheel up) moves one pane upward; marking the event handled keeps the
        // wheel from also acting on the charts.
        ScrollPanes(e.Delta > 0 ? -1 : 1); e.Handled = true;
    }
}
