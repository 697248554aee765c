/*
 * Offers Show overloads with the same parameters as System.Windows.MessageBox, backed by
 * MessageDialog, a themed window with an icon badge, wrapped text and a row of buttons. Show
 * chooses an owner, runs the dialog modally and returns the button the user pressed. MessageDialog
 * fills its palette from ChromeProviders before it builds the icon and buttons, which read palette
 * brushes. Each button click stores its result and sets DialogResult, which ends ShowDialog; if
 * the window is closed any other way, Result keeps its default, MessageBoxResult.None. Captions go
 * through MessageBox.T, which passes a key and an English fallback to ChromeProviders.Translate.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Fast.Wpf;

/// <summary>Toolkit-chrome message box with the same call contract as <see cref="System.Windows.MessageBox"/>.</summary>
public static class MessageBox
{
    /// <summary>Optional hex colour for the information and question icon badge.</summary>
    public static string? AccentHex { get; set; }

    /// <summary>
    /// The owner-less overload passes null, so the owner rules in the main overload apply.
    /// </summary>
    public static MessageBoxResult Show(string text, string caption = "", MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None)
        => Show(null, text, caption, buttons, image, defaultResult);

    /// <summary>
    /// Owner choice: the given window if there is one, otherwise the application's main window, but
    /// only once it is loaded; otherwise the dialog opens without an owner.
    /// </summary>
    public static MessageBoxResult Show(Window? owner, string text, string caption = "",
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        var dlg = new MessageDialog(text, caption, buttons, image, defaultResult);
        if (owner is not null)
        {
            dlg.Owner = owner;
        }
        else if (Application.Current?.MainWindow is { } main && main.IsLoaded)
        {
            dlg.Owner = main;
        }

        dlg.ShowDialog();
        // Result is read after ShowDialog returns, so it is the value set by the last button
        // click, or None if no button was pressed.
        return dlg.Result;
    }

    internal static string T(string key, string fallback) => ChromeProviders.Translate(key, fallback);
}

/// <summary>Modal dialog window hosting the message.</summary>
public sealed class MessageDialog : Window
{
    private readonly ThemePalette _palette;
    private readonly TextBlock _messageText;
    private readonly Border _iconBadge;
    private readonly TextBlock _iconText;
    private readonly StackPanel _buttonsPanel;

    /// <summary>
    /// Set only by button clicks; stays None when the window closes any other way.
    /// </summary>
    public MessageBoxResult Result { get; private set; }

    public MessageDialog(string text, string caption,
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        _palette = new ThemePalette();
        _messageText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 420 };
        _iconBadge = new Border
        {
            Width = 30, Height = 30, Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Top, CornerRadius = new CornerRadius(15),
        };
        _iconText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 15,
            Text = "\uE946",
        };
        _buttonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
        };

        MinWidth = 280;
        MinHeight = 120;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // An empty or whitespace-only caption becomes the localised "Message" title.
        Title = string.IsNullOrWhiteSpace(caption) ? MessageBox.T("Dialog.Message", "Message") : caption;

        // Must run before ApplyIconStyle and BuildButtons, because both read brushes from this
        // palette.
        ChromeProviders.ApplyTo(_palette);

        _messageText.Text = text;
        _iconBadge.Child = _iconText;
        ApplyIconStyle(image);
        BuildButtons(buttons, defaultResult);

        var content = new Grid { Margin = new Thickness(14) };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Grid.SetRow(_iconBadge, 0);
        Grid.SetColumn(_iconBadge, 0);
        Grid.SetRow(_messageText, 0);
        Grid.SetColumn(_messageText, 1);
        Grid.SetRow(_buttonsPanel, 1);
        Grid.SetColumn(_buttonsPanel, 0);
        Grid.SetColumnSpan(_buttonsPanel, 2);
        content.Children.Add(_iconBadge);
        content.Children.Add(_messageText);
        content.Children.Add(_buttonsPanel);
        Content = content;

        ApplyThemeAndZoom(content);
        // Window corners are applied on SourceInitialized because that is when the native window
        // handle exists.
        SourceInitialized += (_, _) => DwmWindowCorners.Apply(this);
    }

    private void ApplyThemeAndZoom(FrameworkElement content)
    {
        _palette.Invalidate();
        Background = _palette.Brush("Background");
        Foreground = _palette.Brush("Foreground");
        _messageText.Foreground = _palette.Brush("Foreground");
        FontSize = _palette.FontSize;

        // Scaling is applied as a layout transform on the grid, so with SizeToContent the window
        // grows to the scaled size.
        var zoom = ChromeProviders.ZoomFactor(true);
        content.LayoutTransform = new System.Windows.Media.ScaleTransform(zoom, zoom);
    }

    private void ApplyIconStyle(MessageBoxImage image)
    {
        var accent = ResolveAccentBrush();
        // Hand and Stop share an enum value with Error, Exclamation with Warning, and Asterisk
        // with Information. Question and Information use the accent brush, and None or any other
        // value falls to the information glyph, so a badge is always shown.
        var (glyph, background) = image switch
        {
            MessageBoxImage.Error or MessageBoxImage.Hand or MessageBoxImage.Stop
                => ("\uEA39", _palette.Brush("MessageError")),
            MessageBoxImage.Warning or MessageBoxImage.Exclamation
                => ("\uE814", _palette.Brush("MessageWarning")),
            MessageBoxImage.Question
                => ("\uEA3A", accent),
            MessageBoxImage.Information or MessageBoxImage.Asterisk
                => ("\uE946", accent),
            _ => ("\uE946", accent),
        };

        _iconText.Text = glyph;
        _iconText.Foreground = _palette.Brush("OverlayForeground");
        _iconBadge.Background = background;
    }

    /// <summary>
    /// A non-blank AccentHex that the colour converter accepts becomes a frozen brush. If parsing
    /// throws, or AccentHex is blank, the palette's selection colour is used.
    /// </summary>
    private Brush ResolveAccentBrush()
    {
        if (!string.IsNullOrWhiteSpace(MessageBox.AccentHex))
        {
            try
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(MessageBox.AccentHex)!);
                brush.Freeze();
                return brush;
            }
            catch
            {
                // Fall through to palette accent.
            }
        }

        return _palette.Brush("SelectionColor");
    }

    private void BuildButtons(MessageBoxButton buttons, MessageBoxResult defaultResult)
    {
        // With no requested default, OK or Yes is the default button; otherwise only the button
        // whose result equals the request is default. For example, a YesNo box with a Cancel
        // request gets no default button.
        bool Def(MessageBoxResult result) =>
            defaultResult == MessageBoxResult.None
                ? result is MessageBoxResult.OK or MessageBoxResult.Yes
                : result == defaultResult;

        switch (buttons)
        {
            // A single OK button is both default and cancel, so Enter and Escape both give OK.
            case MessageBoxButton.OK:
                AddButton(MessageBox.T("Dialog.OK", "OK"), MessageBoxResult.OK, isDefault: true, isCancel: true);
                break;
            case MessageBoxButton.OKCancel:
                AddButton(MessageBox.T("Dialog.OK", "OK"), MessageBoxResult.OK, Def(MessageBoxResult.OK), false);
                AddButton(MessageBox.T("Dialog.Cancel", "Cancel"), MessageBoxResult.Cancel, Def(MessageBoxResult.Cancel), true);
                break;
            case MessageBoxButton.YesNo:
                AddButton(MessageBox.T("Dialog.Yes", "Yes"), MessageBoxResult.Yes, Def(MessageBoxResult.Yes), false);
                AddButton(MessageBox.T("Dialog.No", "No"), MessageBoxResult.No, Def(MessageBoxResult.No), true);
                break;
            case MessageBoxButton.YesNoCancel:
                AddButton(MessageBox.T("Dialog.Yes", "Yes"), MessageBoxResult.Yes, Def(MessageBoxResult.Yes), false);
                AddButton(MessageBox.T("Dialog.No", "No"), MessageBoxResult.No, Def(MessageBoxResult.No), false);
                AddButton(MessageBox.T("Dialog.Cancel", "Cancel"), MessageBoxResult.Cancel, Def(MessageBoxResult.Cancel), true);
                break;
            // Any other button value falls back to the single OK button.
            default:
                AddButton(MessageBox.T("Dialog.OK", "OK"), MessageBoxResult.OK, isDefault: true, isCancel: true);
                break;
        }
    }

    private void AddButton(string text, MessageBoxResult result, bool isDefault = false, bool isCancel = false)
    {
        // No counts as cancel-like even when it is not the cancel button, as in YesNoCancel where
        // Cancel carries isCancel. The flags, including isDefault given twice, go straight to
        // ChromeButton.Create.
        var cancelLike = isCancel || result == MessageBoxResult.No;
        var button = ChromeButton.Create(text, _palette, isDefault, isDefault, isCancel, cancelLike);
        button.Click += (_, _) =>
        {
            Result = result;
            // Setting DialogResult closes the modal window, so Result is set first and is in place
            // when ShowDialog returns.
            DialogResult = true;
        };
        _buttonsPanel.Children.Add(button);
    }
}
