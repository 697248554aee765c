/*
 * Builds the filter predicate for an auto-complete item list, falling back to showing every item
 * when nothing matches the query.
 */
using System.Collections;

namespace Fast.Wpf;

public static class AutoCompleteShowAll
{
    public static bool ShouldShowAllItems(int matchCount) => matchCount == 0;

    public static Predicate<object?> CreateFilter(
        string query,
        Func<object, string> stringFromItem,
        IEnumerable? items)
    {
        bool Matches(object? item) =>
            AutoCompleteMatch.IsMatch(ItemText(item, stringFromItem), query);

        // An empty query already matches everything and a null list cannot be counted, so the
        // plain predicate is returned.
        if (string.IsNullOrEmpty(query) || items == null)
        {
            return Matches;
        }

        var matchCount = 0;
        // The scan stops at the first match; only a list with no matches reaches the accept-all
        // predicate, so such a query shows the full list.
        foreach (var item in items)
        {
            if (!Matches(item))
            {
                continue;
            }

            matchCount++;
            if (!ShouldShowAllItems(matchCount))
            {
                return Matches;
            }
        }

        return _ => true;
    }

    private static string ItemText(object? item, Func<object, string> stringFromItem)
    {
        var text = stringFromItem(item!);
        // An item whose text function gives null or empty is matched by its ToString.
        if (string.IsNullOrEmpty(text) && item != null)
        {
            text = item.ToString() ?? "";
        }

        return text;
    }
}
