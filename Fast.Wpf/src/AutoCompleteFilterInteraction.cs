using System.Windows.Input;

namespace Fast.Wpf;

/// <summary>
/// Maps keystrokes and edits to autocomplete dropdown filter actions. Modifier state is passed in as a
/// parameter, so the table stays pure and testable without a focused window.
/// </summary>
public static class AutoCompleteFilterInteraction
{
    /// <summary>The dropdown decision for an interaction; everything unnamed stays a <see cref="AutoCompleteFilterDecision.Keep">Keep</see>.</summary>
    public static AutoCompleteFilterDecision Decide(AutoCompleteInteraction interaction) => interaction switch
    {
        AutoCompleteInteraction.CharacterEdit => AutoCompleteFilterDecision.ApplyTypedFilter,
        AutoCompleteInteraction.DropDownOpen  => AutoCompleteFilterDecision.ShowAll,
        _                                     => AutoCompleteFilterDecision.Keep,
    };

    /// <summary>
    /// Classifies a key press with its modifiers as an autocomplete interaction.
    /// </summary>
    public static AutoCompleteInteraction ClassifyKey(Key key, ModifierKeys modifiers)
    {
        // Explicit openers: Ctrl+Space, F4 without Alt, Alt+Down.
        if (key == Key.Space && (modifiers & ModifierKeys.Control) != 0) return AutoCompleteInteraction.DropDownOpen;
        // Alt+F4 is excluded so closing the window is not taken as an open request.
        if (key == Key.F4 && (modifiers & ModifierKeys.Alt) == 0)         return AutoCompleteInteraction.DropDownOpen;
        // Checked before the list-navigation branch, which would otherwise classify Alt+Down as
        // navigation.
        if (key == Key.Down && (modifiers & ModifierKeys.Alt) != 0)       return AutoCompleteInteraction.DropDownOpen;

        // Shift with a caret key extends the text selection.
        if ((modifiers & ModifierKeys.Shift) != 0 &&
            (key == Key.End || key == Key.Home ||
             key == Key.Left || key == Key.Right))
            return AutoCompleteInteraction.SelectionChange;

        // Moving through the list.
        if (key == Key.PageUp || key == Key.PageDown ||
            key == Key.Up     || key == Key.Down)
            return AutoCompleteInteraction.ListNavigation;

        // Caret motion, commit and dismiss keys, and lone modifier or system keys.
        if (key == Key.Tab   || key == Key.Enter || key == Key.CapsLock || key == Key.Escape ||
            key == Key.End   || key == Key.Home  || key == Key.Left     || key == Key.Right ||
            key == Key.LWin  || key == Key.RWin  || key == Key.Apps ||
            (key >= Key.NumLock && key <= Key.RightAlt) ||
            key == Key.System)
            return AutoCompleteInteraction.CaretMove;

        // Deletions edit the text.
        if (key == Key.Back || key == Key.Delete) return AutoCompleteInteraction.CharacterEdit;

        // Ctrl chords: paste, cut, undo and redo edit; select-all selects; the rest leave the text alone.
        if ((modifiers & ModifierKeys.Control) != 0 && (modifiers & ModifierKeys.Alt) == 0)
        {
            // Ctrl+Y and Ctrl+Z are redo and undo, which change the text; Shift is allowed, so
            // Ctrl+Shift+Z counts as an edit.
            if (key == Key.V || key == Key.X || key == Key.Y || key == Key.Z)
                return AutoCompleteInteraction.CharacterEdit;
            if (key == Key.A && (modifiers & ModifierKeys.Shift) == 0)
                return AutoCompleteInteraction.SelectionChange;
            // Any other Ctrl chord, including letters, is not typing, so IsPrintableKey is never
            // reached for it.
            return AutoCompleteInteraction.CaretMove;
        }

        // Shift+Insert pastes.
        if (key == Key.Insert && (modifiers & ModifierKeys.Shift) != 0) return AutoCompleteInteraction.CharacterEdit;

        // Printables edit the text.
        if (IsPrintableKey(key)) return AutoCompleteInteraction.CharacterEdit;

        // Unknown keys default to CaretMove so they never trigger a filter pass.
        return AutoCompleteInteraction.CaretMove;
    }

    /// <summary>Only a physical Down/Up without Alt opens a closed dropdown into the full list.</summary>
    public static AutoCompleteFilterDecision ArrowKeyDecision(bool isDropDownOpen, Key key, ModifierKeys modifiers)
    {
        if (key != Key.Down && key != Key.Up) return AutoCompleteFilterDecision.Keep;
        if ((modifiers & ModifierKeys.Alt) != 0) return AutoCompleteFilterDecision.Keep;
        return isDropDownOpen ? AutoCompleteFilterDecision.Keep : AutoCompleteFilterDecision.ShowAll;
    }

    /// <summary>True when an arrow key on a closed dropdown must show the whole item list.</summary>
    public static bool ArrowKeyOpensFullList(bool isDropDownOpen, Key key, ModifierKeys modifiers)
        => ArrowKeyDecision(isDropDownOpen, key, modifiers) == AutoCompleteFilterDecision.ShowAll;

    /// <summary>A <c>TextInput</c> that inserts characters is an edit.</summary>
    public static bool IsCharacterTextInput(string? text) => !string.IsNullOrEmpty(text);

    private static bool IsPrintableKey(Key key)
    {
        if (key == Key.Space) return true;
        if (key >= Key.D0 && key <= Key.D9) return true;
        if (key >= Key.A && key <= Key.Z) return true;
        if (key >= Key.NumPad0 && key <= Key.NumPad9) return true;
        if (key == Key.Multiply || key == Key.Add || key == Key.Subtract ||
            key == Key.Decimal  || key == Key.Divide) return true;
        // The Oem range covers punctuation keys whose characters vary with the keyboard layout.
        return key >= Key.Oem1 && key <= Key.Oem102;
    }
}
