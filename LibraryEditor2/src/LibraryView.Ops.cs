/*
 * Carries out clipboard, clear, undo and redo edits on the grid's selected cells, and maps between
 * document rows and the filtered, sorted view rows for the find panel. SelectedBlock supplies the
 * selection as view row and column indices. Rows become Compound objects through ViewRows. Column
 * indices below TableEdit.All.Length become Fields; higher indices are computed columns and are
 * left out. An edit first passes Guard, then pushes its batch on Doc.Undo, calls Doc.SyncModified
 * and redraws with RefreshCells. ModelToView caches a Doc.Rows-to-ViewRows index map, which
 * ApplyView resets.
 */
namespace LibraryEditor2;

using Fast;
using Fast.Grid;
using LibraryEditor2.Core;
using System.Diagnostics;
using System.Windows;

public partial class LibraryView
  {
  /// <summary>
  /// Returns false when no field column is selected or the clipboard refuses the data, and CutCells
  /// relies on that to skip clearing. Rows are copied in view order, so a sorted grid copies in its
  /// shown order.
  /// </summary>
  public bool CopyCells(bool headers = false)
    {
    var sw = Stopwatch.StartNew();
    var (rows, cols) = SelectedBlock();
    // Match, Dot and PBM% lie at or beyond TableEdit.All.Length, have no Field and are dropped.
    cols = [.. cols.Where(c => c < TableEdit.All.Length)];
    if (cols.Length == 0)
      {
      Status?.Invoke("Nothing to copy in these columns.");
      return false;
      }
    var compounds = new List<Compound>(rows.Length);
    foreach (var i in rows)
      compounds.Add(ViewRows[i].Compound);
    var fields = new List<Field>();
    fields.AddRange(cols.Select(c => TableEdit.All[c]));
    var (text, csv) = TableEdit.BuildCopy(compounds, new Checked<Field>(fields), headers);
    var data = new DataObject();
    data.SetData(DataFormats.UnicodeText, text);
    data.SetData(DataFormats.CommaSeparatedValue, csv);
    // The second argument keeps the data on the clipboard after the application exits. A clipboard
    // held elsewhere throws, and the failure is reported instead of propagated.
    try { Clipboard.SetDataObject(data, true); }
    catch (Exception ex) { Status?.Invoke("Copy failed: " + ex.Message); return false; }
    Status?.Invoke($"Copied {rows.Length:N0} x {cols.Length} cells ({sw.ElapsedMilliseconds} ms).");
    return true;
    }

  /// <summary>
  /// Static, so it applies to every view. A caller can replace the check to make all views
  /// read-only, and EditRefused receives the name of the refused action.
  /// </summary>
  public static Func<bool> EditAllowed { get; set; } = () => true;
  public static Action<string>? EditRefused { get; set; }

  bool Guard(string what)
    {
    if (EditAllowed())
      return true;
    EditRefused?.Invoke(what);
    return false;
    }

  public void PasteCells()
    {
    if (!Guard("Paste"))
      return;
    var text = "";
    // Any clipboard failure is treated like an empty clipboard.
    try { text = Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
    catch { }
    if (text.Length == 0)
      {
      Status?.Invoke("Clipboard has no text to paste.");
      return;
      }
    var sw = Stopwatch.StartNew();
    var blocks = TableEdit.ParseTsv(text);
    // A final parsed row holding only one empty field is dropped, unless it is the only row.
    if (blocks.Count > 1 && blocks[^1] is [""])
      blocks.RemoveAt(blocks.Count - 1);
    var (rows, cols) = SelectedBlock();
    // SelectedBlock adds the current row whenever the view has rows, so this is reached only on an
    // empty view.
    if (rows.Length == 0)
      {
      Status?.Invoke("No rows to paste into.");
      return;
      }
    // cols is sorted, so its first entry is the leftmost selected column, and a paste starting in
    // a computed column is refused.
    if (cols[0] >= TableEdit.All.Length)
      {
      Status?.Invoke("Match, Dot and PBM% are computed columns.");
      return;
      }
    var r0 = rows[0];
    var c0 = cols[0];
    // The target is the selection's bounding box, anchored at its top-left cell in view order. For
    // example, rows 3 and 5 with columns 2..4 give a 3 x 3 area starting at row 3, column 2.
    var result = TableEdit.Paste(new CompoundList(ViewRows), r0, c0, rows[^1] - r0 + 1, cols[^1] - c0 + 1, blocks);
    // Only a paste that changed cells is recorded for undo. The grid is refreshed either way, and
    // the status lists at most three skipped cells.
    if (result.Cells > 0)
      {
      Doc.Undo.Push(result.Batch);
      Doc.SyncModified();
      }
    RefreshCells();
    Status?.Invoke($"Pasted {result.Cells:N0} cells ({result.Rows:N0} rows x {result.Cols} columns, {sw.ElapsedMilliseconds} ms)."
        + (result.RowsBeyondEnd > 0 ? $" {result.RowsBeyondEnd:N0} rows beyond the end were not pasted." : "")
        + (result.Errors.Count > 0 ? $" {result.Errors.Count} invalid cells skipped: " + string.Join("; ", result.Errors.Take(3)) : ""));
    }

  public void Undo() => UndoRedo(true);
  public void Redo() => UndoRedo(false);

  void UndoRedo(bool undo)
    {
    if (!Guard(undo ? "Undo" : "Redo"))
      return;
    IUndoStep? s = undo ? Doc.Undo.Undo() : Doc.Undo.Redo();
    if (s == null)
      {
      Status?.Invoke(undo ? "Nothing to undo." : "Nothing to redo.");
      return;
      }
    Doc.SyncModified();
    // Structural steps change which rows exist, so rows are rebuilt and the filter and sort
    // reapplied. The old current row number is clamped to the new count; for example, 9 becomes 6
    // when seven rows remain.
    if (s.Structural)
      {
      var keep = Grid.Selection.Current.Row;
      Doc.RebuildRows();
      Rebind();
      if (Doc.Rows.Count > 0)
        Select(Math.Clamp(keep, 0, Doc.Rows.Count - 1));
      }
    else
      {
      RefreshCells();
      }
    Status?.Invoke($"{(undo ? "Undone" : "Redone")}: {s.Label}" + (s is EditBatch eb ? $" ({eb.Edits.Count:N0} cells)." : "."));
    }

  public void ClearCells()
    {
    if (!Guard("Clear cells"))
      return;
    var (rows, cols) = SelectedBlock();
    var compounds = new List<Compound>();
    compounds.AddRange(rows.Select(i => ViewRows[i].Compound));
    var items = new Checked<Compound>(compounds);
    var fields = new List<Field>();
    fields.AddRange(cols.Where(c => c < TableEdit.All.Length).Select(c => TableEdit.All[c]));
    // An empty batch means nothing was cleared, and nothing is recorded for undo.
    var batch = TableEdit.Clear(items, new Checked<Field>(fields), "Clear cells");
    if (batch.Edits.Count == 0)
      {
      Status?.Invoke("Nothing to clear (only editable cells are cleared).");
      return;
      }
    Doc.Undo.Push(batch);
    Doc.SyncModified();
    RefreshCells();
    Status?.Invoke($"Cleared {batch.Edits.Count:N0} cells. Ctrl+Z undoes it; Ctrl+Del deletes whole entries.");
    }

  public void CutCells()
    {
    // The cells are copied before the edit check, so a refused cut still leaves the data on the
    // clipboard; cells the clipboard did not take are not cleared.
    if (!CopyCells())
      return;
    if (!Guard("Cut"))
      return;
    var (rows, cols) = SelectedBlock();
    var compounds = new List<Compound>();
    compounds.AddRange(rows.Select(i => ViewRows[i].Compound));
    var items = new Checked<Compound>(compounds);
    var fields = new List<Field>();
    fields.AddRange(cols.Where(c => c < TableEdit.All.Length).Select(c => TableEdit.All[c]));
    var batch = TableEdit.Clear(items, new Checked<Field>(fields), "Cut cells");
    // Unlike ClearCells, this returns silently, because CopyCells has already reported the copy.
    if (batch.Edits.Count == 0)
      return;
    Doc.Undo.Push(batch);
    Doc.SyncModified();
    RefreshCells();
    Status?.Invoke($"Cut {batch.Edits.Count:N0} cells. Ctrl+Z undoes it.");
    }

  /// <summary>
  /// Redraws after values changed in place. Caches are dropped, but the rows keep their view order
  /// and filter, so edited rows stay put even if they no longer fit the sort or filter. The current
  /// cell is restored only if its row still exists.
  /// </summary>
  public void RefreshCells()
    {
    InvalidateCaches();
    var keep = Grid.Selection.Current;
    Grid.Batch(g => g.From(ViewRows));
    SyncSortIndicator();
    if (keep.Row < ViewRows.Count)
      Grid.Selection.SetCurrent(keep);
    ShowCurrent();
    ViewChanged?.Invoke();
    }

  // The rows currently shown in the grid (after sorting and filtering).
  public List<CompoundRow> ViewRows { get; private set; } = [];

  /// <summary>
  /// Exposes the Compounds of a row list without copying it. Each access reads the list again, so
  /// later changes to the list show through.
  /// </summary>
  sealed class CompoundList(List<CompoundRow> rows) : IReadOnlyList<Compound>
    {
    public Compound this[int i] => rows[i].Compound;
    public int Count => rows.Count;

    public IEnumerator<Compound> GetEnumerator()
      {
      foreach (var r in rows)
        yield return r.Compound;
      }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

  /// <summary>
  /// Covers all document rows in model order, whatever the filter, so index i matches Doc.Rows[i].
  /// </summary>
  public IReadOnlyList<Compound> Compounds => new CompoundList(Doc.Rows);

  int[]? _modelToView;

  /// <summary>
  /// Reuses the cache while its length matches the row count. Rows are matched by reference:
  /// Doc.Rows [A, B, C] with view [C, A] gives the map [1, -1, 0].
  /// </summary>
  int[] ModelToView()
    {
    if (_modelToView is { } m && m.Length == Doc.Rows.Count)
      return m;
    var map = new int[Doc.Rows.Count];
    Array.Fill(map, -1);
    var index = new Dictionary<CompoundRow, int>(Doc.Rows.Count, ReferenceEqualityComparer.Instance);
    for (var i = 0; i < Doc.Rows.Count; i++)
      index[Doc.Rows[i]] = i;
    for (var v = 0; v < ViewRows.Count; v++)
      {
      if (index.TryGetValue(ViewRows[v], out var mi))
        map[mi] = v;
      }
    return _modelToView = map;
    }

  public void OpenFind(bool replace) => Find.Open(replace);

  public int[] SelectedColumns() => [.. SelectedBlock().cols.Where(c => c < TableEdit.All.Length)];

  /// <summary>
  /// Converts the selected view rows to ascending Doc.Rows indices, building a fresh reference
  /// index on each call.
  /// </summary>
  public int[] SelectedModelRows()
    {
    var idx = new Dictionary<CompoundRow, int>(ReferenceEqualityComparer.Instance);
    for (var i = 0; i < Doc.Rows.Count; i++)
      idx[Doc.Rows[i]] = i;
    return [.. SelectedBlock().rows.Select(v => idx[ViewRows[v]]).Order()];
    }

  /// <summary>
  /// Returns the document indices of visible rows in model order, not view order.
  /// </summary>
  public int[] ShownModelRows()
    {
    var map = ModelToView();
    return [.. Enumerable.Range(0, map.Length).Where(i => map[i] >= 0)];
    }

  /// <summary>
  /// Orders hits as they appear on screen: by view row with hidden rows last, then by column (the
  /// Field value is the grid column index), then by start offset.
  /// </summary>
  public List<FindHit> SortByView(List<FindHit> hits)
  {
  var map = ModelToView();
  return hits.OrderBy(h => map[h.Row] < 0 ? int.MaxValue : map[h.Row]).ThenBy(h => (int)h.Field).ThenBy(h => h.Start).ToList();
  }

  public CellRef CurrentCell() => Grid.Selection.Current;

  public bool IsAt(FindHit h)
    {
    var map = ModelToView();
    var c = Grid.Selection.Current;
    return map[h.Row] == c.Row && (int)h.Field == c.Column;
    }

  /// <summary>
  /// Compares by row first, then by column. Hits in hidden rows sort after every cell.
  /// </summary>
  public int Compare(FindHit h, CellRef c)
    {
    var map = ModelToView();
    var r = map[h.Row] < 0 ? int.MaxValue : map[h.Row];
    return r == c.Row ? ((int)h.Field).CompareTo(c.Column) : r.CompareTo(c.Row);
    }

  /// <summary>
  /// For a filtered-out entry, Select clears the filter and rebuilds the view, so the map is
  /// fetched again. cleared records whether that made the hit visible.
  /// </summary>
  public void GoTo(FindHit h)
    {
    var map = ModelToView();
    var cleared = false;
    if (map[h.Row] < 0)
      {
      Select(h.Row);
      map = ModelToView();
      cleared = map[h.Row] >= 0;
      }
    if (map[h.Row] < 0)
      {
      Status?.Invoke($"Entry #{h.Row + 1} is not in the current view.");
      return;
      }
    var c = new CellRef(map[h.Row], (int)h.Field);
    Grid.Selection.SetCurrent(c);
    Grid.ScrollIntoView(c, true);
    if (cleared)
      Status?.Invoke("Row filter cleared to show the find result.");
    }

  public void Apply(EditBatch b)
    {
    // When editing is not allowed the batch, which has already been applied, is reversed instead
    // of being recorded, and the refusal is reported like any other refused edit.
    if (!Guard("Editing"))
      {
      b.Undo();
      RefreshCells();
      return;
      }
    // An empty batch is not pushed, so undo never stops on a step that changes nothing.
    if (b.Edits.Count == 0)
      return;
    Doc.Undo.Push(b);
    Doc.SyncModified();
    RefreshCells();
    }
  public void Report(string s) => Status?.Invoke(s);
  }
