/*
 * A TextBlock that shows an item's text and, inside a dropdown row of an editable ComboBox, splits
 * it into runs so characters matching the combo's current text are bold on a translucent
 * background. On Loaded it finds the enclosing ComboBox and subscribes to its text, selection and
 * dropdown-open events, unsubscribing on Unloaded. Each of those events, a SourceText change or a
 * DataContext change rebuilds the inlines from scratch. Outside a dropdown row, as in the
 * selection box, it shows the selected item or combo text without highlighting.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace Fast.Wpf;

/// <summary>
/// Dropdown row text: highlights matched query characters when the row sits in an editable ComboBox's item list.
/// </summary>
public sealed class AutoCompleteMatchTextBlock : TextBlock
{
    public static readonly DependencyProperty SourceTextProperty = DependencyProperty.Register(
        nameof(SourceText),
        typeof(string),
        typeof(AutoCompleteMatchTextBlock),
        new PropertyMetadata(string.Empty, (d, _) => ((AutoCompleteMatchTextBlock)d).Rebuild()));

    private System.Windows.Controls.ComboBox? _combo;
    /// <summary>
    /// Keeps repeated Loaded events from subscribing twice; Detach removes handlers through new
    /// delegates for the same methods, which compare equal to the ones added.
    /// </summary>
    private bool _hooked;

    public string SourceText
    {
        get => (string)GetValue(SourceTextProperty);
        set => SetValue(SourceTextProperty, value ?? "");
    }

    public AutoCompleteMatchTextBlock()
    {
        VerticalAlignment = VerticalAlignment.Center;
        TextWrapping = TextWrapping.NoWrap;

        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        DataContextChanged += (_, _) => Rebuild();
    }

    private void Attach()
    {
        if (_hooked)
        {
            return;
        }

        _combo = FindAncestorCombo(this);
        // Without a ComboBox ancestor the block stays unhooked and rebuilds only on SourceText or
        // DataContext changes; a later Loaded retries.
        if (_combo == null)
        {
            return;
        }

        _hooked = true;
        _combo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnComboTextChanged));
        _combo.SelectionChanged += OnSelectionChanged;
        _combo.DropDownOpened += OnDropDownOpened;
        Rebuild();
    }

    private void Detach()
    {
        if (!_hooked || _combo == null)
        {
            return;
        }

        _combo.RemoveHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnComboTextChanged));
        _combo.SelectionChanged -= OnSelectionChanged;
        _combo.DropDownOpened -= OnDropDownOpened;
        _combo = null;
        _hooked = false;
    }

    private void OnComboTextChanged(object? sender, TextChangedEventArgs e) => Rebuild();

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e) => Rebuild();

    private void OnDropDownOpened(object? sender, EventArgs e) => Rebuild();

    private void Rebuild()
    {
        var display = ResolveDisplayText();
        // Cleared before every build so runs never pile up across rebuilds.
        Inlines.Clear();

        if (string.IsNullOrEmpty(display))
        {
            return;
        }

        var query = CurrentQuery();
        var shouldHighlight = ShouldHighlightMatches();
        // Highlighting needs both a dropdown row and an editable combo; otherwise the whole text
        // goes into one run.
        var spans = shouldHighlight
            ? AutoCompleteMatch.GetHighlightSpans(display, query)
            : new List<(int, int)>();

        if (spans.Count == 0)
        {
            Inlines.Add(new Run(display));
            return;
        }

        var highlightBackground = ResolveHighlightBackground();
        var highlightForeground = ResolveHighlightForeground();
        var pos = 0;

        // Gaps between spans become plain runs and each span a semi-bold run. Example: "Hoitma"
        // with query "hit" gives spans (0, 1) and (2, 2), producing highlighted "H", plain "o",
        // highlighted "it" and plain "ma".
        foreach (var (start, length) in spans)
        {
            if (start > pos)
            {
                Inlines.Add(new Run(display[pos..start]));
            }

            var run = new Run(display.Substring(start, length))
            {
                FontWeight = FontWeights.SemiBold
            };

            if (highlightForeground != null)
            {
                run.Foreground = highlightForeground;
            }

            if (highlightBackground != null)
            {
                Inlines.Add(new Span(run)
                {
                    Background = highlightBackground
                });
            }
            else
            {
                Inlines.Add(run);
            }

            pos = start + length;
        }

        if (pos < display.Length)
        {
            Inlines.Add(new Run(display[pos..]));
        }
    }

    private string ResolveDisplayText()
    {
        // Outside a dropdown row the selected item wins, then the combo's text; inside a row,
        // SourceText from the template binding comes first, then the DataContext item.
        var combo = _combo ?? FindAncestorCombo(this);
        var inDropDown = IsInsideSelectorItem(this);

        if (!inDropDown && combo?.SelectedItem != null)
        {
            return ResolveSourceText(combo.SelectedItem, combo);
        }

        if (!inDropDown && !string.IsNullOrEmpty(combo?.Text))
        {
            return combo.Text;
        }

        if (!string.IsNullOrEmpty(SourceText))
        {
            return SourceText;
        }

        if (DataContext != null)
        {
            return ResolveSourceText(DataContext, combo);
        }

        return SourceText ?? "";
    }

    private string CurrentQuery()
    {
        // The enclosing combo's text, or empty when there is no combo.
        return _combo?.Text ?? FindAncestorCombo(this)?.Text ?? "";
    }

    private bool ShouldHighlightMatches()
    {
        if (!IsInsideSelectorItem(this))
        {
            return false;
        }

        var combo = _combo ?? FindAncestorCombo(this);
        return combo is { IsEditable: true };
    }

    private Brush ResolveHighlightBackground()
    {
        // The theme's highlight color at alpha 72 of 255, about 28% opacity, with a fixed color at
        // the same alpha when that brush is not found or no combo is hooked.
        if (_combo?.TryFindResource(SystemColors.HighlightBrushKey) is SolidColorBrush baseBrush)
        {
            var c = baseBrush.Color;
            return new SolidColorBrush(Color.FromArgb(72, c.R, c.G, c.B));
        }

        return new SolidColorBrush(Color.FromArgb(72, 255, 196, 0));
    }

    private Brush? ResolveHighlightForeground()
    {
        // Null leaves matched runs in the inherited foreground.
        return null;
    }

    private static string ResolveSourceText(object data, System.Windows.Controls.ComboBox? combo)
    {
        // Items that are neither strings nor IColoredListItem go through
        // ComboDropDownSizer.GetDisplayText when a combo is known, else ToString.
        return data switch
        {
            string s => s,
            IColoredListItem item => item.DisplayText,
            null => "",
            _ when combo != null => ComboDropDownSizer.GetDisplayText(combo, data),
            _ => data.ToString() ?? ""
        };
    }

    private static bool IsInsideSelectorItem(DependencyObject? current)
    {
        while (current != null)
        {
            if (current is ComboBoxItem or ListBoxItem)
            {
                return true;
            }

            // Each step takes the visual parent and, where there is none, the FrameworkElement's
            // logical Parent.
            current = VisualTreeHelper.GetParent(current)
                      ?? (current as FrameworkElement)?.Parent;
        }

        return false;
    }

    private static System.Windows.Controls.ComboBox? FindAncestorCombo(DependencyObject? current)
    {
        while (current != null)
        {
            if (current is System.Windows.Controls.ComboBox combo)
            {
                return combo;
            }

            current = VisualTreeHelper.GetParent(current)
                      ?? (current as FrameworkElement)?.Parent;
        }

        return null;
    }
}
