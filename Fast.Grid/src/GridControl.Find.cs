using System.Windows.Threading;
using Fast.Wpf;

namespace Fast.Grid;

public partial class GridControl
{
    private GridFindDialog? _findDialog;
    private string? _findQuery;
    private List<CellRef> _findHits = [];
    private HashSet<int> _findRows = [];
    private List<string>? _findHistory;
    private DispatcherTimer? _findShade;

    /// <summary>The language of the find dialog's texts.</summary>
    public ILanguageProvider? FindLanguage => _services?.Languages ?? ChromeProviders.Languages;

    /// <summary>Index of the current match among the hits, or -1.</summary>
    public int FindMatchIndex { get; private set; } = -1;

    public int FindMatchCount => _findHits.Count;

    public GridFindOptions FindOptions { get; set; }

    /// <summary>Opens the find dialog, or brings the open one forward.</summary>
    public void ShowFind()
    {
        if (_findDialog is { } open)
        {
            open.Activate();
            return;
        }
        var dialog = new GridFindDialog(this);
        dialog.Closed += (_, _) =>
        {
            if (ReferenceEquals(_findDialog, dialog))
                _findDialog = null;
        };
        _findDialog = dialog;
        dialog.Show();
    }

    /// <summary>The selected text of a text block, else the last query.</summary>
    public string? SuggestFindQuery()
    {
        if (TextBlock is { } tb)
        {
            string text = TextBlockLayout.DisplayText(this, tb.AnchorRow, tb.Column);
            var (start, length) = tb.SpanFor(text);
            if (length > 0)
                return text.Substring(start, length);
        }
        return _findQuery;
    }

    /// <summary>Recent queries: from the settings once attached, else this grid's own.</summary>
    public IReadOnlyList<string> LoadFindHistory() =>
        _services is { } services ? GridFind.LoadHistory(services.Settings) : _findHistory ?? [];

    /// <summary>
    /// Finds <paramref name="query"/> in the displayed texts, one hit per row, and moves to the
    /// next hit (or the previous one with <paramref name="reverse"/>). A fresh search may stop on
    /// the current row; find-next moves past the current match. All hit rows are shaded for a while.
    /// </summary>
    public void ApplyFind(string query, GridFindOptions options, bool next, bool reverse)
    {
        FindOptions = options;
        _findQuery = query;
        var history = GridFind.Remember(LoadFindHistory(), query);
        if (_services is { } services)
            GridFind.SaveHistory(services.Settings, history);
        else
            _findHistory = history;
        if (IsEditing)
            CommitEdit();

        var current = Selection.Current;
        var from = next && FindMatchIndex >= 0 && FindMatchIndex < _findHits.Count ? _findHits[FindMatchIndex] : current;
        _findHits = GridFind.Scan(this, query, options, Math.Max(0, current.Column));
        FindMatchIndex = -1;
        if (_findHits.Count > 0)
        {
            var start = next ? from : new CellRef(from.Row, -1);
            FindMatchIndex = reverse ? GridFind.IndexBefore(_findHits, start) : GridFind.IndexAfter(_findHits, start);
            var hit = _findHits[FindMatchIndex];
            ClearTextBlockSelection();
            Selection.SetCurrent(hit);
            ScrollIntoView(hit);
        }
        ShadeFindRows();
        // F3 on the grid searches without the dialog; an open dialog shows the new match count.
        _findDialog?.RefreshStatus();
    }

    private void ShadeFindRows()
    {
        _findRows = _findHits.Select(h => h.Row).ToHashSet();
        if (_findShade is null)
        {
            _findShade = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = GridFind.ShadeDuration };
            _findShade.Tick += (_, _) =>
            {
                _findShade.Stop();
                _findRows.Clear();
                RepaintCells();
            };
        }
        _findShade.Stop();
        if (_findRows.Count > 0)
            _findShade.Start();
        RepaintCells();
    }

    /// <summary>True while the view row is shaded as a find hit.</summary>
    internal bool IsFindMatchViewRow(int viewRow) => _findRows.Contains(viewRow);
}
