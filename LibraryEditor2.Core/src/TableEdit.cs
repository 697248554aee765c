using System.Globalization;
using System.Text;

namespace LibraryEditor2.Core;

/// <summary>One cell's one before/after value pair.</summary>
public record struct CellEdit(Compound Compound, Field Field, string? Old, string? New);

/// <summary>
/// One committed undo step: either a batch of cell edits or a structural library
/// operation with its own inverse+forward closures.
/// </summary>
public interface IUndoStep
{
    string Label { get; }
    bool Structural { get; }
    bool IsEmpty { get; }
    void Undo();
    void Redo();
}

/// <summary>
/// A cell-edit batch: a group of cell edits of any size committed as one undo step.
/// </summary>
public sealed class EditBatch : IUndoStep
{
    public EditBatch(string label) { Label = label; Edits = new List<CellEdit>(); }

    public string Label { get; }
    public bool Structural => false;
    public bool IsEmpty => Edits.Count == 0;
    public List<CellEdit> Edits { get; }

    /// <summary>Reverse replay (last edit first), restoring the exact pre-edit strings.</summary>
    public void Undo()
    {
        // Reverse order matters when one cell was edited more than once in a batch: the earliest
        // Old value is written last and wins.
        for (int i = Edits.Count - 1; i >= 0; i--)
            TableEdit.SetRaw(Edits[i].Compound, Edits[i].Field, Edits[i].Old);
    }

    /// <summary>Forward replay.</summary>
    public void Redo()
    {
        foreach (CellEdit e in Edits)
            TableEdit.SetRaw(e.Compound, e.Field, e.New);
    }
}

/// <summary>
/// A library operation recorded as its own forward/inverse closure pair, built by the
/// caller at push time.
/// </summary>
public sealed class ActionStep : IUndoStep
{
    Action undo;
    Action redo;

    public ActionStep(string label, bool structural, Action undo, Action redo)
    { this.undo = undo; this.redo = redo; Label = label; Structural = structural; }

    public string Label { get; }
    public bool Structural { get; }
    public bool IsEmpty => false;
    public void Undo() => undo();
    public void Redo() => redo();
}

/// <summary>
/// A BULK op recorded as the before/after VALUES (not a replay closure) of the
/// compounds it changed: Undo writes each compound's <c>before</c> value, Redo its
/// <c>after</c> — a tight two-loop value copy instead of a per-item closure replay.
/// </summary>
public sealed class SnapshotStep<T> : IUndoStep
{
    Compound[] items; T[] before; T[] after;
    Action<Compound, T> restore;

    public SnapshotStep(string label, Compound[] items, T[] before, T[] after,
                        Action<Compound, T> restore)
    { this.items = items; this.before = before; this.after = after; this.restore = restore;
      Label = label; }

    public string Label { get; }
    public bool Structural => false;
    public bool IsEmpty => items.Length == 0;

    /// <summary>Restore each item from its BEFORE snapshot (reverse iteration keeps
    /// first-occurrence-wins if a caller ever touched an item twice).</summary>
    public void Undo()
    {
        // Reverse order lets the earliest before value win when an item appears twice.
        for (int i = items.Length - 1; i >= 0; i--) restore(items[i], before[i]);
    }

    /// <summary>Apply each item's AFTER snapshot.</summary>
    public void Redo()
    {
        for (int i = 0; i < items.Length; i++) restore(items[i], after[i]);
    }

    /// <summary>Capture per-item <c>get</c> before/after around running <c>change</c>,
    /// keeping ONLY the items whose value changed (default equality comparer).
    /// Empty when <c>change</c> was a no-op.</summary>
    public static SnapshotStep<T> Capture(string label, IReadOnlyList<Compound> items,
                                          Func<Compound, T> get, Action<Compound, T> restore,
                                          Action change)
    {
        // Reading before values must happen before change() runs; afterwards they are lost.
        T[] pre = items.Select(get).ToArray();
        change();
        var hit = new List<int>();
        var afterVals = new T[items.Count];
        for (int i = 0; i < items.Count; i++)
        {
            afterVals[i] = get(items[i]);
            // Only changed items are kept, so a no-op change gives IsEmpty and the step can be
            // dropped.
            if (!EqualityComparer<T>.Default.Equals(afterVals[i], pre[i])) hit.Add(i);
        }
        return new SnapshotStep<T>(label,
            hit.Select(i => items[i]).ToArray(),
            hit.Select(i => pre[i]).ToArray(),
            hit.Select(i => afterVals[i]).ToArray(),
            restore);
    }
}

/// <summary>The items of a selection that a table edit applies to, in selection order.</summary>
public sealed class Checked<T>(List<T> items) : IReadOnlyList<T>
{
    public T this[int i] => items[i];
    public int Count => items.Count;
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>What a paste did: changed cells, the target size, the rows past the end, the
/// refused cells and the (applied) batch.</summary>
public sealed record PasteResult(int Cells, int Rows, int Cols, int RowsBeyondEnd, List<string> Errors, EditBatch Batch);

/// <summary>
/// The library table as text cells: one column per <see cref="Field"/> (its int value is the grid
/// column), read and written as invariant text. Every edit here is applied at once and returned as
/// an <see cref="EditBatch"/> holding only the cells whose text changed.
/// </summary>
public static class TableEdit
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static readonly Field[] All = Enum.GetValues<Field>();

    public static readonly string[] Captions =
        ["#", "On", "Name", "Formula", "CAS", "MW", "RT", "RI", "User", "BP", "MP", "Company", "Info", "Full", "Cond", "Dirty"];

    /// <summary>The header fields; the index, the peak counts and the dirty mark are derived.</summary>
    public static bool IsEditable(Field f) => f is >= Field.On and <= Field.Info;

    static bool IsNumber(Field f) => f is >= Field.MW and <= Field.MP;

    public static string GetText(Compound c, Field f) => f switch
    {
        Field.Index => c.HeaderIndex.ToString(Inv),
        Field.On => (!c.Off).ToString(),
        Field.Name => c.Name,
        Field.Formula => c.Formula,
        Field.Cas => c.CasNumber,
        Field.MW => c.MolWeight.ToString(Inv),
        Field.RT => c.RetentionTime.ToString(Inv),
        Field.RI => c.RetentionIndex.ToString(Inv),
        Field.User => c.UserIndex.ToString(Inv),
        Field.BP => c.BoilingPoint.ToString(Inv),
        Field.MP => c.MeltingPoint.ToString(Inv),
        Field.Company => c.Company,
        Field.Info => c.MiscInfo,
        Field.Full => c.Full.Length.ToString(Inv),
        Field.Cond => c.Condensed.Length.ToString(Inv),
        _ => c.CondensedDirty.ToString(),
    };

    /// <summary>On takes true/false or 1/0; empty is off.</summary>
    static bool? ParseOn(string s) => s.Trim() switch
    {
        "" or "0" => false,
        "1" => true,
        var t => bool.TryParse(t, out var b) ? b : null,
    };

    /// <summary>Why <paramref name="s"/> can't be stored in <paramref name="f"/>, or null when it can.</summary>
    internal static string? Invalid(Field f, string s) =>
        !IsEditable(f) ? $"{Captions[(int)f]} is read-only"
        : IsNumber(f) && s.Trim().Length > 0 && !double.TryParse(s, NumberStyles.Float, Inv, out _) ? $"{Captions[(int)f]}: '{s}' is not a number"
        : f == Field.On && ParseOn(s) is null ? $"On: '{s}' is not true/false or 1/0"
        : null;

    /// <summary>Stores a value that <see cref="Invalid"/> accepts; an empty number is 0.
    /// Derived fields are left alone.</summary>
    public static void SetRaw(Compound c, Field f, string? value)
    {
        string s = value ?? "";
        double n = IsNumber(f) && s.Trim().Length > 0 ? double.Parse(s, NumberStyles.Float, Inv) : 0;
        switch (f)
        {
            case Field.On: c.Off = ParseOn(s) != true; break;
            case Field.Name: c.Name = s; break;
            case Field.Formula: c.Formula = s; break;
            case Field.Cas: c.CasNumber = s; break;
            case Field.MW: c.MolWeight = n; break;
            case Field.RT: c.RetentionTime = n; break;
            case Field.RI: c.RetentionIndex = n; break;
            case Field.User: c.UserIndex = n; break;
            case Field.BP: c.BoilingPoint = n; break;
            case Field.MP: c.MeltingPoint = n; break;
            case Field.Company: c.Company = s; break;
            case Field.Info: c.MiscInfo = s; break;
        }
    }

    /// <summary>Sets one cell and records it in <paramref name="b"/> when its text changes.</summary>
    internal static void Set(EditBatch b, Compound c, Field f, string value)
    {
        string old = GetText(c, f);
        SetRaw(c, f, value);
        string now = GetText(c, f);
        if (now != old) b.Edits.Add(new CellEdit(c, f, old, now));
    }

    /// <summary>The cells as tab-separated text and as CSV, one line per compound, optionally
    /// under a line of captions; a value holding the separator, a quote or a line break is quoted.</summary>
    public static (string text, string csv) BuildCopy(List<Compound> list, Checked<Field> fields, bool headers)
    {
        var rows = new List<string[]>(list.Count + 1);
        if (headers) rows.Add([.. fields.Select(f => Captions[(int)f])]);
        rows.AddRange(list.Select(c => fields.Select(f => GetText(c, f)).ToArray()));
        return (Join(rows, '\t'), Join(rows, ','));
    }

    static string Join(List<string[]> rows, char sep)
    {
        var sb = new StringBuilder();
        foreach (var r in rows)
            sb.AppendJoin(sep, r.Select(v => v.IndexOfAny([sep, '"', '\r', '\n']) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"")).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>Tab-separated text as rows of cells; a cell that starts with a quote runs to the
    /// closing quote ("" is one quote). Text ending in a line break gives a last row of one empty cell.</summary>
    public static List<string[]> ParseTsv(string text)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var cell = new StringBuilder();
        for (int i = 0; i <= text.Length; i++)
        {
            char ch = i < text.Length ? text[i] : '\n';
            int close = ch == '"' && cell.Length == 0 ? text.IndexOf('"', i + 1) : -1;
            if (close > 0)
            {
                // A doubled quote inside the quotes is one quote and does not close the cell.
                while (close + 1 < text.Length && text[close + 1] == '"' && text.IndexOf('"', close + 2) is > 0 and var next)
                    close = next;
                cell.Append(text, i + 1, close - i - 1).Replace("\"\"", "\"");
                i = close;
            }
            else if (ch == '\t') { row.Add(cell.ToString()); cell.Clear(); }
            else if (ch is '\r' or '\n')
            {
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(cell.ToString()); cell.Clear();
                rows.Add([.. row]); row.Clear();
            }
            else cell.Append(ch);
        }
        return rows;
    }

    /// <summary>
    /// Pastes <paramref name="blocks"/> with its top-left cell at (<paramref name="row0"/>,
    /// <paramref name="col0"/>). A one-cell target takes the whole block; a larger one bounds it
    /// and the block repeats to fill it. Read-only columns are skipped, refused values listed.
    /// </summary>
    public static PasteResult Paste(IReadOnlyList<Compound> list, int row0, int col0, int rows, int cols, List<string[]> blocks)
    {
        var batch = new EditBatch("Paste");
        var errors = new List<string>();
        int width = blocks.Max(b => b.Length);
        if (rows <= 1 && cols <= 1) { rows = blocks.Count; cols = width; }
        cols = Math.Min(cols, All.Length - col0);
        int inside = Math.Clamp(list.Count - row0, 0, rows);
        for (int r = 0; r < inside; r++)
        {
            var line = blocks[r % blocks.Count];
            for (int k = 0; k < cols; k++)
            {
                var f = All[col0 + k];
                if (k % width >= line.Length || !IsEditable(f)) continue;
                string v = line[k % width];
                if (Invalid(f, v) is { } e) errors.Add($"row {row0 + r + 1}, {e}");
                else Set(batch, list[row0 + r], f, v);
            }
        }
        return new PasteResult(batch.Edits.Count, inside, cols, rows - inside, errors, batch);
    }

    /// <summary>Empties the editable cells of the given fields (numbers become 0, On becomes off).</summary>
    public static EditBatch Clear(Checked<Compound> items, Checked<Field> fields, string label)
    {
        var b = new EditBatch(label);
        foreach (var c in items)
            foreach (var f in fields)
                if (IsEditable(f)) Set(b, c, f, "");
        return b;
    }

    /// <summary>Fills the cells below the first from its value: a number counts up by one per
    /// row, other values are copied.</summary>
    public static EditBatch FillSeries(List<Compound> list, Field f)
    {
        var b = new EditBatch("Fill " + Captions[(int)f]);
        string seed = GetText(list[0], f);
        for (int i = 1; i < list.Count; i++)
            Set(b, list[i], f, IsNumber(f) ? (double.Parse(seed, Inv) + i).ToString(Inv) : seed);
        return b;
    }
}
