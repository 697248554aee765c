/*
 * A WPF find-and-replace bar for a LibraryView. Changing the find text, the three option check
 * boxes or the two scope combo boxes restarts a 200 ms debounce timer, whose tick calls Refresh.
 * Refresh builds a regex with FindReplace.Build, runs FindReplace.FindAll on a worker task over
 * the chosen rows and fields, and stores the hits sorted in view order. Next, FindAllList and
 * ReplaceOne then work through that shared _hits list, with _index as the cursor. ReplaceOne and
 * ReplaceAll apply an edit batch to the view and then re-run Refresh, because the hits are stale
 * after any edit; each Refresh cancels the previous one through _cts.
 */
using Fast.Chart;
using Fast.Grid;
using Fast.Model;
using Fast.Wpf;
using LibraryEditor2.Core;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using static Fast.Grid.GridFluent;
using static Fast.Model.GridModelFluent;
using Button = Fast.Wpf.Button;
using CheckBox = Fast.Wpf.CheckBox;
using ComboBox = Fast.Wpf.ComboBox;
using Label = Fast.Wpf.Label;

namespace LibraryEditor2;

/// <summary>Find / Replace / Find All bar.</summary>
public sealed class FindPanel : UserControl
{
    private readonly LibraryView _view;
    private readonly AutoCompleteComboBox _find;
    private readonly AutoCompleteComboBox _replace;
    private readonly CheckBox _case, _word, _regex;
    private readonly ComboBox _fields, _rows;
    private readonly Label _count;
    private readonly FrameworkElement _replaceRow;
    private readonly GridControl _results;

    /// <summary>
    /// These lists are static, so every FindPanel shares them and they survive closing the bar;
    /// Remember keeps them most-recent-first and capped at 20 entries.
    /// </summary>
    private static readonly List<string> FindHistory = [];
    private static readonly List<string> ReplaceHistory = [];

    /// <summary>
    /// Indexes 0 and 1 are the special scopes, and index 2 onward maps to the editable fields in
    /// TableEdit.All order, which ScopeFields relies on through i - 2.
    /// </summary>
    private static readonly string[] FieldChoices =
        ["All text fields", "Selected columns", .. TableEdit.All.Where(TableEdit.IsEditable).Select(f => TableEdit.Captions[(int)f])];

    private static readonly string[] RowChoices = ["Whole library", "Selected rows", "Shown (filtered) rows"];

    /// <summary>
    /// Belongs to the latest Refresh; each run replaces it, so an older run sees cancellation and
    /// drops its results.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The regex from the last Refresh; it is null when Build rejected the options, and ReplaceOne
    /// and ReplaceAll do nothing then.
    /// </summary>
    private Regex? _rx;
    private long _lastMs;
    private List<FindHit> _hits = [];
    /// <summary>
    /// A position in _hits, where -1 means no current match; Next then re-anchors from the grid
    /// cursor.
    /// </summary>
    private int _index = -1;

    public FindPanel(LibraryView view)
    {
        _view = view;
        Visibility = Visibility.Collapsed;
        _find = new AutoCompleteComboBox { MinWidth = 260, ToolTip = "Find (Enter = next, Shift+Enter = previous, Esc = close)" }.AttachChrome();
        _replace = new AutoCompleteComboBox { MinWidth = 260, ToolTip = "Replace with (regex: $1, ${name}; literal: escapes \\t \\n \\xHH \\uHHHH)" }.AttachChrome();
        _find.ItemsSource = FindHistory;
        _replace.ItemsSource = ReplaceHistory;
        _case = Check("Aa", "Match case");
        _word = Check("Ab|", "Match whole word");
        _regex = Check(".*", "Use regular expressions (.NET)");
        _fields = new ComboBox { MinWidth = 140, Margin = new Thickness(6, 0, 0, 0), ToolTip = "Fields to search" }.AttachChrome();
        foreach (var c in FieldChoices) _fields.Items.Add(c);
        _fields.SelectedIndex = 0;
        _rows = new ComboBox { MinWidth = 140, Margin = new Thickness(4, 0, 0, 0), ToolTip = "Rows to search" }.AttachChrome();
        foreach (var c in RowChoices) _rows.Items.Add(c);
        _rows.SelectedIndex = 0;
        _count = new Label { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, MinWidth = 160 }.AttachChrome();

        var row1 = Row(Caption("Find:"), _find, Button("↑", "Previous match (Shift+F3)", () => Next(true)),
            Button("↓", "Next match (F3)", () => Next(false)), _case, _word, _regex,
            Button("Find All", "List all matches", FindAllList), _fields, _rows, _count,
            Button("✕", "Close (Esc)", Close));
        var row2 = Row(Caption("Replace:"), _replace, Button("Replace", "Replace the current match and go to the next", ReplaceOne),
            Button("Replace All", "Replace every match in the scope (one undo step)", ReplaceAll));
        _replaceRow = row2;
        _results = new GridControl { Height = 160, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0) }.Attach();
        _results.Batch(g => g.From(rows: new List<FindResultRow>())
            .Col((FindResultRow r) => r.No, c => c.Width(50).AlignRight().ReadOnly().Caption("#"))
            .Col((FindResultRow r) => r.Entry, c => c.Width(70).AlignRight().ReadOnly().Caption("Entry"))
            .Col((FindResultRow r) => r.Field, c => c.Width(80).ReadOnly())
            .Col((FindResultRow r) => r.Text, c => c.Width(700).ReadOnly()));
        _results.Selection.SelectionChanged += () =>
        {
            // Picking a result row makes it the current match, so F3 continues from there; No is
            // 1-based, hence the - 1.
            if (_results.CurrentRowItem is FindResultRow r) { _index = r.No - 1; _view.GoTo(r.Hit); }
        };

        Content = new StackPanel { Margin = new Thickness(4, 2, 4, 2), Children = { row1, row2, _results } };
        // The tick stops the timer first, so one burst of changes yields a single Refresh.
        _debounce.Tick += (_, _) => { _debounce.Stop(); _ = Refresh(); };
        _find.TextChanged += (_, _) => Debounce();
        foreach (var c in new[] { _case, _word, _regex }) c.IsCheckedChanged += (_, _) => Debounce();
        _fields.SelectionChanged += (_, _) => Debounce();
        _rows.SelectionChanged += (_, _) => Debounce();
        PreviewKeyDown += OnKey;
    }

    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(200) };

    private void Debounce()
    {
        // Stopping and restarting pushes the tick back to 200 ms after the last change, so typing
        // several characters searches only once after the pause.
        _debounce.Stop();
        _debounce.Start();
    }

    private static Label Caption(string s) => new Label { Text = s, Width = 58, VerticalAlignment = VerticalAlignment.Center }.AttachChrome();
    private static CheckBox Check(string caption, string tip) => new CheckBox { Caption = caption, ToolTip = tip, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }.AttachChrome();

    private static Button Button(string text, string tip, Action click)
    {
        var b = new Button { Content = text, ToolTipText = tip, Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(6, 1, 6, 1) }.AttachChrome();
        b.Click += (_, _) => click();
        return b;
    }

    private static StackPanel Row(params UIElement[] items)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
        foreach (var i in items) p.Children.Add(i);
        return p;
    }

    public bool IsOpen => Visibility == Visibility.Visible;

    public void Open(bool replace, string? seed = null)
    {
        Visibility = Visibility.Visible;
        _replaceRow.Visibility = replace ? Visibility.Visible : Visibility.Collapsed;
        // The seed is used only when it is non-empty, shorter than 200 characters and has no
        // newline; otherwise the previous find text stays.
        if (!string.IsNullOrEmpty(seed) && seed.Length < 200 && !seed.Contains('\n')) _find.Text = seed;
        _find.Focus();
        _find.SelectAll();
        _ = Refresh();
    }

    public void Close()
    {
        _cts?.Cancel();
        Visibility = Visibility.Collapsed;
        _results.Visibility = Visibility.Collapsed;
        _view.Grid.Focus();
    }

    private void OnKey(object s, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Close(); e.Handled = true; return; }
        // Enter counts only when it comes from inside the find box, and Shift+Enter searches
        // backwards.
        if (e.Key == Key.Enter && e.OriginalSource is DependencyObject d && IsIn(d, _find))
        {
            Next(Keyboard.Modifiers == ModifierKeys.Shift);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter && e.OriginalSource is DependencyObject d2 && IsIn(d2, _replace))
        {
            ReplaceOne();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F3)
        {
            Next(Keyboard.Modifiers == ModifierKeys.Shift);
            e.Handled = true;
        }
    }

    private static bool IsIn(DependencyObject d, DependencyObject root)
    {
        // Walks up through visual parents and falls back to the logical parent where there is no
        // visual one, so a key source nested inside the combo box is still found.
        for (DependencyObject? cur = d; cur != null; cur = VisualTreeHelper.GetParent(cur) ?? LogicalTreeHelper.GetParent(cur))
            if (ReferenceEquals(cur, root)) return true;
        return false;
    }

    private FindOptions Options => new(_find.Text, _case.IsChecked, _word.IsChecked, _regex.IsChecked);

    private IReadOnlyList<Field> ScopeFields()
    {
        var i = _fields.SelectedIndex;
        // Index 0, or -1 when nothing is selected, searches the five main text fields.
        if (i <= 0) return [Field.Name, Field.Formula, Field.Cas, Field.Info, Field.Company];
        if (i == 1)
        {
            var sel = _view.SelectedColumns().Select(c => TableEdit.All[c]).Where(TableEdit.IsEditable).ToList();
            // If no editable column is selected, the search falls back to the same five fields.
            return sel.Count > 0 ? sel : [Field.Name, Field.Formula, Field.Cas, Field.Info, Field.Company];
        }

        // For example, index 2 gives the first editable field.
        return [TableEdit.All.Where(TableEdit.IsEditable).ElementAt(i - 2)];
    }

    /// <summary>
    /// Index 0, or any other value, searches every row of the document.
    /// </summary>
    private IReadOnlyList<int> ScopeRows() => _rows.SelectedIndex switch
    {
        1 => _view.SelectedModelRows(),
        2 => _view.ShownModelRows(),
        _ => Enumerable.Range(0, _view.Doc.Rows.Count).ToArray(),
    };

    /// <summary>Re-run the search off the UI thread; cancelling the busy overlay cancels the running find.</summary>
    public async Task Refresh()
    {
        _cts?.Cancel();
        // The local cts is what the closures below check, so a later Refresh that replaces _cts
        // cannot confuse this run.
        var cts = _cts = new CancellationTokenSource();
        var rx = _rx = FindReplace.Build(Options, out var error);
        // When Build returns no regex, the hits are cleared and the label shows the error in red,
        // or stays blank if Build gave no error.
        if (rx == null) { _hits = []; _index = -1; _count.Text = error == null ? "" : "Invalid: " + error; _count.Foreground = error == null ? null : Brushes.IndianRed; return; }
        // Clears a red colour left by an earlier error or timeout.
        _count.ClearValue(Control.ForegroundProperty);

        var fields = ScopeFields();
        var rows = ScopeRows();
        // Fields, rows and the compound list are captured on the UI thread before the worker
        // starts.
        var list = _view.Compounds;
        BusyOverlay? overlay = null;
        // Only searches slow enough to be noticeable get the busy overlay.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // The overlay appears only if this search is still running after 300 ms, and cancelling
        // the overlay cancels this search's token.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (!cts.IsCancellationRequested)
            {
                overlay = BusyOverlay.Show(_view, "Finding...");
                overlay.Token.Register(() => cts.Cancel());
            }
        };
        timer.Start();
        var sw = Stopwatch.StartNew();
        try
        {
            // The Progress object is created on the UI thread, so its reports run there; any
            // report made before the overlay exists is dropped.
            var prog = new Progress<int>(p => overlay?.Report("Finding...", p));
            var found = await Task.Run(() => FindReplace.FindAll(list, rows, fields, rx, cts.Token, prog), cts.Token);
            // A newer Refresh or Close may have cancelled this run after the worker finished, and
            // its results are then discarded so they cannot overwrite newer ones.
            if (cts.IsCancellationRequested) return;
            _lastMs = sw.ElapsedMilliseconds;
            // The hits are sorted in view order so that Next can step through them by position and
            // compare them with the cursor.
            _hits = _view.SortByView(found);
            _index = -1;
            _count.Text = _hits.Count == 0 ? $"No results ({_lastMs} ms)" : $"{_hits.Count:N0} matches ({_lastMs} ms)";
            // The find history is updated only after a search that completed.
            Remember(FindHistory, _find.Text);
        }
        catch (OperationCanceledException) { _count.Text = "Cancelled"; }
        catch (RegexMatchTimeoutException)
        {
            _count.Text = "Regex timed out";
            _count.Foreground = Brushes.IndianRed;
        }
        finally
        {
            // Stopping the timer here keeps the overlay from appearing after the search has
            // already ended.
            timer.Stop();
            overlay?.Close();
        }
    }

    private static void Remember(List<string> h, string s)
    {
        if (string.IsNullOrEmpty(s)) return;
        // Removing before inserting moves a repeated entry to the top instead of duplicating it; a
        // 21st distinct entry pushes out the oldest.
        h.Remove(s);
        h.Insert(0, s);
        if (h.Count > 20) h.RemoveAt(h.Count - 1);
    }

    /// <summary>Move to the next (or previous) match after the grid cursor, wrapping.</summary>
    public void Next(bool previous)
    {
        // If the bar is closed and there are no hits, F3 just opens it in find mode.
        if (!IsOpen && _hits.Count == 0) { Open(false); return; }
        if (_hits.Count == 0) return;
        var cur = _view.CurrentCell();
        // If the grid still sits on the current hit, the cursor steps by one; otherwise it
        // re-anchors at the first hit after the cursor, or the last hit before it when going back.
        if (_index >= 0 && _index < _hits.Count && _view.IsAt(_hits[_index]))
            _index = previous ? _index - 1 : _index + 1;
        else
        {
            var next = _hits.FindIndex(h => _view.Compare(h, cur) > 0);
            if (previous)
            {
                _index = _hits.FindLastIndex(h => _view.Compare(h, cur) < 0);
            }
            else _index = next;
        }

        // Both ends wrap around. With 5 hits, going forward from index 4 gives 5, which becomes 0;
        // -1 from no match found or from stepping back past the first hit becomes 4.
        if (_index < 0) _index = _hits.Count - 1;
        if (_index >= _hits.Count) _index = 0;
        _view.GoTo(_hits[_index]);
        _count.Text = $"{_index + 1:N0} of {_hits.Count:N0} ({_lastMs} ms)";
    }

    private void FindAllList()
    {
        // The list shows at most the first 100,000 hits.
        var rows = _hits.Take(100_000).Select((h, i) =>
        {
            var comp = _view.Compounds[h.Row];
            string t = TableEdit.GetText(comp, h.Field);
            // The snippet spans 30 characters before the match and 60 after it, clamped to the
            // text. For Start 10 and Length 5 in 200 characters, a = 0 and b = 75, so only a
            // trailing "..." is added.
            int a = Math.Max(0, h.Start - 30), b = Math.Min(t.Length, h.Start + h.Length + 60);
            return new FindResultRow
            {
                No = i + 1,
                Entry = comp.HeaderIndex,
                Field = TableEdit.Captions[(int)h.Field],
                Text = (a > 0 ? "..." : "") + t[a..b].Replace('\n', ' ').Replace('\r', ' ') + (b < t.Length ? "..." : ""),
                Hit = h
            };
        }).ToList();
        _results.Batch(g => g.From(rows: rows));
        _results.Visibility = Visibility.Visible;
        _count.Text = $"{_hits.Count:N0} matches listed" + (_hits.Count > rows.Count ? $" (first {rows.Count:N0})" : "");
    }

    private void ReplaceOne()
    {
        if (_rx == null || _hits.Count == 0) return;
        // If the grid is not on the current match, the first press only moves to the next one, and
        // a second press replaces it.
        if (_index < 0 || _index >= _hits.Count || !_view.IsAt(_hits[_index])) { Next(false); return; }
        var repl = FindReplace.Replacement(Options, _replace.Text, out var err);
        if (err != null) { _count.Text = "Invalid: " + err; return; }
        var batch = FindReplace.ReplaceOne(_view.Compounds, _hits[_index], _rx, repl, out err);
        // A null batch means nothing was replaced, and the label shows the error or goes blank.
        if (batch == null) { _count.Text = err ?? ""; return; }
        Remember(ReplaceHistory, _replace.Text);
        _view.Apply(batch);
        // The search snapshot is stale after an edit: re-run it, then move on to the next match.
        var keep = _index;
        // ContinueWith runs off the UI thread, hence Dispatcher.Invoke. Setting _index to keep - 1
        // after the re-search makes Next step to position keep when the grid still sits on hit
        // keep - 1; otherwise Next re-anchors from the cursor.
        _ = Refresh().ContinueWith(_ => Dispatcher.Invoke(() => { _index = keep - 1; Next(false); }));
    }

    private async void ReplaceAll()
    {
        if (_rx == null) return;
        var repl = FindReplace.Replacement(Options, _replace.Text, out var err);
        if (err != null) { _count.Text = "Invalid: " + err; return; }
        // The regex, scope and compound list are captured on the UI thread for the worker.
        var rx = _rx;
        var fields = ScopeFields();
        var rows = ScopeRows();
        var list = _view.Compounds;
        var sw = Stopwatch.StartNew();
        var overlay = BusyOverlay.Show(_view, "Replacing...");
        try
        {
            var (batch, count, skipped) = await Task.Run(() =>
            {
                // The overlay token lets the user cancel; the resulting OperationCanceledException
                // is caught below, and no batch is applied.
                var b = FindReplace.ReplaceAll(list, rows, fields, rx, repl, out var n, out var s, overlay.Token);
                return (b, n, s);
            });
            Remember(ReplaceHistory, _replace.Text);
            // All replacements arrive as one batch in a single Apply call.
            _view.Apply(batch);
            // Only the first skipped entry is shown, next to the count of skipped ones.
            _count.Text = $"Replaced {count:N0} occurrences in {batch.Edits.Count:N0} cells ({sw.ElapsedMilliseconds} ms){(skipped.Count > 0 ? $"; {skipped.Count} skipped: {skipped[0]}" : "")}";
            _view.Report(_count.Text + (batch.Edits.Count > 0 ? ". Ctrl+Z undoes it." : ""));
        }
        catch (OperationCanceledException) { _count.Text = "Replace All cancelled; nothing changed."; }
        finally { overlay.Close(); }
        // Refresh overwrites the label with the new match count, so the replace summary is saved
        // and put back afterwards.
        var msg = _count.Text;
        await Refresh();
        _count.Text = msg;
    }
}
