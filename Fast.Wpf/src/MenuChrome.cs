/*
 * Themes and localizes WPF menus and context menus. Attached properties on menu items carry
 * localization keys. Apply derives sizes and brushes from a ThemePalette and styles the root Menu
 * or ContextMenu. It then hands the items to ApplyItems, which turns marker Borders into
 * separators and styles each MenuItem. ApplyItems also translates headers and tooltips and
 * recurses into submenus with submenu chrome. Separators use one cached template that draws a
 * one-pixel line in the text column of a shared-size grid. CreateItem builds items whose keys a
 * later Apply call resolves.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Fast.Wpf;

public static class MenuChrome
{
    /// <summary>
    /// Localization key for a MenuItem header; ApplyItems translates the header only when this is
    /// non-blank.
    /// </summary>
    public static readonly DependencyProperty TextKeyProperty =
        DependencyProperty.RegisterAttached(
            "TextKey",
            typeof(string),
            typeof(MenuChrome),
            new PropertyMetadata(null));

    /// <summary>
    /// Localization key for a MenuItem tooltip; ApplyItems replaces the tooltip only when this is
    /// non-blank.
    /// </summary>
    public static readonly DependencyProperty TipKeyProperty =
        DependencyProperty.RegisterAttached(
            "TipKey",
            typeof(string),
            typeof(MenuChrome),
            new PropertyMetadata(null));

    public static readonly DependencyProperty ColumnProperty =
        DependencyProperty.RegisterAttached(
            "Column",
            typeof(int),
            typeof(MenuChrome),
            new PropertyMetadata(0));

    public static readonly DependencyProperty FlattenProperty =
        DependencyProperty.RegisterAttached(
            "Flatten",
            typeof(bool),
            typeof(MenuChrome),
            new PropertyMetadata(false));

    public static void SetTextKey(DependencyObject element, string value)
    {
        element.SetValue(TextKeyProperty, value);
    }

    public static string? GetTextKey(DependencyObject element)
    {
        return (string?)element.GetValue(TextKeyProperty);
    }

    public static void SetTipKey(DependencyObject element, string value)
    {
        element.SetValue(TipKeyProperty, value);
    }

    public static string? GetTipKey(DependencyObject element)
    {
        return (string?)element.GetValue(TipKeyProperty);
    }

    public static void SetColumn(DependencyObject element, int value)
    {
        element.SetValue(ColumnProperty, value);
    }

    public static int GetColumn(DependencyObject element)
    {
        return (int)element.GetValue(ColumnProperty);
    }

    public static void SetFlatten(DependencyObject element, bool value)
    {
        element.SetValue(FlattenProperty, value);
    }

    public static bool GetFlatten(DependencyObject element)
    {
        return (bool)element.GetValue(FlattenProperty);
    }

    public static void Apply(ItemsControl root, ThemePalette palette, ILanguageProvider languages, double? fontSize = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(palette);

        // Sizes come from the palette but are clamped; for example, CellPaddingX 3 gives padX 5,
        // CellPaddingX 20 gives 14, and CellPaddingY 0 gives padY 2. With font 12 and padY 2,
        // minHeight is at least 12+4+2=18 and iconSize is 13, and font 20 caps iconSize at 18.
        double font = fontSize ?? palette.FontSize;
        double padX = Math.Clamp(palette.CellPaddingX + 2, 4, 14);
        double padY = Math.Clamp(palette.CellPaddingY + 1, 2, 10);
        double minHeight = Math.Max(palette.MinRowHeight, font + (padY * 2) + 2);
        double iconSize = Math.Clamp(font + 1, 12, 18);

        Brush background = palette.Brush("Background");
        Brush header = palette.Brush("HeaderBackground");
        Brush foreground = palette.Brush("Foreground");
        Brush border = palette.Brush("BorderColor");
        Brush separatorLine = InputChrome.BorderBrush(palette);
        Brush selection = palette.Brush("SelectionColor");
        Brush selectedForeground = ChromeSystemColors.ContrastOf(
            palette,
            "SelectionColor");
        Style? defaultMenuItemStyle = null;

        // When the lookup fails or finds no Style, defaultMenuItemStyle stays null and item styles
        // are built with no base style.
        try
        {
            defaultMenuItemStyle =
                root.TryFindResource(typeof(MenuItem)) as Style;
        }
        catch
        {
            // Resource lookup failures must not block menu construction.
        }

        // The menu bar paints with the header brush and a context menu with the background brush.
        // Both become shared-size scopes, so grids using a SharedSizeGroup, such as the separator
        // template's icon column, size together.
        if (root is Menu menu)
        {
            menu.Background = header;
            menu.Foreground = foreground;
            menu.BorderBrush = border;
            menu.FontSize = font;
            menu.Padding = new Thickness(padX * 0.5, 0, padX * 0.5, 0);
            Grid.SetIsSharedSizeScope(menu, true);
            ChromeSystemColors.ApplyMenuHighlight(
                menu.Resources,
                selection,
                selectedForeground,
                background,
                foreground);
        }
        else if (root is ContextMenu context)
        {
            context.Background = background;
            context.Foreground = foreground;
            context.BorderBrush = border;
            context.FontSize = font;
            context.Padding = new Thickness(0, padY * 0.5, 0, padY * 0.5);
            Grid.SetIsSharedSizeScope(context, true);
            ChromeSystemColors.ApplyMenuHighlight(
                context.Resources,
                selection,
                selectedForeground,
                background,
                foreground);
        }

        Style separatorStyle = CreateThinSeparatorStyle(separatorLine, padX, padY);
        // Separators located through MenuItem.SeparatorStyleKey get the thin style; ApplyItems
        // also styles the separators already present.
        root.Resources[MenuItem.SeparatorStyleKey] = separatorStyle;
        // Context menu items are never top-level entries, so submenu chrome is used from the first
        // level.
        bool forceSubmenuChrome = root is ContextMenu;

        ApplyItems(
            root.Items,
            languages,
            font,
            padX,
            padY,
            minHeight,
            iconSize,
            background,
            foreground,
            border,
            separatorLine,
            selection,
            selectedForeground,
            defaultMenuItemStyle,
            forceSubmenuChrome);
    }

    public static Separator CreateSeparator()
    {
        var separator = new Separator();
        // With no palette available, the separator gets a gray line and fixed padding 8 and 4.
        // Inside an Apply pass, ApplyItems restyles it with the palette line straight afterwards.
        ApplyThinSeparator(separator, Brushes.Gray, 8, 4);

        return separator;
    }

    private static void ApplyItems(
        ItemCollection items,
        ILanguageProvider languages,
        double font,
        double padX,
        double padY,
        double minHeight,
        double iconSize,
        Brush bg,
        Brush fg,
        Brush border,
        Brush separatorLine,
        Brush sel,
        Brush hoverFg,
        Style? defaultMenuItemStyle,
        bool forceSubmenuChrome)
    {
        // Declarative/app menus may carry markers on Border.
        // Replace known separator markers with a real Separator.
        for (int i = 0; i < items.Count; i++)
        {
            // Replacement is done in an index loop before the foreach, because assigning into the
            // collection while enumerating it would break the enumeration.
            if (items[i] is Border markerBorder
                && markerBorder.Tag as string is { } marker
                && marker == "Fast.MenuSeparator")
            {
                items[i] = CreateSeparator();
            }
        }

        foreach (object item in items)
        {
            if (item is Separator separator)
            {
                ApplyThinSeparator(separator, separatorLine, padX, padY);
                continue;
            }

            if (item is not MenuItem mi)
            {
                continue;
            }

            // Top-level padding and chrome apply only to bar items reached with forceSubmenuChrome
            // false.
            bool topLevelChrome = !forceSubmenuChrome
                && mi.Role is MenuItemRole.TopLevelItem or MenuItemRole.TopLevelHeader;
            mi.Style = ChromeSystemColors.CreateMenuItemStyle(
                defaultMenuItemStyle,
                bg,
                fg,
                sel,
                hoverFg,
                topLevelChrome);
            mi.BorderBrush = border;
            mi.FontSize = font;
            mi.MinHeight = minHeight;
            // For example, with padX 5 and padY 2, top-level items get (7,2,7,2) and submenu items
            // get (9,3,15,3), leaving extra right space.
            mi.Padding = topLevelChrome
                ? new Thickness(padX + 2, padY, padX + 2, padY)
                : new Thickness(padX + 4, padY + 1, padX + 10, padY + 1);

            string? textKey = GetTextKey(mi);

            // The fallback is the current string header, else the key itself. Only a string header
            // is replaced, so custom header content stays untouched.
            if (!string.IsNullOrWhiteSpace(textKey))
            {
                var fallback = mi.Header as string ?? textKey;
                string text = T(languages, textKey, fallback);

                if (mi.Header is string)
                {
                    mi.Header = text;
                }
            }

            string? tipKey = GetTipKey(mi);

            if (!string.IsNullOrWhiteSpace(tipKey))
            {
                // The tooltip is always set to text, using the current string tooltip or the key
                // as fallback, so a non-string tooltip is replaced.
                var fallback = mi.ToolTip as string ?? tipKey;
                mi.ToolTip = T(languages, tipKey, fallback);
            }

            // The glyph is resized to iconSize, which overrides CreateItem's 14. Its colour is
            // bound to the item's Foreground, so it follows any foreground the item style sets.
            if (mi.Icon is TextBlock iconText)
            {
                iconText.FontSize = iconSize;

                System.Windows.Data.BindingOperations.SetBinding(
                    iconText,
                    TextBlock.ForegroundProperty,
                    new System.Windows.Data.Binding("Foreground")
                    {
                        Source = mi,
                    });
            }

            // Highlight resources and the separator style are stored on the parent item, so its
            // submenu content can find them. The recursion forces submenu chrome for every deeper
            // level.
            if (mi.Items.Count > 0)
            {
                ChromeSystemColors.ApplyMenuHighlight(
                    mi.Resources,
                    sel,
                    hoverFg,
                    bg,
                    fg);
                mi.Resources[MenuItem.SeparatorStyleKey] =
                    CreateThinSeparatorStyle(separatorLine, padX, padY);

                ApplyItems(
                    mi.Items,
                    languages,
                    font,
                    padX,
                    padY,
                    minHeight,
                    iconSize,
                    bg,
                    fg,
                    border,
                    separatorLine,
                    sel,
                    hoverFg,
                    defaultMenuItemStyle,
                    forceSubmenuChrome: true);
            }
        }
    }

    /// <summary>
    /// A blank key returns the fallback without consulting languages; otherwise
    /// LanguageText.OrFallback resolves the key.
    /// </summary>
    public static string T(ILanguageProvider languages, string key, string fallback)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return fallback;
        }

        return LanguageText.OrFallback(languages, key, fallback);
    }

    private static void ApplyThinSeparator(Separator sep, Brush line, double padX, double padY)
    {
        // Local values mirror the style setters and take precedence over them; for example, padY 2
        // still gives a 4-unit margin above and below.
        sep.Style = CreateThinSeparatorStyle(line, padX, padY);
        sep.Background = Brushes.Transparent;
        sep.BorderBrush = line;
        sep.BorderThickness = new Thickness(0);
        sep.Margin = new Thickness(0, Math.Max(4, padY), 0, Math.Max(4, padY));
        sep.Padding = new Thickness(0, 2, padX, 2);
        sep.MinHeight = 0;
        sep.VerticalAlignment = VerticalAlignment.Center;
        sep.HorizontalAlignment = HorizontalAlignment.Stretch;
        sep.SnapsToDevicePixels = true;
        sep.Focusable = false;
    }

    /// <summary>
    /// A new style is built on each call around the one cached template. OverridesDefaultStyle
    /// keeps the theme's default separator style from applying.
    /// </summary>
    private static Style CreateThinSeparatorStyle(Brush line, double padX, double padY)
    {
        var style = new Style(typeof(Separator));
        style.Setters.Add(new Setter(FrameworkElement.OverridesDefaultStyleProperty, true));
        style.Setters.Add(new Setter(Control.TemplateProperty, ThinSeparatorTemplate()));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, line));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0, 2, padX, 2)));
        style.Setters.Add(new Setter(
            FrameworkElement.MarginProperty,
            new Thickness(0, Math.Max(4, padY), 0, Math.Max(4, padY))));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 0d));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(UIElement.SnapsToDevicePixelsProperty, true));
        style.Setters.Add(new Setter(UIElement.FocusableProperty, false));

        return style;
    }

    /// <summary>
    /// Built once and cached. There is an auto icon column in the MenuItemIconColumnGroup
    /// shared-size group and a star text column. A one-pixel Rectangle in the text column takes its
    /// fill from the separator's BorderBrush, so the line starts after the icon column and uses the
    /// line brush the style sets.
    /// </summary>
    private static ControlTemplate ThinSeparatorTemplate()
    {
        if (_thinSeparatorTemplate is ControlTemplate template)
        {
            return template;
        }

        template = new ControlTemplate(typeof(Separator));
        var grid = new FrameworkElementFactory(typeof(Grid));
        grid.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

        var iconColumn = new FrameworkElementFactory(typeof(ColumnDefinition));
        iconColumn.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
        iconColumn.SetValue(DefinitionBase.SharedSizeGroupProperty, "MenuItemIconColumnGroup");

        var textColumn = new FrameworkElementFactory(typeof(ColumnDefinition));
        textColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));

        grid.AppendChild(iconColumn);
        grid.AppendChild(textColumn);

        var line = new FrameworkElementFactory(typeof(Rectangle));
        line.SetValue(Grid.ColumnProperty, 1);
        line.SetValue(FrameworkElement.HeightProperty, 1d);
        line.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        line.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        line.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        line.SetValue(Shape.StretchProperty, Stretch.Fill);
        line.SetBinding(
            Shape.FillProperty,
            new System.Windows.Data.Binding("BorderBrush")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent),
            });

        grid.AppendChild(line);
        template.VisualTree = grid;
        _thinSeparatorTemplate = template;

        return template;
    }

    /// <summary>
    /// Creates a menu item with localization keys, an optional tooltip, glyph icon and click handler.
    /// </summary>
    public static MenuItem CreateItem(
        string textKey,
        string fallback,
        Action? click = null,
        string? tipKey = null,
        string? tipFallback = null,
        string? glyph = null,
        string? gesture = null)
    {
        // Header starts as the fallback string, which a later Apply call replaces with the
        // translation of textKey.
        var mi = new MenuItem { Header = fallback, InputGestureText = gesture };
        SetTextKey(mi, textKey);

        if (!string.IsNullOrWhiteSpace(tipKey))
        {
            SetTipKey(mi, tipKey);
            // The tooltip is set only with a tipKey, falling back to tipFallback and then to the
            // header fallback.
            mi.ToolTip = tipFallback ?? fallback;
        }

        if (!string.IsNullOrEmpty(glyph))
        {
            // The icon font size is only a starting value that Apply resizes to iconSize.
            mi.Icon = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        if (click is not null)
        {
            mi.Click += (_, _) => click();
        }

        return mi;
    }

    /// <summary>
    /// Filled lazily by ThinSeparatorTemplate, then shared by every thin separator style.
    /// </summary>
    private static ControlTemplate? _thinSeparatorTemplate;
}
