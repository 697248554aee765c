using System.Windows;
using System.Windows.Controls;

namespace Fast.Wpf;

/// <summary>
/// A translucent cover over a view while long work runs: a message, a progress bar and a Cancel
/// button that cancels <see cref="Token"/>. Create it on the UI thread with <see cref="Show"/>
/// and remove it with <see cref="Close"/>.
/// </summary>
public sealed class BusyOverlay
{
    private readonly CancellationTokenSource _cancel = new();
    private readonly Border _cover;
    private readonly TextBlock _message;
    private readonly ProgressBar _progress;

    private BusyOverlay(string message)
    {
        var palette = new ThemePalette();
        ChromeProviders.ApplyTo(palette);
        var foreground = palette.Brush("OverlayForeground");
        _message = new TextBlock
        {
            Text = message,
            Foreground = foreground,
            FontSize = palette.FontSize + 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8),
        };
        // Indeterminate until the first report says how far the work is.
        _progress = new ProgressBar { Width = 240, Height = 6, IsIndeterminate = true, Foreground = palette.Brush("SelectionColor") };
        var cancel = ChromeButton.Create(MessageBox.T("Dialog.Cancel", "Cancel"), palette, false, false, true, true);
        cancel.HorizontalAlignment = HorizontalAlignment.Center;
        cancel.Margin = new Thickness(0, 12, 0, 0);
        cancel.Click += (_, _) =>
        {
            cancel.IsEnabled = false;
            _cancel.Cancel();
        };

        var card = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        card.Children.Add(_message);
        card.Children.Add(_progress);
        card.Children.Add(cancel);
        // The filled cover also takes the clicks meant for the view underneath.
        _cover = new Border { Background = OverlayHost.CoverBrush(palette), Child = card };
    }

    /// <summary>Cancelled when the user presses Cancel.</summary>
    public CancellationToken Token => _cancel.Token;

    /// <summary>Covers <paramref name="host"/> (or the grid or window that holds it) and shows <paramref name="message"/>.</summary>
    public static BusyOverlay Show(FrameworkElement host, string message)
    {
        ArgumentNullException.ThrowIfNull(host);
        var overlay = new BusyOverlay(message ?? "");
        OverlayHost.Cover(host, overlay._cover);
        return overlay;
    }

    /// <summary>Shows <paramref name="message"/> and <paramref name="percent"/> (0 to 100) done.</summary>
    public void Report(string message, int percent)
    {
        _message.Text = message ?? "";
        _progress.IsIndeterminate = false;
        _progress.Value = Math.Clamp(percent, 0, 100);
    }

    /// <summary>Removes the cover; closing twice does nothing.</summary>
    public void Close()
    {
        if (_cover.Parent is Panel panel)
            panel.Children.Remove(_cover);
    }
}
