/*
 * Builds a ControlTemplate for MenuItem in code the first time it is requested and caches it in a
 * static field, so later calls return the same instance. Its tree is a Grid holding a rounded
 * Border with four columns (icon, header, gesture text, arrow) and a Popup that hosts the child
 * items in a StackPanel. Most brushes, padding and content values bind to the templated MenuItem.
 * Triggers hide the gesture text when it is null or empty, show the arrow only when the item has
 * children, and dim disabled items.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Fast.Wpf;

/// <summary>
/// Submenu item template: icon, header and input-gesture columns, plus a right-hand
/// arrow that is shown only when the item has child items.
/// </summary>
internal static class ChromeMenuItem
{
    /// <summary>
    /// Null until the first call to SubmenuTemplate builds the template; every call after that
    /// returns this instance.
    /// </summary>
    private static ControlTemplate? _submenuTemplate;

    public static ControlTemplate SubmenuTemplate()
    {
        if (_submenuTemplate != null)
            return _submenuTemplate;

        var template = new ControlTemplate(typeof(MenuItem));

        var grid = new FrameworkElementFactory(typeof(Grid));

        var header = new FrameworkElementFactory(typeof(Border));
        // Parts get names so setters can target them; the triggers below use InputGestureText and
        // SubmenuArrow this way.
        header.Name = "Bd";
        header.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        // The corner radius is a binding to ControlCornersView's Small value, not a fixed number,
        // so it follows that source without the template being rebuilt.
        header.SetBinding(Border.CornerRadiusProperty, ControlCornersView.Bind(nameof(ControlCornersView.Small)));
        header.SetBinding(Border.BackgroundProperty, Templated("Background", BindingMode.OneWay));
        header.SetBinding(Border.BorderBrushProperty, Templated("BorderBrush", BindingMode.OneWay));
        header.SetBinding(Border.BorderThicknessProperty, Templated("BorderThickness", BindingMode.OneWay));
        // Background, border and padding come from the MenuItem, so setters on the item itself
        // show through this border.
        header.SetBinding(Border.PaddingProperty, Templated("Padding", BindingMode.OneWay));

        var content = new FrameworkElementFactory(typeof(Grid));
        // Within a Grid.IsSharedSizeScope, the shared size group gives this column the same width
        // in every sibling item, so headers line up.
        content.AppendChild(Col(GridLength.Auto, "MenuItemIconColumnGroup"));
        // The star column takes the remaining width, which pushes the gesture text and arrow to
        // the right edge.
        content.AppendChild(Col(new GridLength(1, GridUnitType.Star)));
        content.AppendChild(Col(GridLength.Auto));
        content.AppendChild(Col(GridLength.Auto));

        var icon = new FrameworkElementFactory(typeof(ContentPresenter));
        icon.Name = "Icon";
        icon.SetValue(Grid.ColumnProperty, 0);
        // The fixed width of 20 plus the 6 right margin reserves 26 units even when no icon is
        // set, so headers still align.
        icon.SetValue(FrameworkElement.WidthProperty, 20.0);
        icon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        icon.SetBinding(ContentPresenter.ContentProperty, Templated("Icon"));
        icon.SetBinding(TextElement.ForegroundProperty, Templated("Foreground"));

        var headerHost = new FrameworkElementFactory(typeof(ContentPresenter));
        headerHost.Name = "HeaderHost";
        headerHost.SetValue(Grid.ColumnProperty, 1);
        headerHost.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // With RecognizesAccessKey, an underscore in a string header marks the access key and is
        // not drawn.
        headerHost.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        headerHost.SetBinding(ContentPresenter.ContentProperty, Templated("Header"));
        headerHost.SetBinding(ContentPresenter.ContentTemplateProperty, Templated("HeaderTemplate"));
        headerHost.SetBinding(TextElement.ForegroundProperty, Templated("Foreground"));

        var gesture = new FrameworkElementFactory(typeof(TextBlock));
        gesture.Name = "InputGestureText";
        gesture.SetValue(Grid.ColumnProperty, 2);
        gesture.SetValue(FrameworkElement.MarginProperty, new Thickness(16, 0, 0, 0));
        gesture.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        gesture.SetValue(UIElement.OpacityProperty, 0.85);
        gesture.SetBinding(TextBlock.TextProperty, Templated("InputGestureText"));
        gesture.SetBinding(TextBlock.ForegroundProperty, Templated("Foreground"));

        var arrow = new FrameworkElementFactory(typeof(Path));
        arrow.Name = "SubmenuArrow";
        arrow.SetValue(Grid.ColumnProperty, 3);
        arrow.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
        arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        arrow.SetValue(FrameworkElement.WidthProperty, 5.0);
        arrow.SetValue(FrameworkElement.HeightProperty, 8.0);
        // A right-pointing triangle 5 wide and 8 tall; Stretch.Uniform fits it to the 5 by 8 box.
        arrow.SetValue(Path.DataProperty, Geometry.Parse("M 0,0 L 5,4 L 0,8 Z"));
        arrow.SetValue(Shape.StretchProperty, Stretch.Uniform);
        // Collapsed by default; the HasItems trigger is the only thing that shows it.
        arrow.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        arrow.SetBinding(Shape.FillProperty, Templated("Foreground"));

        content.AppendChild(icon);
        content.AppendChild(headerHost);
        content.AppendChild(gesture);
        content.AppendChild(arrow);
        header.AppendChild(content);

        var popup = new FrameworkElementFactory(typeof(Popup));
        // MenuItem looks up a template part named PART_Popup for its submenu, so this name is
        // required.
        popup.Name = "PART_Popup";
        popup.SetValue(Popup.PlacementProperty, PlacementMode.Right);
        // AllowsTransparency lets the rounded corners of the submenu border show without an opaque
        // square behind them.
        popup.SetValue(Popup.AllowsTransparencyProperty, true);
        popup.SetValue(UIElement.FocusableProperty, false);
        // TwoWay so that the popup closing itself writes false back to IsSubmenuOpen, and the
        // MenuItem opening the submenu opens the popup.
        popup.SetBinding(Popup.IsOpenProperty, Templated("IsSubmenuOpen", BindingMode.TwoWay));

        var submenuBorder = new FrameworkElementFactory(typeof(Border));
        submenuBorder.Name = "SubMenuBorder";
        submenuBorder.SetBinding(Border.CornerRadiusProperty, ControlCornersView.Bind(nameof(ControlCornersView.Field)));
        submenuBorder.SetValue(Border.PaddingProperty, new Thickness(2));
        submenuBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        submenuBorder.SetBinding(Border.BackgroundProperty, Templated("Background"));
        submenuBorder.SetBinding(Border.BorderBrushProperty, Templated("BorderBrush"));

        var items = new FrameworkElementFactory(typeof(StackPanel));
        items.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
        // IsItemsHost makes this panel the one where the MenuItem places its generated child
        // items.
        items.SetValue(Panel.IsItemsHostProperty, true);

        submenuBorder.AppendChild(items);
        popup.AppendChild(submenuBorder);
        grid.AppendChild(header);
        grid.AppendChild(popup);
        template.VisualTree = grid;

        // A trigger matches one value, so null and empty string each need their own trigger;
        // either one collapses the gesture text so column 2 takes no width.
        var noGestureVisible = new Trigger { Property = MenuItem.InputGestureTextProperty, Value = null };
        noGestureVisible.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "InputGestureText"));
        template.Triggers.Add(noGestureVisible);

        var emptyGestureVisible = new Trigger { Property = MenuItem.InputGestureTextProperty, Value = string.Empty };
        emptyGestureVisible.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "InputGestureText"));
        template.Triggers.Add(emptyGestureVisible);

        var hasItems = new Trigger { Property = ItemsControl.HasItemsProperty, Value = true };
        hasItems.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "SubmenuArrow"));
        template.Triggers.Add(hasItems);

        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        // The whole item is drawn at 0.45 opacity, the same value as the DimWhenDisabled default
        // in ChromeControl.
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        template.Triggers.Add(disabled);

        _submenuTemplate = template;
        return template;
    }

    /// <summary>
    /// Builds a column definition factory; a null or empty group name leaves SharedSizeGroup unset.
    /// </summary>
    private static FrameworkElementFactory Col(GridLength width, string? sharedSizeGroup = null)
    {
        var def = new FrameworkElementFactory(typeof(ColumnDefinition));
        def.SetValue(ColumnDefinition.WidthProperty, width);
        if (!string.IsNullOrEmpty(sharedSizeGroup))
            def.SetValue(DefinitionBase.SharedSizeGroupProperty, sharedSizeGroup);
        return def;
    }

    /// <summary>
    /// Binds to a property of the MenuItem the template is applied to; one-way unless a mode is
    /// given.
    /// </summary>
    private static Binding Templated(string path, BindingMode mode = BindingMode.OneWay) =>
        new(path) { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent), Mode = mode };
}
