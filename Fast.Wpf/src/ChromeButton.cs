using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Fast.Wpf;

/// <summary>Palette-coloured WPF push buttons, as dialogs and <see cref="Button"/> use them.</summary>
public static class ChromeButton
{
    private static ControlTemplate? _template;

    /// <summary>
    /// A dialog button with the palette's look. <paramref name="isDefault"/> and
    /// <paramref name="isCancel"/> bind Enter and Escape to it; an accent button takes the
    /// selection colour unless it is <paramref name="cancelLike"/>.
    /// </summary>
    public static System.Windows.Controls.Button Create(string text, ThemePalette palette, bool isDefault, bool isAccent,
        bool isCancel, bool cancelLike)
    {
        ArgumentNullException.ThrowIfNull(palette);
        var button = new System.Windows.Controls.Button
        {
            Content = text,
            IsDefault = isDefault,
            IsCancel = isCancel,
            MinWidth = 80,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(12, 4, 12, 4),
            FontSize = palette.FontSize,
        };
        Apply(button, palette, isAccent && !cancelLike);
        return button;
    }

    /// <summary>Colours a button from the palette: the selection colour for an accent, the input face otherwise.</summary>
    internal static void Apply(System.Windows.Controls.Button button, ThemePalette palette, bool accent)
    {
        if (accent)
        {
            button.Background = palette.Brush("SelectionColor");
            button.Foreground = ChromeSystemColors.ContrastOf(palette, "SelectionColor");
            button.BorderBrush = palette.Brush("SelectionColor");
        }
        else
        {
            var (face, text) = InputChrome.Brushes(palette);
            button.Background = face;
            button.Foreground = text;
            button.BorderBrush = InputChrome.BorderBrush(palette);
        }
        button.BorderThickness = new Thickness(1);
        button.Cursor = Cursors.Hand;
        button.Template = Template();
    }

    /// <summary>A rounded face; hovering and pressing fade it a little, a disabled button more.</summary>
    private static ControlTemplate Template()
    {
        if (_template is not null)
            return _template;

        var face = new FrameworkElementFactory(typeof(Border));
        face.Name = "Face";
        face.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        face.SetBinding(Border.CornerRadiusProperty, ControlCornersView.Bind(nameof(ControlCornersView.Button)));
        face.SetBinding(Border.BackgroundProperty, Templated("Background"));
        face.SetBinding(Border.BorderBrushProperty, Templated("BorderBrush"));
        face.SetBinding(Border.BorderThicknessProperty, Templated("BorderThickness"));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        content.SetBinding(FrameworkElement.MarginProperty, Templated("Padding"));
        content.SetBinding(ContentPresenter.ContentProperty, Templated("Content"));
        face.AppendChild(content);

        var template = new ControlTemplate(typeof(System.Windows.Controls.Button)) { VisualTree = face };
        template.Triggers.Add(Fade(UIElement.IsMouseOverProperty, 0.85));
        template.Triggers.Add(Fade(System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, 0.7));
        template.Triggers.Add(new Trigger { Property = UIElement.IsEnabledProperty, Value = false, Setters = { new Setter(UIElement.OpacityProperty, 0.45) } });
        _template = template;
        return template;
    }

    private static Trigger Fade(DependencyProperty property, double opacity) => new()
    {
        Property = property,
        Value = true,
        Setters = { new Setter(UIElement.OpacityProperty, opacity, "Face") },
    };

    private static Binding Templated(string path) =>
        new(path) { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) };
}
