/*
 * Shows a folder tree below a one-button toolbar, with children loaded lazily by
 * FileSystemTreeSource, and keeps a selected path in step in both directions. Setting
 * SelectedPath, refreshing, or the tree finishing loading queues an expand-and-select request.
 * Requests run one after another through a chained task, and a generation counter drops any
 * request that a newer one replaces. While a request moves the tree's current node, the tree's
 * selection events are ignored. Current-node changes made by the user update the path and raise
 * SelectedPathChanged, and the up button stays enabled only while the path has a parent.
 */
using Fast.Config;
using Fast.Wpf;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Button = Fast.Wpf.Button;
using static Fast.Tree.FileSystem.FileSystemTreeSource;

namespace Fast.Tree.FileSystem;

/// <summary>
/// Source-specific folder tree with its own WPF surface and navigation commands.
/// </summary>
public sealed class FileSystemTreeView : UserControl, IFastAttachable<FileSystemTreeView>
{
    private readonly Button _upButton;
    private readonly FileSystemTreeSource _source = new();
    private string? _selectedPath;
    /// <summary>
    /// True while an expand-and-select is moving the current node, so that OnTreeSelectionChanged
    /// ignores those moves.
    /// </summary>
    private bool _suppressSelectionEvent;
    /// <summary>
    /// Raised by each RequestExpand. A request whose captured value no longer matches has been
    /// replaced by a newer one.
    /// </summary>
    private int _expandGeneration;
    /// <summary>
    /// Tail of the serial expansion queue; each new request awaits it before running.
    /// </summary>
    private Task _expandChain = Task.CompletedTask;

    public FileSystemTreeView()
    {
        Tree = new TreeControl
        {
            ShowHeaders = false,
            TreeColumnWidth = 360,
        };
        // Children are fetched by the source only when a node is expanded.
        Tree.Model.LoadChildrenAsync = _source.LoadChildrenAsync;
        Tree.Selection.SelectionChanged += OnTreeSelectionChanged;

        _upButton = new Button
        {
            Content = "\uE74A",
            MinWidth = 28,
            Padding = new Thickness(4, 2, 4, 2),
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 12,
            ToolTipText = "Up one folder",
            TipKey = "Dialog.NavigateFolderUp",
        };
        _upButton.AllowUiZoom = false;
        _upButton.Click += (_, _) => NavigateUp();

        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 2),
        };
        toolbar.Children.Add(_upButton);

        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(toolbar, 0);
        Grid.SetRow(Tree, 1);
        layout.Children.Add(toolbar);
        layout.Children.Add(Tree);
        Content = layout;

        // Requests made before the tree loaded were dropped, so the stored selection is revealed
        // here once loading finishes.
        Tree.Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(() => RequestExpand(_selectedPath)), DispatcherPriority.Loaded);
        UpdateUpButtonState();
    }

    public IPathAvailability? PathAvailability { get; set; }
    public TreeControl Tree { get; }
    public string RootPath
    {
        get => _source.RootPath;
        set
        {
            _source.SetRootPath(value);
            UpdateUpButtonState();
        }
    }
    public string? SelectedPath
    {
        get => _selectedPath;
        set
        {
            // A path that is unchanged but no longer shown as current still falls through and is
            // expanded again.
            var changed = !SamePath(_selectedPath, value);
            if (!changed && IsRevealed(value))
            {
                return;
            }
            if (changed)
            {
                // Lets the availability hook prepare the path before it is stored, announced and
                // revealed.
                PathAvailability?.EnsureAvailable(value!);
                _selectedPath = value;
                SelectedPathChanged?.Invoke(this, _selectedPath);
                UpdateUpButtonState();
            }
            RequestExpand(_selectedPath);
        }
    }

    public event EventHandler<string?>? SelectedPathChanged;

    public string? CurrentPath
    {
        get
        {
            var current = FileSystemTreeSource.GetPath(Tree.CurrentNode);
            // Falls back to the stored selection when the tree's current node yields no path.
            return string.IsNullOrEmpty(current) ? _selectedPath : current;
        }
    }

    public FileSystemTreeView Attach(FastServices services)
    {
        Tree.Attach(services);
        _upButton.Attach(services);
        return this;
    }

    public void NavigateUp()
    {
        // Does nothing when the source reports no parent for the selection.
        if (_source.TryGetParentPath(_selectedPath, out var parent))
        {
            SelectedPath = parent;
        }
    }

    public void RefreshItems()
    {
        PathAvailability?.WakeForTree(_source.RootPath, _selectedPath);
        // Rebuilds the roots, then expands the selection again in the new roots.
        Tree.Model.SetRoots(_source.BuildRoots());
        RequestExpand(_selectedPath);
        UpdateUpButtonState();
    }

    private void OnTreeSelectionChanged()
    {
        // Moves made by ExpandAndSelectAsync are not user choices and are not reported.
        if (_suppressSelectionEvent)
        {
            return;
        }
        var current = FileSystemTreeSource.GetPath(Tree.CurrentNode);
        // Nodes without a path, and choosing the already selected path, raise no event.
        if (string.IsNullOrEmpty(current) || SamePath(_selectedPath, current))
        {
            return;
        }
        _selectedPath = current;
        SelectedPathChanged?.Invoke(this, _selectedPath);
        UpdateUpButtonState();
    }

    private void UpdateUpButtonState()
    {
        _upButton.IsEnabled = _source.TryGetParentPath(_selectedPath, out _);
    }

    private void RequestExpand(string? path)
    {
        // Requests made before the tree is loaded are dropped; the Loaded handler replays the
        // selection.
        if (string.IsNullOrWhiteSpace(path) || !Tree.IsLoaded)
        {
            return;
        }
        // Each request replaces every earlier one. For example, selecting A and then B gives
        // generations 1 and 2, and A is skipped or its result is thrown away.
        var generation = ++_expandGeneration;
        _expandChain = ExpandAfter(_expandChain, path, generation);
    }

    private async Task ExpandAfter(Task previous, string path, int generation)
    {
        try
        {
            await previous.ConfigureAwait(true);
        }
        catch (Exception)
        {
            // A failed scan must not jam the serial queue.
        }
        // Checked after waiting, so among several queued requests only the newest does the work.
        if (generation != _expandGeneration)
        {
            return;
        }
        await ExpandAndSelectAsync(path, generation).ConfigureAwait(true);
    }

    private async Task ExpandAndSelectAsync(string path, int generation)
    {
        _suppressSelectionEvent = true;
        try
        {
            var index = await _source.ExpandPathAsync(Tree.Model, path).ConfigureAwait(true);
            // A newer request may have been made during the await, so this stale result must not
            // move the selection.
            if (generation == _expandGeneration && index is { } resolved)
            {
                Tree.Selection.SetCurrent(resolved);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            // A replaced request leaves the flag set. The newest request runs after it in the
            // queue and clears it when done.
            if (generation == _expandGeneration)
            {
                _suppressSelectionEvent = false;
            }
        }
    }

    private bool IsRevealed(string? path)
    {
        // True only when the tree's current node already resolves to this path.
        return !string.IsNullOrWhiteSpace(path) &&
            SamePath(FileSystemTreeSource.GetPath(Tree.CurrentNode), path);
    }
}
