/*
 * Builds a themed WPF status bar inside a user control. Panes, controls, springs and separators
 * are added to an inner StatusBar, and every change ends with ApplyChrome restyling all items. A
 * name-keyed dictionary tracks text panes so SetText and SetToolTip can reach them, and
 * ApplyChrome also registers any named TextBlock it finds among the items. Palette and zoom scale
 * come from a ChromeProviderSupport helper, which is attached on Loaded, detached on Unloaded and
 * given services through Attach. Window-title mirroring puts a title pane and divider at the front
 * and follows the window's Title property until UnbindWindowTitle removes both.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

using Fast.Config;

namespace Fast.Wpf;

/// <summary>
/// A themed status bar: it can carry a window's title, exposes named status
/// panes (optionally right-aligned or stretching), and zooms its text together
/// with the rest of the UI. Attach it to services to receive palette pushes too.
/// It styles itself regardless.
/// </summary>
[System.Windows.Markup.ContentProperty(nameof(Items))]
public sealed class StatusBarStrip : UserControl, IFastAttachable<StatusBarStrip>
{
    /// <summary>
    /// Defaults to true. No change callback is registered, so a new value only takes effect at the
    /// next ApplyChrome call.
    /// </summary>
    public static readonly DependencyProperty AllowUiZoomProperty =
        DependencyProperty.Register(nameof(AllowUiZoom), typeof(bool), typeof(StatusBarStrip),
            new PropertyMetadata(true));

    /// <summary>
    /// Built with this control's Dispatcher and ApplyChrome as its callback, and supplies the
    /// palette values and zoom scale that ApplyChrome uses.
    /// </summary>
    private readonly ChromeProviderSupport _hooks;
    /// <summary>
    /// These three title-binding fields are set together by BindWindowTitle and HookTitle and
    /// cleared together by UnbindWindowTitle, which only removes the handler when all three are
    /// non-null.
    /// </summary>
    private Window? _titleBoundWindow;
    private DependencyPropertyDescriptor? _titleDescriptor;
    private EventHandler? _titleChangedHandler;
    private readonly ThemePalette _palette = new();
    /// <summary>
    /// Used as the LayoutTransform, so scaling it changes the space the bar takes in layout, not
    /// just how it renders; it starts at 1, which means no zoom.
    /// </summary>
    private readonly ScaleTransform _zoomTransform = new(1, 1);
    private readonly StatusBar _bar = new();
    /// <summary>
    /// Keys are compared ordinally, so "Status" and "status" are separate panes.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _panes =
        new(StringComparer.Ordinal);

    public StatusBarStrip()
    {
        Focusable = false;
        LayoutTransform = _zoomTransform;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        Content = _bar;
        // The helper has to exist before the first ApplyChrome call, because ApplyChrome reads the
        // palette and scale through it.
        _hooks = new ChromeProviderSupport(Dispatcher, ApplyChrome);
        // Each load reattaches and repaints; unloading detaches, so palette pushes only arrive
        // while the control is in a loaded tree.
        Loaded += (_, _) => { _hooks.Attach(); ApplyChrome(); };
        Unloaded += (_, _) => _hooks.Detach();
        // Paints once here so the bar is styled even before it loads or gets services.
        ApplyChrome();
    }

    /// <summary>Whether the UI zoom scale also applies to this status bar.</summary>
    public bool AllowUiZoom
    {
        get => (bool)GetValue(AllowUiZoomProperty);
        set => SetValue(AllowUiZoomProperty, value);
    }

    /// <summary>The status bar's items, in document order.</summary>
    public ItemCollection Items => _bar.Items;

    /// <summary>The underlying WPF <see cref="System.Windows.Controls.Primitives.StatusBar"/> control.</summary>
    public StatusBar StatusBar => _bar;

    /// <summary>Receives the bound services' palette pushes as well as repainting.</summary>
    public StatusBarStrip Attach(FastServices services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Passes the services to the helper and repaints at once with their palette; returning
        // this lets calls chain.
        _hooks.Set(services);
        ApplyChrome();
        return this;
    }

    /// <summary>
    /// Adds a named text pane (<c>stretch</c> stretches its content,
    /// <c>alignRight</c> right-aligns it). The <paramref name="name"/> doubles
    /// as the pane's WPF element name.
    /// </summary>
    public TextBlock AddPane(string name, string initialText = "", bool stretch = false, bool alignRight = false,
        string? toolTip = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        TextBlock text = new()
        {
            Name = name,
            Text = initialText,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = toolTip
        };
        // The Dock attached property tells the StatusBar's DockPanel layout which edge the item
        // packs against.
        StatusBarItem item = new() { Content = text, Padding = new Thickness(6, 0, 6, 0),
            VerticalContentAlignment = VerticalAlignment.Center };
        if (alignRight)
        {
            item.HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(item, Dock.Right);
        }
        else
        {
            DockPanel.SetDock(item, Dock.Left);
        }
        if (stretch)
        {
            item.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        }
        _bar.Items.Add(item);
        // The indexer overwrites, so reusing a name points SetText at the newer TextBlock while
        // the older one stays in the bar.
        _panes[name] = text;
        // Repaints every item so the new pane gets the current colors and font size.
        ApplyChrome();
        return text;
    }

    /// <summary>Adds an arbitrary control inside its own status bar pane.</summary>
    public T AddControl<T>(T content, bool alignRight = false, Thickness? padding = null)
        where T : UIElement
    {
        ArgumentNullException.ThrowIfNull(content);
        // The item is not tracked by name unless the content is a TextBlock with a Name, which
        // ApplyChrome then registers.
        StatusBarItem item = new()
        {
            Content = content, Padding = padding ?? new Thickness(6, 0, 6, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        if (alignRight)
        {
            item.HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(item, Dock.Right);
        }
        else
        {
            DockPanel.SetDock(item, Dock.Left);
        }
        _bar.Items.Add(item);
        ApplyChrome();
        return content;
    }

    /// <summary>Adds a stretching pane that works as an elastic spacer.</summary>
    public void AddSpring()
    {
        // Width NaN means automatic sizing. The "spring" tag lets ApplyChrome recognise the item
        // and keep the inner Border transparent, and MinWidth 8 keeps a gap of at least 8.
        StatusBarItem spring = new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Width = double.NaN,
            Content = new Border { Background = Brushes.Transparent, MinWidth = 8 },
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            Tag = "spring"
        };
        _bar.Items.Add(spring);
        ApplyChrome();
    }

    /// <summary>Adds a thin vertical divider, themed and covered by zoom.</summary>
    public void AddSeparator(bool alignRight = false)
    {
        // A 1-wide item with a 1-thick right border draws a one-pixel line. ApplyChrome finds it
        // by its "separator" tag and recolors it with the palette's border color.
        StatusBarItem separator = new()
        {
            Width = 1,
            Margin = new Thickness(4, 3, 4, 3),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0, 0, 1, 0),
            BorderBrush = Brushes.Gray,
            Padding = new Thickness(0),
            Tag = "separator"
        };
        if (alignRight)
        {
            separator.HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(separator, Dock.Right);
        }
        else
        {
            DockPanel.SetDock(separator, Dock.Left);
        }
        _bar.Items.Add(separator);
        ApplyChrome();
    }

    /// <summary>Updates the text of a named pane. Unknown names are ignored.</summary>
    public void SetText(string name, string text)
    {
        // Fast path for tracked panes; an untracked name falls through to the scan below.
        if (_panes.TryGetValue(name, out TextBlock? existing))
        {
            existing.Text = text;
            return;
        }
        // A pane in the strip's item list that is not tracked yet.
        foreach (object child in _bar.Items)
        {
            // Matches on the TextBlock's element Name and caches the hit for later calls. If
            // nothing matches, the call does nothing.
            if (child is StatusBarItem item
                && item.Content is TextBlock block
                && string.Equals(block.Name, name, StringComparison.Ordinal))
            {
                block.Text = text;
                _panes[name] = block;
                return;
            }
        }
    }

    /// <summary>Updates a named pane's tooltip.</summary>
    public void SetToolTip(string name, string? toolTip)
    {
        // Unlike SetText, this does not scan the items, so it only reaches panes already in the
        // dictionary.
        if (_panes.TryGetValue(name, out TextBlock? pane))
        {
            pane.ToolTip = toolTip;
        }
    }

    /// <summary>
    /// Shows <paramref name="window"/>'s title at the left edge of the bar and
    /// keeps it current as the title changes.
    /// </summary>
    public void BindWindowTitle(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Drops any earlier window's handler and title pane, so only one window is mirrored at a
        // time.
        UnbindWindowTitle();
        if (_panes.ContainsKey("__WindowTitle"))
        {
            // Already present — just repoint the title.
            SetText("__WindowTitle", window.Title ?? "");
            _titleBoundWindow = window;
            HookTitle(window);
            return;
        }
        // ApplyChrome also registers this block under its element name "WindowTitleStatus", in
        // addition to the "__WindowTitle" key set below.
        TextBlock title = new()
        {
            Name = "WindowTitleStatus",
            Text = window.Title ?? "",
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 8, 0)
        };
        StatusBarItem item = new() { Content = title };
        StatusBarItem divider = new()
        {
            Width = 1,
            Margin = new Thickness(0, 2, 8, 2),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0, 0, 1, 0),
            BorderBrush = Brushes.Gray,
            Padding = new Thickness(0),
            Tag = "separator"
        };
        // Inserting the divider first and then the title at index 0 leaves the title at 0 and the
        // divider at 1. UnbindWindowTitle relies on that order.
        _bar.Items.Insert(0, divider);
        _bar.Items.Insert(0, item);
        _panes["__WindowTitle"] = title;
        _titleBoundWindow = window;
        HookTitle(window);
        ApplyChrome();
    }

    /// <summary>Stops mirroring a bound window's title.</summary>
    public void UnbindWindowTitle()
    {
        if (_titleBoundWindow is not null && _titleDescriptor is not null && _titleChangedHandler is not null)
        {
            // Unhooks the change listener so the old window no longer drives this bar's text.
            _titleDescriptor.RemoveValueChanged(_titleBoundWindow, _titleChangedHandler);
        }
        _titleBoundWindow = null;
        _titleDescriptor = null;
        _titleChangedHandler = null;
        if (_panes.Remove("__WindowTitle", out TextBlock? title))
        {
            // Searches backward for the item whose content is this exact title block. After
            // RemoveAt(i), index i holds the following item, so a separator-tagged divider right
            // after it is removed as well.
            for (int i = _bar.Items.Count - 1; i >= 0; i--)
            {
                if (_bar.Items[i] is StatusBarItem item && ReferenceEquals(item.Content, title))
                {
                    _bar.Items.RemoveAt(i);
                    if (i < _bar.Items.Count && _bar.Items[i] is StatusBarItem divider
                        && divider.Tag is string tag && tag == "separator")
                    {
                        _bar.Items.RemoveAt(i);
                    }
                    break;
                }
            }
        }
    }

    private void HookTitle(Window window)
    {
        // The lambda captures the window and writes through SetText under the "__WindowTitle" key,
        // so later Title changes update the same pane.
        _titleChangedHandler = (_, _) => SetText("__WindowTitle", window.Title ?? "");
        _titleDescriptor = DependencyPropertyDescriptor.FromProperty(Window.TitleProperty, typeof(Window));
        // FromProperty can return null. In that case no listener is added, but the call below
        // still sets the title once.
        _titleDescriptor?.AddValueChanged(window, _titleChangedHandler);
        // Runs the handler once now so the pane shows the current title straight away.
        _titleChangedHandler(null, EventArgs.Empty);
    }

    /// <summary>Refreshes pane colors and applies the UI zoom scale.</summary>
    public void ApplyChrome()
    {
        // The helper fills _palette and returns the zoom factor applied to the transform at the
        // end.
        double zoomScale = _hooks.ApplyPalette(_palette, AllowUiZoom);
        // Status text is one point smaller than the palette font, with a floor of 11: a palette
        // size of 14 gives 13, and 11 stays 11.
        double fontSize = Math.Max(11.0, _palette.FontSize - 1.0);
        SolidColorBrush background = _palette.Brush("HeaderBackground");
        SolidColorBrush foreground = _palette.Brush("HeaderForeground");
        SolidColorBrush border = _palette.Brush("BorderColor");
        _bar.Background = background;
        _bar.Foreground = foreground;
        _bar.BorderBrush = border;
        _bar.FontSize = fontSize;
        _bar.Padding = new Thickness(10, 2, 8, 2);
        foreach (object child in _bar.Items)
        {
            // Anything added to Items directly that is not a StatusBarItem is left unstyled.
            if (child is not StatusBarItem item)
            {
                continue;
            }
            item.Background = background;
            item.Foreground = foreground;
            item.FontSize = fontSize;
            if (item.Content is TextBlock block)
            {
                block.Foreground = foreground;
                block.FontSize = fontSize;
                if (!string.IsNullOrEmpty(block.Name))
                {
                    // Registering named TextBlocks here is how panes added by other routes become
                    // reachable by SetText and SetToolTip.
                    _panes[block.Name] = block;
                }
            }
            else if (Equals(item.Tag, "separator")
                     || (item.Content is null && item.BorderThickness.Right > 0))
            {
                // Items tagged "separator" and content-less items with a right border both get the
                // palette's border color, so hand-made dividers are themed too.
                item.BorderBrush = border;
                item.Background = background;
            }
            else if (Equals(item.Tag, "spring")
                     && item.Content is Border spacer)
            {
                // Keeps the spring's Border transparent so it stays an invisible spacer.
                spacer.Background = Brushes.Transparent;
            }
        }
        // Equal X and Y scale keeps the text's proportions while zooming.
        _zoomTransform.ScaleX = zoomScale;
        _zoomTransform.ScaleY = zoomScale;
    }
}
