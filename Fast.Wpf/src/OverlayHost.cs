/*
 * Places an overlay over a window or grid. It finds or creates a Grid to hold the overlay,
 * stretches the overlay across every row and column and raises it above its siblings. A Window
 * whose content is not a Grid gets that content moved into a new Grid. CoverBrush supplies a
 * matching translucent fill from the palette.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Fast.Wpf;

internal static class OverlayHost
{
    private const int CoverZIndex = 2000;
    /// <summary>
    /// 136 out of 255 is about 53% opacity.
    /// </summary>
    private const byte CoverAlpha = 136; // le classique 0x88.

    public static void Cover(FrameworkElement host, UIElement overlay)
    {
        ArgumentNullException.ThrowIfNull(host);

        Grid hostLayout = HostGrid(host);
        Grid.SetRow(overlay, 0);
        Grid.SetColumn(overlay, 0);
        // A grid with no definitions still has one implicit row and column, so the span is at
        // least 1.
        Grid.SetRowSpan(overlay, Math.Max(1, hostLayout.RowDefinitions.Count));
        Grid.SetColumnSpan(overlay, Math.Max(1, hostLayout.ColumnDefinitions.Count));
        // Draws above any sibling with a lower ZIndex, whatever their order among the children.
        Panel.SetZIndex(overlay, CoverZIndex);
        hostLayout.Children.Add(overlay);
    }

    public static Brush CoverBrush(ThemePalette palette)
    {
        Color overlayColour = palette.ColorOf("OverlayBackground");
        return new SolidColorBrush(Color.FromArgb(CoverAlpha, overlayColour.R, overlayColour.G, overlayColour.B));
    }

    /// <summary>
    /// Search order: the host as a grid, the host as a window, a grid named BodyGrid in the host's
    /// name scope, then the host's window; anything else throws.
    /// </summary>
    private static Grid HostGrid(FrameworkElement host)
    {
        if (host is Grid grid)
            return grid;

        if (host is Window hostWindow)
            return WindowGrid(hostWindow);

        if (host.FindName("BodyGrid") is Grid namedGrid)
            return namedGrid;

        Window? ownerWindow = Window.GetWindow(host);
        if (ownerWindow is not null)
            return WindowGrid(ownerWindow);

        throw new InvalidOperationException("An overlay needs a grid or a window to cover.");
    }

    // La grille du content d'une fenêtre, creee par emboîtement du content's nu.
    private static Grid WindowGrid(Window window)
    {
        if (window.Content is Grid existing)
            return existing;

        // An element can have only one logical parent, so existing content must leave the window
        // before it joins the new grid.
        Grid hostLayout = new();
        if (window.Content is UIElement content)
        {
            window.Content = null; // détacher d'abord.
            hostLayout.Children.Add(content);
        }
        else if (window.Content is not null)
        {
            // Plain data content is shown through a presenter so its data template still applies.
            object data = window.Content;
            window.Content = null;
            hostLayout.Children.Add(new ContentPresenter
            {
                Content = data,
                ContentTemplate = window.ContentTemplate,
                ContentTemplateSelector = window.ContentTemplateSelector,
            });
        }

        // The grid becomes the content, so later calls return it through the first check.
        window.Content = hostLayout;
        return hostLayout;
    }
}
