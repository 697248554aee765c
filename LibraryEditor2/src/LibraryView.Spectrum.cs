/*
 * Searches the library by spectrum, drives the compare window and the spectrum chart, and handles
 * grid double-clicks and fill-down. A search scores every document spectrum against one row's full
 * or condensed spectrum on a worker thread, writes the scores onto the rows, and sorts the view by
 * PBM% and then Match. A new search cancels the running one through _matchCts. The compare window
 * is created on demand and kept in _compare until it closes, and ShowCurrent keeps its selection
 * in step with the grid.
 */
namespace LibraryEditor2;

using Fast;
using Fast.Chart;
using Fast.Chart.Charts;
using Fast.Chart.Core;
using LibraryEditor2.Core;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

public partial class LibraryView
  {
  CancellationTokenSource? _matchCts;

  public async Task MatchLibrary(CompoundRow row, bool condensed)
    {
    var query = SpectrumMatch.Spectrum(row.Compound, condensed);
    if (query.Length == 0)
      {
      Status?.Invoke($"#{row.Index} has no {(condensed ? "condensed" : "full")} spectrum.");
      return;
      }
    // Cancels any running search. After the await, a cancelled search returns without touching the
    // rows.
    _matchCts?.Cancel();
    var cts = _matchCts = new CancellationTokenSource();
    var sw = Stopwatch.StartNew();
    var spectra = Compounds;
    Status?.Invoke($"Searching {spectra.Count:N0} spectra...");
    try
      {
      var (matchScores, dotScores, pbm) = await Task.Run(() =>
        {
        var (match, dot) = SpectrumMatch.Search(spectra, query, condensed, cts.Token);
        return (match, dot, PbmMatch.Search(spectra, query, cts.Token));
        }, cts.Token);
      if (cts.IsCancellationRequested)
        return;
      // The spectra come from Compounds, so the score arrays are in Doc.Rows order. A negative PBM
      // is stored as no value.
      for (var i = 0; i < Doc.Rows.Count; i++)
        {
        Doc.Rows[i].Match = matchScores[i];
        Doc.Rows[i].Dot = dotScores[i];
        Doc.Rows[i].Pbm = pbm[i] < 0 ? null : pbm[i];
        }
      var ms = sw.ElapsedMilliseconds;
      // The score columns changed, so their cached ranks are dropped before sorting.
      InvalidateCaches();
      SortBy(new SortDescriptor(PbmCol, false), new SortDescriptor(MatchCol, false));
      SelectRow(row, condensed ? CondCol : FullCol);
      OpenCompare().SetReference(row.Compound, condensed);
      // The query row is one of the searched spectra, so one is subtracted to count only other
      // entries. Math.Max keeps the count at zero when the query itself scored below the
      // threshold.
      var hits = matchScores.Count(m => m >= 500) - 1;
      Status?.Invoke($"Library search ({(condensed ? "condensed" : "full")} spectrum of #{row.Index} {row.Name}): {spectra.Count:N0} spectra in {ms} ms; {Math.Max(0, hits):N0} other entries with Match >= 500, {Math.Max(0, pbm.Count(m => m >= 50) - 1):N0} with PBM >= 50%. Sorted by PBM%, then Match; select a row to compare.");
      }
    catch (OperationCanceledException) { }
    }

  CompareWindow? _compare;

  public CompareWindow OpenCompare()
    {
    if (_compare == null)
      {
      _compare = new CompareWindow { Owner = Window.GetWindow(this) };
      // Clearing the field on close makes the next OpenCompare create a new window.
      _compare.Closed += (_, _) => _compare = null;
      _compare.Show();
      }
    else
      {
      _compare.Activate();
      }
    _compare.SetSelected(Current?.Compound);
    return _compare;
    }

  public void FillSeries()
    {
    if (!Guard("Fill down"))
      return;
    var rows = SelectedBlock().rows;
    var col = Grid.Selection.Current.Column;
    if (rows.Length < 2)
      {
      Status?.Invoke("Select the seed cell and the cells below it (one column).");
      return;
      }
    // The first selected row in view order is the seed, and the rows below it are filled from it.
    if (col < 0 || col >= TableEdit.All.Length || !TableEdit.IsEditable(TableEdit.All[col]))
      {
      Status?.Invoke("This column cannot be filled.");
      return;
      }
    var list = rows.Select(i => ViewRows[i].Compound).ToList();
    var batch = TableEdit.FillSeries(list, TableEdit.All[col]);
    if (batch.Edits.Count > 0)
      {
      Doc.Undo.Push(batch);
      Doc.SyncModified();
      }
    RefreshCells();
    Status?.Invoke($"Filled {batch.Edits.Count:N0} cells of {TableEdit.Captions[col]} from '{TableEdit.GetText(list[0], TableEdit.All[col])}'.");
    }

  public void CompareSelected()
    {
    var sel = Selected;
    var cur = Current;
    if (cur == null)
      return;
    // Selected is ordered by Index, so the reference is the lowest-numbered selected row other
    // than the current one. With only one selected row, that row is its own reference.
    var basis = sel.FirstOrDefault(r => !ReferenceEquals(r, cur)) ?? cur;
    OpenCompare().SetReference(basis.Compound);
    Status?.Invoke(sel.Count >= 2 ? $"Comparing #{cur.Index} with reference #{basis.Index}." : $"Reference #{cur.Index}; select or Ctrl+double-click another row to compare.");
    }

  public void CompareCurrent(bool condensed)
    {
    var cur = Current;
    if (cur != null)
      OpenCompare().SetReference(cur.Compound, condensed);
    }

  public void CloseCompare() => _compare?.Close();

  /// <summary>
  /// Receives handled events too, so it still sees double-clicks the grid consumed.
  /// Ctrl+double-click compares rows. Full and Cond start a library search. Match, Dot and PBM%
  /// sort descending, but only once any row has a Match.
  /// </summary>
  void OnGridMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
    if (e.ClickCount != 2 || Current is not { } row)
      return;
    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
      {
      e.Handled = true;
      CompareSelected();
      return;
      }
    var col = Grid.Selection.Current.Column;
    if (col is FullCol or CondCol)
      {
      e.Handled = true;
      _ = MatchLibrary(row, col == CondCol);
      return;
      }
    if (col is MatchCol or DotCol or PbmCol && ViewRows.Any(r => r.Match != null))
      {
      e.Handled = true;
      SortBy(new SortDescriptor(col, false));
      if (ViewRows.Count > 0)
        Grid.Selection.SetCurrent(new CellRef(0, col));
      }
    }

  /// <summary>
  /// These are positions in Columns and in the grid's column order, so they must change together
  /// with BindColumns.
  /// </summary>
  const int FullCol = 13, CondCol = 14, MatchCol = 16, DotCol = 17, PbmCol = 18;

  void ShowCurrent()
    {
    _compare?.SetSelected(Current?.Compound);
    if (Current is not { } row)
      {
      _chart.Chart = new SpectrumChart().WithTitle(null, false);
      return;
      }
    var c = row.Compound;
    // The normalized full spectrum is drawn as sticks, and the condensed spectrum is added as
    // reference sticks when it has peaks.
    var s = c.Normalized();
    var chart = new SpectrumChart() { MzLabelCount = 12 }.WithTitle(c.Name + "  (full spectrum; condensed mirrored)", true)
      .AddSticks([.. s.Select(p => p.Mass)], [.. s.Select(p => p.Resp)]);
    if (c.Condensed.Length > 0)
      chart.AddReferenceSticks([.. c.Condensed.Select(p => p.Mass)], [.. c.Condensed.Select(p => p.Resp)]);
    _chart.Chart = chart;
    }
  }
