using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Fast.Config;
using Fast.Model;
using Fast.Wpf;

namespace Fast.Grid;

public partial class GridControl
{
    /// <summary>Two viewport size changes closer than this (ms) make a resize storm; it ends after this much quiet.</summary>
    private const int StormQuietMs = 60;
    /// <summary>One Ctrl+wheel notch changes the zoom by this much.</summary>
    private const double ZoomStep = 0.1;
    /// <summary>A held row press becomes a host row drag past 4 px (squared).</summary>
    private const double ExternalRowDragThresholdSquared = 16;

    private readonly GridViewport _viewport;
    private readonly ScrollBar _vScroll = new() { Orientation = Orientation.Vertical, Visibility = Visibility.Collapsed };
    private readonly ScrollBar _hScroll = new() { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
    private readonly Border _outerBorder = new() { IsHitTestVisible = false };
    private readonly UiZoomSync _zoomSync = new();
    private FastServices? _services;
    private bool _syncingScrollBars;

    public GridControl()
    {
        Model = new GridModel();
        Selection = new GridSelection(Model);
        Palette = new ThemePalette();
        ChromeProviders.ApplyTo(Palette);
        Engine = new GridLayoutEngine(Model, Palette);
        TextCache = new TextRenderCache();
        Registry = ViewerEditorRegistry.CreateDefault();
        _viewport = new GridViewport(this);
        EditorLayer = new Canvas { ClipToBounds = true };

        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
        // The viewport and the editor layer over it fill the first cell; the scroll bars sit
        // right and below, and the outer border lies over everything.
        ColumnDefinitions.Add(new ColumnDefinition());
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        RowDefinitions.Add(new RowDefinition());
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        SetColumn(_vScroll, 1);
        SetRow(_hScroll, 1);
        SetColumnSpan(_outerBorder, 2);
        SetRowSpan(_outerBorder, 2);
        Children.Add(_viewport);
        Children.Add(EditorLayer);
        Children.Add(_vScroll);
        Children.Add(_hScroll);
        Children.Add(_outerBorder);

        _vScroll.ValueChanged += (_, _) => OnScrollBarMoved();
        _hScroll.ValueChanged += (_, _) => OnScrollBarMoved();
        Model.Changed += OnModelChanged;
        Model.SortChanged += descriptors => SortChanged?.Invoke(descriptors);
        Selection.SelectionChanged += OnSelectionChanged;
        Loaded += (_, _) =>
        {
            _zoomSync.TryHook(OnAppZoomChanged);
            Refresh();
        };
        Unloaded += (_, _) => _zoomSync.Unhook(OnAppZoomChanged);
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible && _deferredViewportRefresh)
                ScheduleResumeAfterStorm();
        };
        ApplyOuterChrome();
    }

    // ------------------------------------------------------------------
    // Core objects
    // ------------------------------------------------------------------

    public GridModel Model { get; }

    public GridSelection Selection { get; }

    public GridLayoutEngine Engine { get; }

    public ThemePalette Palette { get; }

    public TextRenderCache TextCache { get; }

    public ViewerEditorRegistry Registry { get; }

    public GridViewport Viewport => _viewport;

    /// <summary>Holds the in-place editor over the viewport.</summary>
    public Canvas EditorLayer { get; }

    /// <summary>The Alt+drag text selection, or null.</summary>
    public TextBlockSelection? TextBlock { get; private set; }

    /// <summary>Takes the theme, layout, language and settings from the services.</summary>
    public GridControl Attach(FastServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        if (_services is { } previous)
        {
            previous.Themes.ThemeChanged -= OnProvidersChanged;
            previous.Layouts.LayoutChanged -= OnProvidersChanged;
        }
        _services = services;
        Palette.Theme = services.Themes;
        Palette.Layout = services.Layouts;
        services.Themes.ThemeChanged += OnProvidersChanged;
        services.Layouts.LayoutChanged += OnProvidersChanged;
        OnProvidersChanged();
        return this;
    }

    private void OnProvidersChanged()
    {
        Palette.Invalidate();
        TextCache.Clear();
        ApplyOuterChrome();
        Engine.Invalidate();
        Refresh();
    }

    // ------------------------------------------------------------------
    // Events and host API
    // ------------------------------------------------------------------

    /// <summary>Raised after the user resized, auto-fitted or moved rows or columns.</summary>
    public event Action? UserLayoutChanged;

    /// <summary>Raised when the pointer moves onto another row (see <see cref="HoveredViewRow"/>).</summary>
    public event Action? HoveredRowChanged;

    /// <summary>Raised after a refresh: scrolling, sizes or content changed.</summary>
    public event Action? ViewportChanged;

    /// <summary>A body cell was clicked: its view cell and value.</summary>
    public event Action<CellRef, object?>? CellClicked;

    public event Action<CellRef, object?>? CellDoubleClicked;

    /// <summary>The pin of a pinned file-name cell was clicked; the file's path.</summary>
    public event Action<string>? FileNamePinClicked;

    /// <summary>The sort keys changed (also with <see cref="GridConfig.HostSort"/>, where the host sorts).</summary>
    public event Action<IReadOnlyList<SortDescriptor>>? SortChanged;

    /// <summary>Replaces Copy when it returns true; the flag asks for the headers too.</summary>
    public Func<GridControl, bool, bool>? CopyOverride { get; set; }

    public Func<GridControl, bool>? CutOverride { get; set; }

    public Func<GridControl, bool>? PasteOverride { get; set; }

    public Func<GridControl, bool>? CopyAsImageOverride { get; set; }

    public Func<GridControl, bool>? FillDownOverride { get; set; }

    /// <summary>Adds the host's items to the context menu, after the clipboard and fill items.</summary>
    public Action<PopupMenu.Builder, GridControl>? AugmentContextMenu { get; set; }

    /// <summary>While true the selection chrome and zoom badge are not drawn (image copies).</summary>
    public bool SuppressCopyChrome { get; set; }

    /// <summary>The view row under the pointer, or -1.</summary>
    public int HoveredViewRow => _hoveredViewRow;

    /// <summary>The column under the pointer when the context menu was opened, or -1.</summary>
    public int ContextMenuColumn { get; private set; } = -1;

    /// <summary>Runs <paramref name="configure"/> as one model update and refreshes once.</summary>
    public GridControl Batch(Action<GridControl> configure) => GridModelFluent.Batch(this, configure);

    /// <summary>The bound item of the current row (the "Items" list entry), or null.</summary>
    public object? CurrentRowItem =>
        Selection.Current.Row >= 0 && Selection.Current.Row < Model.RowCount
            ? RowItem(Model.ViewToModelRow(Selection.Current.Row))
            : null;

    /// <summary>The bound items of the selected rows.</summary>
    public IEnumerable SelectedRowItems => SelectedModelRows.Select(RowItem).Where(item => item is not null);

    /// <summary>The model rows that hold a selected cell, once each, in view order.</summary>
    public IEnumerable<int> SelectedModelRows =>
        Selection.Ranges
            .SelectMany(r => Enumerable.Range(Math.Max(0, r.Top), Math.Max(0, Math.Min(r.Bottom, Model.RowCount - 1) - Math.Max(0, r.Top) + 1)))
            .Distinct()
            .Order()
            .Select(Model.ViewToModelRow)
            .ToList();

    private object? RowItem(int modelRow) =>
        Model["Items"] is IList list && modelRow >= 0 && modelRow < list.Count ? list[modelRow] : null;

    public bool? ShowOuterBorder
    {
        get => (bool?)GetValue(ShowOuterBorderProperty);
        set => SetValue(ShowOuterBorderProperty, value);
    }

    /// <summary>Outer border width in viewport pixels; the border shows unless turned off.</summary>
    internal double OuterChromeDeviceThickness => ShowOuterBorder ?? true ? 1 : 0;

    internal void ApplyOuterChrome()
    {
        _outerBorder.BorderBrush = Palette.Brush("BorderColor");
        _outerBorder.BorderThickness = new Thickness(OuterChromeDeviceThickness);
        RepaintCells();
    }

    // ------------------------------------------------------------------
    // Scrolling and zoom
    // ------------------------------------------------------------------

    /// <summary>Horizontal scroll of the unfrozen columns, in logical pixels.</summary>
    public double ScrollX { get; set; }

    /// <summary>Vertical scroll of the unfrozen rows, in logical pixels.</summary>
    public double ScrollY { get; set; }

    /// <summary>The grid's own zoom times the app's UI zoom (when allowed).</summary>
    public double Zoom => Model.Config.Zoom * ChromeProviders.ZoomFactor(AllowUiZoom);

    /// <summary>Whether the app's UI zoom scales the grid and Ctrl+wheel zooms it.</summary>
    public bool AllowUiZoom
    {
        get => _zoomSync.AllowUiZoom;
        set
        {
            _zoomSync.AllowUiZoom = value;
            Refresh();
        }
    }

    /// <summary>Opacity of the zoom badge, fading out after a zoom step.</summary>
    internal double ZoomOverlayOpacity { get; private set; }

    private DispatcherTimer? _zoomOverlayTimer;

    /// <summary>Width of the frozen columns, logical.</summary>
    public double FixedPaneWidth => Engine.GetColX(Model.EffectiveFixedColumns);

    /// <summary>Height of the frozen rows, logical.</summary>
    public double FixedPaneHeight => Engine.GetRowY(Model.EffectiveFixedRows);

    /// <summary>The body's size (frozen panes included) in logical pixels.</summary>
    internal (double Width, double Height) BodyViewportLogical()
    {
        double z = Zoom;
        double w = RenderBounds.ClampViewportExtent(_viewport.ActualWidth);
        double h = RenderBounds.ClampViewportExtent(_viewport.ActualHeight);
        return (Math.Max(0, w / z - Engine.RowHeaderTotalWidth), Math.Max(0, h / z - Engine.HeaderHeight));
    }

    /// <summary>Keeps the scroll between 0 and the point where the last row and column touch the far edges.</summary>
    public void ClampScroll()
    {
        var (w, h) = BodyViewportLogical();
        ScrollX = Math.Clamp(double.IsFinite(ScrollX) ? ScrollX : 0, 0, Math.Max(0, Engine.TotalWidth - w));
        ScrollY = Math.Clamp(double.IsFinite(ScrollY) ? ScrollY : 0, 0, Math.Max(0, Engine.TotalHeight - h));
    }

    /// <summary>Body x (logical) of a viewport x: frozen columns don't scroll, the others do.</summary>
    internal double LogicalBodyX(double viewportX)
    {
        double x = viewportX / Zoom - Engine.RowHeaderTotalWidth;
        return x < FixedPaneWidth ? x : x + ScrollX;
    }

    /// <summary>Body y (logical) of a viewport y: frozen rows don't scroll, the others do.</summary>
    internal double LogicalBodyY(double viewportY)
    {
        double y = viewportY / Zoom - Engine.HeaderHeight;
        return y < FixedPaneHeight ? y : y + ScrollY;
    }

    /// <summary>The unfrozen rows and columns now on screen.</summary>
    public (int FirstRow, int LastRow, int FirstCol, int LastCol) GetVisibleRange()
    {
        var (w, h) = BodyViewportLogical();
        double fw = FixedPaneWidth, fh = FixedPaneHeight;
        var (first, last, firstCol, lastCol) = Engine.GetVisibleRange(
            ScrollX + fw, ScrollY + fh, Math.Max(0, w - fw), Math.Max(0, h - fh));
        return (Math.Max(first, Model.EffectiveFixedRows), last, Math.Max(firstCol, Model.EffectiveFixedColumns), lastCol);
    }

    /// <summary>Scrolls as the user asked (scroll bars, overview bar) and repaints.</summary>
    public void ApplyUserScroll(double x, double y)
    {
        ScrollX = x;
        ScrollY = y;
        Refresh();
    }

    private void OnScrollBarMoved()
    {
        if (!_syncingScrollBars)
            ApplyUserScroll(_hScroll.Value, _vScroll.Value);
    }

    private void UpdateScrollBars()
    {
        var (w, h) = BodyViewportLogical();
        _syncingScrollBars = true;
        try
        {
            SetScrollBar(_hScroll, Engine.TotalWidth, w, ScrollX);
            SetScrollBar(_vScroll, Engine.TotalHeight, h, ScrollY);
        }
        finally
        {
            _syncingScrollBars = false;
        }
    }

    private void SetScrollBar(ScrollBar bar, double extent, double view, double value)
    {
        double max = Math.Max(0, extent - view);
        bar.Maximum = max;
        bar.ViewportSize = view;
        bar.LargeChange = Math.Max(1, view * 0.9);
        bar.SmallChange = Palette.DefaultRowHeight;
        bar.Value = Math.Clamp(value, 0, max);
        var visibility = max > 0.5 ? Visibility.Visible : Visibility.Collapsed;
        if (bar.Visibility == visibility)
            return;
        // Showing or hiding a bar resizes the viewport; that size change waits until the bars
        // have settled, so a viewport that just fits cannot flip the bars back and forth.
        _scrollBarsParked = true;
        bar.Visibility = visibility;
        ScheduleResumeAfterStorm();
    }

    /// <summary>Steps the grid's zoom by Ctrl+wheel notches, within 50 % to 200 %.</summary>
    internal void StepZoom(int steps, bool showOverlay)
    {
        Model.Config.Zoom = UiZoomSync.Normalize(Model.Config.Zoom + steps * ZoomStep);
        Refresh();
        if (UiZoomSync.BeginLocalOverlay(showOverlay))
            ShowZoomOverlay();
    }

    private void OnAppZoomChanged()
    {
        if (!_zoomSync.TryConsumeAppChange(IsLoaded, out bool showOverlay))
            return;
        Refresh();
        if (UiZoomSync.BeginLocalOverlay(showOverlay))
            ShowZoomOverlay();
    }

    /// <summary>Shows the zoom badge, holds it, then fades it out.</summary>
    private void ShowZoomOverlay()
    {
        ZoomOverlayOpacity = 1;
        RepaintCells();
        if (_zoomOverlayTimer is null)
        {
            _zoomOverlayTimer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher);
            _zoomOverlayTimer.Tick += (_, _) =>
            {
                _zoomOverlayTimer.Interval = TimeSpan.FromMilliseconds(40);
                ZoomOverlayOpacity = UiZoomSync.StepOverlayOpacity(ZoomOverlayOpacity);
                if (ZoomOverlayOpacity <= 0)
                    _zoomOverlayTimer.Stop();
                RepaintCells();
            };
        }
        _zoomOverlayTimer.Stop();
        _zoomOverlayTimer.Interval = UiZoomSync.OverlayHold;
        _zoomOverlayTimer.Start();
    }

    // ------------------------------------------------------------------
    // Refresh
    // ------------------------------------------------------------------

    /// <summary>Re-lays the grid after a change (sizes, scroll, content) and repaints it.</summary>
    public void Refresh()
    {
        _modelPaintPending = true;
        var (w, h) = BodyViewportLogical();
        Engine.SetViewportWidthLogical(w);
        Engine.SetViewportHeightLogical(h);
        ClampScroll();
        UpdateScrollBars();
        PositionEditor();
        _viewport.InvalidateFull();
        ViewportChanged?.Invoke();
    }

    /// <summary>Repaints the cells without re-laying anything.</summary>
    public void RepaintCells() => _viewport.InvalidateFull();

    private void OnModelChanged()
    {
        Engine.Invalidate();
        Refresh();
    }

    private void OnSelectionChanged()
    {
        // A move of the current cell alone repaints only the crosshair strips when it can.
        if (!_viewport.TryRepaintCrosshairMove())
            RepaintCells();
    }

    protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnIsKeyboardFocusWithinChanged(e);
        // Selection chrome and header tints follow whether the grid is in use.
        RepaintCells();
    }

    // ------------------------------------------------------------------
    // Paint hooks used by GridViewport
    // ------------------------------------------------------------------

    private Size _notedViewportSize;
    private long _notedSizeTicks;
    private bool _inStorm;
    private bool _stormModelPaintTaken;
    private bool _scrollBarsParked;
    private bool _deferredViewportRefresh;
    private bool _modelPaintPending;
    private DispatcherTimer? _stormTimer;

    /// <summary>
    /// Records an arranged viewport size. A new size soon after the previous one starts a resize
    /// storm; false means a storm is on and the viewport should not lay itself out again now.
    /// </summary>
    internal bool NoteViewportSize(Size size)
    {
        long now = Environment.TickCount64;
        if (size != _notedViewportSize)
        {
            if (now - _notedSizeTicks < StormQuietMs)
                _inStorm = true;
            _notedViewportSize = size;
            _notedSizeTicks = now;
        }
        return !_inStorm;
    }

    /// <summary>Ends the storm (and the scroll-bar park) once sizes are quiet, and replays a deferred refresh.</summary>
    internal void ScheduleResumeAfterStorm()
    {
        if (_stormTimer is null)
        {
            _stormTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(StormQuietMs),
            };
            _stormTimer.Tick += (_, _) =>
            {
                if (Environment.TickCount64 - _notedSizeTicks < StormQuietMs)
                    return;
                _stormTimer.Stop();
                _inStorm = false;
                _stormModelPaintTaken = false;
                _scrollBarsParked = false;
                // A hidden grid keeps its deferred refresh until it shows again (IsVisibleChanged).
                if (_deferredViewportRefresh && !SkipViewportPaint)
                    OnViewportSizeChanged();
            };
        }
        if (!_stormTimer.IsEnabled)
            _stormTimer.Start();
    }

    internal bool HasDeferredViewportRefresh => _deferredViewportRefresh;

    internal bool IsViewportUpdateSuspended => _inStorm;

    internal bool ScrollBarsParked => _scrollBarsParked;

    internal void MarkViewportRefreshDeferred() => _deferredViewportRefresh = true;

    /// <summary>The viewport has a new size: lay out again for it.</summary>
    internal void OnViewportSizeChanged()
    {
        _deferredViewportRefresh = false;
        InitialAutoFitColumnHeaders();
        Engine.Invalidate();
        Refresh();
    }

    /// <summary>Nothing can be painted: the grid is hidden or the viewport has no area.</summary>
    internal bool SkipViewportPaint => !IsVisible || _viewport.ActualWidth < 1 || _viewport.ActualHeight < 1;

    internal void ClearModelPaintPending() => _modelPaintPending = false;

    /// <summary>During a storm only one model paint goes through (see <see cref="TakeStormModelPaint"/>).</summary>
    internal bool BlockPaintDuringStorm => _inStorm;

    /// <summary>Lets one pending model change be painted during a storm.</summary>
    internal bool TakeStormModelPaint()
    {
        if (!_modelPaintPending || _stormModelPaintTaken)
            return false;
        _stormModelPaintTaken = true;
        return true;
    }

    /// <summary>True from a refresh until the viewport has painted it.</summary>
    internal bool ModelPaintPending => _modelPaintPending;

    internal bool ShouldDrawSelectionChrome =>
        !SuppressCopyChrome && (!Model.Config.HideSelectionWhenInactive || IsInteractionActive);

    /// <summary>The grid has the keyboard focus (itself or its editor).</summary>
    internal bool IsInteractionActive => IsKeyboardFocusWithin;

    /// <summary>The column takes edits and asks for the editable indicator on its header.</summary>
    internal bool IsColumnEditableWhenActive(int col) =>
        !Model.Config.IsReadOnly && Model.GetColumn(col) is { IsReadOnly: false, EditableIndicator: true };
}
