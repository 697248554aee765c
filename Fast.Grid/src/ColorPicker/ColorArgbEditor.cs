using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fast.Wpf;

namespace Fast.ColorPicker;

/// <summary>Four sliders, one per channel (alpha, red, green, blue), each 0 to 255.</summary>
public sealed class ColorArgbEditor : UserControl
{
    private readonly Wpf.Slider[] _sliders = new Wpf.Slider[4];
    private readonly TextBlock[] _labels = new TextBlock[4];
    private readonly TextBlock[] _values = new TextBlock[4];
    private Color _selectedColor = Colors.Black;
    /// <summary>Set while the sliders follow <see cref="SelectedColor"/>, so their changes are not taken as the user's.</summary>
    private bool _updating;

    public ColorArgbEditor()
    {
        var rows = new StackPanel { Margin = new Thickness(4) };
        string[] names = ["A", "R", "G", "B"];
        for (int i = 0; i < 4; i++)
        {
            _labels[i] = new TextBlock { Text = names[i], Width = 18, VerticalAlignment = VerticalAlignment.Center };
            _values[i] = new TextBlock { Width = 32, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            _sliders[i] = new Wpf.Slider { Minimum = 0, Maximum = 255, SmallChange = 1, LargeChange = 16, Margin = new Thickness(4, 0, 4, 0) };
            _sliders[i].ValueChanged += (_, _) => OnSliderChanged();
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            DockPanel.SetDock(_labels[i], Dock.Left);
            DockPanel.SetDock(_values[i], Dock.Right);
            row.Children.Add(_labels[i]);
            row.Children.Add(_values[i]);
            row.Children.Add(_sliders[i]);
            rows.Children.Add(row);
        }
        Content = rows;
        SelectedColor = _selectedColor;
    }

    /// <summary>Setting it moves the sliders without raising <see cref="SelectedColorChanged"/>.</summary>
    public Color SelectedColor
    {
        get => _selectedColor;
        set
        {
            _selectedColor = value;
            _updating = true;
            try
            {
                byte[] channels = [value.A, value.R, value.G, value.B];
                for (int i = 0; i < 4; i++)
                {
                    _sliders[i].Value = channels[i];
                    _values[i].Text = channels[i].ToString();
                }
            }
            finally
            {
                _updating = false;
            }
        }
    }

    /// <summary>Raised when the user moves a slider.</summary>
    public event EventHandler? SelectedColorChanged;

    public void ApplyTheme(ThemePalette palette)
    {
        var foreground = palette.Brush("Foreground");
        foreach (var text in _labels.Concat(_values))
            text.Foreground = foreground;
    }

    private void OnSliderChanged()
    {
        if (_updating) return;
        byte Channel(int i) => (byte)Math.Clamp(Math.Round(_sliders[i].Value), 0, 255);
        _selectedColor = Color.FromArgb(Channel(0), Channel(1), Channel(2), Channel(3));
        for (int i = 0; i < 4; i++)
            _values[i].Text = Channel(i).ToString();
        SelectedColorChanged?.Invoke(this, EventArgs.Empty);
    }
}
