/*
 * Implements a drop-down control that picks a column count and a row count by pointing at a grid
 * of cells. Clicking the face opens a popup. Inside it, mouse moves and drags on a Canvas of cells
 * update a hover preview, a status line and a floating tip, and a click or a drag release commits
 * the hovered pair. Each committed pair goes through ApplyDimension or OnDimensionChanged, which
 * clamp it to the per-axis ranges, write it back under the _syncing guard, refresh the caption and
 * raise DimensionChanged. While the popup is open, window-level handlers close it on an outside
 * click, Escape, or window deactivation.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Shapes;
using Fast.Config;

namespace Fast.Wpf;

/// <summary>
/// Columns × rows picker. While open, drag or hover to preview; release or click a cell to commit.
/// Exposes <see cref="DimensionChanged"/>; per-axis min/max constrain corners and drag preview.
/// </summary>
public sealed class DimensionPicker : ChromeControl
{
    /// <summary>
    /// Two-way by default so a binding receives the clamped value written back by
    /// OnDimensionChanged or ApplyDimension.
    /// </summary>
    public static readonly DependencyProperty ColumnsProperty =
        DependencyProperty.Register(nameof(Columns), typeof(int), typeof(DimensionPicker),
            new FrameworkPropertyMetadata(1,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnDimensionChanged));

    public static readonly DependencyProperty RowsProperty =
        DependencyProperty.Register(nameof(Rows), typeof(int), typeof(DimensionPicker),
            new FrameworkPropertyMetadata(1,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnDimensionChanged));

    /// <summary>
    /// The four range properties share OnConstraintChanged, which re-clamps the committed pair and,
    /// while the popup is open, rebuilds the preview.
    /// </summary>
    public static readonly DependencyProperty MinColumnsProperty =
        DependencyProperty.Register(nameof(MinColumns), typeof(int), typeof(DimensionPicker),
            new PropertyMetadata(1, OnConstraintChanged));

    public static readonly DependencyProperty MaxColumnsProperty =
        DependencyProperty.Register(nameof(MaxColumns), typeof(int), typeof(DimensionPicker),
            new PropertyMetadata(20, OnConstraintChanged));

    public static readonly DependencyProperty MinRowsProperty =
        DependencyProperty.Register(nameof(MinRows), typeof(int), typeof(DimensionPicker),
            new PropertyMetadata(1, OnConstraintChanged));

    public static readonly DependencyProperty MaxRowsProperty =
        DependencyProperty.Register(nameof(MaxRows), typeof(int), typeof(DimensionPicker),
            new PropertyMetadata(20, OnConstraintChanged));

    /// <summary>Drop-down open state.</summary>
    public static readonly DependencyProperty IsDropDownOpenProperty =
        DependencyProperty.Register(nameof(IsDropDownOpen), typeof(bool), typeof(DimensionPicker),
            new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnIsDropDownOpenChanged));

    /// <summary>
    /// Clickable face that holds the caption and chevron, and the placement anchor for the
    /// drop-down popup.
    /// </summary>
    private readonly Border _face;
    private readonly TextBlock _caption;
    private readonly Path _chevron;
    /// <summary>
    /// Drop-down popup holding _dropChrome, which in turn holds the status line and the cell grid.
    /// </summary>
    private readonly Popup _popup;
    private readonly Border _dropChrome;
    private readonly TextBlock _status;
    /// <summary>
    /// Canvas of absolutely placed cells; its transparent background makes the gaps between cells
    /// hit-testable.
    /// </summary>
    private readonly Canvas _gridHost;
    private readonly TextBlock _hoverTipLabel;
    private readonly Border _hoverTipChrome;
    /// <summary>
    /// Separate popup that follows the pointer and shows the hovered dimension; it is not
    /// hit-testable, so it never blocks grid input.
    /// </summary>
    private readonly Popup _hoverTip;
    /// <summary>
    /// Cells in row-major order, rebuilt by RebuildGrid; each Tag holds its 1-based (column, row).
    /// </summary>
    private readonly List<Border> _cells = new();
    private Brush _cellIdle = Brushes.Transparent;
    private Brush _cellHot = Brushes.Transparent;
    private Brush _cellEdge = Brushes.Transparent;
    /// <summary>
    /// Current grid extent in cells, set only by RebuildGrid and compared by EnsurePreview to skip
    /// needless rebuilds.
    /// </summary>
    private int _gridColumns;
    private int _gridRows;
    /// <summary>
    /// Hovered pair, or 0,0 when nothing is hovered; PaintCells falls back to Columns and Rows when
    /// these are zero.
    /// </summary>
    private int _hoverColumns;
    private int _hoverRows;
    /// <summary>
    /// Last grid-local tip position, reused by SetHover so the tip stays put when only the caption
    /// changes.
    /// </summary>
    private Point _tipAt;
    private bool _dragging;
    /// <summary>
    /// Set while this control writes its own dependency properties, so the change callbacks return
    /// at once.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// False until the constructor has built every part; the property callbacks ignore changes
    /// raised before that.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// True while ApplyDropDownState closes the popup, so the Popup.Closed handler does not call
    /// SetDropDownOpen again.
    /// </summary>
    private bool _closing;
    private Window _hookWindow;
    /// <summary>
    /// Cached handler delegates, so UnhookOutsideDismiss removes the same instances that
    /// HookOutsideDismiss added.
    /// </summary>
    private MouseButtonEventHandler _outsideMouseDown;
    private KeyEventHandler _outsideKeyDown;

    /// <summary>Chrome anchor offset below a tooltip cursor tip (DIPs).</summary>
    internal const double HoverTipPadX = 14d;

    /// <summary>
    /// Vertical counterpart of HoverTipPadX; for a pointer at grid point (30,40) the tip anchors at
    /// (44,58).
    /// </summary>
    internal const double HoverTipPadY = 18d;

    /// <summary>
    /// Builds the visual tree in code: the face and both popups share one Grid, so the popups take
    /// no layout space of their own.
    /// </summary>
    public DimensionPicker()
    {
        _face = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = ControlCornersView.Corners(3),
            SnapsToDevicePixels = true,
            Padding = new Thickness(8, 2, 6, 2),
            Cursor = Cursors.Hand,
        };

        _caption = new TextBlock { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, TextAlignment = TextAlignment.Left };
        _chevron = CreateChevron();

        // StaysOpen is true, so this popup never closes itself on an outside click;
        // HookOutsideDismiss does that work instead.
        _popup = new Popup { AllowsTransparency = true, StaysOpen = true, Placement = PlacementMode.Bottom, VerticalOffset = 1, PopupAnimation = PopupAnimation.Fade };
        _dropChrome = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = ControlCornersView.Corners(8),
            Padding = new Thickness(8),
            SnapsToDevicePixels = true,
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Opacity = 0.35, Direction = 270, Color = Colors.Black },
        };
        _status = new TextBlock { Margin = new Thickness(0, 0, 0, 6), HorizontalAlignment = HorizontalAlignment.Left };
        _gridHost = new Canvas
        {
            Background = Brushes.Transparent,
            SnapsToDevicePixels = true,
            Cursor = Cursors.Cross
        };
        _hoverTipLabel = new TextBlock();
        _hoverTipChrome = new Border
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 2, 6, 2),
            SnapsToDevicePixels = true,
            IsHitTestVisible = false,
        };
        _hoverTip = new Popup
        {
            AllowsTransparency = true, StaysOpen = true, Placement = PlacementMode.Relative,
            PopupAnimation = PopupAnimation.None, IsHitTestVisible = false,
        };

        Focusable = true;
        IsTabStop = true;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        MinWidth = 56;
        Cursor = Cursors.Hand;

        var drop = new StackPanel();
        drop.Children.Add(_status);
        drop.Children.Add(_gridHost);
        _dropChrome.Child = drop;
        _popup.Child = _dropChrome;
        _popup.PlacementTarget = _face;

        _hoverTipChrome.Child = _hoverTipLabel;
        _hoverTip.Child = _hoverTipChrome;
        _hoverTip.PlacementTarget = _gridHost;

        var caret = new Border { Width = 14, Margin = new Thickness(4, 0, 0, 0), Child = _chevron, VerticalAlignment = VerticalAlignment.Center };

        // Layout: label, chevron, and (via nested popup) the dimension grid. Kept in a nested
        // Grid so the popup stacks above the face without stealing flow space.
        var faceContent = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        faceContent.Children.Add(_caption);
        faceContent.Children.Add(caret);
        _face.Child = faceContent;

        var root = new Grid();
        root.Children.Add(_face);
        root.Children.Add(_popup);   // non-transient; hover tip is a separate Popup child
        root.Children.Add(_hoverTip);
        Content = root;

        _face.MouseLeftButtonDown += OnFaceMouseDown;
        _gridHost.MouseMove += OnGridMouseMove;
        _gridHost.MouseLeftButtonDown += OnGridMouseDown;
        _gridHost.MouseLeftButtonUp += OnGridMouseUp;
        // During a drag the grid holds mouse capture and TrackPointer keeps the last cell, so only
        // a hover while not dragging is cleared when the pointer leaves.
        _gridHost.MouseLeave += (_, _) =>
        {
            if (_dragging || !IsDropDownOpen)
                return;
            ClearHover();
        };

        // Handles a popup closed by anything other than ApplyDropDownState, so IsDropDownOpen
        // follows the real popup state.
        _popup.Closed += (_, _) =>
        {
            if (_closing)
                return;
            SetDropDownOpen(false);
        };
        Unloaded += (_, _) => CloseDropDown();
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
                CloseDropDown();
        };

        // _ready must be true before NormalizeCommitted so that property changes made after
        // construction reach the callbacks. The first ApplyDimension clamps the default or preset
        // values to the ranges and sets the caption.
        _ready = true;
        NormalizeCommitted();
        RefreshCaption();
        ApplyChrome();
        ApplyDisabledLook();
        AutomationProperties.SetName(this, "Dimension");
    }

    public int Columns
    {
        get => (int)GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    public int Rows
    {
        get => (int)GetValue(RowsProperty);
        set => SetValue(RowsProperty, value);
    }

    public int MinColumns { get => (int)GetValue(MinColumnsProperty); set => SetValue(MinColumnsProperty, value); }
    public int MaxColumns { get => (int)GetValue(MaxColumnsProperty); set => SetValue(MaxColumnsProperty, value); }
    public int MinRows { get => (int)GetValue(MinRowsProperty); set => SetValue(MinRowsProperty, value); }
    public int MaxRows { get => (int)GetValue(MaxRowsProperty); set => SetValue(MaxRowsProperty, value); }

    public bool IsDropDownOpen
    {
        get => (bool)GetValue(IsDropDownOpenProperty);
        set => SetValue(IsDropDownOpenProperty, value);
    }

    /// <summary>Committed dimension label (mirrors <see cref="StatusText"/> when closed).</summary>
    public string Text => _caption.Text;

    /// <summary>Raised after the committed dimension changes (click or drag release).</summary>
    public event EventHandler DimensionChanged;

    /// <summary>
    /// Hides the base Attach with a variant that returns this picker, so a call can be chained.
    /// </summary>
    public DimensionPicker Attach(FastServices services)
    {
        base.Attach(services);
        return this;
    }

    public void OpenDropDown() => SetDropDownOpen(true);

    public void CloseDropDown() => SetDropDownOpen(false);

    /// <summary>Commit a columns×rows pair (clamped to each axis range) and close the panel.</summary>
    public void Commit(int columns, int rows)
    {
        ApplyDimension(columns, rows);
        CloseDropDown();
    }

    protected override void OnApplyChrome()
    {
        // Re-reads every brush from the palette, then repaints the cells, so a theme change also
        // reaches cells that already exist.
        var (idle, text) = InputChrome.Brushes(Palette);
        var edge = InputChrome.BorderBrush(Palette);
        var surface = Palette.Brush("Background");
        var readable = ChromeSystemColors.ContrastOf(Palette, "Background");
        var accent = Palette.Brush("SelectionColor");
        var face = ControlCornersView.Corners(3);
        var plate = ControlCornersView.Corners(8);

        _face.Background = idle;
        _face.BorderBrush = edge;
        _face.CornerRadius = face;
        RoundedClip.ApplyTo(_face, face);

        _caption.Foreground = text;
        _caption.FontSize = Palette.FontSize;
        _chevron.Fill = text;

        // The face height follows the font size within a fixed band. For example, size 12 gives
        // 22, size 16 gives 26, and size 30 is capped at 34.
        double faceH = Math.Clamp(Palette.FontSize + 10, 22, 34);
        _face.MinHeight = faceH;
        MinHeight = faceH;

        _dropChrome.Background = surface;
        _dropChrome.BorderBrush = edge;
        _dropChrome.CornerRadius = plate;
        _status.Foreground = readable;
        _status.FontSize = Palette.FontSize;
        _hoverTipChrome.Background = surface;
        _hoverTipChrome.BorderBrush = edge;
        _hoverTipChrome.CornerRadius = ControlCornersView.Corners(3);
        _hoverTipLabel.Foreground = readable;
        _hoverTipLabel.FontSize = Palette.FontSize;

        _cellIdle = surface;
        _cellHot = accent;
        _cellEdge = edge;
        PaintCells();

        Background = Brushes.Transparent;
    }

    protected override void ApplyDisabledLook()
    {
        DimWhenDisabled(0.45, Cursors.Hand);
    }

    /// <summary>
    /// Disabling the control while the popup is open closes the popup.
    /// </summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == UIElement.IsEnabledProperty && !IsEnabled)
            CloseDropDown();
    }

    /// <summary>
    /// Escape is marked handled only when it closes an open popup; otherwise it bubbles on. Enter,
    /// Space and Alt+Down toggle the popup.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!IsEnabled || e.Handled)
            return;
        switch (e.Key)
        {
            case Key.Escape:
                if (IsDropDownOpen)
                {
                    CloseDropDown();
                    e.Handled = true;
                }
                break;
            case Key.Enter:
            case Key.Space:
            case Key.Down when (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt:
                SetDropDownOpen(!IsDropDownOpen);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Takes keyboard focus first, so key handling works after a mouse open; it then toggles the
    /// popup.
    /// </summary>
    private void OnFaceMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsEnabled)
            return;
        Focus();
        SetDropDownOpen(!IsDropDownOpen);
        e.Handled = true;
    }

    /// <summary>
    /// Starts a drag only on a real cell. Mouse capture keeps move and up events coming to the grid
    /// after the pointer leaves it, which lets a release outside the grid commit.
    /// </summary>
    private void OnGridMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsEnabled || !IsDropDownOpen)
            return;
        var (c, r) = HitFromGrid(e.GetPosition(_gridHost));
        if (c <= 0)
            return;
        _dragging = true;
        _gridHost.CaptureMouse();
        SetHover(c, r);
        ShowHoverTip(_status.Text, e.GetPosition(_gridHost));
        e.Handled = true;
    }

    /// <summary>
    /// Tracks hover both while dragging and on plain hover with no button pressed.
    /// </summary>
    private void OnGridMouseMove(object sender, MouseEventArgs e)
    {
        if (!IsDropDownOpen)
            return;
        TrackPointer(e.GetPosition(_gridHost));
    }

    /// <summary>
    /// With no drag in progress, this handles a left release that lands on a cell after a press
    /// that began elsewhere, and commits that cell directly.
    /// </summary>
    private void OnGridMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                var (c, r) = HitFromGrid(e.GetPosition(_gridHost));
                if (c > 0)
                {
                    Commit(c, r);
                    e.Handled = true;
                }
            }
            return;
        }

        // Ending a drag commits the last hovered pair. If nothing was ever hovered, the popup
        // closes and the committed value stays as it was.
        _dragging = false;
        if (_gridHost.IsMouseCaptured)
            _gridHost.ReleaseMouseCapture();

        if (_hoverColumns > 0 && _hoverRows > 0)
            Commit(_hoverColumns, _hoverRows);
        else
            CloseDropDown();
        e.Handled = true;
    }

    /// <summary>Cell under <paramref name="pos"/>, clamped to the drag-preview extent and min edges.</summary>
    private (int Columns, int Rows) HitFromGrid(Point pos)
    {
        // Cell size 20 and gap 1 must stay equal to cellSize and cellGap in RebuildGrid, or
        // hits land on the wrong cell. A result of zero columns means there is no cell under the
        // point.
        var (c, r) = DimensionPick.HitTest(pos.X, pos.Y, _gridColumns, _gridRows, 20d, 1d);
        if (c <= 0)
            return (0, 0);

        // After a hit, each axis is clamped to its range. With MinColumns 3, pointing at column 1
        // reports column 3, so the preview never offers a value below the minimum.
        var (minC, maxC, minR, maxR) = EffectiveRanges();
        c = DimensionPick.Clamp(c, minC, maxC);
        r = DimensionPick.Clamp(r, minR, maxR);
        return (c, r);
    }

    /// <summary>
    /// Used for both plain hover and drag moves.
    /// </summary>
    private void TrackPointer(Point pos)
    {
        var (c, r) = HitFromGrid(pos);
        if (c > 0)
        {
            SetHover(c, r);
            ShowHoverTip(_status.Text, pos);
            return;
        }

        // While dragging outside the grid, keep the last in-grid cell; a pointer outside
        // only moves the chrome. Release outside commits the last hovered cell.
        if (_hoverColumns > 0)
            ShowHoverTip(DimensionPick.Format(_hoverColumns, _hoverRows), pos);
    }

    /// <summary>
    /// If the pair is unchanged, only the preview and tip are refreshed, and no repaint happens. A
    /// new pair updates the status line, may grow the grid, and repaints the cells.
    /// </summary>
    private void SetHover(int columns, int rows)
    {
        var caption = DimensionPick.Format(columns, rows);
        if (_hoverColumns == columns && _hoverRows == rows)
        {
            EnsurePreview(columns, rows);
            ShowHoverTip(caption, _tipAt);
            return;
        }

        _hoverColumns = columns;
        _hoverRows = rows;
        _status.Text = caption;
        EnsurePreview(columns, rows);
        ShowHoverTip(caption, _tipAt);
        PaintCells();
    }

    /// <summary>
    /// The tip always hides. The status line goes back to the committed pair and the cells repaint
    /// only when a hover was active.
    /// </summary>
    private void ClearHover()
    {
        HideHoverTip();
        if (_hoverColumns == 0 && _hoverRows == 0)
            return;

        _hoverColumns = 0;
        _hoverRows = 0;
        _status.Text = DimensionPick.Format(Columns, Rows);
        PaintCells();
    }

    /// <summary>
    /// Shows the themed chrome near <paramref name="gridPos"/> (grid-local DIP). Placed via
    /// a direct screen offset from the popup chrome plus <see cref="HoverTipPadX"/>/<see cref="HoverTipPadY"/>
    /// so the anchor falls just outside the cursor tip.
    /// </summary>
    private void ShowHoverTip(string caption, Point gridPos)
    {
        _hoverTipLabel.Text = caption;
        PlaceHoverTip(gridPos);
        if (!_hoverTip.IsOpen)
            _hoverTip.IsOpen = true;
    }

    /// <summary>
    /// Converts the padded grid point to screen pixels and then to DIPs, so the tip can be placed
    /// at an absolute point. If the grid is not visible or has no presentation source, the tip
    /// falls back to an offset relative to the grid.
    /// </summary>
    private void PlaceHoverTip(Point gridPos)
    {
        _tipAt = gridPos;
        double anchorX = gridPos.X + HoverTipPadX;
        double anchorY = gridPos.Y + HoverTipPadY;
        if (_gridHost.IsVisible)
        {
            var source = PresentationSource.FromVisual(_gridHost);
            var target = source?.CompositionTarget;
            if (target != null)
            {
                try
                {
                    var screen = _gridHost.PointToScreen(new Point(anchorX, anchorY));
                    var dip = target.TransformFromDevice.Transform(screen);
                    // With AbsolutePoint placement, the offsets are screen DIP coordinates, so the
                    // placement target is cleared.
                    _hoverTip.PlacementTarget = null;
                    _hoverTip.Placement = PlacementMode.AbsolutePoint;
                    _hoverTip.HorizontalOffset = dip.X;
                    _hoverTip.VerticalOffset = dip.Y;
                    return;
                }
                catch (InvalidOperationException)
                {
                    // Presentation source went away; fall through to relative anchor.
                }
            }
        }

        _hoverTip.PlacementTarget = _gridHost;
        _hoverTip.Placement = PlacementMode.Relative;
        _hoverTip.HorizontalOffset = anchorX;
        _hoverTip.VerticalOffset = anchorY;
    }

    /// <summary>
    /// The label is emptied as well, so HoverToolTipText reports null once the tip is hidden.
    /// </summary>
    private void HideHoverTip()
    {
        if (_hoverTip.IsOpen)
            _hoverTip.IsOpen = false;
        _hoverTipLabel.Text = "";
    }

    /// <summary>Grow the visible grid so the hover cell sits inside an empty ring.</summary>
    private void EnsurePreview(int hoverColumns, int hoverRows)
    {
        var (minC, maxC, minR, maxR) = EffectiveRanges();
        int cols = DimensionPick.PreviewExtent(hoverColumns, Columns, 5, maxC);
        int rows = DimensionPick.PreviewExtent(hoverRows, Rows, 5, maxR);
        if (cols == _gridColumns && rows == _gridRows && _cells.Count > 0)
            return;
        RebuildGrid(cols, rows);
    }

    /// <summary>
    /// Discards every cell and builds a fresh row-major set, then repaints the cells.
    /// </summary>
    private void RebuildGrid(int columns, int rows)
    {
        _gridColumns = columns;
        _gridRows = rows;
        _gridHost.Children.Clear();
        _cells.Clear();

        const double cellSize = 20d;
        const double cellGap = 1d;
        double cell = cellSize + cellGap;
        // The size covers the cells and the gaps between them but no trailing gap. For example, 5
        // columns give 5*20 + 4*1 = 104 DIPs.
        _gridHost.Width = columns * cellSize + Math.Max(0, columns - 1) * cellGap;
        _gridHost.Height = rows * cellSize + Math.Max(0, rows - 1) * cellGap;

        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < columns; col++)
            {
                var border = new Border
                {
                    Width = cellSize,
                    Height = cellSize,
                    BorderThickness = new Thickness(1),
                    CornerRadius = ControlCornersView.Corners(2),
                    SnapsToDevicePixels = true,
                    IsHitTestVisible = false, // mouse released over the grid; Canvas fires up anyway
                    Tag = (col + 1, row + 1),
                };
                // Each cell sits at index times 21 DIPs, so column index 2 starts at x = 42.
                Canvas.SetLeft(border, col * cell);
                Canvas.SetTop(border, row * cell);
                _cells.Add(border);
                _gridHost.Children.Add(border);
            }
        }

        PaintCells();
    }

    /// <summary>
    /// Pins the popup to an absolute screen point when the face's position is known. Otherwise it
    /// uses Bottom placement with the same 1-DIP gap.
    /// </summary>
    private void PlaceDropDown()
    {
        if (TryPinDropDownBelowFace())
            return;
        _popup.PlacementTarget = _face;
        _popup.Placement = PlacementMode.Bottom;
        _popup.HorizontalOffset = 0;
        _popup.VerticalOffset = 1;
    }

    /// <summary>
    /// Pins the chrome's top-left to the screen DIP origin once known so the grid does not
    /// jump when <see cref="Canvas"/> ring cells grow the popup.
    /// </summary>
    private bool TryPinDropDownBelowFace()
    {
        // The face's bottom-left corner exists only after layout has given it a height.
        if (!_face.IsVisible || _face.RenderSize.Height <= 0)
            return false;
        if (!TryGetScreenDip(_face, new Point(0, _face.RenderSize.Height), out var pos))
            return false;

        PinDropDownOrigin(new Point(pos.X, pos.Y + 1));
        return true;
    }

    /// <summary>
    /// Returns false instead of throwing when the visual is not connected to a presentation source,
    /// which PointToScreen reports with InvalidOperationException.
    /// </summary>
    private static bool TryGetScreenDip(Visual visual, Point localPoint, out Point dipPoint)
    {
        dipPoint = default;
        try
        {
            var screen = visual.PointToScreen(localPoint);
            var source = PresentationSource.FromVisual(visual);
            if (source?.CompositionTarget == null)
                return false;
            dipPoint = source.CompositionTarget.TransformFromDevice.Transform(screen);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    // -- Test introspection (advanced preview path; not app-facing stats) ----------

    internal (int Columns, int Rows) GridExtent => (_gridColumns, _gridRows);
    /// <summary>
    /// Read-only views of internal state, plus hooks that drive hover, tracking and hit testing
    /// without real mouse input.
    /// </summary>
    internal System.Windows.Size GridHostSize => new(_gridHost.Width, _gridHost.Height);
    internal Point? OriginCellCanvasPosition =>
        _cells.Count == 0
            ? null
            : new Point(Canvas.GetLeft(_cells[0]), Canvas.GetTop(_cells[0]));
    internal PlacementMode DropDownPlacement => _popup.Placement;
    internal Point DropDownOffset => new(_popup.HorizontalOffset, _popup.VerticalOffset);
    internal (int Columns, int Rows) HoverExtent => (_hoverColumns, _hoverRows);
    internal string StatusText => _status.Text;
    internal string HoverToolTipText =>
        _hoverTip.IsOpen && _hoverTipLabel.Text.Length > 0 ? _hoverTipLabel.Text : null;
    internal Point HoverTipOffset => new(_hoverTip.HorizontalOffset, _hoverTip.VerticalOffset);
    internal Brush GridHostBackground => _gridHost.Background;

    internal void PreviewHover(int columns, int rows) => SetHover(columns, rows);

    internal void TrackPointerAt(Point pos) => TrackPointer(pos);

    internal (int Columns, int Rows) HitTestAt(Point pos) => HitFromGrid(pos);

    /// <summary>
    /// Also called by TryPinDropDownBelowFace. Clearing PlacementTarget makes the offsets absolute
    /// screen DIPs.
    /// </summary>
    internal void PinDropDownOrigin(Point screenDip)
    {
        _popup.PlacementTarget = null;
        _popup.Placement = PlacementMode.AbsolutePoint;
        _popup.HorizontalOffset = screenDip.X;
        _popup.VerticalOffset = screenDip.Y;
    }

    /// <summary>
    /// A cell is lit when both its column and its row fall within the lit extent, which is the
    /// hover or else the committed pair. With hover 3×2, cells (1..3, 1..2) use the accent brush.
    /// </summary>
    private void PaintCells()
    {
        int hotCols = _hoverColumns > 0 ? _hoverColumns : Columns;
        int hotRows = _hoverRows > 0 ? _hoverRows : Rows;

        foreach (var border in _cells)
        {
            // The cast must match the tuple type stored in Tag by RebuildGrid.
            var (cellColumn, cellRow) = ((int Columns, int Rows))border.Tag;
            bool hot = cellColumn <= hotCols && cellRow <= hotRows;
            border.Background = hot ? _cellHot : _cellIdle;
            border.BorderBrush = _cellEdge;
        }
    }

    /// <summary>
    /// SetCurrentValue changes the value without replacing a binding on IsDropDownOpen. The real
    /// work happens in OnIsDropDownOpenChanged.
    /// </summary>
    private void SetDropDownOpen(bool open)
    {
        if (IsDropDownOpen == open)
            return;

        SetCurrentValue(IsDropDownOpenProperty, open);
    }

    /// <summary>
    /// Opening resets drag and hover, then sizes the grid to the committed pair. It applies chrome
    /// and places the popup before showing it, and hooks outside dismissal. An open request while
    /// disabled is reversed at once.
    /// </summary>
    private void ApplyDropDownState(bool open)
    {
        if (open)
        {
            if (!IsEnabled)
            {
                SetCurrentValue(IsDropDownOpenProperty, false);
                return;
            }

            _dragging = false;
            _hoverColumns = 0;
            _hoverRows = 0;
            HideHoverTip();
            _status.Text = DimensionPick.Format(Columns, Rows);
            EnsurePreview(0, 0);
            ApplyChrome();
            PlaceDropDown();
            _popup.IsOpen = true;
            HookOutsideDismiss();
            return;
        }

        // Closing releases capture and unhooks the window handlers. It then closes the popup under
        // _closing and clears the hover last, which restores the status line and the cell colours.
        _dragging = false;
        if (_gridHost.IsMouseCaptured)
            _gridHost.ReleaseMouseCapture();
        UnhookOutsideDismiss();
        _closing = true;
        try
        {
            if (_popup.IsOpen)
                _popup.IsOpen = false;
        }
        finally
        {
            _closing = false;
        }
        ClearHover();
    }

    /// <summary>
    /// Unhooks first, so reopening never stacks a second set of handlers, even if the control moved
    /// to another window. Without a host window, no outside dismissal is set up.
    /// </summary>
    private void HookOutsideDismiss()
    {
        UnhookOutsideDismiss();
        var window = Window.GetWindow(this);
        if (window == null)
            return;

        _hookWindow = window;
        _outsideMouseDown ??= OnOutsideMouseDown;
        _outsideKeyDown ??= OnOutsideKeyDown;
        // handledEventsToo lets clicks and keys that other elements already handled still close
        // the popup.
        window.AddHandler(UIElement.PreviewMouseDownEvent, _outsideMouseDown, handledEventsToo: true);
        window.AddHandler(UIElement.PreviewKeyDownEvent, _outsideKeyDown, handledEventsToo: true);
        window.Deactivated += OnWindowDeactivated;
    }

    private void UnhookOutsideDismiss()
    {
        if (_hookWindow == null)
            return;

        if (_outsideMouseDown != null)
            _hookWindow.RemoveHandler(UIElement.PreviewMouseDownEvent, _outsideMouseDown);
        if (_outsideKeyDown != null)
            _hookWindow.RemoveHandler(UIElement.PreviewKeyDownEvent, _outsideKeyDown);
        _hookWindow.Deactivated -= OnWindowDeactivated;
        _hookWindow = null;
    }

    /// <summary>
    /// A press on the face or inside the drop chrome is ignored here. Presses on the face are left
    /// to OnFaceMouseDown, which toggles the popup itself.
    /// </summary>
    private void OnOutsideMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsDropDownOpen)
            return;

        var source = e.OriginalSource as DependencyObject;
        if (IsInside(_face, source) || IsInside(_dropChrome, source))
            return;
        CloseDropDown();
    }

    /// <summary>
    /// Catches Escape at window level, because keyboard focus may not be on the picker while the
    /// popup is open.
    /// </summary>
    private void OnOutsideKeyDown(object sender, KeyEventArgs e)
    {
        if (!IsDropDownOpen)
            return;
        if (e.Key == Key.Escape)
        {
            CloseDropDown();
            e.Handled = true;
        }
    }

    private void OnWindowDeactivated(object sender, EventArgs e) => CloseDropDown();

    /// <summary>
    /// Clamps both axes, writes back the range properties and any changed axis, then updates the
    /// caption. DimensionChanged is raised only when the clamped pair differs from the values held
    /// before the call.
    /// </summary>
    private void ApplyDimension(int columns, int rows)
    {
        var (minC, maxC, minR, maxR) = EffectiveRanges();
        columns = DimensionPick.Clamp(columns, minC, maxC);
        rows = DimensionPick.Clamp(rows, minR, maxR);
        // Computed before the writes below, because afterwards Columns and Rows already hold the
        // new values.
        bool changed = Columns != columns || Rows != rows;

        // _syncing makes OnDimensionChanged and OnConstraintChanged return at once for the
        // writes below. Without it each SetCurrentValue would clamp again and raise
        // DimensionChanged a second time.
        _syncing = true;
        try
        {
            CoerceRangeProperties(minC, maxC, minR, maxR);
            if (Columns != columns)
                SetCurrentValue(ColumnsProperty, columns);
            if (Rows != rows)
                SetCurrentValue(RowsProperty, rows);
        }
        finally
        {
            _syncing = false;
        }

        RefreshCaption();
        if (changed)
            DimensionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Normalized [min, max] per axis (inclusive).</summary>
    private (int MinCols, int MaxCols, int MinRows, int MaxRows) EffectiveRanges()
    {
        var (minC, maxC) = DimensionPick.NormalizeRange(MinColumns, MaxColumns);
        var (minR, maxR) = DimensionPick.NormalizeRange(MinRows, MaxRows);
        return (minC, maxC, minR, maxR);
    }

    /// <summary>
    /// Writes only the range properties that differ. Callers set _syncing around this, so the
    /// writes do not re-enter OnConstraintChanged.
    /// </summary>
    private void CoerceRangeProperties(int minC, int maxC, int minR, int maxR)
    {
        if (MinColumns != minC)
            SetCurrentValue(MinColumnsProperty, minC);
        if (MaxColumns != maxC)
            SetCurrentValue(MaxColumnsProperty, maxC);
        if (MinRows != minR)
            SetCurrentValue(MinRowsProperty, minR);
        if (MaxRows != maxR)
            SetCurrentValue(MaxRowsProperty, maxR);
    }

    /// <summary>
    /// Re-applies the current pair through the full clamp and notify path.
    /// </summary>
    private void NormalizeCommitted() => ApplyDimension(Columns, Rows);

    /// <summary>
    /// While the popup is open the status line shows the hover, so only a closed picker copies the
    /// caption into it. The automation name carries the current dimension.
    /// </summary>
    private void RefreshCaption()
    {
        _caption.Text = DimensionPick.Format(Columns, Rows);
        if (!IsDropDownOpen)
            _status.Text = _caption.Text;
        AutomationProperties.SetName(this, "Dimension " + _caption.Text);
    }

    /// <summary>Small down-chevron.</summary>
    private static Path CreateChevron()
    {
        var path = new Path
        {
            Data = Geometry.Parse("M 0,0 L 4,4 L 8,0 Z"),
            Width = 8,
            Height = 5,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true,
        };
        // Freezing the parsed geometry makes it read-only and shareable.
        path.Data.Freeze();
        return path;
    }

    /// <summary>
    /// Walks the visual parent for visuals and the logical parent for anything else, such as text
    /// content elements, until it reaches the ancestor or the root.
    /// </summary>
    private static bool IsInside(DependencyObject ancestor, DependencyObject node)
    {
        while (node != null)
        {
            if (node == ancestor)
                return true;
            node = node is Visual
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    private static void OnDimensionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Guard order matters: _syncing stops re-entry while this handler and ApplyDimension
        // write Columns/Rows back. _ready drops the callbacks raised while the constructor is
        // still running, before NormalizeCommitted runs.
        if (d is not DimensionPicker picker || picker._syncing || !picker._ready)
            return;
        // Only the property that changed has an OldValue; the other axis is still current, so it
        // counts as its own old value.
        int oldCols = e.Property == ColumnsProperty ? (int)e.OldValue : picker.Columns;
        int oldRows = e.Property == RowsProperty ? (int)e.OldValue : picker.Rows;

        // A value outside its range is clamped and written back. For example, with MaxColumns 20,
        // setting Columns from 1 to 25 stores 20 and raises DimensionChanged, because 20 differs
        // from 1.
        var (minC, maxC, minR, maxR) = picker.EffectiveRanges();
        int c = DimensionPick.Clamp(picker.Columns, minC, maxC);
        int r = DimensionPick.Clamp(picker.Rows, minR, maxR);

        picker._syncing = true;
        try
        {
            picker.CoerceRangeProperties(minC, maxC, minR, maxR);
            if (picker.Columns != c)
                picker.SetCurrentValue(ColumnsProperty, c);
            if (picker.Rows != r)
                picker.SetCurrentValue(RowsProperty, r);
        }
        finally
        {
            picker._syncing = false;
        }

        picker.RefreshCaption();
        if (picker.Columns != oldCols || picker.Rows != oldRows)
            picker.DimensionChanged?.Invoke(picker, EventArgs.Empty);
    }

    /// <summary>
    /// Ignored during construction and during the control's own writes.
    /// </summary>
    private static void OnConstraintChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DimensionPicker picker || picker._syncing || !picker._ready)
            return;
        picker.NormalizeCommitted();
        if (picker.IsDropDownOpen)
            picker.EnsurePreview(picker._hoverColumns, picker._hoverRows);
    }

    /// <summary>
    /// Runs even while _syncing is set, because opening and closing the popup never writes Columns
    /// or Rows.
    /// </summary>
    private static void OnIsDropDownOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DimensionPicker picker || !picker._ready)
            return;
        picker.ApplyDropDownState((bool)e.NewValue);
    }
}
