using System.Text.Json;

namespace Fast;

// The platform-free pieces of the find UI: the dialog's history, matching, and status text.
public static class FindText
{
    // How many entries the find history keeps.
    public const int HistoryLimit = 10;

    // An empty query opens the dialog; otherwise find-next repeats the running one.
    public static bool ShouldOpenDialog(string? query) => string.IsNullOrWhiteSpace(query);

    // A query with no match behind it would "repeat" off a selection that is not one.
    public static bool ShouldFindNext(bool hasPreviousMatch) => hasPreviousMatch;

    public static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    // The one place text matching happens: case-insensitive unless MatchCase is set, and
    // optionally whole-word.
    public static bool Matches(string? text, string? query, FindMatchOptions options)
    {
        if (string.IsNullOrEmpty(query) || string.IsNullOrEmpty(text))
        {
            return false;
        }

        var comparison = options.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        if (!options.WholeWord)
        {
            // Without whole-word mode, any substring hit counts, e.g. "cat" matches "concatenate".
            return text.Contains(query, comparison);
        }

        // A word match: the hit is bounded by non-word characters on both sides, or by the text.
        var from = 0;
        while (true)
        {
            var found = text.IndexOf(query, from, comparison);
            if (found < 0)
            {
                return false;
            }

            var startsWord = found == 0 || !IsWordChar(text[found - 1]);
            // A hit reaching the end of the text counts as ending a word.
            var endsWord = found + query.Length >= text.Length || !IsWordChar(text[found + query.Length]);
            if (startsWord && endsWord)
            {
                return true;
            }

            // Advancing by one rather than by the query length also finds overlapping hits, e.g.
            // "aa" at index 1 of "aaa".
            from = found + 1;
        }
    }

    // Newest first, without repeats, within HistoryLimit. Case-sensitive so "sets" and "Sets"
    // are both kept; blanks are never stored so the combo never offers an empty entry.
    public static List<string> Remember(IReadOnlyList<string> existing, string query, int limit = HistoryLimit)
    {
        // The trimmed query is what gets stored and deduplicated, so " x" and "x" are one entry.
        var trimmed = query.Trim();
        var list = existing
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Where(s => !string.Equals(s, trimmed, StringComparison.Ordinal))
            .ToList();
        if (trimmed.Length > 0)
        {
            list.Insert(0, trimmed);
        }

        if (list.Count > limit)
        {
            // Oldest entries fall off the end once the list exceeds the limit.
            list.RemoveRange(limit, list.Count - limit);
        }

        return list;
    }

    // Stored as JSON in settings; a missing, blank, or damaged blob reads as an empty history so a
    // bad settings file can never break the dialog.
    public static List<string> LoadHistory(IAppSettings? settings, string settingsKey, int limit = HistoryLimit)
    {
        var blob = settings?.GetString(settingsKey);
        if (string.IsNullOrWhiteSpace(blob))
        {
            return new List<string>();
        }

        try
        {
            // The limit is reapplied on load, so a history saved with a larger limit shrinks to
            // the current one.
            return JsonSerializer.Deserialize<List<string>>(blob)?
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Take(limit)
                .ToList()
                ?? new List<string>();
        }
        catch
        {
            return new List<string>();
        }
    }

    public static void SaveHistory(IAppSettings? settings, string settingsKey, IReadOnlyList<string> history)
    {
        if (settings is null)
        {
            return;
        }

        settings.SetString(settingsKey, JsonSerializer.Serialize(history.ToList()));
    }

    // "No matches" / "1 match" / "3 of 12". Called with the match count and the 0-based index of
    // the hit just selected (-1 when nothing is).
    public static string FormatStatus(ILanguageProvider? language, int index, int count)
    {
        if (count <= 0)
        {
            return LanguageText.OrFallback(language, "Dialog.FindNoMatches", "No matches");
        }

        if (index < 0)
        {
            return count == 1
                ? LanguageText.OrFallback(language, "Dialog.FindOneMatch", "1 match")
                : string.Format(LanguageText.OrFallback(language, "Dialog.FindMatches", "{0} matches"), count);
        }

        // The index is 0-based and shown 1-based, so index 2 of 12 reads "3 of 12".
        return string.Format(LanguageText.OrFallback(language, "Dialog.FindMatchOf", "{0} of {1}"), index + 1, count);
    }
}
