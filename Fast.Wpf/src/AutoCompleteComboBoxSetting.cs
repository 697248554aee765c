namespace Fast.Wpf;

/// <summary>
/// Autocompletion behavior: how typing turns into a filter, how many matches may open the dropdown, and
/// how long typing must pause before the filter is applied. Subclass and override the members you need.
/// </summary>
public class AutoCompleteComboBoxSetting
{
    /// <summary>
    /// The predicate applied to every item while the user types: <c>true</c> keeps the item, <c>false</c>
    /// hides it.
    /// </summary>
    public virtual Predicate<object> GetFilter(string query, Func<object, string> stringFromItem)
        => item => AutoCompleteMatch.IsMatch(stringFromItem(item), query);

    /// <summary>
    /// The most matches for which typing opens the dropdown.
    /// </summary>
    public virtual int MaxSuggestionCount => int.MaxValue;

    /// <summary>
    /// How long typing has to go quiet before the typed text is turned into a filter update.
    /// <see cref="TimeSpan.Zero"/> filters on every change.
    /// </summary>
    public virtual TimeSpan Delay => TimeSpan.FromMilliseconds(50);
}
