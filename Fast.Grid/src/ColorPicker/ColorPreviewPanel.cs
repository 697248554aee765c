using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Fast.Wpf;

namespace Fast.ColorPicker;

/// <summary>
/// The picker's head: a swatch of the selected colour and its hex text. Text typed there (hex or a
/// colour name) is reported through <see cref="HexCommitted"/> on Enter or when the box loses focus.
/// </summary>
public sealed class ColorPreviewPanel : UserControl
{
    private readonly Border _swatch = new() { Width = 56, Height = 28, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _label = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
    private readonly System.Windows.Controls.TextBox _hex = new() { Width = 96, VerticalContentAlignment = VerticalAlignment.Center };
    private Color _selectedColor;

    public ColorPreviewPanel()
    {
        _label.Text = ChromeProviders.Translate("Color.Hex", "Hex");
        _hex.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            CommitText();
            e.Handled = true;
        };
        _hex.LostKeyboardFocus += (_, _) => CommitText();
        Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { _swatch, _label, _hex } };
        SelectedColor = Colors.Transparent;
    }

    public Color SelectedColor
    {
        get => _selectedColor;
        set
        {
            _selectedColor = value;
            _swatch.Background = new SolidColorBrush(value);
            _hex.Text = ColorFormatting.FormatHexArgb(value);
        }
    }

    /// <summary>A colour typed into the hex box, once it parses.</summary>
    public event Action<Color>? HexCommitted;

    public void ApplyTheme(ThemePalette palette)
    {
        _label.Text = ChromeProviders.Translate("Color.Hex", "Hex");
        _label.Foreground = palette.Brush("Foreground");
        _swatch.BorderBrush = palette.Brush("BorderColor");
        InputChrome.ApplyTextBox(_hex, palette);
    }

    /// <summary>Unreadable text is put back to the selected colour's hex.</summary>
    private void CommitText()
    {
        var color = _selectedColor;
        if (ColorFormatting.TryParse(_hex.Text, ref color) && color != _selectedColor)
            HexCommitted?.Invoke(color);
        else
            _hex.Text = ColorFormatting.FormatHexArgb(_selectedColor);
    }
}
