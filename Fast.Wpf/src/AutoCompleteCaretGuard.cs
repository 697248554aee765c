using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Fast.Wpf;

/// <summary>
/// Keeps the editable combo text box caret at the end while typing or selecting.
/// Full Ctrl+A is preserved for shortcuts; every user text edit collapses it back to the tail.
/// </summary>
public static class AutoCompleteCaretGuard {
    private static readonly DependencyProperty AttachedProperty =
        DependencyProperty.RegisterAttached(
            "CaretGuardAttached",
            typeof(bool),
            typeof(AutoCompleteCaretGuard));

    private static readonly DependencyProperty KeepCaretAtEndProperty =
        DependencyProperty.RegisterAttached(
            "KeepCaretAtEnd",
            typeof(bool),
            typeof(AutoCompleteCaretGuard));

    private static readonly DependencyProperty FixingProperty =
        DependencyProperty.RegisterAttached(
            "CaretGuardFixing",
            typeof(bool),
            typeof(AutoCompleteCaretGuard));

    private static readonly DependencyProperty PreserveUserSelectionProperty =
        DependencyProperty.RegisterAttached(
            "PreserveUserSelection",
            typeof(bool),
            typeof(AutoCompleteCaretGuard));

    private static readonly DependencyProperty PointerSelectingProperty =
        DependencyProperty.RegisterAttached(
            "PointerSelecting",
            typeof(bool),
            typeof(AutoCompleteCaretGuard));

    public static void Attach(System.Windows.Controls.ComboBox combo) {
        if (combo == null) return;
        if ((bool)combo.GetValue(AttachedProperty)) return;

        combo.SetValue(AttachedProperty, true);
        combo.IsTextSearchEnabled = false;
        combo.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown), true);
        combo.AddHandler(UIElement.KeyUpEvent, new KeyEventHandler(OnKeyUp), true);
        combo.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnPreviewMouseLeftButtonDown), true);
        combo.AddHandler(UIElement.PreviewMouseMoveEvent, new MouseEventHandler(OnPreviewMouseMove), true);
        combo.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(OnPreviewMouseLeftButtonUp), true);
        combo.AddHandler(CommandManager.PreviewExecutedEvent, new ExecutedRoutedEventHandler(OnPreviewExecuted), true);
        combo.AddHandler(TextCompositionManager.PreviewTextInputEvent, new TextCompositionEventHandler(OnPreviewTextInput), true);
        combo.AddHandler(TextCompositionManager.TextInputEvent, new TextCompositionEventHandler(OnTextInput), true);
        combo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnTextChanged));
        combo.AddHandler(TextBoxBase.SelectionChangedEvent, new RoutedEventHandler(OnTextSelectionChanged), true);
        combo.DropDownOpened += (_, _) => {
            if (GetKeepCaretAtEnd(combo)) ScheduleFix(combo);
        };
    }

    /// <summary> Restores caret-at-end mode after highlight or external code selected a range. </summary>
    public static void KeepCaretAtEnd(System.Windows.Controls.ComboBox combo) {
        SetKeepCaretAtEnd(combo, true);
        ScheduleFix(combo);
    }

    /// <summary> Allows explicit Select All (shortcut) to stay selected until the next edit. </summary>
    public static void AllowSelectAll(System.Windows.Controls.ComboBox combo) {
        SetKeepCaretAtEnd(combo, false);
    }

    /// <summary> True while typed suggestions should force the caret to the end. </summary>
    public static bool IsKeepCaretAtEnd(System.Windows.Controls.ComboBox combo) {
        return combo != null && GetKeepCaretAtEnd(combo);
    }

    /// <summary>
    /// True when a full-text selection should collapse to the end (Select All, implicit textbox select).
    /// </summary>
    public static bool ShouldCollapseFullSelection(bool keepCaretAtEnd, string text, int selectionStart, int selectionLength) {
        return ShouldCollapseFullSelection(keepCaretAtEnd, false, text, selectionStart, selectionLength);
    }

    /// <summary>
    /// True when a full-text selection should collapse to the end (Select All, implicit textbox select).
    /// Ignored while <paramref name="userSelection"/> is true (drag, double-click, or shortcut selection).
    /// </summary>
    public static bool ShouldCollapseFullSelection(
        bool keepCaretAtEnd,
        bool userSelection,
        string text,
        int selectionStart,
        int selectionLength) {
        if (userSelection) return false;
        if (!keepCaretAtEnd) return false;
        if (string.IsNullOrEmpty(text)) return false;
        return selectionStart == 0 && selectionLength == text.Length;
    }

    /// <summary> True for shortcut selections the user asked for explicitly. </summary>
    public static bool IsUserSelectionGesture(Key key, ModifierKeys modifiers) {
        if ((modifiers & ModifierKeys.Alt) != 0) return false;
        if ((modifiers & ModifierKeys.Control) != 0 && (modifiers & ModifierKeys.Shift) == 0 && key == Key.A)
            return true;
        // Shift with Home / End / Left / Right extends the selection without a letter key.
        return (modifiers & ModifierKeys.Shift) != 0
            && (key == Key.End || key == Key.Home || key == Key.Left || key == Key.Right);
    }

    /// <summary> True when double-click or drag produced a text range for this slice. </summary>
    public static bool ShouldPreserveUserSelection(int clickCount, bool dragSelecting) {
        return clickCount >= 2 || dragSelecting;
    }

    /// <summary> True when the last selection came from drag, double-click, or a shortcut. </summary>
    public static bool IsUserSelectionPreserved(System.Windows.Controls.ComboBox combo) {
        return combo != null && GetPreserveUserSelection(combo);
    }

    /// <summary> True when committed text is still fully selected and shortcuts may reuse it. </summary>
    public static bool ShouldPreserveSelectAll(
        bool keepCaretAtEnd,
        string text,
        int selectionStart,
        int selectionLength) {
        if (keepCaretAtEnd) return false;
        if (string.IsNullOrEmpty(text)) return false;
        return selectionStart == 0 && selectionLength == text.Length;
    }

    /// <summary> True for navigation, function and modifier keys that do not edit the text. </summary>
    public static bool IsCaretNeutralKey(Key key) {
        return key == Key.Tab
            || key == Key.Enter
            || key == Key.Escape
            || key == Key.End
            || key == Key.Home
            || key == Key.Left
            || key == Key.Up
            || key == Key.Right
            || key == Key.Down
            || key == Key.LWin
            || key == Key.RWin
            || (key >= Key.F1 && key <= Key.F24)
            || key == Key.LeftShift
            || key == Key.RightShift
            || key == Key.LeftCtrl
            || key == Key.RightCtrl
            || key == Key.LeftAlt
            || key == Key.RightAlt
            || key == Key.System;
    }

    private static bool GetKeepCaretAtEnd(System.Windows.Controls.ComboBox combo) {
        return (bool)combo.GetValue(KeepCaretAtEndProperty);
    }

    private static void SetKeepCaretAtEnd(System.Windows.Controls.ComboBox combo, bool value) {
        combo.SetValue(KeepCaretAtEndProperty, value);
    }

    private static bool GetPreserveUserSelection(System.Windows.Controls.ComboBox combo) {
        return (bool)combo.GetValue(PreserveUserSelectionProperty);
    }

    private static void SetPreserveUserSelection(System.Windows.Controls.ComboBox combo, bool value) {
        combo.SetValue(PreserveUserSelectionProperty, value);
    }

    private static bool GetPointerSelecting(System.Windows.Controls.ComboBox combo) {
        return (bool)combo.GetValue(PointerSelectingProperty);
    }

    private static void SetPointerSelecting(System.Windows.Controls.ComboBox combo, bool value) {
        combo.SetValue(PointerSelectingProperty, value);
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e) {
        if (sender is not System.Windows.Controls.ComboBox combo) return;

        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        if (IsUserSelectionGesture(key, modifiers)) {
            SetPreserveUserSelection(combo, true);
            return;
        }

        // Pure modifier keydowns must not clear the highlight.
        if (key == Key.LeftShift || key == Key.RightShift || key == Key.LeftCtrl || key == Key.RightCtrl
            || key == Key.LeftAlt || key == Key.RightAlt) {
            return;
        }
        if (IsCaretNeutralKey(key)) SetPreserveUserSelection(combo, false);
    }

    private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e) {
        if (string.IsNullOrEmpty(e.Text)) return;
        if (sender is not System.Windows.Controls.ComboBox combo) return;
        SetPreserveUserSelection(combo, false);
        SetKeepCaretAtEnd(combo, true);
    }

    private static void OnKeyUp(object sender, KeyEventArgs e) {
        if (Keyboard.Modifiers != ModifierKeys.None) return;
        if (IsCaretNeutralKey(e.Key)) return;

        if (sender is not System.Windows.Controls.ComboBox combo) return;
        SetPreserveUserSelection(combo, false);
        SetKeepCaretAtEnd(combo, true);
        ScheduleFix(combo);
    }

    private static void OnPreviewExecuted(object sender, ExecutedRoutedEventArgs e) {
        if (sender is not System.Windows.Controls.ComboBox combo) return;
        if (e.Command == ApplicationCommands.SelectAll) {
            SetPreserveUserSelection(combo, true);
        }
    }

    private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        if (sender is not System.Windows.Controls.ComboBox combo) return;
        if (!IsInsideEditableTextBox(combo, e.OriginalSource as DependencyObject)) {
            SetPointerSelecting(combo, false);
            return;
        }
        SetPointerSelecting(combo, true);
        SetPreserveUserSelection(combo, ShouldPreserveUserSelection(e.ClickCount, false));
    }

    private static void OnPreviewMouseMove(object sender, MouseEventArgs e) {
        if (sender is not System.Windows.Controls.ComboBox combo) return;
        if (!GetPointerSelecting(combo) || e.LeftButton != MouseButtonState.Pressed) return;
        if (ShouldPreserveUserSelection(1, true))
            SetPreserveUserSelection(combo, true);
    }

    private static void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
        if (sender is not System.Windows.Controls.ComboBox combo) return;
        SetPointerSelecting(combo, false);
    }

    private static void OnTextInput(object sender, TextCompositionEventArgs e) {
        if (string.IsNullOrEmpty(e.Text)) return;
        if (sender is not System.Windows.Controls.ComboBox combo) return;
        SetKeepCaretAtEnd(combo, true);
        ScheduleFix(combo);
    }

    private static void OnTextChanged(object sender, TextChangedEventArgs e) {
        if (sender is not System.Windows.Controls.ComboBox combo) return;
        if (!GetKeepCaretAtEnd(combo)) return;
        ScheduleFix(combo);
    }

    private static void OnTextSelectionChanged(object sender, RoutedEventArgs e) {
        if (sender is not System.Windows.Controls.ComboBox combo) return;
        if ((bool)combo.GetValue(FixingProperty)) return;
        if (!GetKeepCaretAtEnd(combo)) return;

        if (e.OriginalSource is System.Windows.Controls.TextBox tb) {
            CollapseIfFullSelection(combo, tb);
        } else {
            Fix(combo);
        }
    }

    private static void ScheduleFix(System.Windows.Controls.ComboBox combo) {
        Fix(combo);
        var dispatcher = combo.Dispatcher;
        dispatcher.BeginInvoke(() => Fix(combo), System.Windows.Threading.DispatcherPriority.Send);
        dispatcher.BeginInvoke(() => Fix(combo), System.Windows.Threading.DispatcherPriority.Input);
        dispatcher.BeginInvoke(() => Fix(combo), System.Windows.Threading.DispatcherPriority.Loaded);
        dispatcher.BeginInvoke(() => Fix(combo), System.Windows.Threading.DispatcherPriority.Render);
        dispatcher.BeginInvoke(() => Fix(combo), System.Windows.Threading.DispatcherPriority.ContextIdle);
        dispatcher.BeginInvoke(() => Fix(combo), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private static void Fix(System.Windows.Controls.ComboBox combo) {
        if (!GetKeepCaretAtEnd(combo)) return;

        var tb = FindEditableTextBox(combo);
        if (tb != null) CollapseIfFullSelection(combo, tb);
    }

    private static void CollapseIfFullSelection(System.Windows.Controls.ComboBox combo, System.Windows.Controls.TextBox tb) {
        if (!ShouldCollapseFullSelection(
                true,
                GetPreserveUserSelection(combo),
                tb.Text,
                tb.SelectionStart,
                tb.SelectionLength)) {
            return;
        }

        combo.SetValue(FixingProperty, true);
        try {
            tb.Select(tb.Text.Length, 0);
        } finally {
            combo.SetValue(FixingProperty, false);
        }
    }

    public static System.Windows.Controls.TextBox FindEditableTextBox(System.Windows.Controls.ComboBox combo) {
        combo.ApplyTemplate();
        if (combo.Template?.FindName("PART_EditableTextBox", combo) is System.Windows.Controls.TextBox named) return named;
        return FindDescendant(combo, "PART_EditableTextBox");
    }

    private static System.Windows.Controls.TextBox FindDescendant(DependencyObject root, string name) {
        foreach (var tb in VisualTree.Descendants<System.Windows.Controls.TextBox>(root)) {
            if (tb.Name == name) return tb;
        }
        return null;
    }

    private static bool IsInsideEditableTextBox(System.Windows.Controls.ComboBox combo, DependencyObject source) {
        var editable = FindEditableTextBox(combo);
        if (editable == null || source == null) return false;

        for (var node = source; node != null; node = Parent(node)) {
            if (ReferenceEquals(node, editable)) return true;
        }
        return false;
    }

    private static DependencyObject Parent(DependencyObject node) {
        if (node is Visual)
            return VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node);
        return LogicalTreeHelper.GetParent(node);
    }
}
