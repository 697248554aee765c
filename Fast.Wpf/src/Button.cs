using System.Windows;

namespace Fast.Wpf;

/// <summary>
/// A push button in the palette's look. A string <see cref="Content"/> is translated through
/// <see cref="TextKey"/>, the tooltip through <see cref="TipKey"/>; an accent button takes the
/// selection colour.
/// </summary>
public sealed class Button : ChromeControl
{
    private readonly System.Windows.Controls.Button _inner = new();
    private object? _content;
    private bool _isAccent;
    private string? _textKey;
    private string? _tipKey;
    private string? _toolTipText;

    public Button()
    {
        base.Content = _inner;
        ApplyChrome();
    }

    /// <summary>The caption (a string is the fallback text for <see cref="TextKey"/>) or any element.</summary>
    public new object? Content
    {
        get => _content;
        set { _content = value; ApplyChrome(); }
    }

    public bool IsAccent
    {
        get => _isAccent;
        set { _isAccent = value; ApplyChrome(); }
    }

    /// <summary>Enter presses the default button of its window.</summary>
    public bool IsDefault
    {
        get => _inner.IsDefault;
        set => _inner.IsDefault = value;
    }

    public string? TextKey
    {
        get => _textKey;
        set { _textKey = value; ApplyChrome(); }
    }

    public string? TipKey
    {
        get => _tipKey;
        set { _tipKey = value; ApplyChrome(); }
    }

    /// <summary>The tooltip, or the fallback text for <see cref="TipKey"/>.</summary>
    public string? ToolTipText
    {
        get => _toolTipText;
        set { _toolTipText = value; ApplyChrome(); }
    }

    /// <summary>The space between the face's edge and the caption.</summary>
    public new Thickness Padding
    {
        get => _inner.Padding;
        set => _inner.Padding = value;
    }

    public event RoutedEventHandler? Click
    {
        add => _inner.Click += value;
        remove => _inner.Click -= value;
    }

    protected override void OnApplyChrome()
    {
        ChromeButton.Apply(_inner, Palette, IsAccent);
        // A font size the caller set on the button wins over the palette's.
        if (ReadLocalValue(FontSizeProperty) == DependencyProperty.UnsetValue)
            _inner.FontSize = Palette.FontSize;
        else
            _inner.ClearValue(FontSizeProperty);
        _inner.Content = _content is string text && !string.IsNullOrEmpty(TextKey) ? Translate(TextKey, text) : _content;
        var tip = !string.IsNullOrEmpty(TipKey) ? Translate(TipKey, ToolTipText ?? "") : ToolTipText;
        ToolTip = string.IsNullOrEmpty(tip) ? null : tip;
    }
}
