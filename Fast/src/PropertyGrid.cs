using System.Collections;

namespace Fast;

public sealed class AreaSelection
{
    // Resolves indices to a count and, for tables, column width.
    private readonly Func<int> _count;
    private readonly Func<int>? _columns;

    /// <summary>
    /// Each area is stored as its two corners in press order; the anchor does not have to be below
    /// the lead.
    /// </summary>
    private readonly List<(int Anchor, int Lead)> _areas = new();

    public int Current { get; private set; } = -1;

    public int Anchor { get; private set; } = -1;

    public int Lead { get; private set; } = -1;

    public AreaSelection(Func<int> count, Func<int>? columns = null)
    {
        _count = count;
        _columns = columns;
    }

    // Oldest first; the last one is the area under construction.
    public IReadOnlyList<(int Anchor, int Lead)> Areas => _areas;

    public bool IsEmpty => _areas.Count == 0;

    // Every area is the same single index.
    public bool IsSingle =>
        _areas.Count > 0
            ? _areas.All(a => a.Anchor == _areas[0].Anchor && a.Lead == _areas[0].Anchor)
            : false;

    public event Action? SelectionChanged;

    public bool IsSelected(int index)
    {
        // The uint cast turns negative indices into large values, so one comparison rejects both
        // ends.
        if ((uint)index >= (uint)_count())
        {
            return false;
        }

        var columns = _columns?.Invoke() ?? 0;
        foreach (var (anchor, lead) in _areas)
        {
            // With columns, an area is the rectangle between its corners; without them, it is the
            // index run between them.
            if (columns > 0
                ? InRectangle(anchor, lead, index, columns)
                : InRun(anchor, lead, index))
            {
                return true;
            }
        }

        return false;
    }

    // Every covered index once, lowest first; empty when nothing is selected.
    public int[] ToSortedIndices()
    {
        if (_areas.Count == 0)
        {
            return Array.Empty<int>();
        }

        var count = _count();
        var columns = _columns?.Invoke() ?? 0;
        var set = new HashSet<int>();
        foreach (var (anchor, lead) in _areas)
        {
            if (columns > 0)
            {
                AddRectangle(anchor, lead, columns, count, set);
            }
            else
            {
                AddRun(anchor, lead, count, set);
            }
        }

        var result = new int[set.Count];
        set.CopyTo(result);
        Array.Sort(result);
        return result;
    }

    // Replaces everything with a single index.
    public void SetCurrent(int index)
    {
        if (!IsValid(index))
        {
            return;
        }

        _areas.Clear();
        _areas.Add((index, index));
        // A new single selection makes the index the anchor, lead and active index all at once.
        Anchor = Lead = Current = index;
        SelectionChanged?.Invoke();
    }

    // Adds a one-index area beside what is already selected.
    public void AddArea(int index)
    {
        if (!IsValid(index))
        {
            return;
        }

        _areas.Add((index, index));
        Anchor = Lead = Current = index;
        SelectionChanged?.Invoke();
    }

    // Moves the lead of the newest area, keeping its anchor. With nothing chosen yet this is the
    // ordinary selection.
    public void ExtendActive(int lead)
    {
        if (_areas.Count == 0)
        {
            SetCurrent(lead);
            return;
        }

        if (!IsValid(lead))
        {
            return;
        }

        var anchor = _areas[^1].Anchor;
        _areas[^1] = (anchor, lead);
        Anchor = anchor;
        Lead = lead;
        // The active index stays on the anchor while the lead moves.
        Current = anchor;
        SelectionChanged?.Invoke();
    }

    // A drag's two ends; with add the areas already chosen are kept.
    public void SetArea(int anchor, int lead, bool add = false)
    {
        if (!IsValid(anchor) || !IsValid(lead))
        {
            return;
        }

        if (!add)
        {
            _areas.Clear();
        }

        _areas.Add((anchor, lead));
        Current = Anchor = anchor;
        Lead = lead;
        SelectionChanged?.Invoke();
    }

    // Moves the active index without changing the areas.
    public void MoveCurrentWithin(int index)
    {
        if (!IsValid(index) || Current == index)
        {
            return;
        }

        Current = index;
        SelectionChanged?.Invoke();
    }

    public void SelectAll()
    {
        var count = _count();
        if (count == 0)
        {
            return;
        }

        var columns = _columns?.Invoke() ?? 0;
        // In table mode the end rounds up to the last column of the last row, e.g. 10 items in 4
        // columns give end 11; Lead is clamped back to 9.
        var end = columns > 0 ? (count - 1) / columns * columns + columns - 1 : count - 1;
        _areas.Clear();
        _areas.Add((0, end));
        Anchor = 0;
        Lead = Math.Min(end, count - 1);
        // A still-valid active index is kept across select-all.
        if (!IsValid(Current))
        {
            Current = 0;
        }

        SelectionChanged?.Invoke();
    }

    public void Clear()
    {
        _areas.Clear();
        Anchor = Lead = Current = -1;
        SelectionChanged?.Invoke();
    }

    // Selects exactly these areas, dropping any with an invalid corner, and makes `current` the
    // active index when it is among them. The notification is optional so a caller can select
    // quietly.
    public void Replace(IEnumerable<(int Anchor, int Lead)> areas, int current, bool notify = true)
    {
        _areas.Clear();
        foreach (var (anchor, lead) in areas)
        {
            if (IsValid(anchor) && IsValid(lead))
            {
                _areas.Add((anchor, lead));
            }
        }

        if (_areas.Count == 0)
        {
            Anchor = Lead = Current = -1;
        }
        else
        {
            // If current lies in no area, the first area's anchor becomes active.
            Anchor = Lead = IsSelected(current) ? current : _areas[0].Anchor;
            Current = Anchor;
        }

        if (notify)
        {
            SelectionChanged?.Invoke();
        }
    }

    // Contiguous runs of an ascending, duplicate-free sequence.
    public static IEnumerable<(int Anchor, int Lead)> Runs(IReadOnlyList<int> sortedDistinct)
    {
        if (sortedDistinct.Count == 0)
        {
            yield break;
        }

        var start = sortedDistinct[0];
        var lead = start;
        for (var i = 1; i < sortedDistinct.Count; i++)
        {
            // A gap closes the run, e.g. 1,2,3,7,8 gives (1,3) and (7,8).
            if (sortedDistinct[i] == lead + 1)
            {
                lead = sortedDistinct[i];
                continue;
            }

            yield return (start, lead);
            start = lead = sortedDistinct[i];
        }

        yield return (start, lead);
    }

    private bool IsValid(int index) => (uint)index < (uint)_count();

    // Row-order walk from one corner to the other.
    private static bool InRun(int a, int l, int index) =>
        index >= Math.Min(a, l) && index <= Math.Max(a, l);

    // A table area is the rectangle of rows and columns its two corners span.
    private static bool InRectangle(int a, int l, int index, int cols)
    {
        var row = index / cols;
        var col = index % cols;
        var aRow = a / cols;
        var lRow = l / cols;
        var aCol = a % cols;
        var lCol = l % cols;
        return row >= Math.Min(aRow, lRow) && row <= Math.Max(aRow, lRow)
            && col >= Math.Min(aCol, lCol) && col <= Math.Max(aCol, lCol);
    }

    private static void AddRun(int a, int l, int count, HashSet<int> into)
    {
        // Runs are clipped to the current count, since items may have been removed since the area
        // was made.
        var hi = Math.Min(Math.Max(a, l), count - 1);
        for (var i = Math.Min(a, l); i <= hi; i++)
        {
            into.Add(i);
        }
    }

    private static void AddRectangle(int a, int l, int cols, int count, HashSet<int> into)
    {
        var rows0 = Math.Min(a, l) / cols;
        var rows1 = Math.Max(a, l) / cols;
        var cols0 = Math.Min(a % cols, l % cols);
        var cols1 = Math.Max(a % cols, l % cols);
        for (var r = rows0; r <= rows1; r++)
        {
            for (var c = cols0; c <= cols1; c++)
            {
                var index = r * cols + c;
                // The last row may be short, so cells past the item count are skipped.
                if (index < count)
                {
                    into.Add(index);
                }
            }
        }
    }
}

// The alignment a value gets when it is drawn in a grid column with no column alignment of
// its own: numbers, dates and times read right, booleans and enums are centred, everything
// else reads left. By type rather than by cell text, because cells format their value.
public static class CellAlign
{
    // The declared type decides first; the value's own type is used only when there is none.
    public static HAlign For(Type? valueType, object? value = null)
    {
        // Nullable<T> aligns like T, so int? reads right like int.
        var type = Strip(valueType) ?? Strip(value?.GetType());
        if (type is null)
        {
            return HAlign.Left;
        }

        if (type == typeof(bool) || type.IsEnum)
        {
            return HAlign.Center;
        }

        // A RowNumber value aligns right even when the declared type is object.
        if (type == typeof(Model.RowNumber) || value is Model.RowNumber)
        {
            return HAlign.Right;
        }

        if (IsNumeric(type))
        {
            return HAlign.Right;
        }

        // Dates and times align right, like numbers.
        var isDate = type == typeof(DateTime) || type == typeof(DateOnly)
            || type == typeof(TimeOnly) || type == typeof(TimeSpan);
        return isDate ? HAlign.Right : HAlign.Left;
    }

    public static HAlign ForValue(object? value) =>
        For(value?.GetType(), value);

    private static Type? Strip(Type? type) =>
        type is null ? null : Nullable.GetUnderlyingType(type) ?? type;

    private static bool IsNumeric(Type t) =>
        t == typeof(sbyte) || t == typeof(byte) || t == typeof(short)
        || t == typeof(ushort) || t == typeof(int) || t == typeof(uint)
        || t == typeof(long) || t == typeof(ulong) || t == typeof(float)
        || t == typeof(double) || t == typeof(decimal)
        || t == typeof(nint) || t == typeof(nuint);
}
