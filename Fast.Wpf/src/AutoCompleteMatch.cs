/*
 * Decides whether a query is a case-insensitive subsequence of a text and turns the matched
 * positions into highlight spans. FindMatchIndices does the scan, and both IsMatch and
 * GetHighlightSpans build on it.
 */
namespace Fast.Wpf;

/// <summary>
/// Case-insensitive subsequence match for CodeAutoComplete dropdowns.
/// Example: query "hit" matches text "Hoitma".
/// </summary>
public static class AutoCompleteMatch
{
    public static bool IsMatch(string text, string query)
    {
        if (string.IsNullOrEmpty(query))
        {
            return true;
        }

        text ??= "";
        return FindMatchIndices(text, query) != null;
    }

    /// <summary>
    /// Returns character indices in <paramref name="text"/> corresponding to each query character, or null.
    /// </summary>
    public static int[]? FindMatchIndices(string text, string query)
    {
        if (string.IsNullOrEmpty(query))
        {
            return Array.Empty<int>();
        }

        // Each query character takes the earliest text character after the previous match,
        // compared with invariant lowercasing, and the text position never moves back. For "hit"
        // in "Hoitma": h at 0, i at 2, t at 3, giving [0, 2, 3].
        var indices = new int[query.Length];
        var textIndex = 0;

        for (var qi = 0; qi < query.Length; qi++)
        {
            var target = char.ToLowerInvariant(query[qi]);
            var found = false;

            while (textIndex < text.Length)
            {
                if (char.ToLowerInvariant(text[textIndex]) == target)
                {
                    indices[qi] = textIndex;
                    textIndex++;
                    found = true;
                    break;
                }

                textIndex++;
            }

            // One unmatched query character fails the whole match.
            if (!found)
            {
                return null;
            }
        }

        return indices;
    }

    /// <summary>
    /// Merges consecutive match indices into start/length spans for highlighting.
    /// </summary>
    public static List<(int Start, int Length)> GetHighlightSpans(string text, string query)
    {
        var spans = new List<(int, int)>();
        if (string.IsNullOrEmpty(query) || string.IsNullOrEmpty(text))
        {
            return spans;
        }

        var indices = FindMatchIndices(text, query);
        if (indices == null || indices.Length == 0)
        {
            return spans;
        }

        // Adjacent indices extend the current span and a gap closes it: [0, 2, 3] becomes (0, 1)
        // and (2, 2). Because matching is greedy, "ab" in "a_ab" gives (0, 1) and (3, 1), not one
        // span at 2.
        var spanStart = indices[0];
        var spanEnd = spanStart;

        for (var i = 1; i < indices.Length; i++)
        {
            if (indices[i] == spanEnd + 1)
            {
                spanEnd = indices[i];
                continue;
            }

            spans.Add((spanStart, spanEnd - spanStart + 1));
            spanStart = spanEnd = indices[i];
        }

        spans.Add((spanStart, spanEnd - spanStart + 1));
        return spans;
    }
}
