using System.Windows;
using System.Windows.Controls;

namespace Fast.Wpf;

/// <summary>A right-aligned row of <see cref="Button"/>s, such as a dialog's OK and Cancel.</summary>
public sealed class ButtonBar : ChromeControl
{
    private readonly StackPanel _buttons = new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(6),
    };

    public ButtonBar()
    {
        Content = _buttons;
        ApplyChrome();
    }

    /// <summary>Adds a button that runs <paramref name="click"/>; <paramref name="textKey"/> translates its caption.</summary>
    public Button Add(string text, Action click, string? textKey = null, bool isAccent = false, bool isDefault = false)
    {
        ArgumentNullException.ThrowIfNull(click);
        var button = new Button
        {
            Content = text,
            TextKey = textKey,
            IsAccent = isAccent,
            IsDefault = isDefault,
            MinWidth = 72,
            Margin = new Thickness(_buttons.Children.Count == 0 ? 0 : 6, 0, 0, 0),
        };
        button.Click += (_, _) => click();
        _buttons.Children.Add(button);
        return button;
    }

    protected override void OnApplyChrome()
    {
        foreach (var button in _buttons.Children.OfType<Button>())
            button.ApplyChrome();
    }
}
