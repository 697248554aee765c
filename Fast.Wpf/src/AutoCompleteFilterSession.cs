namespace Fast.Wpf;

/// <summary>
/// The dropdown's filter state with a single owner: whether the full list or a typed filter is shown,
/// and for which query.
/// </summary>
/// <remarks>
/// It changes only when <see cref="AutoCompleteFilterInteraction.Decide"/> says an interaction affects the
/// filter: a character edit applies the typed query, an explicit open shows all items.
/// </remarks>
public sealed class AutoCompleteFilterSession
{
    /// <summary>True while the dropdown shows its full item list rather than a typed filter result.</summary>
    public bool ShowingAll { get; private set; } = true;

    /// <summary>The query of the last typed filter; empty while showing all.</summary>
    public string Query { get; private set; } = "";

    /// <summary>Whether the current filter result is a typed filter for a nonempty query.</summary>
    public bool UsesTypedFilter => !ShowingAll && Query.Length > 0;

    /// <summary>
    /// Applies the filter decision for <paramref name="interaction"/>.
    /// </summary>
    /// <param name="editedText">
    /// The box text a <see cref="AutoCompleteInteraction.CharacterEdit"/> produced; ignored otherwise.
    /// Empty text is legal here - backspacing to "" is a typed filter with nothing to match, and it must
    /// not flip the session back to showing everything.
    /// </param>
    public void Note(AutoCompleteInteraction interaction, string? editedText = null)
    {
        switch (AutoCompleteFilterInteraction.Decide(interaction))
        {
            case AutoCompleteFilterDecision.ApplyTypedFilter:
                // An empty editedText still leaves ShowingAll false, so backspacing to empty does
                // not count as an explicit show-all.
                ShowingAll = false;
                Query = editedText ?? "";
                break;
            case AutoCompleteFilterDecision.ShowAll:
                ShowingAll = true;
                Query = "";
                break;
        }
    }

    /// <summary>
    /// Returns the session to showing all items with an empty query.
    /// </summary>
    public void Reset()
    {
        ShowingAll = true;
        Query = "";
    }

    /// <summary>
    /// The predicate for the current state: the setting's filter for the typed query, or one that keeps
    /// every item when no typed filter applies.
    /// </summary>
    public Predicate<object> CreatePredicate(
        AutoCompleteComboBoxSetting setting, Func<object, string> stringFromItem)
    {
        if (setting is null) throw new ArgumentNullException(nameof(setting));
        if (stringFromItem is null) throw new ArgumentNullException(nameof(stringFromItem));
        // The catch-all predicate covers both showing all and an empty typed query.
        if (!UsesTypedFilter) return static _ => true;
        return setting.GetFilter(Query, stringFromItem);
    }
}
