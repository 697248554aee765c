using System.Collections;
using System.Reflection;

namespace Fast.Model;

/// <summary>
/// What a grid shows: its size, the column, row, cell and header-cell definitions, merged ranges,
/// data entries that cells bind to, sizes, and the sort that orders view rows. A model row is a
/// row as stored; a view row is its place on screen under the current sort.
/// </summary>
public sealed class GridModel
{
    private readonly List<ColumnDef> _columns = [];
    private readonly Dictionary<int, GridRow> _rows = [];
    private readonly Dictionary<(int Row, int Col), CellDef> _cells = [];
    private readonly Dictionary<(int Row, int Col), CellDef> _columnHeaderCells = [];
    private readonly Dictionary<(int Row, int Col), CellDef> _rowHeaderCells = [];
    private readonly Dictionary<int, double> _columnHeaderRowHeights = [];
    private readonly Dictionary<int, double> _rowHeaderColumnWidths = [];
    private readonly List<MergedRange> _merges = [];
    private readonly List<SortDescriptor> _sort = [];
    private readonly Dictionary<string, object?> _data = [];
    private readonly Dictionary<(Type, string), PropertyInfo?> _properties = [];
    // Null maps mean view order equals model order.
    private int[]? _viewToModel;
    private int[]? _modelToView;
    private bool _orderDirty;
    private int _updateDepth;
    private bool _changePending;

    public GridConfig Config { get; } = new();

    public int RowCount { get; private set; }
    public int ColumnCount => _columns.Count;
    /// <summary>Number of column-header rows above the body; 0 hides the column headers.</summary>
    public int ColumnHeaderRows { get; internal set; } = 1;
    /// <summary>Number of row-header columns left of the body; 0 hides the row headers.</summary>
    public int RowHeaderColumns { get; internal set; } = 1;
    public int EffectiveFixedRows => Math.Min(Config.FixedRows, RowCount);
    public int EffectiveFixedColumns => Math.Min(Config.FixedColumns, ColumnCount);

    public IReadOnlyList<ColumnDef> Columns => _columns;
    /// <summary>Row definitions by model row.</summary>
    public IReadOnlyDictionary<int, GridRow> Rows => _rows;
    /// <summary>Body cell definitions by (model row, column).</summary>
    public IReadOnlyDictionary<(int Row, int Col), CellDef> Cells => _cells;
    /// <summary>Column-header cells by (header row, column).</summary>
    public IReadOnlyDictionary<(int Row, int Col), CellDef> ColumnHeaderCells => _columnHeaderCells;
    /// <summary>Row-header cells by (model row, header column).</summary>
    public IReadOnlyDictionary<(int Row, int Col), CellDef> RowHeaderCells => _rowHeaderCells;
    public IReadOnlyDictionary<int, double> ColumnHeaderRowHeights => _columnHeaderRowHeights;
    public IReadOnlyDictionary<int, double> RowHeaderColumnWidths => _rowHeaderColumnWidths;
    /// <summary>Merged body ranges, in model rows.</summary>
    public IReadOnlyList<MergedRange> Merges => _merges;
    public IReadOnlyList<SortDescriptor> SortDescriptors => _sort;

    /// <summary>Raised by <see cref="SetCellValue"/> with the model row, column and new value.</summary>
    public event Action<int, int, object?>? CellValueEdited;
    /// <summary>Raised when the sort descriptors change, with a copy of them.</summary>
    public event Action<IReadOnlyList<SortDescriptor>>? SortChanged;
    /// <summary>Raised after any change; inside BeginUpdate/EndUpdate once, at the last EndUpdate.</summary>
    public event Action? Changed;

    /// <summary>A cell's appearance and content in one call.</summary>
    public readonly record struct CellLook(CellStyle? Style, object? Value, Type? ValueType, IReadOnlyList<object?>? SourceList);

    #region Updates

    public void BeginUpdate() => _updateDepth++;

    public void EndUpdate()
    {
        if (_updateDepth > 0 && --_updateDepth == 0 && _changePending)
        {
            _changePending = false;
            Changed?.Invoke();
        }
    }

    private void OnChanged()
    {
        if (_updateDepth > 0)
            _changePending = true;
        else
            Changed?.Invoke();
    }

    #endregion

    #region Structure

    public void SetDimensions(int rows, int cols)
    {
        SetRowCount(Math.Max(0, rows));
        SetColumnCount(Math.Max(0, cols));
        OnChanged();
    }

    /// <summary>Drops every column, row, cell, header cell, merge and the sort, then sets the size.</summary>
    public void ResetColumnStructure(int rows, int cols)
    {
        _columns.Clear();
        _rows.Clear();
        _cells.Clear();
        _columnHeaderCells.Clear();
        _rowHeaderCells.Clear();
        _merges.Clear();
        _sort.Clear();
        SetDimensions(rows, cols);
    }

    private void SetRowCount(int rows)
    {
        RowCount = rows;
        _orderDirty = true;
    }

    private void SetColumnCount(int cols)
    {
        if (cols < _columns.Count)
            _columns.RemoveRange(cols, _columns.Count - cols);
        while (_columns.Count < cols)
            _columns.Add(new ColumnDef());
    }

    /// <summary>The column's definition; creating it beyond the last column adds columns up to it.</summary>
    public ColumnDef GetOrCreateColumn(int col)
    {
        if (col >= _columns.Count)
        {
            SetColumnCount(col + 1);
            OnChanged();
        }
        return _columns[col];
    }

    public ColumnDef? GetColumn(int col) => col >= 0 && col < _columns.Count ? _columns[col] : null;

    /// <summary>The cell's definition; a cell beyond the current size grows the model to hold it.</summary>
    public CellDef GetOrCreateCell(int modelRow, int col)
    {
        if (modelRow >= RowCount)
            SetRowCount(modelRow + 1);
        if (col >= _columns.Count)
            SetColumnCount(col + 1);
        if (!_cells.TryGetValue((modelRow, col), out var def))
            _cells[(modelRow, col)] = def = new CellDef();
        return def;
    }

    public GridRow? GetRow(int modelRow) => _rows.GetValueOrDefault(modelRow);

    /// <summary>The data entry under <paramref name="key"/>, such as the bound list "Items".</summary>
    public object? this[string key]
    {
        get => _data.GetValueOrDefault(key);
        set => SetDataEntry(key, value);
    }

    public void SetDataEntry(string key, object? value)
    {
        _data[key] = value;
        _orderDirty = true;
        OnChanged();
    }

    /// <summary>Merges the block whose top-left cell is (<paramref name="modelRow"/>, <paramref name="col"/>).</summary>
    public void AddMerge(int modelRow, int col, int rowSpan, int colSpan)
    {
        _merges.Add(new MergedRange(modelRow, col, rowSpan, colSpan));
        OnChanged();
    }

    /// <summary>The columns that share <paramref name="col"/>'s size group, in order; just the column itself without a group.</summary>
    public IReadOnlyList<int> GetSharedGroupColumns(int col)
    {
        if (GetColumn(col)?.SharedSizeGroup is not { } group)
            return [col];
        var members = new List<int>();
        for (int c = 0; c < _columns.Count; c++)
            if (string.Equals(_columns[c].SharedSizeGroup, group, StringComparison.Ordinal))
                members.Add(c);
        return members;
    }

    /// <summary>Lays <paramref name="style"/> over the style of the other columns of <paramref name="col"/>'s group.</summary>
    public void ApplySharedColumnStyle(int col, CellStyle style)
    {
        foreach (var member in GetSharedGroupColumns(col))
            if (member != col)
                _columns[member].Style = CellStyle.Merge(style, _columns[member].Style);
        OnChanged();
    }

    #endregion

    #region Values

    public object? GetCellValue(int modelRow, int col)
    {
        var cell = _cells.GetValueOrDefault((modelRow, col));
        if (cell?.Binding is { } cellBinding)
            return Read(cellBinding, _data.GetValueOrDefault(cellBinding.Key));
        if (cell is { HasValue: true })
            return cell.Value;
        var column = GetColumn(col);
        if (column?.ValueType == typeof(RowNumber))
            return new RowNumber(column.RowNumberStart);
        if (column?.Binding is { } columnBinding)
            return Read(columnBinding, RowItem(columnBinding, modelRow));
        return null;
    }

    public object? GetCellValueAtView(int viewRow, int col) => GetCellValue(ViewToModelRow(viewRow), col);

    /// <summary>
    /// The cell's declared type: a bound property's type, else a fixed value's own type, else the
    /// column's value type or its bound property's type.
    /// </summary>
    public Type? GetCellValueType(int modelRow, int col)
    {
        var cell = _cells.GetValueOrDefault((modelRow, col));
        if (cell?.Binding is { } cellBinding)
            return BoundType(cellBinding, _data.GetValueOrDefault(cellBinding.Key));
        if (cell is { HasValue: true, Value: { } value })
            return value.GetType();
        var column = GetColumn(col);
        if (column?.ValueType is { } type)
            return type;
        if (column?.Binding is { } columnBinding)
            return BoundType(columnBinding, RowItem(columnBinding, modelRow));
        return null;
    }

    /// <summary>
    /// Writes an edited value: into the bound property when the cell or its column is bound,
    /// else into the cell. Read-only cells, and values the bound property can't take, are left
    /// unchanged. A written value raises <see cref="CellValueEdited"/>.
    /// </summary>
    public void SetCellValue(int modelRow, int col, object? value)
    {
        if (IsCellReadOnly(modelRow, col))
            return;
        var cell = _cells.GetValueOrDefault((modelRow, col));
        if (cell?.Binding is { } cellBinding)
        {
            if (!Write(cellBinding, _data.GetValueOrDefault(cellBinding.Key), value))
                return;
        }
        else if (cell is not { HasValue: true } && GetColumn(col)?.Binding is { } columnBinding)
        {
            if (!Write(columnBinding, RowItem(columnBinding, modelRow), value))
                return;
        }
        else
        {
            cell = GetOrCreateCell(modelRow, col);
            cell.Value = value;
            cell.HasValue = true;
        }
        _orderDirty = true;
        CellValueEdited?.Invoke(modelRow, col, value);
        OnChanged();
    }

    /// <summary>Cell style over row style over column style.</summary>
    public CellStyle? GetCellStyle(int modelRow, int col) =>
        CellStyle.Merge(_cells.GetValueOrDefault((modelRow, col))?.Style,
            CellStyle.Merge(_rows.GetValueOrDefault(modelRow)?.Style, GetColumn(col)?.Style));

    public IReadOnlyList<object?>? GetCellSourceList(int modelRow, int col) =>
        _cells.GetValueOrDefault((modelRow, col))?.SourceList ?? GetColumn(col)?.SourceList;

    /// <summary>Read-only grid, else the cell's own flag, else the column's.</summary>
    public bool IsCellReadOnly(int modelRow, int col) =>
        Config.IsReadOnly
        || (_cells.GetValueOrDefault((modelRow, col))?.IsReadOnly ?? GetColumn(col)?.IsReadOnly ?? false);

    public CellLook Look(int modelRow, int col) => new(
        GetCellStyle(modelRow, col),
        GetCellValue(modelRow, col),
        GetCellValueType(modelRow, col),
        GetCellSourceList(modelRow, col));

    /// <summary>The item a column binding reads at a model row: the row's item when the entry is a list.</summary>
    private object? RowItem(CellBinding binding, int modelRow)
    {
        var entry = _data.GetValueOrDefault(binding.Key);
        if (entry is not IList list)
            return entry;
        return modelRow >= 0 && modelRow < list.Count ? list[modelRow] : null;
    }

    private PropertyInfo? Property(object item, string name)
    {
        var key = (item.GetType(), name);
        if (!_properties.TryGetValue(key, out var property))
            _properties[key] = property = key.Item1.GetProperty(name);
        return property;
    }

    private object? Read(CellBinding binding, object? item)
    {
        if (item is null || Property(item, binding.PropertyName) is not { } property)
            return null;
        var value = property.GetValue(item);
        if (binding.Index is not int index)
            return value;
        return value is IList list && index >= 0 && index < list.Count ? list[index] : null;
    }

    private Type? BoundType(CellBinding binding, object? item)
    {
        if (binding.Index is not null)
            return Read(binding, item)?.GetType();
        return item is null ? null : Property(item, binding.PropertyName)?.PropertyType;
    }

    private bool Write(CellBinding binding, object? item, object? value)
    {
        if (item is null || Property(item, binding.PropertyName) is not { } property)
            return false;
        if (binding.Index is int index)
        {
            if (property.GetValue(item) is not IList list || index < 0 || index >= list.Count)
                return false;
            list[index] = value;
            return true;
        }
        // Null writes the default of a value type.
        if (!property.CanWrite || (value is not null && !property.PropertyType.IsInstanceOfType(value)))
            return false;
        property.SetValue(item, value);
        return true;
    }

    #endregion

    #region Headers

    /// <summary>The column-header merge that covers (header row, column) as (headerRow, leftCol, rowspan, colspan).</summary>
    public (int headerRow, int leftCol, int rowspan, int colspan)? GetColumnHeaderMergeAt(int headerRow, int col) =>
        HeaderMergeAt(_columnHeaderCells, headerRow, col);

    /// <summary>The row-header merge that covers (model row, header column) as (topRow, headerCol, rowspan, colspan), in model rows.</summary>
    public (int topRow, int headerCol, int rowspan, int colspan)? GetRowHeaderMergeAt(int modelRow, int headerCol) =>
        HeaderMergeAt(_rowHeaderCells, modelRow, headerCol);

    private static (int, int, int, int)? HeaderMergeAt(Dictionary<(int Row, int Col), CellDef> cells, int row, int col)
    {
        foreach (var ((r, c), def) in cells)
        {
            if ((def.RowSpan > 1 || def.ColSpan > 1)
                && row >= r && row < r + def.RowSpan && col >= c && col < c + def.ColSpan)
                return (r, c, def.RowSpan, def.ColSpan);
        }
        return null;
    }

    /// <summary>Header text: the header cell's value, else on the bottom header row the column's short title or title.</summary>
    public string GetColumnHeaderText(int headerRow, int col) =>
        ColumnHeaderText(headerRow, col, c => c.ShortTitle ?? c.Title);

    /// <summary>Like <see cref="GetColumnHeaderText"/>, but with the full title.</summary>
    public string GetColumnHeaderClipboardText(int headerRow, int col) =>
        ColumnHeaderText(headerRow, col, c => c.Title ?? c.ShortTitle);

    private string ColumnHeaderText(int headerRow, int col, Func<ColumnDef, string?> caption)
    {
        if (_columnHeaderCells.TryGetValue((headerRow, col), out var def) && def.HasValue)
            return def.Value?.ToString() ?? string.Empty;
        if (headerRow != ColumnHeaderRows - 1 || GetColumn(col) is not { } column)
            return string.Empty;
        return caption(column) ?? string.Empty;
    }

    /// <summary>True for the first row-header column when row numbers are on and the cell has no value of its own.</summary>
    public bool IsRowHeaderNumberCell(int headerCol, int modelRow) =>
        Config.ShowRowHeaderNumbers && headerCol == 0
        && !(_rowHeaderCells.TryGetValue((modelRow, headerCol), out var def) && def.HasValue);

    public string FormatRowHeaderNumber(int viewRow) => RowNumber.FormatDisplay(viewRow, Config.RowHeaderNumberStart);

    public string GetRowHeaderText(int modelRow, int headerCol)
    {
        if (_rowHeaderCells.TryGetValue((modelRow, headerCol), out var def) && def.HasValue)
            return def.Value?.ToString() ?? string.Empty;
        return IsRowHeaderNumberCell(headerCol, modelRow)
            ? FormatRowHeaderNumber(ModelToViewRow(modelRow))
            : string.Empty;
    }

    #endregion

    #region Merges

    /// <summary>The merged range that holds the model cell, if any.</summary>
    public MergedRange? GetMergeAt(int modelRow, int col)
    {
        foreach (var merge in _merges)
            if (merge.Contains(modelRow, col))
                return merge;
        return null;
    }

    /// <summary>
    /// The merge's range in view rows. False when its rows are outside the model or are no
    /// longer next to each other under the sort.
    /// </summary>
    public bool TryGetMergeViewRange(MergedRange merge, out GridRange range)
    {
        range = default;
        if (merge.Row < 0 || merge.RowSpan < 1 || merge.Row + merge.RowSpan > RowCount)
            return false;
        int top = int.MaxValue, bottom = int.MinValue;
        for (int r = merge.Row; r < merge.Row + merge.RowSpan; r++)
        {
            int view = ModelToViewRow(r);
            top = Math.Min(top, view);
            bottom = Math.Max(bottom, view);
        }
        if (bottom - top != merge.RowSpan - 1)
            return false;
        range = new GridRange(top, merge.Column, bottom, merge.Column + merge.ColSpan - 1);
        return true;
    }

    /// <summary>The view range of the merge at the view cell, or the cell alone.</summary>
    public GridRange GetEffectiveViewRange(int viewRow, int col) =>
        GetMergeAt(ViewToModelRow(viewRow), col) is { } merge && TryGetMergeViewRange(merge, out var range)
            ? range
            : GridRange.Single(new CellRef(viewRow, col));

    #endregion

    #region Sizes

    /// <summary>Sets a fixed width on the column and the rest of its size group.</summary>
    public void SetColumnWidth(int col, double width)
    {
        foreach (var member in GetSharedGroupColumns(col))
        {
            var column = GetOrCreateColumn(member);
            column.Width = width;
            column.RelativeWidth = null;
        }
        OnChanged();
    }

    public void SetRowHeight(int modelRow, double height)
    {
        if (!_rows.TryGetValue(modelRow, out var row))
            _rows[modelRow] = row = new GridRow();
        row.Height = height;
        OnChanged();
    }

    public void SetColumnHeaderRowHeight(int headerRow, double height)
    {
        _columnHeaderRowHeights[headerRow] = height;
        OnChanged();
    }

    public void SetRowHeaderColumnWidth(int headerCol, double width)
    {
        _rowHeaderColumnWidths[headerCol] = width;
        OnChanged();
    }

    #endregion

    #region Sorting

    /// <summary>The column's place in the sort (1 = first key) and its descriptor, or null when it is not sorted.</summary>
    public (int Priority, SortDescriptor Descriptor)? GetSortInfo(int col)
    {
        for (int i = 0; i < _sort.Count; i++)
            if (_sort[i].ColumnIndex == col)
                return (i + 1, _sort[i]);
        return null;
    }

    public void SetSort(IEnumerable<SortDescriptor> descriptors)
    {
        var next = descriptors.ToList();
        _sort.Clear();
        _sort.AddRange(next);
        OnSortChanged();
    }

    /// <summary>
    /// A header click: the column goes from unsorted to ascending, to descending, to unsorted.
    /// Without <paramref name="add"/> it becomes the only sort key; with it the other keys stay.
    /// </summary>
    public void ToggleSort(int col, bool add)
    {
        int at = _sort.FindIndex(d => d.ColumnIndex == col);
        SortDescriptor? next = at < 0 ? new SortDescriptor(col, true)
            : _sort[at].Ascending ? _sort[at] with { Ascending = false }
            : null;
        if (!add)
        {
            _sort.Clear();
            if (next is not null)
                _sort.Add(next);
        }
        else if (at < 0)
            _sort.Add(next!);
        else if (next is null)
            _sort.RemoveAt(at);
        else
            _sort[at] = next;
        OnSortChanged();
    }

    private void OnSortChanged()
    {
        _orderDirty = true;
        SortChanged?.Invoke(_sort.ToArray());
        OnChanged();
    }

    public int ViewToModelRow(int viewRow)
    {
        EnsureOrder();
        return _viewToModel is { } map && viewRow >= 0 && viewRow < map.Length ? map[viewRow] : viewRow;
    }

    public int ModelToViewRow(int modelRow)
    {
        EnsureOrder();
        return _modelToView is { } map && modelRow >= 0 && modelRow < map.Length ? map[modelRow] : modelRow;
    }

    /// <summary>
    /// Rebuilds the view order after a change. With <see cref="GridConfig.HostSort"/> the host
    /// orders the rows itself, so the model keeps them as given.
    /// </summary>
    private void EnsureOrder()
    {
        if (!_orderDirty)
            return;
        _orderDirty = false;
        _viewToModel = _modelToView = null;
        var keys = _sort.Where(d => d.ColumnIndex >= 0 && d.ColumnIndex < ColumnCount).ToArray();
        if (Config.HostSort || keys.Length == 0 || RowCount == 0)
            return;

        var values = keys.Select(d =>
        {
            var column = new object?[RowCount];
            for (int r = 0; r < RowCount; r++)
                column[r] = GetCellValue(r, d.ColumnIndex);
            return column;
        }).ToArray();
        var order = Enumerable.Range(0, RowCount).ToArray();
        Array.Sort(order, (a, b) =>
        {
            for (int k = 0; k < keys.Length; k++)
            {
                int c = CompareValues(values[k][a], values[k][b]);
                if (c != 0)
                    return keys[k].Ascending ? c : -c;
            }
            // Equal keys keep model order.
            return a.CompareTo(b);
        });
        var toView = new int[RowCount];
        for (int v = 0; v < order.Length; v++)
            toView[order[v]] = v;
        _viewToModel = order;
        _modelToView = toView;
    }

    /// <summary>Nulls first; text by <see cref="GridConfig.NaturalSort"/>; values of one comparable type by their own order.</summary>
    private int CompareValues(object? a, object? b)
    {
        if (a is null || b is null)
            return a is null ? (b is null ? 0 : -1) : 1;
        if (a.GetType() == b.GetType() && a is IComparable comparable && a is not string)
            return comparable.CompareTo(b);
        string sa = a.ToString() ?? string.Empty, sb = b.ToString() ?? string.Empty;
        return Config.NaturalSort
            ? NaturalStringComparer.Compare(sa, sb, StringComparison.OrdinalIgnoreCase)
            : string.CompareOrdinal(sa, sb);
    }

    #endregion

    #region Insert, delete and move

    /// <summary>Inserts an empty row before the model row; a bound list gets a new item there.</summary>
    public void InsertRow(int modelRow)
    {
        modelRow = Math.Clamp(modelRow, 0, RowCount);
        RemapRows(r => r >= modelRow ? r + 1 : r, m => Grow(m.Row, m.RowSpan, modelRow) is var (s, n) ? m with { Row = s, RowSpan = n } : null);
        foreach (var list in BoundLists())
            if (!list.IsFixedSize && modelRow <= list.Count)
                list.Insert(modelRow, NewItem(list));
        SetRowCount(RowCount + 1);
        OnChanged();
    }

    /// <summary>Deletes the model row with its cells; a bound list loses its item there.</summary>
    public void DeleteRow(int modelRow)
    {
        if (modelRow < 0 || modelRow >= RowCount)
            return;
        RemapRows(r => r == modelRow ? null : r > modelRow ? r - 1 : r,
            m => Shrink(m.Row, m.RowSpan, modelRow) is var (s, n) ? m with { Row = s, RowSpan = n } : null);
        foreach (var list in BoundLists())
            if (!list.IsFixedSize && modelRow < list.Count)
                list.RemoveAt(modelRow);
        SetRowCount(RowCount - 1);
        OnChanged();
    }

    public void InsertColumn(int col)
    {
        col = Math.Clamp(col, 0, ColumnCount);
        _columns.Insert(col, new ColumnDef());
        RemapColumns(c => c >= col ? c + 1 : c, m => Grow(m.Column, m.ColSpan, col) is var (s, n) ? m with { Column = s, ColSpan = n } : null);
        OnChanged();
    }

    public void DeleteColumn(int col)
    {
        if (col < 0 || col >= ColumnCount)
            return;
        _columns.RemoveAt(col);
        RemapColumns(c => c == col ? null : c > col ? c - 1 : c,
            m => Shrink(m.Column, m.ColSpan, col) is var (s, n) ? m with { Column = s, ColSpan = n } : null);
        OnChanged();
    }

    /// <summary>
    /// Moves the model rows, in their order, to stand before <paramref name="insertBefore"/>
    /// (a model row index; RowCount appends). Returns the rows' new model indices.
    /// </summary>
    public IReadOnlyList<int> MoveRows(int[] modelRows, int insertBefore)
    {
        var moving = modelRows.Where(r => r >= 0 && r < RowCount).Distinct().Order().ToArray();
        if (moving.Length == 0)
            return [];
        var order = MoveOrder(RowCount, moving, insertBefore);
        var toNew = Invert(order);
        RemapRows(r => r < toNew.Length ? toNew[r] : r, m => m.Row < toNew.Length ? m with { Row = toNew[m.Row] } : m);
        foreach (var list in BoundLists())
        {
            if (list.Count < order.Length)
                continue;
            var items = order.Select(old => list[old]).ToArray();
            for (int i = 0; i < items.Length; i++)
                list[i] = items[i];
        }
        OnChanged();
        return moving.Select(r => toNew[r]).ToArray();
    }

    /// <summary>Moves the columns, in their order, to stand before <paramref name="insertBefore"/>. Returns their new indices.</summary>
    public IReadOnlyList<int> MoveColumns(int[] cols, int insertBefore)
    {
        var moving = cols.Where(c => c >= 0 && c < ColumnCount).Distinct().Order().ToArray();
        if (moving.Length == 0)
            return [];
        var order = MoveOrder(ColumnCount, moving, insertBefore);
        var toNew = Invert(order);
        var defs = order.Select(old => _columns[old]).ToArray();
        _columns.Clear();
        _columns.AddRange(defs);
        RemapColumns(c => c < toNew.Length ? toNew[c] : c, m => m.Column < toNew.Length ? m with { Column = toNew[m.Column] } : m);
        OnChanged();
        return moving.Select(c => toNew[c]).ToArray();
    }

    /// <summary>The new order (new index → old index) after moving <paramref name="moving"/> before <paramref name="insertBefore"/>.</summary>
    private static int[] MoveOrder(int count, int[] moving, int insertBefore)
    {
        var rest = Enumerable.Range(0, count).Except(moving).ToList();
        insertBefore = Math.Clamp(insertBefore, 0, count);
        rest.InsertRange(insertBefore - moving.Count(i => i < insertBefore), moving);
        return [.. rest];
    }

    private static int[] Invert(int[] order)
    {
        var inverse = new int[order.Length];
        for (int i = 0; i < order.Length; i++)
            inverse[order[i]] = i;
        return inverse;
    }

    /// <summary>A span after inserting at <paramref name="at"/>: it moves when behind, grows when cut.</summary>
    private static (int Start, int Span) Grow(int start, int span, int at) =>
        at <= start ? (start + 1, span) : at < start + span ? (start, span + 1) : (start, span);

    /// <summary>A span after deleting <paramref name="at"/>: it moves when behind, shrinks when cut, vanishes when empty.</summary>
    private static (int Start, int Span)? Shrink(int start, int span, int at) =>
        at < start ? (start - 1, span) : at < start + span ? (span > 1 ? (start, span - 1) : null) : (start, span);

    private void RemapRows(Func<int, int?> row, Func<MergedRange, MergedRange?> merge)
    {
        Remap(_cells, k => row(k.Row) is int r ? (r, k.Col) : null);
        Remap(_rowHeaderCells, k => row(k.Row) is int r ? (r, k.Col) : null);
        Remap(_rows, k => row(k));
        RemapMerges(merge);
        _orderDirty = true;
    }

    private void RemapColumns(Func<int, int?> col, Func<MergedRange, MergedRange?> merge)
    {
        Remap(_cells, k => col(k.Col) is int c ? (k.Row, c) : null);
        Remap(_columnHeaderCells, k => col(k.Col) is int c ? (k.Row, c) : null);
        RemapMerges(merge);
        var sort = _sort.Select(d => col(d.ColumnIndex) is int c ? d with { ColumnIndex = c } : null).OfType<SortDescriptor>().ToArray();
        _sort.Clear();
        _sort.AddRange(sort);
        _orderDirty = true;
    }

    private void RemapMerges(Func<MergedRange, MergedRange?> merge)
    {
        var merges = _merges.Select(merge).OfType<MergedRange>().ToArray();
        _merges.Clear();
        _merges.AddRange(merges);
    }

    private static void Remap<TKey, TValue>(Dictionary<TKey, TValue> map, Func<TKey, TKey?> newKey) where TKey : struct
    {
        var entries = map.ToArray();
        map.Clear();
        foreach (var (key, value) in entries)
            if (newKey(key) is { } moved)
                map[moved] = value;
    }

    /// <summary>The lists that columns bind their rows to.</summary>
    private IEnumerable<IList> BoundLists() =>
        _columns.Select(c => c.Binding?.Key).OfType<string>().Distinct()
            .Select(key => _data.GetValueOrDefault(key)).OfType<IList>();

    /// <summary>A new item for a list: its element type made with its parameterless constructor, else null.</summary>
    private static object? NewItem(IList list)
    {
        var type = list.GetType().GetInterfaces()
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>))
            ?.GetGenericArguments()[0];
        return type is not null && (type.IsValueType || type.GetConstructor(Type.EmptyTypes) is not null)
            ? Activator.CreateInstance(type)
            : null;
    }

    #endregion
}
