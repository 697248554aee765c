/*
 * Shows the pinned folders at or under RootPath in a one-column, read-only grid with no headers,
 * and raises PathSelected when the user selects a row. Loading, setting Folders or RootPath after
 * load, pinning, unpinning and clicking a row's pin all end in ReloadSelecting. It refills the
 * shared item list from the folder service, rebinds and refreshes the grid, and can reselect given
 * paths. A flag mutes selection events while this runs, so reloads do not count as user picks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Fast.Config;
using Fast.Model;
using Fast.Wpf;

namespace Fast.Grid;

/// <summary>
/// A compact pinned-folder grid rooted beneath a required parent folder.
/// </summary>
public sealed class QuickAccessList : UserControl, IFastAttachable<QuickAccessList>
{
    private readonly GridControl _grid;
    /// <summary>
    /// Cleared and refilled in place on each reload; model row numbers from the grid index straight
    /// into it.
    /// </summary>
    private readonly List<QuickAccessEntry> _items = [];
    private bool _columnsWired;
    /// <summary>
    /// True only inside ReloadSelecting, so selection changes made by the refresh or by SelectPaths
    /// raise no PathSelected.
    /// </summary>
    private bool _suppressSelection;
    private QuickAccessFolders? _folders;
    private string? _rootPath;

    /// <summary>
    /// Creates the control.
    /// </summary>
    public QuickAccessList()
    {
        _grid = new GridControl { AllowUiZoom = false }
            .HideRowHeaders()
            .HideColumnHeaders();
        Content = _grid;
        Loaded += (_, _) => Reload();
        _grid.Selection.SelectionChanged += OnSelectionChanged;
        _grid.FileNamePinClicked += OnFileNamePinClicked;
    }

    /// <summary>
    /// The persistent pinned-folder service.
    /// </summary>
    public QuickAccessFolders? Folders
    {
        get => _folders;
        set
        {
            _folders = value;
            // Before load the value is only stored; the Loaded handler does the first reload.
            if (IsLoaded)
                Reload();
        }
    }

    /// <summary>
    /// The parent folder below which pinned folders are shown. Required to show anything.
    /// </summary>
    public string? RootPath
    {
        get => _rootPath;
        set
        {
            _rootPath = value;
            if (IsLoaded)
                Reload();
        }
    }

    /// <summary>
    /// Invoked with a path when an entry is selected by the user.
    /// </summary>
    public event System.Action<string>? PathSelected;

    /// <inheritdoc />
    public QuickAccessList Attach(FastServices services)
    {
        _grid.Attach(services);
        return this;
    }

    /// <summary>
    /// Reloads pins and refreshes the display.
    /// </summary>
    public void Reload(string? selectPath = null) => ReloadSelecting(string.IsNullOrWhiteSpace(selectPath) ? null : [selectPath!]);

    /// <summary>
    /// Pins the selected folders and the current folder, then selects them.
    /// </summary>
    public void PinCurrent(string? currentPath)
    {
        var paths = SelectedPaths();
        // The current path joins the selected ones unless it is blank, outside RootPath, or
        // already listed ignoring case; if nothing remains, or no service is set, nothing is
        // pinned.
        AddPath(paths, currentPath);
        if (paths.Count == 0 || _folders is null) return;
        _folders.PinMany(paths);
        ReloadSelecting(paths);
    }

    /// <summary>
    /// Removes every selected pinned folder and refreshes the display.
    /// </summary>
    public void UnpinSelected()
    {
        var paths = SelectedPaths();
        if (paths.Count == 0 || _folders is null) return;
        _folders.RemoveMany(paths);
        Reload();
    }

    private void OnFileNamePinClicked(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || _folders is null)
            return;

        _folders.Unpin(path);
        // Reselects the unpinned path; if it is no longer among the entries, SelectPaths finds no
        // row and does nothing.
        ReloadSelecting([path]);
    }

    private void EnsureColumns()
    {
        if (_columnsWired) return;
        // Set before building so the column layout is wired only once, on the first reload.
        _columnsWired = true;
        _grid.Batch(g =>
        {
            g.HideRowHeaders().HideColumnHeaders().Options(cfg => cfg.ReadOnly(true).AllowSort(false).HideAlternateRowColors().RowHeaderNumbers(false));
            GridFluent.From(g, _items, "Items")
                .Col(e => e.File, c => c.RelativeWidth(1, 48));
        });
    }

    private void OnSelectionChanged()
    {
        if (_suppressSelection)
            return;

        // Blank paths and rows with no entry raise nothing.
        if (CurrentEntry()?.Path is { Length: > 0 } path)
            PathSelected?.Invoke(path);
    }

    private QuickAccessEntry? CurrentEntry()
    {
        var viewRow = _grid.Selection.Current.Row;
        if (viewRow < 0)
            return null;

        // Selection is in view rows while _items is in model order, so the row is mapped back and
        // bounds-checked; any miss yields null.
        var modelRow = _grid.Model.ViewToModelRow(viewRow);
        return modelRow >= 0 && modelRow < _items.Count ? _items[modelRow] : null;
    }

    private List<string> SelectedPaths()
    {
        var paths = new List<string>();
        foreach (var row in _grid.SelectedModelRows)
        {
            if (row >= 0 && row < _items.Count)
                AddPath(paths, _items[row].Path);
        }

        return paths;
    }

    private void AddPath(List<string> paths, string? path)
    {
        // Blank paths and paths outside the root are dropped; duplicates compare ignoring case, so
        // "C:\X" after "c:\x" is skipped.
        if (string.IsNullOrWhiteSpace(path) || !QuickAccessFolders.IsAtOrUnder(path!, _rootPath))
            return;
        if (!paths.Contains(path!, System.StringComparer.OrdinalIgnoreCase))
            paths.Add(path!);
    }

    private void ReloadSelecting(IReadOnlyList<string>? selectPaths)
    {
        _suppressSelection = true;
        try
        {
            _items.Clear();
            if (_folders is not null)
                _items.AddRange(_folders.GetEntries(_rootPath));
            EnsureColumns();
            GridFluent.From(_grid, _items, "Items");
            _grid.Refresh();
            // Runs after Refresh, so the view rows used by SelectPaths match the new items.
            if (selectPaths is { Count: > 0 })
                SelectPaths(selectPaths);
        }
        finally
        {
            _suppressSelection = false;
        }
    }

    private void SelectPaths(IReadOnlyList<string> paths)
    {
        var wanted = new HashSet<string>(paths, System.StringComparer.OrdinalIgnoreCase);
        // Matching model rows are mapped to view rows, deduplicated and sorted; for view rows [3,
        // 0] it becomes [0, 3], row 0 replaces the selection and row 3 is added to it.
        var viewRows = Enumerable.Range(0, _items.Count)
            .Where(i => wanted.Contains(_items[i].Path))
            .Select(_grid.Model.ModelToViewRow)
            .Distinct()
            .Order()
            .ToList();

        if (viewRows.Count == 0)
            return;

        _grid.Selection.SelectRow(viewRows[0]);
        foreach (var viewRow in viewRows.Skip(1))
            _grid.Selection.AddRow(viewRow);
    }
}
