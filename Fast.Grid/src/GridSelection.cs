using Fast.Model;

namespace Fast.Grid;

/// <summary>
/// The grid's selection in view coordinates: the current cell, the anchor a range grows from,
/// the kind of selection and its rectangles. A merged block is selected as a whole.
/// </summary>
public sealed class GridSelection
{
    private readonly GridModel _model;
    private readonly List<GridRange> _ranges = [];
    // Ctrl toggling: the ranges before the toggle began, whether it adds or removes, and whether
    // it toggles cells, whole rows or whole columns.
    private readonly List<GridRange> _toggleBase = [];
    private SelectionKind _toggleBaseKind;
    private bool _toggleAdds;
    private SelectionKind _toggleMode;

    public GridSelection(GridModel model) => _model = model;

    public CellRef Current { get; private set; }

    public CellRef Anchor { get; private set; }

    public SelectionKind Kind { get; private set; }

    public IReadOnlyList<GridRange> Ranges => _ranges;

    public event Action? SelectionChanged;

    // ------------------------------------------------------------------
    // Commands
    // ------------------------------------------------------------------

    /// <summary>Makes <paramref name="cell"/> the current cell and the whole selection.</summary>
    public void SetCurrent(CellRef cell)
    {
        Anchor = Current = cell;
        Set(IsInModel(cell) ? [Effective(cell)] : [], SelectionKind.Cells);
    }

    /// <summary>Selects the rectangle from the anchor to <paramref name="cell"/>, which becomes current.</summary>
    public void ExtendTo(CellRef cell)
    {
        if (!IsInModel(cell) || !IsInModel(Anchor))
        {
            SetCurrent(cell);
            return;
        }
        Current = cell;
        var from = Effective(Anchor);
        var range = Union(from, Effective(cell));
        Set([range], range == from ? SelectionKind.Cells : SelectionKind.Range);
    }

    public void SelectAll()
    {
        Set(_model.RowCount > 0 && _model.ColumnCount > 0 ? [All()] : [], SelectionKind.All);
    }

    /// <summary>Selects the whole row; with <paramref name="extend"/> every row from the anchor's to it.</summary>
    public void SelectRow(int row, bool extend = false)
    {
        if (!extend)
            Anchor = new CellRef(row, Math.Max(0, Current.Column));
        Current = new CellRef(row, Math.Max(0, Current.Column));
        Set([RowBand(Anchor.Row, row)], SelectionKind.Rows);
    }

    /// <summary>Selects the whole column; with <paramref name="extend"/> every column from the anchor's to it.</summary>
    public void SelectColumn(int col, bool extend = false)
    {
        if (!extend)
            Anchor = new CellRef(Math.Max(0, Current.Row), col);
        Current = new CellRef(Math.Max(0, Current.Row), col);
        Set([ColumnBand(Anchor.Column, col)], SelectionKind.Columns);
    }

    /// <summary>Adds a whole row to the selection.</summary>
    public void AddRow(int row)
    {
        var ranges = new List<GridRange>(_ranges) { RowBand(row, row) };
        Current = new CellRef(row, Math.Max(0, Current.Column));
        Set(ranges, Kind is SelectionKind.Rows or SelectionKind.None ? SelectionKind.Rows : SelectionKind.Range);
    }

    /// <summary>Selects exactly these rows, one range per run of neighbouring rows.</summary>
    public void SetRowSelection(int[] rows)
    {
        var sorted = rows.Distinct().Order().ToArray();
        if (sorted.Length > 0)
            Anchor = Current = new CellRef(sorted[0], Math.Max(0, Current.Column));
        Set(Runs(sorted).Select(r => RowBand(r.First, r.Last)).ToList(), SelectionKind.Rows);
    }

    /// <summary>Selects exactly these columns, one range per run of neighbouring columns.</summary>
    public void SetColumnSelection(IReadOnlyList<int> cols)
    {
        var sorted = cols.Distinct().Order().ToArray();
        if (sorted.Length > 0)
            Anchor = Current = new CellRef(Math.Max(0, Current.Row), sorted[0]);
        Set(Runs(sorted).Select(r => ColumnBand(r.First, r.Last)).ToList(), SelectionKind.Columns);
    }

    /// <summary>
    /// Ctrl+click on a cell: adds it to the selection, or takes it out when it is selected.
    /// <see cref="ExtendToggle"/> then grows the toggled rectangle.
    /// </summary>
    public void BeginToggle(CellRef cell) => BeginToggle(cell, SelectionKind.Cells);

    public void BeginToggleRow(int row) => BeginToggle(new CellRef(row, Math.Max(0, Current.Column)), SelectionKind.Rows);

    public void BeginToggleColumn(int col) => BeginToggle(new CellRef(Math.Max(0, Current.Row), col), SelectionKind.Columns);

    /// <summary>Grows the toggled rectangle from the toggle's anchor to <paramref name="cell"/>.</summary>
    public void ExtendToggle(CellRef cell)
    {
        Current = cell;
        ApplyToggle(ToggleRange(Anchor, cell));
    }

    private void BeginToggle(CellRef cell, SelectionKind mode)
    {
        _toggleBase.Clear();
        _toggleBase.AddRange(_ranges);
        _toggleBaseKind = Kind;
        _toggleMode = mode;
        _toggleAdds = mode switch
        {
            SelectionKind.Rows => !IsEntireRowSelected(cell.Row),
            SelectionKind.Columns => !IsEntireColumnSelected(cell.Column),
            _ => !IsSelected(cell.Row, cell.Column),
        };
        Anchor = Current = cell;
        ApplyToggle(ToggleRange(cell, cell));
    }

    private GridRange ToggleRange(CellRef from, CellRef to) => _toggleMode switch
    {
        SelectionKind.Rows => RowBand(from.Row, to.Row),
        SelectionKind.Columns => ColumnBand(from.Column, to.Column),
        _ => Union(Effective(from), Effective(to)),
    };

    private void ApplyToggle(GridRange range)
    {
        var ranges = _toggleAdds
            ? new List<GridRange>(_toggleBase) { range }
            : _toggleBase.SelectMany(r => Subtract(r, range)).ToList();
        // Toggling whole rows onto a row selection keeps it a row selection; likewise columns.
        bool sameBand = _toggleBaseKind == _toggleMode || _toggleBaseKind == SelectionKind.None;
        Set(ranges, _toggleMode is SelectionKind.Rows or SelectionKind.Columns && sameBand ? _toggleMode : SelectionKind.Range);
    }

    private void Set(List<GridRange> ranges, SelectionKind kind)
    {
        _ranges.Clear();
        _ranges.AddRange(ranges);
        Kind = ranges.Count == 0 ? SelectionKind.None : kind;
        SelectionChanged?.Invoke();
    }

    // ------------------------------------------------------------------
    // Queries
    // ------------------------------------------------------------------

    public bool IsSelected(int row, int col) => _ranges.Any(r => r.Contains(row, col));

    /// <summary>True when any selected cell lies on the row.</summary>
    public bool IsRowInSelection(int row) => _ranges.Any(r => row >= r.Top && row <= r.Bottom);

    /// <summary>True when any selected cell lies in the column.</summary>
    public bool IsColInSelection(int col) => _ranges.Any(r => col >= r.Left && col <= r.Right);

    public bool IsEntireRowSelected(int row) =>
        _model.ColumnCount > 0 && _ranges.Any(r => row >= r.Top && row <= r.Bottom && r.Left <= 0 && r.Right >= _model.ColumnCount - 1);

    public bool IsEntireColumnSelected(int col) =>
        _model.RowCount > 0 && _ranges.Any(r => col >= r.Left && col <= r.Right && r.Top <= 0 && r.Bottom >= _model.RowCount - 1);

    // ------------------------------------------------------------------
    // Geometry
    // ------------------------------------------------------------------

    private bool IsInModel(CellRef cell) =>
        cell.Row >= 0 && cell.Column >= 0 && cell.Row < _model.RowCount && cell.Column < _model.ColumnCount;

    private GridRange Effective(CellRef cell) =>
        IsInModel(cell) ? _model.GetEffectiveViewRange(cell.Row, cell.Column) : GridRange.Single(cell);

    private GridRange All() => new(0, 0, _model.RowCount - 1, _model.ColumnCount - 1);

    private GridRange RowBand(int a, int b) => new(Math.Min(a, b), 0, Math.Max(a, b), _model.ColumnCount - 1);

    private GridRange ColumnBand(int a, int b) => new(0, Math.Min(a, b), _model.RowCount - 1, Math.Max(a, b));

    private static GridRange Union(GridRange a, GridRange b) =>
        new(Math.Min(a.Top, b.Top), Math.Min(a.Left, b.Left), Math.Max(a.Bottom, b.Bottom), Math.Max(a.Right, b.Right));

    /// <summary>The parts of <paramref name="range"/> outside <paramref name="hole"/>: up to four rectangles.</summary>
    internal static IEnumerable<GridRange> Subtract(GridRange range, GridRange hole)
    {
        int top = Math.Max(range.Top, hole.Top), bottom = Math.Min(range.Bottom, hole.Bottom);
        int left = Math.Max(range.Left, hole.Left), right = Math.Min(range.Right, hole.Right);
        if (top > bottom || left > right)
        {
            yield return range;
            yield break;
        }
        // Full-width bands above and below the hole, then the pieces beside it.
        if (range.Top < top) yield return range with { Bottom = top - 1 };
        if (bottom < range.Bottom) yield return range with { Top = bottom + 1 };
        if (range.Left < left) yield return new GridRange(top, range.Left, bottom, left - 1);
        if (right < range.Right) yield return new GridRange(top, right + 1, bottom, range.Right);
    }

    private static IEnumerable<(int First, int Last)> Runs(int[] sorted)
    {
        for (int i = 0; i < sorted.Length;)
        {
            int j = i;
            while (j + 1 < sorted.Length && sorted[j + 1] == sorted[j] + 1) j++;
            yield return (sorted[i], sorted[j]);
            i = j + 1;
        }
    }
}
