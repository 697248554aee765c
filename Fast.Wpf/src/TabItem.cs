/*
 * Stores a tab's header, header key and content as WPF dependency properties, and each property's
 * setter raises an internal change event after storing the value so listeners inside the assembly
 * can react.
 */
namespace Fast.Wpf;

/// <summary>
/// A XAML child element placed inside a TabItem is assigned to Content.
/// </summary>
[System.Windows.Markup.ContentProperty(nameof(Content))]
public sealed class TabItem : System.Windows.DependencyObject
{
    public object? Header
    {
        get => GetValue(HeaderProperty);
        set
        {
            SetValue(HeaderProperty, value);
            // Raised after SetValue, even when the new value equals the old one.
            HeaderChanged?.Invoke(this, System.EventArgs.Empty);
        }
    }

    public string? HeaderKey
    {
        get => (string?)GetValue(HeaderKeyProperty);
        set
        {
            SetValue(HeaderKeyProperty, value);
            // HeaderKey shares HeaderChanged, so listeners get one event for either header input.
            HeaderChanged?.Invoke(this, System.EventArgs.Empty);
        }
    }

    public object? Content
    {
        get => GetValue(ContentProperty);
        set
        {
            SetValue(ContentProperty, value);
            ContentChanged?.Invoke(this, System.EventArgs.Empty);
        }
    }

    internal event System.EventHandler? HeaderChanged;

    internal event System.EventHandler? ContentChanged;

    /// <summary>
    /// Registered without change callbacks, so values set by bindings, styles or direct SetValue
    /// calls raise neither event; only the property setters do.
    /// </summary>
    public static readonly System.Windows.DependencyProperty HeaderProperty = System.Windows.DependencyProperty.Register(nameof(Header), typeof(object), typeof(TabItem), new System.Windows.PropertyMetadata(null));
    public static readonly System.Windows.DependencyProperty HeaderKeyProperty = System.Windows.DependencyProperty.Register(nameof(HeaderKey), typeof(string), typeof(TabItem), new System.Windows.PropertyMetadata(null));
    public static readonly System.Windows.DependencyProperty ContentProperty = System.Windows.DependencyProperty.Register(nameof(Content), typeof(object), typeof(TabItem), new System.Windows.PropertyMetadata(null));
}
