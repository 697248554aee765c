using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace Fast.Wpf;

/// <summary>
/// Access keys in captions: a '&amp;' marks the next character as the key ("&amp;Find" gives
/// Alt+F), "&amp;&amp;" is a literal '&amp;'. Only the first marked character counts.
/// </summary>
public static class CaptionMnemonic
{
    /// <summary>Shows <paramref name="caption"/> without its markers, the access key underlined.</summary>
    public static void Apply(TextBlock text, string? caption)
    {
        ArgumentNullException.ThrowIfNull(text);
        var (display, keyIndex) = Parse(caption);
        text.Inlines.Clear();
        if (keyIndex < 0)
        {
            text.Text = display;
            return;
        }
        if (keyIndex > 0)
            text.Inlines.Add(new Run(display[..keyIndex]));
        text.Inlines.Add(new Underline(new Run(display.Substring(keyIndex, 1))));
        if (keyIndex + 1 < display.Length)
            text.Inlines.Add(new Run(display[(keyIndex + 1)..]));
    }

    /// <summary>
    /// Registers the caption's access key for <paramref name="target"/>, replacing the key held in
    /// <paramref name="accessKey"/>; a caption without a key leaves none registered.
    /// </summary>
    public static void Bind(UIElement target, string? caption, ref string? accessKey)
    {
        ArgumentNullException.ThrowIfNull(target);
        var (display, keyIndex) = Parse(caption);
        var next = keyIndex < 0 ? null : display.Substring(keyIndex, 1);
        if (string.Equals(next, accessKey, StringComparison.OrdinalIgnoreCase))
            return;
        Unbind(target, ref accessKey);
        if (next is null)
            return;
        AccessKeyManager.Register(next, target);
        accessKey = next;
    }

    public static void Unbind(UIElement target, ref string? accessKey)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (accessKey is null)
            return;
        AccessKeyManager.Unregister(accessKey, target);
        accessKey = null;
    }

    /// <summary>The caption without markers and the index of its access key in it (-1 for none).</summary>
    internal static (string Display, int KeyIndex) Parse(string? caption)
    {
        if (string.IsNullOrEmpty(caption) || !caption.Contains('&'))
            return (caption ?? "", -1);
        var display = new System.Text.StringBuilder(caption.Length);
        int keyIndex = -1;
        for (int i = 0; i < caption.Length; i++)
        {
            if (caption[i] == '&' && i + 1 < caption.Length)
            {
                i++;
                if (caption[i] != '&' && keyIndex < 0)
                    keyIndex = display.Length;
            }
            display.Append(caption[i]);
        }
        return (display.ToString(), keyIndex);
    }
}
