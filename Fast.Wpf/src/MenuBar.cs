/*
 * MenuBar is a UserControl that draws a row of flat header buttons from an ObservableCollection of
 * MenuEntry and opens a PopupMenu flyout under the header that is clicked. Entries come from the
 * Items collection, from the fluent BarBuilder, or from XAML MenuItem and Separator content held
 * in a hidden Menu. When that hidden Menu has any items, ApplyChrome copies them over the entries.
 * ApplyChrome reads palette and zoom through ChromeProviderSupport, styles the border, and then
 * rebuilds every header. While a flyout is open the bar is in menu mode, so moving the pointer
 * onto another header with children switches to that header's flyout.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Fast.Config;

namespace Fast.Wpf;

/// <summary>
/// A horizontal header bar that renders <see cref="MenuEntry"/> items as flat buttons.
/// </summary>
[System.Windows.Markup.ContentProperty(nameof(MenuItems))]
public sealed class MenuBar : UserControl, IFastAttachable<MenuBar>
{
    public static readonly DependencyProperty AllowUiZoomProperty =
        DependencyProperty.Register(nameof(AllowUiZoom), typeof(bool), typeof(MenuBar),
            new PropertyMetadata(true, (d, _) => { if (d is MenuBar bar) bar.ApplyChrome(); }));

    /// <summary>
    /// When this is true the bar drops its background, border and layout zoom, and RebuildHeaders
    /// scales the font size instead.
    /// </summary>
    public static readonly DependencyProperty IsTitleBarEmbeddedProperty =
        DependencyProperty.Register(nameof(IsTitleBarEmbedded), typeof(bool), typeof(MenuBar),
            new PropertyMetadata(false, (d, _) => { if (d is MenuBar bar) bar.ApplyChrome(); }));

    private readonly ThemePalette _palette = new();
    private readonly ScaleTransform _zoomTransform = new(1.0, 1.0);
    private readonly Border _chrome;
    private readonly StackPanel _itemsHost;
    /// <summary>
    /// This Menu only holds XAML content. It is collapsed and not hit-testable, so it is never
    /// shown, and SyncFromXamlMenus reads its Items.
    /// </summary>
    private readonly Menu _xamlMenu;
    private readonly ChromeProviderSupport _hooks;
    private readonly ObservableCollection<MenuEntry> _entries = new();

    /// <summary>
    /// These fields track the one flyout that is open and its highlighted header. CloseOpenMenu and
    /// the flyout's Closed handler both clear them.
    /// </summary>
    private PopupMenu? _openMenu;
    private Border? _openHeader;
    /// <summary>
    /// This stays true while the user moves between headers, so hovering another header opens its
    /// flyout without a click.
    /// </summary>
    private bool _menuMode;
    /// <summary>
    /// This is true while SyncFromXamlMenus rewrites _entries, so the CollectionChanged handler
    /// does not rebuild the headers on every Clear and Add.
    /// </summary>
    private bool _syncingXaml;

    public MenuBar()
    {
        Focusable = false;
        // Zoom is applied as a LayoutTransform, so the scaled size is what the bar measures and
        // arranges at.
        LayoutTransform = _zoomTransform;
        HorizontalAlignment = HorizontalAlignment.Stretch;

        _chrome = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
        _itemsHost = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _chrome.Child = _itemsHost;

        _xamlMenu = new Menu { Visibility = Visibility.Collapsed, IsHitTestVisible = false };

        // The collapsed menu shares the grid with the visible chrome and takes no space.
        var surface = new Grid();
        surface.Children.Add(_xamlMenu);
        surface.Children.Add(_chrome);
        Content = surface;

        // ApplyChrome is passed to the hooks as a callback.
        _hooks = new ChromeProviderSupport(Dispatcher, ApplyChrome);
        _entries.CollectionChanged += OnEntriesChanged;

        Loaded += (_, _) => { _hooks.Attach(); ApplyChrome(); };
        // Unloading also closes any open flyout, so a popup cannot stay up for a bar that has left
        // the tree.
        Unloaded += (_, _) => { _hooks.Detach(); CloseOpenMenu(); };

        ApplyChrome();
    }

    private void OnEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // The sync is followed by the rebuild in ApplyChrome, so one rebuild covers the whole
        // batch.
        if (_syncingXaml) return;
        RebuildHeaders();
    }

    public bool AllowUiZoom
    {
        get => (bool)GetValue(AllowUiZoomProperty);
        set => SetValue(AllowUiZoomProperty, value);
    }

    public bool IsTitleBarEmbedded
    {
        get => (bool)GetValue(IsTitleBarEmbeddedProperty);
        set => SetValue(IsTitleBarEmbeddedProperty, value);
    }

    /// <summary>Top-level headers in order.</summary>
    public ObservableCollection<MenuEntry> Items => _entries;

    /// <summary>XAML content: <see cref="MenuItem"/> and <see cref="Separator"/> items.</summary>
    public ItemCollection MenuItems => _xamlMenu.Items;

    public MenuBar Attach(FastServices services)
    {
        ArgumentNullException.ThrowIfNull(services, nameof(services));
        // Storing the services and then reapplying makes their palette, zoom and languages take
        // effect at once. The method returns this so calls can be chained.
        _hooks.Set(services);
        ApplyChrome();
        return this;
    }

    public MenuBar Build(Action<BarBuilder> configure)
    {
        ArgumentNullException.ThrowIfNull(configure, nameof(configure));
        // Each header the builder adds already raises CollectionChanged and rebuilds. The explicit
        // rebuild also covers a configure action that adds nothing.
        configure(new BarBuilder(this));
        RebuildHeaders();
        ApplyChrome();
        return this;
    }

    /// <summary>Apply theme, zoom, and rebuild headers from the current data source.</summary>
    public void ApplyChrome()
    {
        // ApplyPalette fills _palette and returns the zoom factor. The factor is only used for the
        // layout transform when the bar is not embedded.
        var zoom = _hooks.ApplyPalette(_palette, AllowUiZoom);

        SyncFromXamlMenus();

        if (IsTitleBarEmbedded)
        {
            _chrome.Background = Brushes.Transparent;
            _chrome.BorderThickness = new Thickness(0);
            _chrome.BorderBrush = Brushes.Transparent;
            // Layout scale stays at 1 here because RebuildHeaders enlarges the font instead, which
            // keeps the title-bar height as it is.
            _zoomTransform.ScaleX = 1.0;
            _zoomTransform.ScaleY = 1.0;
        }
        else
        {
            _chrome.Background = _palette.Brush(nameof(ThemePalette.HeaderBackground));
            _chrome.BorderThickness = new Thickness(0, 0, 0, 1);
            _chrome.BorderBrush = _palette.Brush(nameof(ThemePalette.BorderColor));
            _zoomTransform.ScaleX = zoom;
            _zoomTransform.ScaleY = zoom;
        }

        RebuildHeaders();
    }

    private void SyncFromXamlMenus()
    {
        // With no XAML items, _entries is left alone, so entries added in code survive. Otherwise
        // they are replaced on every ApplyChrome.
        if (_xamlMenu.Items.Count == 0) return;

        _syncingXaml = true;
        try
        {
            _entries.Clear();
            foreach (var obj in _xamlMenu.Items)
            {
                if (obj is Separator)
                {
                    _entries.Add(MenuEntry.Separator());
                    continue;
                }
                // A MenuItem that MenuConverter.FromMenuItem turns into null is dropped, and
                // objects that are neither MenuItem nor Separator are skipped.
                if (obj is MenuItem xm && MenuConverter.FromMenuItem(xm) is { } entry)
                    _entries.Add(entry);
            }
        }
        finally
        {
            _syncingXaml = false;
        }
    }

    private void RebuildHeaders()
    {
        _itemsHost.Children.Clear();

        var fgB = _palette.Brush(nameof(ThemePalette.Foreground));
        var hoverB = _palette.Brush(nameof(ThemePalette.HoverOverlay));
        var selB = _palette.Brush(nameof(ThemePalette.SelectionColor));
        var selFgB = ChromeSystemColors.ContrastOf(_palette, nameof(ThemePalette.SelectionColor));
        // Embedded headers scale text by the snapped zoom, with a floor of 11. For example, a
        // FontSize of 12 with a snapped zoom of 0.8 gives 9.6, which is raised to 11. Non-embedded
        // headers keep the palette size because the layout transform already scales them.
        var fontSize = IsTitleBarEmbedded
            ? Math.Max(11, _palette.FontSize * (AllowUiZoom ? UiZoom.Snap(_hooks.Zoom.Value) : 1.0))
            : _palette.FontSize;
        var padX = IsTitleBarEmbedded ? 8.0 : 10.0;

        for (var i = 0; i < _entries.Count; i++)
        {
            var item = _entries[i];
            if (item.Kind == MenuEntryKind.Separator)
            {
                // A separator is drawn as a 1-DIP vertical rule with half-transparent border
                // color.
                _itemsHost.Children.Add(new Border
                {
                    Width = 1,
                    Margin = new Thickness(4, 6, 4, 6),
                    Background = _palette.Brush(nameof(ThemePalette.BorderColor)),
                    Opacity = 0.55
                });
                continue;
            }

            _itemsHost.Children.Add(CreateHeaderButton(item, fgB, hoverB, selB, selFgB, fontSize, padX));
        }
    }

    private Border CreateHeaderButton(MenuEntry item, Brush fg, Brush hover, Brush sel, Brush selFg, double font, double padX)
    {
        var chrome = new Border
        {
            CornerRadius = ControlCornersView.Corners(4),
            Background = Brushes.Transparent,
            Padding = new Thickness(padX, IsTitleBarEmbedded ? 2 : 4, padX, IsTitleBarEmbedded ? 2 : 4),
            Margin = new Thickness(1, 0, 1, 0),
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            Tag = item
        };

        var label = new TextBlock
        {
            Text = item.ResolveText(_hooks.Languages),
            Foreground = fg,
            FontSize = font,
            FontWeight = item.IsBold ? FontWeights.SemiBold : FontWeights.Normal,
            VerticalAlignment = VerticalAlignment.Center
        };

        if (!string.IsNullOrEmpty(item.Glyph))
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new TextBlock
            {
                Text = item.Glyph,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = font,
                Foreground = fg,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            row.Children.Add(label);
            chrome.Child = row;
        }
        else
        {
            chrome.Child = label;
        }

        chrome.MouseEnter += (_, _) =>
        {
            // In menu mode, only a header with children switches the flyout, and a childless
            // header is left alone until clicked. The hover background is shown only outside menu
            // mode.
            if (_menuMode && _openHeader != chrome && item.Items.Count > 0)
            {
                OpenFlyout(item, chrome);
            }
            else if (!_menuMode)
            {
                chrome.Background = hover;
            }
        };

        chrome.MouseLeave += (_, _) =>
        {
            // The header of the open flyout keeps its selection background when the pointer leaves
            // it.
            if (_openHeader != chrome)
                chrome.Background = Brushes.Transparent;
        };

        chrome.MouseLeftButtonUp += (_, e) =>
        {
            // Clicking the header whose flyout is open closes it, so a second click toggles it.
            e.Handled = true;
            if (_openHeader == chrome && _openMenu?.IsOpen == true)
            {
                CloseOpenMenu();
                return;
            }

            OpenFlyout(item, chrome);
        };

        return chrome;
    }

    private void OpenFlyout(MenuEntry item, Border header)
    {
        // keepMode keeps menu mode on, so switching from one header to the next does not leave it.
        CloseOpenMenu(keepMode: true);

        // A header without children acts as a command: its Click runs only if it is enabled, and
        // menu mode ends because no flyout opens.
        if (item.Items.Count == 0)
        {
            if (item.IsEnabled)
                item.Click?.Invoke();
            _menuMode = false;
            return;
        }

        var menu = new PopupMenu { AllowUiZoom = AllowUiZoom };
        foreach (var child in item.Items)
            menu.Items.Add(child);

        menu.Closed += (_, _) =>
        {
            // The handler acts only if this popup is still the current one. CloseOpenMenu clears
            // _openMenu before closing, so a popup closed that way skips this block.
            if (_openMenu == menu)
            {
                _openMenu = null;
                if (_openHeader is not null)
                {
                    _openHeader.Background = Brushes.Transparent;
                    ResetHeaderForeground(_openHeader);
                    _openHeader = null;
                }

                // Menu mode is cleared at Background priority, after any pending input. If a click
                // or hover opens another flyout first, _openMenu is set again and menu mode stays
                // on.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    if (_openMenu is null)
                        _menuMode = false;
                }));
            }
        };

        var selB = _palette.Brush(nameof(ThemePalette.SelectionColor));
        header.Background = selB;
        // The highlight and contrast foreground are set before Show, and the tracking fields are
        // filled before the popup opens.
        SetHeaderForeground(header, ChromeSystemColors.ContrastOf(_palette, nameof(ThemePalette.SelectionColor)));
        _openHeader = header;
        _openMenu = menu;
        _menuMode = true;
        menu.Show(header);
    }

    /// <summary>
    /// This handles both layouts CreateHeaderButton builds: a bare label, or a row that also
    /// recolors the glyph.
    /// </summary>
    private static void SetHeaderForeground(Border header, Brush brush)
    {
        if (header.Child is TextBlock tb)
        {
            tb.Foreground = brush;
            return;
        }

        if (header.Child is Panel sp)
        {
            foreach (var child in sp.Children)
            {
                if (child is TextBlock t)
                    t.Foreground = brush;
            }
        }
    }

    private void ResetHeaderForeground(Border header)
    {
        var fgB = _palette.Brush(nameof(ThemePalette.Foreground));
        SetHeaderForeground(header, fgB);
    }

    private void CloseOpenMenu(bool keepMode = false)
    {
        // The field is cleared before Close so the Closed handler sees another menu and does not
        // schedule its own mode reset.
        var menu = _openMenu;
        _openMenu = null;
        if (_openHeader is not null)
        {
            _openHeader.Background = Brushes.Transparent;
            ResetHeaderForeground(_openHeader);
            _openHeader = null;
        }

        menu?.Close();
        if (!keepMode)
            _menuMode = false;
    }

    /// <summary>Fluent builder for top-level headers.</summary>
    public sealed class BarBuilder
    {
        private readonly MenuBar _bar;

        internal BarBuilder(MenuBar bar) => _bar = bar;

        public MenuEntry AddHeader(string text, Action<PopupMenu.Builder> configure, string? textKey = null, bool isBold = false)
        {
            // The children are built into a temporary PopupMenu, and its Items are then copied
            // onto the header. Adding the header to _entries triggers a header rebuild.
            var header = new MenuEntry { Text = text, TextKey = textKey, IsBold = isBold };
            var tempMenu = new PopupMenu();
            var sub = new PopupMenu.Builder(tempMenu);
            configure(sub);
            foreach (var e in tempMenu.Items)
                header.Items.Add(e);

            _bar._entries.Add(header);
            return header;
        }

        /// <summary>
        /// A separator entry draws as a divider rule and has no flyout.
        /// </summary>
        public void AddSeparator() => _bar._entries.Add(MenuEntry.Separator());
    }
}
