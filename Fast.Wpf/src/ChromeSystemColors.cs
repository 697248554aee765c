using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Fast.Wpf;

/// <summary>
/// Palette colours for the parts of WPF's own templates that read <see cref="SystemColors"/>
/// (popups, selection, menus), plus item container styles that follow the palette.
/// </summary>
public static class ChromeSystemColors
{
    private static ControlTemplate? _itemTemplate;

    /// <summary>Black or white, whichever reads on the theme colour <paramref name="key"/>.</summary>
    public static Brush ContrastOf(ThemePalette palette, string key)
    {
        ArgumentNullException.ThrowIfNull(palette);
        return palette.BrushOf(palette.GridColorOf(key).ContrastForeground());
    }

    /// <summary>Black or white, whichever reads on a solid brush; black for any other brush.</summary>
    public static Brush ContrastOf(Brush background) =>
        background is SolidColorBrush solid ? ColorContrast.ForegroundBrush(solid.Color) : Brushes.Black;

    /// <summary>Points the system window, control and highlight brushes of a subtree at the palette.</summary>
    public static void ApplyWindowChrome(ResourceDictionary resources, Brush background, Brush foreground,
        Brush border, Brush selection, Brush selectionForeground)
    {
        ArgumentNullException.ThrowIfNull(resources);
        resources[SystemColors.WindowBrushKey] = background;
        resources[SystemColors.WindowTextBrushKey] = foreground;
        resources[SystemColors.ControlBrushKey] = background;
        resources[SystemColors.ControlTextBrushKey] = foreground;
        resources[SystemColors.ActiveBorderBrushKey] = border;
        resources[SystemColors.HighlightBrushKey] = selection;
        resources[SystemColors.HighlightTextBrushKey] = selectionForeground;
        resources[SystemColors.InactiveSelectionHighlightBrushKey] = selection;
        resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = selectionForeground;
    }

    /// <summary>Points the system menu and highlight brushes of a menu at the palette.</summary>
    public static void ApplyMenuHighlight(ResourceDictionary resources, Brush selection, Brush selectionForeground,
        Brush background, Brush foreground)
    {
        ArgumentNullException.ThrowIfNull(resources);
        resources[SystemColors.MenuHighlightBrushKey] = selection;
        resources[SystemColors.HighlightBrushKey] = selection;
        resources[SystemColors.HighlightTextBrushKey] = selectionForeground;
        resources[SystemColors.MenuBrushKey] = background;
        resources[SystemColors.MenuBarBrushKey] = background;
        resources[SystemColors.MenuTextBrushKey] = foreground;
    }

    public static Style CreateComboBoxItemStyle(Brush background, Brush foreground, Brush selection, Brush selectionForeground)
    {
        var style = ItemStyle(typeof(ComboBoxItem), background, foreground);
        style.Triggers.Add(Highlight(ComboBoxItem.IsHighlightedProperty, selection, selectionForeground));
        style.Triggers.Add(Highlight(ComboBoxItem.IsSelectedProperty, selection, selectionForeground));
        return style;
    }

    /// <summary>Selected items take the selection colours; a hovered item a light tint of them.</summary>
    public static Style CreateListBoxItemStyle(Brush background, Brush foreground, Brush selection, Brush selectionForeground)
    {
        var style = ItemStyle(typeof(ListBoxItem), background, foreground);
        var hover = selection.CloneCurrentValue();
        hover.Opacity = 0.35;
        hover.Freeze();
        style.Triggers.Add(new Trigger { Property = UIElement.IsMouseOverProperty, Value = true, Setters = { new Setter(Control.BackgroundProperty, hover) } });
        style.Triggers.Add(Highlight(ListBoxItem.IsSelectedProperty, selection, selectionForeground));
        return style;
    }

    /// <summary>
    /// Palette colours for a menu item; submenu items also take the chrome submenu template, top
    /// level items keep <paramref name="basedOn"/>'s.
    /// </summary>
    public static Style CreateMenuItemStyle(Style? basedOn, Brush background, Brush foreground, Brush selection,
        Brush hoverForeground, bool topLevel)
    {
        var style = new Style(typeof(MenuItem), basedOn);
        style.Setters.Add(new Setter(Control.BackgroundProperty, topLevel ? Brushes.Transparent : background));
        style.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
        if (!topLevel)
            style.Setters.Add(new Setter(Control.TemplateProperty, ChromeMenuItem.SubmenuTemplate()));
        style.Triggers.Add(Highlight(MenuItem.IsHighlightedProperty, selection, hoverForeground));
        return style;
    }

    private static Style ItemStyle(Type itemType, Brush background, Brush foreground)
    {
        var style = new Style(itemType);
        style.Setters.Add(new Setter(FrameworkElement.OverridesDefaultStyleProperty, true));
        style.Setters.Add(new Setter(Control.TemplateProperty, ItemTemplate()));
        style.Setters.Add(new Setter(Control.BackgroundProperty, background));
        style.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 3, 6, 3)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        return style;
    }

    private static Trigger Highlight(DependencyProperty property, Brush background, Brush foreground) => new()
    {
        Property = property,
        Value = true,
        Setters =
        {
            new Setter(Control.BackgroundProperty, background),
            new Setter(Control.ForegroundProperty, foreground),
        },
    };

    /// <summary>One item template for every list and combo item: a filled border around the content.</summary>
    private static ControlTemplate ItemTemplate()
    {
        if (_itemTemplate is not null)
            return _itemTemplate;

        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        border.SetBinding(Border.BackgroundProperty, Templated("Background"));
        border.SetBinding(Border.PaddingProperty, Templated("Padding"));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetBinding(ContentPresenter.ContentProperty, Templated("Content"));
        content.SetBinding(ContentPresenter.ContentTemplateProperty, Templated("ContentTemplate"));
        content.SetBinding(FrameworkElement.HorizontalAlignmentProperty, Templated("HorizontalContentAlignment"));
        content.SetBinding(FrameworkElement.VerticalAlignmentProperty, Templated("VerticalContentAlignment"));
        border.AppendChild(content);
        _itemTemplate = new ControlTemplate(typeof(ContentControl)) { VisualTree = border };
        return _itemTemplate;
    }

    private static Binding Templated(string path) =>
        new(path) { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) };
}
