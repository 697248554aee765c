using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using Fast.Wpf;

namespace Fast.Grid.Viewers;

/// <summary>
/// Draws web and mail addresses as underlined links; the grid opens them on Ctrl+click, or on a plain
/// click when the grid's config asks for it.
/// </summary>
public sealed class UrlViewer : ICellViewer
{
    public bool CanRender(Type valueType, object? value) => IsUrl(valueType, value);

    /// <summary>True for a Uri value or column, or for one-word text that is an absolute http, https, ftp or mailto address.</summary>
    public static bool IsUrl(Type? valueType, object? value) => value switch
    {
        Uri => true,
        string s => TryGetUri(s, out _),
        null => TypeUtil.Strip(valueType) == typeof(Uri),
        _ => false,
    };

    /// <summary>Opens the address with the system's handler; false when the value is no address or the shell refuses it.</summary>
    public static bool TryOpen(object? value)
    {
        var uri = value as Uri;
        if (uri is null && !(value is string s && TryGetUri(s, out uri)))
            return false;
        try
        {
            Process.Start(new ProcessStartInfo(uri!.OriginalString) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    private static bool TryGetUri(string text, out Uri? uri)
    {
        uri = null;
        text = text.Trim();
        if (text.Length == 0 || text.Any(char.IsWhiteSpace)
            || !Uri.TryCreate(text, UriKind.Absolute, out var parsed)
            || parsed.Scheme is not ("http" or "https" or "ftp" or "mailto"))
            return false;
        uri = parsed;
        return true;
    }

    private static string Text(object? value) => value switch
    {
        Uri u => u.OriginalString,
        _ => value?.ToString() ?? string.Empty,
    };

    public void Render(DrawingContext dc, Rect bounds, CellRenderContext ctx)
    {
        var text = Text(ctx.Value);
        if (text.Length == 0)
            return;
        bounds = IdentityColorPaint.ApplySwatch(dc, bounds, ctx);
        ctx.TextCache.Draw(dc, bounds, ctx.TextSpec(text, underline: true) with { Brush = ctx.Palette.Brush("LinkColor") });
    }

    public Size MeasureContent(CellRenderContext ctx) =>
        IdentityColorPaint.Measure(ctx.TextCache.Measure(Text(ctx.Value), ctx.Typeface, ctx.FontSize, wrap: false), ctx);
}
