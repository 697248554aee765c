/*
 * Sizes a ComboBox drop-down to its widest item and paints the drop-down surface with brushes kept
 * on the ComboBox itself. Attach subscribes once to DropDownOpened. Each opening reapplies the
 * stored brushes and queues the sizing step on the dispatcher. The sizing step measures each
 * item's display text with the ComboBox font, adds fixed allowances, and sets the width of the
 * popup Border. ApplyDropDownSurface stores the brushes and applies them at once, so they survive
 * later openings.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Threading;

namespace Fast.Wpf;

/// <summary>
/// WPF <see cref="ComboBox"/> lets the themed popup stretch to the editor width. This helper
/// measures the widest string item and resizes the popup to hug its content (never narrower
/// than the editor).
///
/// Also applies the host theme to the popup ScrollViewer — themed ComboBoxItem templates still
/// leave the drop-down Border/ScrollViewer with default white chrome.
///
/// Attach once per editor with <see cref="Attach"/>.
/// </summary>
public static class ComboDropDownSizer {
    /// <summary>
    /// Flag that Attach has already run for a ComboBox. Its default is false, so the first Attach
    /// call passes the check.
    /// </summary>
    private static readonly DependencyProperty AttachedProperty =
        DependencyProperty.RegisterAttached(
            "ComboDropDownSizerAttached",
            typeof(bool),
            typeof(ComboDropDownSizer));

    /// <summary>Overrides the default DropDown Border background (e.g. light rust tint).</summary>
    private static readonly DependencyProperty DropDownBackgroundProperty =
        DependencyProperty.RegisterAttached(
            "DropDownBackground",
            typeof(Brush),
            typeof(ComboDropDownSizer));

    /// <summary>
    /// Stored with the background brush; ApplyStoredSurface applies neither brush unless both are
    /// set.
    /// </summary>
    private static readonly DependencyProperty DropDownForegroundProperty =
        DependencyProperty.RegisterAttached(
            "DropDownForeground",
            typeof(Brush),
            typeof(ComboDropDownSizer));

    /// <summary>
    /// Allowances in device-independent pixels, added to the measured text width in SizeToItems.
    /// </summary>
    private const double ItemPaddingHorizontal = 12d;
    private const double SwatchExtraWidth = 16d;
    private const double DropBorderChrome = 4d;
    /// <summary>
    /// Used only as a threshold in NeedsVerticalScroll; the popup's actual height is not set here.
    /// </summary>
    private const double MaxPopupHeight = 200d;

    public static void Attach(System.Windows.Controls.ComboBox combo) {
        // Without the flag, a second call would add a second handler and size the popup twice on
        // each opening.
        if (combo is null || (bool)combo.GetValue(AttachedProperty)) {
            return;
        }

        combo.SetValue(AttachedProperty, true);
        combo.DropDownOpened += OnDropDownOpened;
    }

    public static void ApplyDropDownSurface(System.Windows.Controls.ComboBox combo, Brush background, Brush foreground) {
        if (combo is null) {
            return;
        }

        combo.SetValue(DropDownBackgroundProperty, background);
        combo.SetValue(DropDownForegroundProperty, foreground);
        ApplyStoredSurface(combo);
    }

    private static void ApplyStoredSurface(System.Windows.Controls.ComboBox combo) {
        if (combo.GetValue(DropDownBackgroundProperty) is not Brush background ||
            combo.GetValue(DropDownForegroundProperty) is not Brush foreground) {
            return;
        }

        var border = FindDropDownBorder(combo);
        if (border is null) {
            return;
        }

        border.Background = background;
        TextElement.SetForeground(border, foreground);

        // A transparent ScrollViewer lets the Border background show through its area.
        if (border.Child is ScrollViewer scrollViewer) {
            scrollViewer.Background = Brushes.Transparent;
            scrollViewer.Foreground = foreground;
        }
    }

    private static void OnDropDownOpened(object? sender, EventArgs e) {
        if (sender is not System.Windows.Controls.ComboBox combo) {
            return;
        }

        ApplyStoredSurface(combo);
        ScheduleSize(combo);
    }

    private static void ScheduleSize(System.Windows.Controls.ComboBox combo) {
        // Loaded priority runs after pending layout and render work, so the popup's visual tree
        // and widths exist when sizing runs.
        combo.Dispatcher.BeginInvoke(
            DispatcherPriority.Loaded,
            new Action(() => SizeToItems(combo)));
    }

    private static void SizeToItems(System.Windows.Controls.ComboBox combo) {
        // The queued call can run after the drop-down has already closed; nothing is resized then.
        if (!combo.IsDropDownOpen) {
            return;
        }

        var border = FindDropDownBorder(combo);
        if (border is null) {
            return;
        }

        // ActualWidth is 0 until the ComboBox has had a layout pass, so RenderSize is used
        // instead.
        var comboWidth = combo.ActualWidth > 0 ? combo.ActualWidth : combo.RenderSize.Width;
        var contentNeed = MeasureWidestItem(combo);
        var swatchExtra = HasAnySwatch(combo) ? SwatchExtraWidth : 0d;
        var scrollBar = NeedsVerticalScroll(combo)
            ? SystemParameters.VerticalScrollBarWidth
            : 0d;

        // For example, a 120-wide ComboBox whose widest text is 150 gets 150 + 12 + 4 = 166, plus
        // 16 with a swatch and the system scroll bar width if needed.
        var popupWidth = Math.Max(
            comboWidth,
            contentNeed + ItemPaddingHorizontal + swatchExtra + DropBorderChrome + scrollBar);

        if (popupWidth > 0) {
            border.Width = popupWidth;
        }
    }

    private static double MeasureWidestItem(System.Windows.Controls.ComboBox combo) {
        if (combo.Items.Count == 0) {
            return 0;
        }

        var typeface = new Typeface(
            combo.FontFamily ?? SystemFonts.MessageFontFamily,
            combo.FontStyle,
            combo.FontWeight,
            combo.FontStretch);
        var fontSize = combo.FontSize > 0 ? combo.FontSize : SystemFonts.MessageFontSize;
        // The DPI scale makes the measurement match the monitor the ComboBox is on.
        var pixelsPerDip = VisualTreeHelper.GetDpi(combo).PixelsPerDip;
        var culture = CultureInfo.CurrentUICulture;

        var widest = 0d;
        foreach (var item in combo.Items) {
            var text = GetDisplayText(combo, item);
            if (text.Length == 0) {
                continue;
            }

            var formatted = new FormattedText(
                text,
                culture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                Brushes.Black,
                pixelsPerDip);

            // Trailing spaces in an item still take up width in the list, so they are counted.
            widest = Math.Max(widest, formatted.WidthIncludingTrailingWhitespace);
        }

        return widest;
    }

    /// <summary>
    /// Tries the DisplayMemberPath property, then TextSearch.TextPath, then ToString. A property
    /// getter that throws only skips that step.
    /// </summary>
    internal static string GetDisplayText(System.Windows.Controls.ComboBox combo, object? item) {
        if (item is null) {
            return string.Empty;
        }

        if (item is string text) {
            return text;
        }

        var displayMemberPath = combo.DisplayMemberPath;
        if (!string.IsNullOrEmpty(displayMemberPath)) {
            try {
                // The path is read as a single property name, so a dotted path finds no property
                // and falls through.
                var value = item.GetType().GetProperty(displayMemberPath)?.GetValue(item);
                if (value is not null) {
                    return value.ToString() ?? string.Empty;
                }
            } catch {
                // fall through to the text search path
            }
        }

        var textSearchPath = TextSearch.GetTextPath(combo);
        if (!string.IsNullOrEmpty(textSearchPath) &&
            !string.Equals(textSearchPath, displayMemberPath, StringComparison.Ordinal)) {
            try {
                var value = item.GetType().GetProperty(textSearchPath)?.GetValue(item);
                if (value is not null) {
                    return value.ToString() ?? string.Empty;
                }
            } catch {
                // fall through to ToString
            }
        }

        return item.ToString() ?? string.Empty;
    }

    private static bool HasAnySwatch(System.Windows.Controls.ComboBox combo) {
        foreach (var item in combo.Items) {
            // Only items implementing IColoredListItem with a background alpha above zero count;
            // one such item widens the whole popup.
            if (item is IColoredListItem coloredListItem &&
                coloredListItem.Background is { A: > 0 }) {
                return true;
            }
        }

        return false;
    }

    private static bool NeedsVerticalScroll(System.Windows.Controls.ComboBox combo) {
        // Rough per-item height in DIP (themed ComboBoxItem padding).
        var itemHeight = Math.Max(combo.FontSize + 8d, 20d);
        var totalHeight = combo.Items.Count * itemHeight;
        return totalHeight > MaxPopupHeight;
    }

    private static Border? FindDropDownBorder(System.Windows.Controls.ComboBox combo) {
        // Building the template first makes PART_Popup findable even before the first layout.
        combo.ApplyTemplate();
        if (combo.Template?.FindName("PART_Popup", combo) is not Popup popup) {
            return null;
        }

        // The Border is often the popup's direct child, and checking that avoids a tree search.
        if (popup.Child is Border namedBorder && namedBorder.Name == "DropDownBorder") {
            return namedBorder;
        }

        var root = popup.Child;
        return root is not null
            ? FindNamedDescendant<Border>(root, "DropDownBorder")
            : null;
    }

    private static T? FindNamedDescendant<T>(DependencyObject root, string name)
        where T : FrameworkElement {
        // The root is tested first, then the first descendant of type T with the given name is
        // returned. The result is null when nothing matches.
        if (root is T typed && typed.Name == name) {
            return typed;
        }

        foreach (var child in VisualTree.Descendants<T>(root)) {
            if (child.Name == name) {
                return child;
            }
        }

        return default;
    }
}
