namespace Fast.Wpf;

/// <summary>What a keystroke or edit does to an autocomplete combo, as <see cref="AutoCompleteFilterInteraction"/> classifies it.</summary>
public enum AutoCompleteInteraction
{
    CharacterEdit,
    DropDownOpen,
    SelectionChange,
    ListNavigation,
    CaretMove,
}

/// <summary>What an interaction does to the dropdown's filter.</summary>
public enum AutoCompleteFilterDecision
{
    Keep,
    ApplyTypedFilter,
    ShowAll,
}
