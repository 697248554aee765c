using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace LibraryEditor2.Core;

public sealed record FindOptions(string Text, bool MatchCase, bool WholeWord, bool Regex);

/// <summary>One match: the document row, the field, and where the match lies in the field's text.</summary>
public readonly record struct FindHit(int Row, Field Field, int Start, int Length);

/// <summary>Find and replace over the table's text cells (<see cref="TableEdit.GetText"/>).</summary>
public static class FindReplace
{
    /// <summary>Time one match may take before it throws RegexMatchTimeoutException.</summary>
    static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(2);

    /// <summary>The pattern of <paramref name="o"/>: null without an error for an empty find
    /// text, null with the reason for a bad pattern.</summary>
    public static Regex? Build(FindOptions o, out string? error)
    {
        error = null;
        if (string.IsNullOrEmpty(o.Text)) return null;
        string p = o.Regex ? o.Text : Regex.Escape(o.Text);
        // A whole word has no word character right before or after it.
        if (o.WholeWord) p = $@"(?<!\w)(?:{p})(?!\w)";
        try { return new Regex(p, o.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, MatchTimeout); }
        catch (ArgumentException e) { error = e.Message; return null; }
    }

    /// <summary>Every match in the given rows and fields, in row order; progress in percent.</summary>
    public static List<FindHit> FindAll(IReadOnlyList<Compound> list, IReadOnlyList<int> rows, IReadOnlyList<Field> fields,
        Regex rx, CancellationToken ct, IProgress<int>? progress)
    {
        var hits = new List<FindHit>();
        for (int i = 0; i < rows.Count; i++)
        {
            if ((i & 1023) == 0) { ct.ThrowIfCancellationRequested(); progress?.Report((int)(i * 100L / rows.Count)); }
            foreach (var f in fields)
                for (var m = rx.Match(TableEdit.GetText(list[rows[i]], f)); m.Success; m = m.NextMatch())
                    hits.Add(new FindHit(rows[i], f, m.Index, m.Length));
        }
        return hits;
    }

    /// <summary>The replacement as <see cref="Match.Result"/> takes it: a regex replacement as
    /// typed ($1, ${name}); literal text with its escapes \t \n \xHH \uHHHH and \\ decoded.</summary>
    public static string Replacement(FindOptions o, string text, out string? err)
    {
        err = null;
        if (o.Regex) return text;
        var sb = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '\\' || i + 1 == text.Length) { sb.Append(text[i]); continue; }
            char e = text[++i];
            int hex = e == 'x' ? 2 : e == 'u' ? 4 : 0;
            if (e == 't') sb.Append('\t');
            else if (e == 'n') sb.Append('\n');
            else if (e == '\\') sb.Append('\\');
            else if (hex == 0) sb.Append('\\').Append(e);
            else if (i + hex < text.Length && int.TryParse(text.AsSpan(i + 1, hex), NumberStyles.AllowHexSpecifier, null, out int v))
            { sb.Append((char)v); i += hex; }
            else { err = $"\\{e} needs {hex} hex digits"; return text; }
        }
        // A literal $ must not start a substitution.
        return sb.ToString().Replace("$", "$$");
    }

    /// <summary>Replaces the one match <paramref name="hit"/> and returns the applied batch, or
    /// null with the reason when the cell no longer holds that match or refuses the new text.</summary>
    public static EditBatch? ReplaceOne(IReadOnlyList<Compound> list, FindHit hit, Regex rx, string repl, out string? err)
    {
        var c = list[hit.Row];
        string text = TableEdit.GetText(c, hit.Field);
        var m = hit.Start <= text.Length ? rx.Match(text, hit.Start) : Match.Empty;
        if (!m.Success || m.Index != hit.Start || m.Length != hit.Length)
        {
            err = "The cell changed since the search; search again.";
            return null;
        }
        string now = text[..m.Index] + m.Result(repl) + text[(m.Index + m.Length)..];
        if ((err = TableEdit.Invalid(hit.Field, now)) != null) return null;
        var b = new EditBatch("Replace");
        TableEdit.Set(b, c, hit.Field, now);
        return b;
    }

    /// <summary>Replaces every match in the given rows and fields as one applied batch. Cells
    /// whose new text the field refuses are skipped and listed.</summary>
    public static EditBatch ReplaceAll(IReadOnlyList<Compound> list, IReadOnlyList<int> rows, IReadOnlyList<Field> fields,
        Regex rx, string repl, out int count, out List<string> skipped, CancellationToken ct)
    {
        var b = new EditBatch("Replace all");
        var edits = new List<(Compound, Field, string)>();
        int n = 0;
        skipped = [];
        foreach (int r in rows)
        {
            ct.ThrowIfCancellationRequested();
            foreach (var f in fields)
            {
                int k = 0;
                string now = rx.Replace(TableEdit.GetText(list[r], f), m => { k++; return m.Result(repl); });
                if (k == 0) continue;
                if (TableEdit.Invalid(f, now) is { } e) skipped.Add($"#{r + 1} {e}");
                else { edits.Add((list[r], f, now)); n += k; }
            }
        }
        // Nothing changes before the whole scope is done, so a cancelled run leaves the document as it was.
        foreach (var (c, f, v) in edits) TableEdit.Set(b, c, f, v);
        count = n;
        return b;
    }
}
