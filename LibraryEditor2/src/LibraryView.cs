/*
 * Hosts the library table: a filter box, the find panel and the row grid on the left, and a
 * spectrum chart on the right. Doc.Rows is the model. ApplyView builds ViewRows from either the
 * filter result or all row indices, sorts them by the stored sort descriptors, and rebinds the
 * grid. The filter runs on a worker thread 150 ms after typing stops, over a cached text per row.
 * Sorting is done here rather than by the grid. Per-column rank arrays stay cached until
 * InvalidateCaches, which is called after any value change.
 */
namespace LibraryEditor2;

using Fast;
using Fast.Chart;
using Fast.Chart.Charts;
using Fast.Grid;
using LibraryEditor2.Core;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using WpfGrid = System.Windows.Controls.Grid;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using RowDefinition = System.Windows.Controls.RowDefinition;
using UserControl = System.Windows.Controls.UserControl;

public sealed partial class LibraryView : UserControl
  {
  readonly ChartControl _chart;
  readonly Fast.Wpf.TextBox _search;
  readonly Fast.Wpf.Label _searchInfo;
  readonly System.Windows.Threading.DispatcherTimer _debounce;
  CancellationTokenSource? _searchCts;
  /// <summary>
  /// True while a non-blank filter is active; _filter then holds the matching Doc.Rows indices.
  /// </summary>
  bool _filtered;
  /// <summary>
  /// Set while the sort is pushed to the grid, so the SortChanged it raises is ignored.
  /// </summary>
  bool _inSortHandler;
  string[]? _textCache;
  int[] _filter = [];
  List<SortDescriptor> _sort = [];
  /// <summary>
  /// Holds rank arrays per column index, computed over Doc.Rows. _rankCache serves single-key sorts
  /// and _denseCache serves multi-key sorts.
  /// </summary>
  readonly Dictionary<int, int[]> _rankCache = new();
  readonly Dictionary<int, int[]> _denseCache = new();

  public LibraryDocument Doc { get; }
  public GridControl Grid { get; }
  public FindPanel Find { get; }

  public IReadOnlyList<SortDescriptor> SortState => _sort;

  public string SortDescription => _sort.Count != 0
    ? "sorted by " + string.Join(", ", _sort.Select(d => Columns[d.ColumnIndex].Caption + " " + (d.Ascending ? "▲" : "▼")))
    : "";

  public event Action? ViewChanged;
  public event Action<string>? Status;

  public LibraryView(LibraryDocument doc)
    {
    Doc = doc;
    Grid = AppServices.Attach(new GridControl());
    // The grid only reports sort requests; OnGridSortChanged does the sorting.
    Grid.Model.Config.HostSort = true;
    // Grid column indices are Field indices (TableEdit.All, Columns, FullCol...), so the columns
    // stay in place.
    Grid.Model.Config.AllowColumnDragReorder = false;
    Grid.SortChanged += OnGridSortChanged;
    // A cell edit can change filter text and sort keys, so the caches are dropped.
    Grid.Model.CellValueEdited += (_, _, _) => InvalidateCaches();
    Grid.Selection.SelectionChanged += ShowCurrent;
    Grid.CopyOverride = (_, headers) => { CopyCells(headers); return true; };
    Grid.PasteOverride = _ => { PasteCells(); return true; };
    PreviewKeyDown += (_, e) =>
    {
      if (e.Key == Key.F3 && !Find.IsOpen) { Find.Next(Keyboard.Modifiers == ModifierKeys.Shift); e.Handled = true; return; }
      // While a text box has focus, Ctrl shortcuts are left to it, so Ctrl+Z in the filter box
      // undoes typing instead of a table edit.
      if (Keyboard.Modifiers != ModifierKeys.Control || e.OriginalSource is System.Windows.Controls.Primitives.TextBoxBase)
        return;
      if (e.Key == Key.F) { OpenFind(false); e.Handled = true; }
      else if (e.Key == Key.H) { OpenFind(true); e.Handled = true; }
      else if (e.Key == Key.Z) { Undo(); e.Handled = true; }
      else if (e.Key == Key.Y) { Redo(); e.Handled = true; }
      else if (e.Key == Key.I) { FillSeries(); e.Handled = true; }
    };
    _chart = AppServices.Attach(new ChartControl());
    // The final true lets the handler see clicks the grid has already handled.
    Grid.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnGridMouseDown), true);

    _search = AppServices.AttachChrome(new Fast.Wpf.TextBox { Margin = new Thickness(4, 0, 0, 0), MinWidth = 260 });
    _search.ToolTip = "Filter rows: shows only entries whose Name, Formula, CAS, Info or Company contain the text (case-insensitive). Esc clears the filter.";
    _searchInfo = AppServices.AttachChrome(new Fast.Wpf.Label { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
    _debounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
    _debounce.Tick += (_, _) => { _debounce.Stop(); _ = RunSearch(); };
    // Each keystroke restarts the timer, so a search runs only 150 ms after typing stops. The tick
    // stops the timer so it fires once.
    _search.TextChanged += (_, _) => { _debounce.Stop(); _debounce.Start(); };
    _search.KeyDown += (_, e) =>
    {
      // Clearing the text goes through TextChanged, which runs an empty search and removes the
      // filter.
      if (e.Key == Key.Escape) { _search.Text = ""; e.Handled = true; }
    };
    var toolbar = new WpfGrid { Margin = new Thickness(4, 4, 4, 2) };
    toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
    toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    var filterLabel = AppServices.AttachChrome(new Fast.Wpf.Label { Text = "Filter:", VerticalAlignment = VerticalAlignment.Center });
    WpfGrid.SetColumn(_search, 1);
    WpfGrid.SetColumn(_searchInfo, 2);
    toolbar.Children.Add(filterLabel);
    toolbar.Children.Add(_search);
    toolbar.Children.Add(_searchInfo);

    Find = new FindPanel(this);
    var left = new WpfGrid();
    left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
    left.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
    WpfGrid.SetRow(Find, 1);
    WpfGrid.SetRow(Grid, 2);
    left.Children.Add(toolbar);
    left.Children.Add(Find);
    left.Children.Add(Grid);
    var main = new WpfGrid();
    main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star), MinWidth = 200 });
    main.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 200 });
    var splitter = AppServices.Attach(new Fast.Wpf.GridSplitter { ResizeDirection = System.Windows.Controls.GridResizeDirection.Columns, ResizeBehavior = System.Windows.Controls.GridResizeBehavior.PreviousAndNext, Width = 5 });
    WpfGrid.SetColumn(splitter, 1);
    WpfGrid.SetColumn(_chart, 2);
    main.Children.Add(left);
    main.Children.Add(splitter);
    main.Children.Add(_chart);
    Content = main;

    // ViewRows starts as the same list object as Doc.Rows, which gives SelectRow a fast path until
    // ApplyView replaces it.
    ViewRows = Doc.Rows;
    BindColumns();
    }

  /// <summary>
  /// Sort key of one grid column; exactly one of Text and Number is set for each column.
  /// </summary>
  sealed record ColumnKey(string Caption, Func<CompoundRow, string>? Text, Func<CompoundRow, double>? Number);

  /// <summary>
  /// The order must match BindColumns, because grid column indices index this array. Unscored
  /// Match, Dot and PBM% sort as -1, below any score.
  /// </summary>
  static readonly ColumnKey[] Columns =
  [
new ColumnKey("#", null, r => r.Index),
new ColumnKey("On", null, r => r.Included ? 1 : 0),
new ColumnKey("Name", r => r.Name, null),
new ColumnKey("Formula", r => r.Formula, null),
new ColumnKey("CAS", r => r.CasNumber, null),
new ColumnKey("MW", null, r => r.MolWeight),
new ColumnKey("RT", null, r => r.RetentionTime),
new ColumnKey("RI", null, r => r.RetentionIndex),
new ColumnKey("User", null, r => r.UserIndex),
new ColumnKey("BP", null, r => r.BoilingPoint),
new ColumnKey("MP", null, r => r.MeltingPoint),
new ColumnKey("Company", r => r.Company, null),
new ColumnKey("Info", r => r.MiscInfo, null),
new ColumnKey("Full", null, r => r.FullPeaks),
new ColumnKey("Cond", null, r => r.CondensedPeaks),
new ColumnKey("Dirty", null, r => r.CondensedDirty ? 1 : 0),
new ColumnKey("Match", null, r => r.Match ?? -1),
new ColumnKey("Dot", null, r => r.Dot ?? -1),
new ColumnKey("PBM%", null, r => r.Pbm ?? -1)
];

  (int[] rows, int[] cols) SelectedBlock()
    {
    // Unites all selection ranges, clipped to the row and column counts, as sorted distinct
    // indices. For example, ranges over rows 2..4 and 3..6 give rows 2, 3, 4, 5, 6.
    var sel = Grid.Selection;
    var rows = new SortedSet<int>();
    var cols = new SortedSet<int>();
    foreach (var range in sel.Ranges)
      {
      for (var r = Math.Max(0, range.Top); r <= Math.Min(ViewRows.Count - 1, range.Bottom); r++)
        rows.Add(r);
      for (var c = Math.Max(0, range.Left); c <= Math.Min(Columns.Length - 1, range.Right); c++)
        cols.Add(c);
      }
    // A whole-row or whole-grid selection takes every column.
    if (sel.Kind is SelectionKind.Rows or SelectionKind.All)
      {
      cols.Clear();
      for (var c = 0; c < Columns.Length; c++)
        cols.Add(c);
      }
    // With nothing selected, the clamped current cell is used, so rows are empty only when the
    // view has no rows.
    if (rows.Count == 0 && ViewRows.Count > 0)
      rows.Add(Math.Clamp(sel.Current.Row, 0, ViewRows.Count - 1));
    if (cols.Count == 0)
      cols.Add(Math.Clamp(sel.Current.Column, 0, Columns.Length - 1));
    return ([.. rows], [.. cols]);
    }

  void BindColumns()
    {
    // The binding order defines the grid column indices and must match Columns and the column
    // constants.
    Grid.Batch(g => { g.From(ViewRows).Col<CompoundRow, int>(r => r.Index, c => c.Width(56).AlignRight().ReadOnly().Caption("#")).Col<CompoundRow, bool>(r => r.Included, c => c.Width(40).Caption("On", "On", "Included (Off = excluded from search)")).Col<CompoundRow, string>(r => r.Name, c => c.Width(260)).Col<CompoundRow, string>(r => r.Formula, c => c.Width(100)).Col<CompoundRow, string>(r => r.CasNumber, c => c.Width(90).Caption("CAS")).Col<CompoundRow, double>(r => r.MolWeight, c => c.Width(64).Format("0.##").Caption("MW")).Col<CompoundRow, double>(r => r.RetentionTime, c => c.Width(60).Format("0.###").Caption("RT")).Col<CompoundRow, double>(r => r.RetentionIndex, c => c.Width(60).Format("0.#").Caption("RI")).Col<CompoundRow, double>(r => r.UserIndex, c => c.Width(60).Format("0.#").Caption("User")).Col<CompoundRow, double>(r => r.BoilingPoint, c => c.Width(56).Format("0.#").Caption("BP")).Col<CompoundRow, double>(r => r.MeltingPoint, c => c.Width(56).Format("0.#").Caption("MP")).Col<CompoundRow, string>(r => r.Company, c => c.Width(90)).Col<CompoundRow, string>(r => r.MiscInfo, c => c.Width(220).Caption("Info")).Col<CompoundRow, int>(r => r.FullPeaks, c => c.Width(50).AlignRight().ReadOnly().Caption("Full", "Full", "Peaks in the full spectrum")).Col<CompoundRow, int>(r => r.CondensedPeaks, c => c.Width(50).AlignRight().ReadOnly().Caption("Cond", "Cond", "Peaks in the condensed (PBM) spectrum")).Col<CompoundRow, bool>(r => r.CondensedDirty, c => c.Width(46).ReadOnly().Caption("Dirty", "Dirty", "Condensed spectrum is regenerated on save")).Col<CompoundRow, int?>(r => r.Match, c => c.Width(52).AlignRight().ReadOnly().Caption("Match", "Match", "Similarity to the reference spectrum (double-click a Full or Cond cell), 0..1000")).Col<CompoundRow, int?>(r => r.Dot, c => c.Width(46).AlignRight().ReadOnly().Caption("Dot", "Dot", "Mass-weighted dot product with the reference spectrum, 0..999")).Col<CompoundRow, int?>(r => r.Pbm, c => c.Width(52).AlignRight().ReadOnly().Caption("PBM%", "PBM%", "McLafferty PBM reliability (%) of this entry against the searched spectrum (double-click a Full or Cond cell)")); });
    }

  public void Rebind()
    {
    // The row set may have changed, so the filter is recomputed synchronously with the current
    // text before re-sorting and rebinding.
    InvalidateCaches();
    if (_filtered)
      _filter = RowOps.Search(TextCache(), _search.Text);
    ApplyView();
    }

  public void InvalidateCaches()
    {
    _textCache = null;
    _rankCache.Clear();
    _denseCache.Clear();
    }

  public string[] TextCache() => _textCache ??= BuildTextCache();

  string[] BuildTextCache() => RowOps.BuildTextCache(Doc.Rows, r => r.Name, r => r.Formula, r => r.CasNumber, r => r.MiscInfo, r => r.Company);

  public Task SearchNow(string query)
    {
    _search.Text = query;
    // Setting the text has started the debounce timer, so the timer is stopped to prevent a second
    // search.
    _debounce.Stop();
    return RunSearch();
    }

  async Task RunSearch()
    {
    // Only the latest search applies its result. An earlier one is cancelled, and a result that
    // finishes after cancellation is dropped.
    _searchCts?.Cancel();
    var cts = _searchCts = new CancellationTokenSource();
    var q = _search.Text;
    var sw = Stopwatch.StartNew();
    try
      {
      var cache = _textCache;
      // A missing text cache is built on the worker thread. It is stored afterwards only if no
      // cache has been set meanwhile.
      var hits = await Task.Run(() => { cache ??= BuildTextCache(); return RowOps.Search(cache, q, cts.Token); }, cts.Token);
      if (cts.IsCancellationRequested)
        return;
      if (_textCache == null)
        _textCache = cache;
      // A blank query still stores its hits but leaves the view unfiltered.
      _filtered = q.Trim().Length > 0;
      _filter = hits;
      ApplyView();
      _searchInfo.Text = _filtered ? $"{hits.Length:N0} of {Doc.Rows.Count:N0} match ({sw.ElapsedMilliseconds} ms)" : "";
      }
    catch (OperationCanceledException) { }
    }

  void OnGridSortChanged(IReadOnlyList<SortDescriptor> d)
    {
    if (_inSortHandler)
      return;
    var sw = Stopwatch.StartNew();
    // Descriptors for columns outside Columns are dropped.
    _sort = d.Where(x => x.ColumnIndex >= 0 && x.ColumnIndex < Columns.Length).ToList();
    ApplyView();
    LastSortMs = sw.ElapsedMilliseconds;
    }

  public void SortBy(params SortDescriptor[] keys)
    {
    var sw = Stopwatch.StartNew();
    _sort = keys.Where(x => x.ColumnIndex >= 0 && x.ColumnIndex < Columns.Length).ToList();
    ApplyView();
    LastSortMs = sw.ElapsedMilliseconds;
    }

  /// <summary>
  /// Pushes the view's sort to the grid header only when it differs. _inSortHandler is set
  /// meanwhile, so the grid's echo of the change is ignored.
  /// </summary>
  void SyncSortIndicator()
    {
    if (Grid.Model.SortDescriptors.SequenceEqual(_sort))
      return;
    _inSortHandler = true;
    try { Grid.Model.SetSort(_sort); }
    finally { _inSortHandler = false; }
    }

  int[] DenseRank(int col)
    {
    // Ranks are cached per column. A text column ranks its folded keys and a numeric column ranks
    // its values, both over Doc.Rows in model order.
    if (_denseCache.TryGetValue(col, out var d))
      return d;
    var k = Columns[col];
    int[] r;
    if (k.Text is { } text)
      r = RowOps.DenseRanks(RowOps.FoldKeys(Doc.Rows, text));
    else
      {
      var v = new double[Doc.Rows.Count];
      for (var i = 0; i < v.Length; i++)
        v[i] = k.Number!(Doc.Rows[i]);
      r = RowOps.DenseRanks(v);
      }
    return _denseCache[col] = r;
    }

  public long LastSortMs { get; private set; }

  void ApplyView()
    {
    // The current row object is kept across the rebuild and reselected by reference if it is still
    // shown.
    var cur = Current;
    IReadOnlyList<int> ids = _filtered ? _filter : [.. Enumerable.Range(0, Doc.Rows.Count)];
    // Several keys sort by per-column dense ranks. A single text key uses cached ranks, and a
    // single numeric key sorts its values directly.
    if (_sort.Count > 1)
      ids = RowOps.SortMulti(ids, [.. _sort.Select(d => (ranks: DenseRank(d.ColumnIndex), d.Ascending))]);
    else if (_sort.Count == 1)
      {
      var col = _sort[0].ColumnIndex;
      var asc = _sort[0].Ascending;
      var k = Columns[col];
      if (k.Text is { } text)
        {
        if (!_rankCache.TryGetValue(col, out var r))
          _rankCache[col] = r = RowOps.Ranks(RowOps.FoldKeys(Doc.Rows, text));
        ids = RowOps.SortByRank(r, ids, asc);
        }
      else
        {
        ids = RowOps.SortByNumber(Doc.Rows, ids, k.Number!, asc);
        }
      }
    var rows = new List<CompoundRow>(ids.Count);
    foreach (var i in ids)
      rows.Add(Doc.Rows[i]);
    // A new list is built every time, so ViewRows no longer refers to Doc.Rows, and the
    // model-to-view map is reset.
    ViewRows = rows;
    _modelToView = null;
    Grid.Batch(g => g.From(ViewRows));
    SyncSortIndicator();
    if (cur != null)
      SelectRow(cur);
    ShowCurrent();
    ViewChanged?.Invoke();
    }

  public CompoundRow? Current => Grid.CurrentRowItem as CompoundRow;

  public List<CompoundRow> Selected
    {
    get
      {
      // Duplicates are removed, the current row is the fallback when nothing is selected, and the
      // result is ordered by Index.
      var list = Grid.SelectedRowItems.OfType<CompoundRow>().Distinct().ToList();
      if (list.Count == 0 && Current is { } cur)
        list.Add(cur);
      return list.OrderBy(r => r.Index).ToList();
      }
    }

  public void Select(int index)
    {
    // index is a Doc.Rows index. A row hidden by the filter is shown by clearing the filter and
    // rebuilding the view. Clearing the text also starts the debounce timer, so an empty search
    // runs again shortly afterwards.
    if (index < 0 || index >= Doc.Rows.Count)
      return;
    var row = Doc.Rows[index];
    if (!SelectRow(row) && _filtered)
      {
      _search.Text = "";
      _filtered = false;
      ApplyView();
      SelectRow(row);
      }
    }

  bool SelectRow(CompoundRow row, int column = 2)
    {
    // When the view is the document list itself, row.Index - 1 is tried as the position first. A
    // reference check confirms it, and IndexOf is the fallback. The default column 2 is Name.
    var i = ReferenceEquals(ViewRows, Doc.Rows) ? row.Index - 1 : ViewRows.IndexOf(row);
    if (i < 0 || i >= ViewRows.Count || !ReferenceEquals(ViewRows[i], row))
      i = ViewRows.IndexOf(row);
    if (i < 0)
      return false;
    Grid.Selection.SetCurrent(new CellRef(i, column));
    return true;
    }

  public void FocusSearch() => _search.Focus();
  }
