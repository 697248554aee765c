using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fast.Config;

namespace Fast.Wpf;

/// <summary>
/// A caption that carries an optional '<c>&amp;</c>' access key. Bind <see cref="Target"/> to tie the label's accelerator
/// to that control. Set <see cref="RecognizeAccessKey"/> to <c>false</c> to keep the caption's '<c>&amp;</c>' characters literal.
/// </summary>
/// <remarks>
/// A chrome-free leaf: a <see cref="ChromeControl"/> whose content is a <see cref="TextBlock"/> and whose colors are keyed off the grid — a muted
/// caption uses the header band foreground so it stays legible on it.
/// </remarks>
public sealed class Label : ChromeControl
{
    /// <summary>
    /// Every property here re-runs ApplyChrome, so each change re-resolves the text and re-binds
    /// the access key.
    /// </summary>
    public static readonly DependencyProperty TextProperty
        = DependencyProperty.Register(nameof(Text), typeof(string), typeof(Label),
            new PropertyMetadata(string.Empty, static (d, _) => (d as Label)?.ApplyChrome()));

    public static readonly DependencyProperty TextKeyProperty
        = DependencyProperty.Register(nameof(TextKey), typeof(string), typeof(Label),
            new PropertyMetadata(null, static (d, _) => (d as Label)?.ApplyChrome()));

    public static readonly DependencyProperty IsMutedProperty
        = DependencyProperty.Register(nameof(IsMuted), typeof(bool), typeof(Label),
            new PropertyMetadata(false, static (d, _) => (d as Label)?.ApplyChrome()));

    public static readonly DependencyProperty TargetProperty
        = DependencyProperty.Register(nameof(Target), typeof(UIElement), typeof(Label),
            new PropertyMetadata(null, static (d, _) => (d as Label)?.ApplyChrome()));

    public static readonly DependencyProperty RecognizeAccessKeyProperty
        = DependencyProperty.Register(nameof(RecognizeAccessKey), typeof(bool), typeof(Label),
            new PropertyMetadata(true, static (d, _) => (d as Label)?.ApplyChrome()));

    /// <summary>
    /// The caption text; a '<c>&amp;</c>' marks the access key (when <see cref="RecognizeAccessKey"/> is on).
    /// </summary>
    public string Text
    {
        get => (string)GetValue(TextProperty);
        // Null becomes empty only through this setter; bindings and direct SetValue calls bypass
        // it.
        set => SetValue(TextProperty, value ?? "");
    }

    /// <summary>Translation key for <see cref="Text"/>; resolved via <c>Translate(key, Text)</c>.</summary>
    public string? TextKey { get => (string?)GetValue(TextKeyProperty); set => SetValue(TextKeyProperty, value); }

    /// <summary>Renders the caption in the de-emphasized header-band color.</summary>
    public bool IsMuted { get => (bool)GetValue(IsMutedProperty); set => SetValue(IsMutedProperty, value); }

    /// <summary>
    /// The control this label captions; the label's access key is bound to it.
    /// Re-bound on every chrome apply so a swapped target keeps a single ownership.
    /// </summary>
    public UIElement? Target { get => (UIElement?)GetValue(TargetProperty); set => SetValue(TargetProperty, value); }

    /// <summary>
    /// Whether a '<c>&amp;</c>' in <see cref="Text"/> marks an access key.
    /// <c>false</c> keeps the '<c>&amp;</c>' characters literal.
    /// </summary>
    public bool RecognizeAccessKey
    {
        get => (bool)GetValue(RecognizeAccessKeyProperty);
        set => SetValue(RecognizeAccessKeyProperty, value);
    }

    private readonly TextBlock _text = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap };
    private UIElement? _boundTarget;
    private string? _accessKey;

    public Label()
    {
        Background = Brushes.Transparent; // chrome-free: inherit the row/bar background
        Content = _text;
        ApplyChrome();
        // Release the access-key registration when the label leaves the tree, on whichever element
        // last held it.
        Unloaded += (_, _) => CaptionMnemonic.Unbind(_boundTarget ?? this, ref _accessKey);
    }

    /// <summary>Text wrapping for the caption.</summary>
    public TextWrapping TextWrapping { get => _text.TextWrapping; set => _text.TextWrapping = value; }

    /// <summary>Font weight for the caption.</summary>
    public FontWeight FontWeight { get => _text.FontWeight; set => _text.FontWeight = value; }

    /// <summary>
    /// Returns the label itself so setup calls can be chained.
    /// </summary>
    public Label Attach(FastServices services)
    {
        base.Attach(services);
        return this;
    }

    protected override void OnApplyChrome()
    {
        // Text doubles as the default passed to Translate when a key is set.
        var display = !string.IsNullOrEmpty(TextKey) ? Translate(TextKey!, Text) : Text;
        // Unbind the previous key before Target is read, so a swapped target never keeps the old
        // accelerator alongside the new one.
        CaptionMnemonic.Unbind(_boundTarget ?? this, ref _accessKey);
        _boundTarget = Target;
        if (RecognizeAccessKey)
        {
            CaptionMnemonic.Apply(_text, display);
            // With no Target the key is bound to the label itself, matching the element Unbind
            // uses.
            CaptionMnemonic.Bind(_boundTarget ?? this, display, ref _accessKey);
        }
        else
        {
            // Drop any runs left from an earlier access-key render before showing the text
            // literally.
            _text.Inlines.Clear();
            _text.Text = display ?? "";
        }
        _text.FontSize = Palette.FontSize;
        // A muted caption uses the header band's own foreground, but only when that foreground stands apart from the background;
        // otherwise fall back to the plain foreground so the caption stays visible.
        var bg = Palette.GridColorOf("Background");
        var headerFg = Palette.GridColorOf("HeaderForeground");
        var fg = Palette.GridColorOf("Foreground");
        _text.Foreground = IsMuted ? Palette.BrushOf(EnsureContrast(headerFg, bg, fg)) : Palette.Brush("Foreground");
    }

    /// <summary>
    /// Keeps fg only when its luminance differs from bg by at least 0.35. For example, 0.60 against
    /// 0.40 differs by 0.20 and gives the fallback, while 0.90 against 0.40 differs by 0.50 and
    /// keeps fg.
    /// </summary>
    private static FastColor EnsureContrast(FastColor fg, FastColor bg, FastColor fallback)
        => Math.Abs(fg.Luminance - bg.Luminance) < 0.35 ? fallback : fg;
}
