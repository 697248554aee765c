/*
 * Builds, in code, the item template for ComboBoxes whose dropdown rows highlight characters
 * matching the typed text. Each row is a DockPanel holding a ColorSwatch on the left and an
 * AutoCompleteMatchTextBlock filling the rest. The swatch and foreground come from
 * PriorityBindings, and the row text comes from either a given property path or the whole item
 * through ItemCaptionConverter.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace Fast.Wpf;

/// <summary>
/// Item template for opt-in type-to-highlight ComboBox dropdowns.
/// </summary>
public static class AutoCompleteHighlight
{
    public static void ApplyItemTemplate(System.Windows.Controls.ComboBox combo, string? textPath = null)
    {
        // DisplayMemberPath is cleared first because WPF does not allow it and ItemTemplate to be
        // set together.
        combo.DisplayMemberPath = null;
        combo.ItemTemplate = CreateItemTemplate(textPath);
    }

    public static DataTemplate CreateItemTemplate(string? textPath = null)
    {
        var root = new FrameworkElementFactory(typeof(DockPanel));

        var swatch = new FrameworkElementFactory(typeof(ColorSwatch));
        swatch.SetValue(DockPanel.DockProperty, Dock.Left);
        // The swatch takes the item's SwatchBrush, else its Background; the converter turns any
        // value that is not a Brush, Color or FastColor into UnsetValue, which makes the
        // PriorityBinding fall through to the next source or leave the swatch unset.
        var swatchBinding = new PriorityBinding();
        swatchBinding.Bindings.Add(new Binding("SwatchBrush")
        {
            Converter = NonColorToUnsetConverter.Instance
        });
        swatchBinding.Bindings.Add(new Binding("Background")
        {
            Converter = NonColorToUnsetConverter.Instance
        });
        swatch.SetBinding(ColorSwatch.SwatchProperty, swatchBinding);
        root.AppendChild(swatch);

        var text = new FrameworkElementFactory(typeof(AutoCompleteMatchTextBlock));
        // Foreground is copied from the nearest ComboBoxItem, else ListBoxItem, else the ComboBox
        // itself, so the text follows the row's colors in the dropdown and the combo's colors in
        // the selection box.
        var foreground = new PriorityBinding();
        foreground.Bindings.Add(AncestorForeground(typeof(ComboBoxItem)));
        foreground.Bindings.Add(AncestorForeground(typeof(ListBoxItem)));
        foreground.Bindings.Add(AncestorForeground(typeof(System.Windows.Controls.ComboBox)));
        text.SetBinding(Control.ForegroundProperty, foreground);

        if (string.IsNullOrEmpty(textPath))
        {
            // Without a path the binding takes the whole item, which the converter turns into a
            // string.
            text.SetBinding(AutoCompleteMatchTextBlock.SourceTextProperty, new Binding
            {
                Converter = ItemCaptionConverter.Instance
            });
        }
        else
        {
            text.SetBinding(
                AutoCompleteMatchTextBlock.SourceTextProperty,
                new Binding(textPath));
        }

        root.AppendChild(text);

        return new DataTemplate { VisualTree = root };
    }

    private static Binding AncestorForeground(Type ancestorType)
    {
        return new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(
                RelativeSourceMode.FindAncestor,
                ancestorType,
                1)
        };
    }

    private sealed class ItemCaptionConverter : IValueConverter
    {
        public static readonly ItemCaptionConverter Instance = new();

        public object Convert(
            object? value,
            Type targetType,
            object? parameter,
            CultureInfo culture)
        {
            return value switch
            {
                string s => s,
                IColoredListItem item => item.DisplayText,
                null => "",
                _ => value.ToString() ?? ""
            };
        }

        /// <summary>
        /// The template only displays, so nothing is written back to the item.
        /// </summary>
        public object ConvertBack(
            object? value,
            Type targetType,
            object? parameter,
            CultureInfo culture)
            => Binding.DoNothing;
    }

    private sealed class NonColorToUnsetConverter : IValueConverter
    {
        public static readonly NonColorToUnsetConverter Instance = new();

        public object Convert(
            object? value,
            Type targetType,
            object? parameter,
            CultureInfo culture)
            => value is Brush or Color or FastColor ? value : DependencyProperty.UnsetValue;

        public object ConvertBack(
            object? value,
            Type targetType,
            object? parameter,
            CultureInfo culture)
            => Binding.DoNothing;
    }
}
