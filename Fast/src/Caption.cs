using System.Text;

namespace Fast;

/// <summary>A header's texts: the full title, the compact header text and the tooltip.</summary>
public sealed record Caption(string Title, string? ShortTitle, string? Tooltip)
{
    /// <summary>Null for null, empty or whitespace-only text; otherwise the text as it is.</summary>
    public static string? NonBlank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;

    /// <summary>
    /// The text itself when it fits in <paramref name="maxLength"/> characters; otherwise its
    /// start, cut to fit with an ellipsis.
    /// </summary>
    public static string Abbreviate(string text, int maxLength)
    {
        text = text?.Trim() ?? "";
        if (text.Length <= maxLength)
        {
            return text;
        }

        if (maxLength <= 1)
        {
            return maxLength == 1 ? "…" : "";
        }

        return text[..(maxLength - 1)].TrimEnd(' ', '-', '.', ',', '/') + "…";
    }

    /// <summary>A caption from a title alone: abbreviated short title, the title as tooltip.</summary>
    public static Caption Complete(string title) => new(title, Abbreviate(title, 10), title);

    public static Caption FromLocalized(LocalizedText text) =>
        new(text.Title, NonBlank(text.ShortTitle), NonBlank(text.Tooltip));

    /// <summary>
    /// A property name as header text: "CompoundName" gives "Compound name", "CasNo" gives
    /// "Cas no"; all-capital words such as "RT" or "MW" keep their case.
    /// </summary>
    public static string Humanize(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "";
        }

        var words = new List<string>();
        var word = new StringBuilder();
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (c is '_' or ' ' or '-')
            {
                Flush();
                continue;
            }

            if (word.Length > 0 && char.IsUpper(c))
            {
                var previous = name[i - 1];
                var nextIsLower = i + 1 < name.Length && char.IsLower(name[i + 1]);
                // A capital starts a word after a lower-case letter or digit, and ends a run of
                // capitals when a lower-case letter follows it ("XMLFile" gives "XML", "File").
                if (char.IsLower(previous) || char.IsDigit(previous) || (char.IsUpper(previous) && nextIsLower))
                {
                    Flush();
                }
            }

            word.Append(c);
        }

        Flush();
        for (var i = 0; i < words.Count; i++)
        {
            var w = words[i];
            var acronym = w.Length > 1 && w.All(ch => !char.IsLower(ch));
            if (!acronym)
            {
                words[i] = i == 0
                    ? char.ToUpperInvariant(w[0]) + w[1..]
                    : w.ToLowerInvariant();
            }
        }

        return string.Join(" ", words);

        void Flush()
        {
            if (word.Length > 0)
            {
                words.Add(word.ToString());
                word.Clear();
            }
        }
    }

    /// <summary>
    /// The language-workbook key of a grid header, from its English short caption: "Grid." and
    /// the words run together, each capitalised. "%" reads "Pct", "+" reads "Plus", "²" reads
    /// "2", and a caption between bars is an absolute value: "Dil exp" gives "Grid.DilExp",
    /// "|dRT|" gives "Grid.AbsDRT", "Δ %" gives "Grid.ΔPct". Null when no word remains.
    /// </summary>
    public static string? GridKey(string? shortCaption)
    {
        var text = shortCaption?.Trim() ?? "";
        var key = new StringBuilder();
        if (text.Length > 2 && text[0] == '|' && text[^1] == '|')
        {
            key.Append("Abs");
            text = text[1..^1];
        }

        text = text.Replace("%", " Pct ").Replace("+", " Plus ").Replace("²", "2");
        var startOfWord = true;
        foreach (var c in text)
        {
            if (!char.IsLetterOrDigit(c))
            {
                startOfWord = true;
                continue;
            }

            key.Append(startOfWord ? char.ToUpperInvariant(c) : c);
            startOfWord = false;
        }

        return key.Length == 0 || key.ToString() == "Abs" ? null : "Grid." + key;
    }
}
