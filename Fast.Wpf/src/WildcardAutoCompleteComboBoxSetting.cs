using System.Collections;

namespace Fast.Wpf;

/// <summary>
/// The stock <see cref="AutoCompleteComboBoxSetting"/>: wildcard/prefix filtering.
/// </summary>
public class WildcardAutoCompleteComboBoxSetting
 : AutoCompleteComboBoxSetting
{
    /// <summary>Creates the setting without an item source.</summary>
    public WildcardAutoCompleteComboBoxSetting()
    {
    }

    /// <summary>Creates the setting with a function that supplies the items.</summary>
    public WildcardAutoCompleteComboBoxSetting(Func<IEnumerable?> items) => _items = items;

    /// <summary>
    /// Invoked anew on each GetFilter call, so the filter sees the items as they are when the query
    /// changes; null gives a null argument.
    /// </summary>
    private readonly Func<IEnumerable?>? _items;

    /// <summary>
    /// The wildcard/prefix filter built by <c>AutoCompleteShowAll.CreateFilter</c>.
    /// </summary>
    public override Predicate<object> GetFilter(string query, Func<object, string> stringFromItem) => AutoCompleteShowAll.CreateFilter(query, stringFromItem, _items?.Invoke());
}
