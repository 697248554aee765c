/*
 * Shows the color selection panel in a zoom-scaled, themed popup and runs it as a blocking modal.
 * The constructor builds the popup, its card and the scale transform once, and each Show call
 * re-themes and re-initializes those same instances. Show pushes a nested dispatcher frame and
 * returns only when the panel accepts or cancels, or when Close shuts the popup. The chosen color
 * comes back through the out parameter, and the bool return says whether it was accepted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Fast.Grid.Editors;
using Fast.Wpf;

namespace Fast.Grid.ColorPicker;

/// <summary>
/// Top-level borderless popup hosting the color picker. The content is wrapped
/// in a rounded, drop-shadowed card so the popup renders with the app's visual
/// language instead of the default WPF popup chrome.
/// </summary>
public sealed class ColorPickerPopup
{
    private readonly Popup _popup;
    private readonly ColorSelectionPanel _panel;
    private readonly Border _chrome;
    /// <summary>
    /// The card's LayoutTransform holds this one instance, so Show only has to update its scales
    /// for the whole card to follow the current zoom.
    /// </summary>
    private readonly ScaleTransform _zoom = new(1, 1);

    public ColorPickerPopup()
    {
        _panel = new ColorSelectionPanel();

        var chrome = new Border
        {
            Child = _panel,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(2),
            SnapsToDevicePixels = true,
            Effect = new DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 6,
                Opacity = 0.38,
                Direction = 270,
                Color = Colors.Black
            },
            LayoutTransform = _zoom
        };
        // Kept so that Show can restyle the card's chrome and border for each palette.
        _chrome = chrome;

        _popup = new Popup
        {
            AllowsTransparency = true,
            StaysOpen = true,
            Placement = PlacementMode.Bottom,
            Child = chrome
        };
    }

    public bool IsOpen => _popup.IsOpen;

    public void Close()
    {
        _popup.IsOpen = false;
    }

    public bool Show(FrameworkElement placementTarget, Color initialColor, System.Collections.Generic.IEnumerable<Color> gridColors, ThemePalette palette, out Color selectedColor)
    {
        // The out parameter must be assigned before anything can return, and it is overwritten
        // with the final pick at the end.
        selectedColor = initialColor;

        // The same factor goes on both axes, so a factor of 1.25 lays out the 300-wide panel at
        // 375 units.
        var zoom = ChromeProviders.ZoomFactor(true);
        _zoom.ScaleX = zoom;
        _zoom.ScaleY = zoom;

        PopupThemeStyling.ApplyChrome(_chrome, palette);
        _chrome.BorderBrush = InputChrome.BorderBrush(palette);

        _panel.ApplyTheme(palette);
        // This decides whether the Grid tab is present for this call and pushes initialColor into
        // every editor.
        _panel.Initialize(initialColor, gridColors);
        _popup.PlacementTarget = placementTarget;
        _popup.Placement = PlacementMode.Bottom;
        _popup.HorizontalOffset = 0;
        _popup.VerticalOffset = 4;

        // The nested frame keeps the dispatcher pumping while Show waits, so the popup stays
        // interactive. Clearing Continue makes PushFrame return.
        var frame = new DispatcherFrame();
        var accepted = false;
        var picked = initialColor;
        // Reads the panel's color only on accept; on cancel, picked stays at initialColor. It then
        // closes the popup and ends the frame.
        void Done(bool ok)
        {
            accepted = ok;
            if (ok) picked = _panel.SelectedColor;
            _popup.IsOpen = false;
            frame.Continue = false;
        }
        _panel.Accepted += OnAccepted;
        _panel.Cancelled += OnCancelled;
        // Closing the popup from outside (Close) ends the frame as a cancel.
        EventHandler closed = (_, _) => frame.Continue = false;
        _popup.Closed += closed;

        _popup.IsOpen = true;
        // Blocks here until Done or the Closed handler clears frame.Continue.
        Dispatcher.PushFrame(frame);
        // Unsubscribed after the frame ends so a reused popup does not pile up handlers across
        // Show calls.
        _popup.Closed -= closed;
        _panel.Accepted -= OnAccepted;
        _panel.Cancelled -= OnCancelled;

        selectedColor = picked;
        return accepted;

        void OnAccepted(object s, EventArgs e)
        {
            // Both handlers are removed before Done runs, so a second Accepted or Cancelled raised
            // while the popup closes cannot run Done again.
            _panel.Accepted -= OnAccepted;
            _panel.Cancelled -= OnCancelled;
            Done(true);
        }

        void OnCancelled(object s, EventArgs e)
        {
            _panel.Accepted -= OnAccepted;
            _panel.Cancelled -= OnCancelled;
            Done(false);
        }
    }
}
