using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fast.Config;

namespace Fast.Wpf;

/// <summary>
/// A single-line (or multi-line) text editor.
/// <para>
/// This is a <see cref="ChromeControl"/>. The border and background are drawn as a
/// rounded chrome, and the inner <see cref="System.Windows.Controls.TextBox"/> fills it
/// with a transparent background so the rounding reads cleanly.
/// </para>
/// </summary>
public sealed class TextBox : ChromeControl
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(TextBox),
        new FrameworkPropertyMetadata(string.Empty,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            static (d, e) =>
            {
                // Setting the inner text raises its TextChanged, which writes Text back. This
                // equality check ends that round trip after one pass. A null value is stored in
                // the inner box as "".
                if (d is TextBox t && t._inner.Text != (string)e.NewValue)
                {
                    t._inner.Text = (string)e.NewValue ?? "";
                }
            }));

    public static readonly DependencyProperty AcceptsReturnProperty = DependencyProperty.Register(
        nameof(AcceptsReturn), typeof(bool), typeof(TextBox),
        new PropertyMetadata(false, static (d, e) =>
        {
            if (d is TextBox t)
            {
                t.ApplyMultiline((bool)e.NewValue);
            }
        }));

    private readonly Border _chrome;
    private readonly System.Windows.Controls.TextBox _inner;

    public TextBox()
    {
        _chrome = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = ControlCornersView.Corners(3),
            SnapsToDevicePixels = true
        };

        _inner = new System.Windows.Controls.TextBox
        {
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 3, 6, 3)
        };

        Focusable = true;

        _inner.TextChanged += (_, _) =>
        {
            // Changes that came from the Text property already match here, so Text is only written
            // for user edits. The event below still fires for every inner change.
            if (Text != _inner.Text)
            {
                Text = _inner.Text;
            }
            TextChanged?.Invoke(this, EventArgs.Empty);
        };

        _chrome.Child = _inner;
        Content = _chrome;

        ApplyChrome();
        ApplyDisabledLook();
        // The property callback does not run for the default value false, so the single-line
        // layout is set here directly.
        ApplyMultiline(false);
    }

    /// <summary>Forwards focus to the inner box, which is what actually takes keystrokes.</summary>
    public bool Focus() => _inner.Focus();

    /// <summary>
    /// Clicking the rounded chrome lands on this outer control rather than on the inner
    /// <see cref="System.Windows.Controls.TextBox"/>. The caret and keyboard routing live on
    /// the inner box, so hand the keyboard focus to it.
    /// </summary>
    protected override void OnGotKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        // GotKeyboardFocus also bubbles up from the inner box. Focus is only redirected when it
        // landed on this outer control itself.
        if (!ReferenceEquals(e.NewFocus, _inner))
        {
            _inner.Focus();
        }
    }

    /// <summary>Selects all the text.</summary>
    public void SelectAll() => _inner.SelectAll();

    // ---------------------------------------------------------------- Events

    /// <summary>Forwarded from the inner box, so callers can intercept Enter / Escape.</summary>
    public event KeyEventHandler? KeyDown
    {
        add => _inner.KeyDown += value;
        remove => _inner.KeyDown -= value;
    }

    /// <summary>Forwarded from the inner box.</summary>
    public event KeyboardFocusChangedEventHandler? LostKeyboardFocus
    {
        add => _inner.LostKeyboardFocus += value;
        remove => _inner.LostKeyboardFocus -= value;
    }

    /// <summary>Forwarded from the inner box.</summary>
    public event RoutedEventHandler? LostFocus
    {
        add => _inner.LostFocus += value;
        remove => _inner.LostFocus -= value;
    }

    // ------------------------------------------------------------- public API

    public string Text
    {
        get => (string)GetValue(TextProperty);
        // A null value is stored as "", so Text never returns null after a set through this
        // property.
        set => SetValue(TextProperty, value ?? "");
    }

    /// <summary>True for an editable multi-line box; false for a single-line value.</summary>
    public bool AcceptsReturn
    {
        get => (bool)GetValue(AcceptsReturnProperty);
        set => SetValue(AcceptsReturnProperty, value);
    }

    public bool IsReadOnly
    {
        get => _inner.IsReadOnly;
        set => _inner.IsReadOnly = value;
    }

    /// <summary>
    /// This hides the base member, so it only applies through a reference of this type. It keeps
    /// the chrome, the inner box and this control at the same minimum width.
    /// </summary>
    public new double MinWidth
    {
        get => _chrome.MinWidth;
        set
        {
            _chrome.MinWidth = value;
            _inner.MinWidth = value;
            base.MinWidth = value;
        }
    }

    public event EventHandler? TextChanged;

    /// <inheritdoc />
    public new TextBox Attach(FastServices services)
    {
        base.Attach(services);
        return this;
    }

    // ---------------------------------------------------------------- Chrome

    protected override void OnApplyChrome()
    {
        var (normal, foreground) = InputChrome.Brushes(Palette);
        var border = InputChrome.BorderBrush(Palette);
        var selection = Palette.Brush("SelectionColor");
        var selectionText = ChromeSystemColors.ContrastOf(Palette, "SelectionColor");

        _chrome.Background = normal;
        _chrome.BorderBrush = border;
        _inner.Background = normal;
        _inner.Foreground = foreground;
        _inner.CaretBrush = foreground;
        _inner.SelectionBrush = selection;
        _inner.SelectionTextBrush = selectionText;
        _inner.BorderBrush = border;
        _inner.FontSize = Palette.FontSize;

        _chrome.CornerRadius = ControlCornersView.Corners(3);
        // A palette change can alter FontSize, and the single-line height depends on it, so the
        // layout is reapplied.
        ApplyMultiline(AcceptsReturn);

        ChromeSystemColors.ApplyWindowChrome(_inner.Resources, normal, foreground, border,
            selection, selectionText);
    }

    private void ApplyMultiline(bool multiline)
    {
        _inner.AcceptsReturn = multiline;
        _inner.AcceptsTab = multiline;
        _inner.TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap;
        _inner.VerticalScrollBarVisibility = multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden;
        // Multi-line text wraps, so horizontal scrolling is turned off.
        _inner.HorizontalScrollBarVisibility = multiline ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Hidden;
        _inner.VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center;
        if (multiline)
        {
            _inner.MinHeight = 72;
            _chrome.MinHeight = 72;
        }
        else
        {
            // The single-line height follows the font size, within 22 to 34. For example, a font
            // size of 12 gives 22, 16 gives 26, and 30 is capped at 34.
            _inner.MinHeight = Math.Clamp(Palette.FontSize + 10, 22, 34);
            _chrome.MinHeight = _inner.MinHeight;
        }
    }

    protected override void ApplyDisabledLook() => DimWhenDisabled(0.45, Cursors.IBeam);
}
