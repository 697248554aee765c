namespace Fast.Config;

/// <summary>
/// The built-in selections the providers fall back on when a saved theme, language or layout is
/// missing from its workbook.
/// </summary>
public static class FastDefaults
{
    /// <summary>The languages tried, in order, when none is saved or the saved one is gone.</summary>
    public static readonly string[] LanguageCandidates = ["en-US", "en"];

    /// <summary>
    /// The entry of <paramref name="available"/> that matches <paramref name="requested"/>, else
    /// the first fallback that matches, else the first available entry; matching ignores case and
    /// returns the workbook's own spelling. With nothing available it returns the request or the
    /// first fallback.
    /// </summary>
    public static string Resolve(string? requested, IReadOnlyList<string> available, params string[] fallbacks)
    {
        foreach (var wanted in fallbacks.Prepend(requested))
        {
            if (string.IsNullOrWhiteSpace(wanted))
            {
                continue;
            }

            var match = available.FirstOrDefault(a => string.Equals(a, wanted.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                return match;
            }
        }

        return available.Count > 0 ? available[0] : requested ?? fallbacks.FirstOrDefault() ?? "";
    }
}
