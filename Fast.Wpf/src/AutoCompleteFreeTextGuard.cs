/*
 * Keeps an editable ComboBox from overwriting what the user typed with the text of an item it
 * selects on its own. Per-combo state lives in private attached properties: the accepted typed
 * text, whether that baseline exists, whether the latest mouse or key action picked from the list,
 * whether an editing key is pending, an Enter flag armed by NoteEnterCommit, and a Syncing flag.
 * The preview mouse and key handlers classify each action first. The text-input, text-changed and
 * selection-changed handlers then either accept the displayed text as the new baseline or write
 * the stored typed text back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Fast.Wpf;

public static class AutoCompleteFreeTextGuard
{
    private static readonly DependencyProperty AttachedProperty = DependencyProperty.RegisterAttached(
        "FreeTextGuardAttached", typeof(bool), typeof(AutoCompleteFreeTextGuard));

    private static readonly DependencyProperty TypedTextProperty = DependencyProperty.RegisterAttached(
        "TypedText", typeof(string), typeof(AutoCompleteFreeTextGuard));

    private static readonly DependencyProperty HasTypedProperty = DependencyProperty.RegisterAttached(
        "HasTyped", typeof(bool), typeof(AutoCompleteFreeTextGuard));

    private static readonly DependencyProperty UserChoseProperty = DependencyProperty.RegisterAttached(
        "UserChoseFromList", typeof(bool), typeof(AutoCompleteFreeTextGuard));

    private static readonly DependencyProperty UserEditingProperty = DependencyProperty.RegisterAttached(
        "UserEditing", typeof(bool), typeof(AutoCompleteFreeTextGuard));

    /// <summary>
    /// True only while DetachSelectionKeepText or RestoreTypedText writes to the combo, so the text
    /// and selection events raised by those writes are ignored by the handlers.
    /// </summary>
    private static readonly DependencyProperty SyncingProperty = DependencyProperty.RegisterAttached(
        "Syncing", typeof(bool), typeof(AutoCompleteFreeTextGuard));

    /// <summary>
    /// Armed by NoteEnterCommit and consumed by the next Enter press, which then counts as a list
    /// choice; any other key disarms it.
    /// </summary>
    private static readonly DependencyProperty EnterCommitProperty = DependencyProperty.RegisterAttached(
        "EnterCommit", typeof(bool), typeof(AutoCompleteFreeTextGuard));

    public static void Attach(System.Windows.Controls.ComboBox combo)
    {
        if (combo == null)
        {
            return;
        }

        if ((bool)combo.GetValue(AttachedProperty))
        {
            return;
        }

        combo.SetValue(AttachedProperty, true);
        combo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnTextChanged));
        // handledEventsToo lets the guard see input that the combo or its inner text box has
        // already marked handled.
        combo.AddHandler(TextCompositionManager.TextInputEvent, new TextCompositionEventHandler(OnTextInput), handledEventsToo: true);
        combo.SelectionChanged += OnSelectionChanged;
        combo.AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(OnPreviewMouseDown), handledEventsToo: true);
        combo.AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown), handledEventsToo: true);
    }

    public static void NoteListChoice(System.Windows.Controls.ComboBox combo)
    {
        if (combo == null)
        {
            return;
        }

        // Marks the next change as a deliberate pick, so OnTextChanged adopts it as the baseline
        // and OnSelectionChanged leaves it alone.
        combo.SetValue(UserChoseProperty, true);
    }

    public static void NoteEnterCommit(System.Windows.Controls.ComboBox combo)
    {
        if (combo == null)
        {
            return;
        }

        NoteListChoice(combo);
        combo.SetValue(EnterCommitProperty, true);
    }

    /// <summary>
    /// A list choice never restores; otherwise restore when the texts differ under current-culture
    /// comparison, with a null displayed text compared as empty. Example: typed "ab" and displayed
    /// "abc" gives true, and typed "" with displayed null gives false.
    /// </summary>
    public static bool ShouldRestoreTypedText(string typedText, string displayedText, bool userChoseFromList)
    {
        if (userChoseFromList)
        {
            return false;
        }

        return !string.Equals(typedText, displayedText ?? string.Empty, StringComparison.CurrentCulture);
    }

    private static void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        var combo = sender as System.Windows.Controls.ComboBox;
        if (combo == null)
        {
            return;
        }

        // The pick flag is set to whether the click landed inside a ComboBoxItem, so clicking a
        // row counts as a pick and clicking elsewhere clears it.
        combo.SetValue(UserChoseProperty, IsOverComboBoxItem(e.OriginalSource as DependencyObject));
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        var combo = sender as System.Windows.Controls.ComboBox;
        if (combo == null)
        {
            return;
        }

        // Paging and arrow keys move through the list, so the change they cause is accepted as a
        // pick.
        if (e.Key == Key.PageUp || e.Key == Key.PageDown || e.Key == Key.Up || e.Key == Key.Down)
        {
            combo.SetValue(UserChoseProperty, true);
            return;
        }

        // Enter counts as a pick only once after NoteEnterCommit armed it; clearing the flag stops
        // a later Enter from doing the same.
        if (e.Key == Key.Enter && (bool)combo.GetValue(EnterCommitProperty))
        {
            combo.SetValue(EnterCommitProperty, false);
            combo.SetValue(UserChoseProperty, true);
            return;
        }

        // Every other key clears both flags, so a stale pick cannot let a later automatic change
        // through.
        combo.SetValue(EnterCommitProperty, false);
        combo.SetValue(UserChoseProperty, false);

        if (AutoCompleteCaretGuard.IsCaretNeutralKey(e.Key))
        {
            return;
        }

        // An editing key makes the next text change the new baseline, and the selected item is
        // cleared while the displayed text and caret are kept.
        combo.SetValue(UserEditingProperty, true);
        DetachSelectionKeepText(combo);
    }

    private static void OnTextInput(object sender, TextCompositionEventArgs e)
    {
        if (string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        var combo = sender as System.Windows.Controls.ComboBox;
        if (combo == null)
        {
            return;
        }

        combo.SetValue(UserChoseProperty, false);
        // The text displayed when this handler runs becomes the baseline.
        combo.SetValue(TypedTextProperty, DisplayedText(combo));
        combo.SetValue(HasTypedProperty, true);
        combo.SetValue(UserEditingProperty, false);
        DetachSelectionKeepText(combo);
    }

    private static void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        var combo = sender as System.Windows.Controls.ComboBox;
        if (combo == null)
        {
            return;
        }

        if ((bool)combo.GetValue(SyncingProperty))
        {
            return;
        }

        var displayed = DisplayedText(combo);
        var isEditing = (bool)combo.GetValue(UserEditingProperty);

        // The displayed text is accepted when there is no baseline yet, after an editing key, or
        // after a pick; the editing flag is consumed so it covers only one change.
        if (!(bool)combo.GetValue(HasTypedProperty) || isEditing || (bool)combo.GetValue(UserChoseProperty))
        {
            combo.SetValue(TypedTextProperty, displayed);
            combo.SetValue(HasTypedProperty, true);
            combo.SetValue(UserEditingProperty, false);
            return;
        }

        // Any other change to the text is reverted to the stored typed text when the two differ.
        var typed = combo.GetValue(TypedTextProperty) as string ?? string.Empty;
        if (ShouldRestoreTypedText(typed, displayed, false))
        {
            RestoreTypedText(combo, typed);
        }
    }

    private static void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var combo = sender as System.Windows.Controls.ComboBox;
        if (combo == null)
        {
            return;
        }

        if ((bool)combo.GetValue(SyncingProperty))
        {
            return;
        }

        // Before anything was typed, or after a pick, a selection change is left alone; otherwise
        // it is reverted when the displayed text no longer equals the typed text.
        if (!(bool)combo.GetValue(HasTypedProperty))
        {
            return;
        }

        if ((bool)combo.GetValue(UserChoseProperty))
        {
            return;
        }

        var typed = combo.GetValue(TypedTextProperty) as string ?? string.Empty;
        var displayed = DisplayedText(combo);
        if (!ShouldRestoreTypedText(typed, displayed, false))
        {
            return;
        }

        RestoreTypedText(combo, typed);
    }

    private static void DetachSelectionKeepText(System.Windows.Controls.ComboBox combo)
    {
        if (combo.SelectedItem == null)
        {
            return;
        }

        var textBox = AutoCompleteCaretGuard.FindEditableTextBox(combo);
        // Text and caret come from the inner text box when one exists, else from combo.Text with
        // the caret at the end, captured before the selection is cleared.
        var text = textBox?.Text ?? combo.Text ?? string.Empty;
        var caret = textBox?.SelectionStart ?? text.Length;
        var selectionLength = textBox?.SelectionLength ?? 0;

        combo.SetValue(SyncingProperty, true);
        try
        {
            combo.SelectedItem = null;
            combo.Text = text;
            if (textBox != null)
            {
                // Caret and selection are clamped into the rewritten text: with length 4, caret 6
                // and selection length 2 become caret 4 and length 0.
                var newCaret = Math.Clamp(caret, 0, text.Length);
                var newLength = Math.Clamp(selectionLength, 0, text.Length - newCaret);
                textBox.Select(newCaret, newLength);
            }
        }
        finally
        {
            combo.SetValue(SyncingProperty, false);
        }
    }

    private static void RestoreTypedText(System.Windows.Controls.ComboBox combo, string typed)
    {
        combo.SetValue(SyncingProperty, true);
        try
        {
            combo.Text = typed;
            AutoCompleteCaretGuard.KeepCaretAtEnd(combo);
            var textBox = AutoCompleteCaretGuard.FindEditableTextBox(combo);
            // If the inner text box still shows other text after combo.Text was set, it is written
            // directly and the caret placed after the last character.
            if (textBox != null && textBox.Text != typed)
            {
                textBox.Text = typed;
                textBox.Select(typed.Length, 0);
            }
        }
        finally
        {
            combo.SetValue(SyncingProperty, false);
        }
    }

    private static string DisplayedText(System.Windows.Controls.ComboBox combo)
    {
        // Prefers the inner text box's text, falls back to combo.Text, and never returns null.
        var editable = AutoCompleteCaretGuard.FindEditableTextBox(combo);
        if (editable != null)
        {
            return editable.Text ?? string.Empty;
        }

        return combo.Text ?? string.Empty;
    }

    private static bool IsOverComboBoxItem(DependencyObject source)
    {
        for (var node = source; node != null; node = Parent(node))
        {
            if (node is ComboBoxItem)
            {
                return true;
            }
        }

        return false;
    }

    private static DependencyObject? Parent(DependencyObject node)
    {
        // Visual nodes use their visual parent, falling back to the logical parent when that is
        // null; non-visual nodes such as text elements are followed through their logical parent
        // only.
        if (node is System.Windows.Media.Visual)
        {
            return System.Windows.Media.VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node);
        }

        return LogicalTreeHelper.GetParent(node);
    }
}
