/*
 * Two themed controls. The GridSplitter subclass draws itself from a code-built template: a
 * transparent border holding a centred highlight border. It sizes its grab area from a zoom-scaled
 * seam and padding, and colours the highlight with the palette's selection brush only while
 * hovered or dragged. The ListBox wraps a framework ListBox in a rounded Border and forwards its
 * list, selection and scroll members to it. On each OnApplyChrome pass it re-themes both parts,
 * then restores the selection and keyboard focus while hiding the selection events that restyling
 * raises.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Fast.Wpf;

/// <summary>
/// The PART_Highlight border is the only visible part; the rest of the cell is transparent grab
/// area. Direction or alignment changes resize the splitter, and hover or drag changes recolour the
/// highlight.
/// </summary>
[TemplatePart(Name = HighlightPart, Type = typeof(Border))]
public class GridSplitter : System.Windows.Controls.GridSplitter, Config.IFastAttachable<GridSplitter>
{
    private const string HighlightPart = "PART_Highlight";

    /// <summary>
    /// Sizes at zoom 1, scaled by ApplyMetrics; at zoom 1 the cell is 1 + 4 * 2 = 9 units across
    /// and the highlight is 3.
    /// </summary>
    public const double BaseSeamThickness = 1;
    public const double BaseHitPad = 4;
    public const double BaseHighlightThickness = 3;

    private readonly ChromeProviderSupport _hooks;
    private Border? _highlight;
    /// <summary>
    /// Filled by _hooks.ApplyPalette on every chrome pass and read by ApplyHighlight for the
    /// selection brush.
    /// </summary>
    private readonly ThemePalette _palette = new();

    public GridSplitter()
    {
        // Built before any property below is set, with ApplyChrome as its callback, so metric work
        // started from OnPropertyChanged finds the hooks already present.
        _hooks = new ChromeProviderSupport(Dispatcher, ApplyChrome);

        // Keeps the theme's default style from replacing the code-built Template assigned below.
        OverridesDefaultStyle = true;
        ShowsPreview = false;
        Focusable = false;
        IsTabStop = false;
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
        Background = Brushes.Transparent;
        Padding = new Thickness(0);
        BorderThickness = new Thickness(0);

        MinWidth = 0;
        MinHeight = 0;

        HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        // Columns with the SizeWE cursor is the starting vertical seam; ApplyMetrics switches both
        // when rows are split.
        ResizeBehavior = System.Windows.Controls.GridResizeBehavior.PreviousAndNext;
        ResizeDirection = System.Windows.Controls.GridResizeDirection.Columns;
        Cursor = System.Windows.Input.Cursors.SizeWE;

        Template = SeamTemplate();

        // Attaching on Loaded and detaching on Unloaded keeps the hooks active only while the
        // splitter is in a loaded tree, and a reload re-themes with current values.
        Loaded += (_, _) =>
        {
            _hooks.Attach();
            ApplyChrome();
        };
        Unloaded += (_, _) => _hooks.Detach();

        // The template is not applied yet, so _highlight is null and only metrics take effect
        // here; OnApplyTemplate colours the highlight later.
        ApplyChrome();
    }

    /// <summary>
    /// Hands the services to _hooks and re-themes at once, returning this for chaining; a null
    /// argument throws ArgumentNullException.
    /// </summary>
    public GridSplitter Attach(Config.FastServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        _hooks.Set(services);
        ApplyChrome();
        return this;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // The `as` cast leaves _highlight null when a template lacks a Border with this name; the
        // highlight steps in ApplyMetrics and ApplyHighlight are then skipped.
        _highlight = GetTemplateChild(HighlightPart) as Border;
        ApplyMetrics();
        ApplyHighlight();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // ApplyMetrics itself sets an alignment, which re-enters here; the second pass finds the
        // same orientation and writes the same values, so no further change fires.
        if (e.Property == System.Windows.Controls.GridSplitter.ResizeDirectionProperty ||
            e.Property == FrameworkElement.HorizontalAlignmentProperty ||
            e.Property == FrameworkElement.VerticalAlignmentProperty)
            ApplyMetrics();
        if (e.Property == System.Windows.UIElement.IsMouseOverProperty ||
            e.Property == System.Windows.Controls.Primitives.Thumb.IsDraggingProperty)
            ApplyHighlight();
    }

    private void ApplyChrome()
    {
        // The palette is refreshed first so the metrics and ApplyHighlight read new values, and
        // Background is forced back to transparent afterwards.
        _hooks.ApplyPalette(_palette, true);
        Background = Brushes.Transparent;
        ApplyMetrics();
        ApplyHighlight();
    }

    private void ApplyHighlight()
    {
        if (_highlight is null) return;
        // IsDragging keeps the highlight lit even when the pointer leaves the cell during a drag.
        bool active = IsMouseOver || IsDragging;
        _highlight.Background = active ? _palette.Brush("SelectionColor") : Brushes.Transparent;
    }

    private void ApplyMetrics()
    {
        // Reset on every pass because the cell size below assumes there is no padding, border or
        // minimum size.
        Padding = new Thickness(0);
        BorderThickness = new Thickness(0);
        MinWidth = 0;
        MinHeight = 0;

        // ApplyMetrics can run from OnPropertyChanged before the constructor assigns _hooks, so
        // the null check falls back to ChromeProviders.Zoom.
        double zoom = UiZoom.Snap((_hooks?.Zoom ?? ChromeProviders.Zoom).Value);
        // Rounding is away from zero. If the snapped zoom is 1.5, the seam is 2, the pad is 6 and
        // the highlight is round(4.5) = 5, giving a cell of 2 + 6 * 2 = 14. The highlight is never
        // thinner than the seam.
        double seamThickness = Math.Max(1, Math.Round(BaseSeamThickness * zoom, MidpointRounding.AwayFromZero));
        double hitPad = Math.Max(0, Math.Round(BaseHitPad * zoom, MidpointRounding.AwayFromZero));
        double highlightThickness = Math.Max(seamThickness, Math.Round(BaseHighlightThickness * zoom, MidpointRounding.AwayFromZero));
        double cell = seamThickness + hitPad * 2;
        // Rows always means a horizontal seam and Columns always vertical. Any other direction is
        // horizontal only when VerticalAlignment is Top or Bottom.
        bool horizontal = ResizeDirection == System.Windows.Controls.GridResizeDirection.Rows ||
            (ResizeDirection != System.Windows.Controls.GridResizeDirection.Columns &&
             VerticalAlignment is System.Windows.VerticalAlignment.Top or System.Windows.VerticalAlignment.Bottom);

        if (horizontal)
        {
            Height = cell;
            MaxHeight = cell;
            Margin = new Thickness(0, -5, 0, 0);
            // Width limits are cleared so a row splitter stretches across the grid; the column
            // branch mirrors this with the height properties.
            ClearValue(FrameworkElement.WidthProperty);
            ClearValue(FrameworkElement.MaxWidthProperty);
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            Cursor = System.Windows.Input.Cursors.SizeNS;

            if (_highlight is not null)
            {
                _highlight.Height = highlightThickness;
                _highlight.MaxHeight = highlightThickness;
                _highlight.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                _highlight.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                _highlight.ClearValue(FrameworkElement.WidthProperty);
                _highlight.ClearValue(FrameworkElement.MaxWidthProperty);
            }
        }
        else
        {
            Width = cell;
            MaxWidth = cell;
            Margin = new Thickness(-5, 0, 0, 0);
            ClearValue(FrameworkElement.HeightProperty);
            ClearValue(FrameworkElement.MaxHeightProperty);
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            Cursor = System.Windows.Input.Cursors.SizeWE;

            if (_highlight is not null)
            {
                _highlight.Width = highlightThickness;
                _highlight.MaxWidth = highlightThickness;
                _highlight.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                _highlight.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
                _highlight.ClearValue(FrameworkElement.HeightProperty);
                _highlight.ClearValue(FrameworkElement.MaxHeightProperty);
            }
        }
    }

    /// <summary>
    /// The root border fills the cell. The named inner border is the highlight, whose thickness
    /// across the seam ApplyMetrics sets.
    /// </summary>
    private static System.Windows.Controls.ControlTemplate SeamTemplate()
    {
        var root = new FrameworkElementFactory(typeof(Border));
        root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        root.SetValue(FrameworkElement.MarginProperty, new Thickness(0));
        root.SetValue(Border.PaddingProperty, new Thickness(0));
        root.SetValue(Border.BorderThicknessProperty, new Thickness(0));
        root.SetValue(System.Windows.UIElement.SnapsToDevicePixelsProperty, true);

        var highlight = new FrameworkElementFactory(typeof(Border));
        highlight.Name = HighlightPart;
        highlight.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        highlight.SetValue(System.Windows.UIElement.SnapsToDevicePixelsProperty, true);
        root.AppendChild(highlight);

        return new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.GridSplitter))
        {
            VisualTree = root
        };
    }
}

/// <summary>
/// The outer control is the tab stop and hands focus inward, while the inner list handles arrow
/// keys and selection.
/// </summary>
public sealed class ListBox : ChromeControl
{
    private readonly System.Windows.Controls.Border _chrome;
    private readonly System.Windows.Controls.ListBox _inner;
    /// <summary>
    /// A non-null value means the caller chose it, and OnApplyChrome leaves the chrome background
    /// alone; setting null returns it to the palette on the next pass.
    /// </summary>
    private Brush? _backgroundOverride;
    private Style? _itemStyleOverride;
    /// <summary>
    /// True only inside the try block of OnApplyChrome.
    /// </summary>
    private bool _suppressSelection;

    public ListBox()
    {
        _chrome = new System.Windows.Controls.Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = ControlCornersView.Corners(3),
            SnapsToDevicePixels = true
        };

        _inner = new System.Windows.Controls.ListBox
        {
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2)
        };

        Focusable = true;
        IsTabStop = true;
        _inner.Focusable = true;
        // The inner list is not a tab stop, and Once navigation lets a single Tab enter or leave
        // the items instead of stepping through each one.
        _inner.IsTabStop = false;
        KeyboardNavigation.SetTabNavigation(_inner, KeyboardNavigationMode.Once);
        _inner.SelectionChanged += OnInnerSelectionChanged;
        _chrome.Child = _inner;
        Content = _chrome;

        ApplyChrome();
        ApplyDisabledLook();
    }

    public System.Collections.IEnumerable? ItemsSource { get => _inner.ItemsSource; set => _inner.ItemsSource = value; }

    // Item texte: DisplayMemberPath et Items viennent direct de la ListBox wrapped.
    public string? DisplayMemberPath { get => _inner.DisplayMemberPath; set => _inner.DisplayMemberPath = value; }
    public System.Windows.Controls.ItemCollection Items => _inner.Items;

    public object? SelectedItem { get => _inner.SelectedItem; set => _inner.SelectedItem = value; }
    public int SelectedIndex { get => _inner.SelectedIndex; set => _inner.SelectedIndex = value; }
    public System.Collections.IList SelectedItems => _inner.SelectedItems;

    public System.Windows.Thickness BorderThickness
    {
        get => _chrome.BorderThickness;
        set => _chrome.BorderThickness = value;
    }

    public System.Windows.Media.Brush? Background
    {
        get => _chrome.Background;
        set
        {
            _chrome.Background = value;
            // The same override also feeds the inner list's background in OnApplyChrome.
            _backgroundOverride = value;
        }
    }

    public Style? ItemContainerStyle
    {
        get => _inner.ItemContainerStyle;
        set
        {
            // A null value lets the next chrome pass install the generated item style again.
            _itemStyleOverride = value;
            _inner.ItemContainerStyle = value;
        }
    }

    public DataTemplate? ItemTemplate { get => _inner.ItemTemplate; set => _inner.ItemTemplate = value; }

    public System.Windows.Controls.SelectionMode SelectionMode
    {
        get => _inner.SelectionMode;
        set => _inner.SelectionMode = value;
    }

    public System.Windows.Controls.ScrollBarVisibility VerticalScrollBarVisibility
    {
        get => System.Windows.Controls.ScrollViewer.GetVerticalScrollBarVisibility(_inner);
        set => System.Windows.Controls.ScrollViewer.SetVerticalScrollBarVisibility(_inner, value);
    }

    public System.Windows.Controls.ScrollBarVisibility HorizontalScrollBarVisibility
    {
        get => System.Windows.Controls.ScrollViewer.GetHorizontalScrollBarVisibility(_inner);
        set => System.Windows.Controls.ScrollViewer.SetHorizontalScrollBarVisibility(_inner, value);
    }

    /// <summary>
    /// Hides the base event; only selections made outside OnApplyChrome are raised, and the sender
    /// is this wrapper.
    /// </summary>
    public new event System.Windows.Controls.SelectionChangedEventHandler? SelectionChanged;

    public ListBox Attach(Config.FastServices services)
    {
        base.Attach(services);
        return this;
    }

    protected override void OnApplyChrome()
    {
        Brush background = _backgroundOverride ?? Palette.Brush("Background");
        SolidColorBrush foreground = Palette.Brush("Foreground");
        SolidColorBrush borderBrush = Palette.Brush("BorderColor");
        SolidColorBrush selectionBrush = Palette.Brush("SelectionColor");
        Brush selectionFg = ChromeSystemColors.ContrastOf(Palette, "SelectionColor");

        // Selection and focus are captured before restyling so they can be restored after the item
        // style and resources are replaced.
        object? selectedItem = _inner.SelectedItem;
        int savedIndex = _inner.SelectedIndex;
        bool keepFocus = IsKeyboardFocusWithin;
        _suppressSelection = true;
        try
        {
            if (_backgroundOverride is null)
                _chrome.Background = background;

            _chrome.BorderBrush = borderBrush;
            _inner.Background = background;
            _inner.Foreground = foreground;
            _inner.FontSize = Palette.FontSize;
            _chrome.CornerRadius = ControlCornersView.Corners(3);

            // Resources on the inner list give its items and scroll parts the palette colours.
            ChromeSystemColors.ApplyWindowChrome(_inner.Resources, background, foreground, borderBrush, selectionBrush, selectionFg);
            if (_itemStyleOverride is null)
                _inner.ItemContainerStyle = ChromeSystemColors.CreateListBoxItemStyle(background, foreground, selectionBrush, selectionFg);

            // The item is preferred and is also scrolled into view. The index is used only when
            // the selected item is itself null, as with a null entry in Items.
            if (selectedItem is not null)
            {
                _inner.SelectedItem = selectedItem;
                _inner.ScrollIntoView(selectedItem);
            }
            else if (savedIndex >= 0)
            {
                _inner.SelectedIndex = savedIndex;
            }
        }
        finally
        {
            // The flag is cleared even if restyling throws; otherwise SelectionChanged would stay
            // silent from then on.
            _suppressSelection = false;
        }

        // Input priority runs after queued Loaded and Render work, so item containers exist when
        // focus is moved back.
        if (keepFocus)
            Dispatcher.BeginInvoke(() =>
            {
                // Le focus clavier peut avoir bougé entre-temps.
                if (!IsKeyboardFocusWithin)
                    return;

                // With no selection or no realized container, focus falls back to the list itself.
                if (_inner.ItemContainerGenerator.ContainerFromItem(_inner.SelectedItem) is System.Windows.Controls.ListBoxItem item)
                    item.Focus();
                else
                    _inner.Focus();
            }, DispatcherPriority.Input);
    }

    protected override void ApplyDisabledLook()
        => DimWhenDisabled(0.45, System.Windows.Input.Cursors.Arrow);

    protected override void OnGotKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        // GotKeyboardFocus also bubbles up from the inner parts, so focus is forwarded only when
        // it lands on the wrapper itself.
        if (ReferenceEquals(e.NewFocus, this))
            _inner.Focus();
    }

    private void OnInnerSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressSelection)
            return;

        // The event arguments are passed through unchanged, so their Source is still the inner
        // list.
        SelectionChanged?.Invoke(this, e);
    }
}
