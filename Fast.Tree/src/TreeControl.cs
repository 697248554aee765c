/*
 * Draws a lazily loaded tree on an inner surface whose paint pass calls back into Render, with a
 * scroll bar beside it. The model supplies the visible rows. When rows change, OnRowsChanged puts
 * the selection back on the remembered current node and drops stale find hits. When the selection
 * changes, OnSelectionChanged scrolls the current row into view and repaints. The scroll offset
 * _firstRow is shared state: ScrollTo writes it unclamped, and Refresh clamps it through
 * UpdateScrollBar before repainting. Keyboard, mouse and the find dialog (through FindSession) all
 * drive the same selection and the model's expand and collapse calls.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Fast.Config;
using Fast.Wpf;

namespace Fast.Tree;

/// <summary>
/// A lazily loaded tree drawn row by row: an indented tree column with expand glyphs, text
/// columns beside it and an optional header row. Rows come from <see cref="Model"/>; the
/// selection is a set of row areas with a current row. A right click opens the
/// <see cref="TreeContextMenuFactory"/> menu, whose shortcuts the keyboard also takes.
/// </summary>
public sealed class TreeControl : ChromeControl
{
    /// <summary>
    /// Each depth level shifts the glyph and text right by 16: a node at depth 2 has its glyph at x
    /// 32 and its text at 48.
    /// </summary>
    private const double Indent = 16;
    private const double GlyphWidth = 16;
    private const int WheelRows = 3;
    /// <summary>
    /// WPF tries these families in order and uses the first one installed for the expand glyphs.
    /// </summary>
    private static readonly FontFamily GlyphFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    private readonly List<TreeColumn> _columns = [];
    private readonly Surface _surface;
    private readonly ScrollBar _scrollBar = new() { Orientation = Orientation.Vertical, SmallChange = 1 };
    private readonly List<string> _findHistory = [];
    /// <summary>
    /// Ascending row indices of matching rows, built by ApplyFind and emptied on every row change
    /// because the indices then no longer hold.
    /// </summary>
    private List<int> _findHits = [];
    /// <summary>
    /// Null until the first find; F3 asks FindText.ShouldOpenDialog about it to choose between
    /// opening the dialog and repeating the search.
    /// </summary>
    private string? _findQuery;
    /// <summary>
    /// At most one dialog is open; its Closed handler clears this field.
    /// </summary>
    private FindDialog? _findDialog;
    private FastServices? _services;
    /// <summary>
    /// The node behind the current row at the last selection change. OnRowsChanged needs it because
    /// Selection.Current is a row index that goes stale once rows move.
    /// </summary>
    private TreeNode? _current;
    /// <summary>
    /// Top body row, kept in 0..VisibleRowCount - VisibleRows by UpdateScrollBar.
    /// </summary>
    private int _firstRow;
    private bool _showHeaders = true;
    /// <summary>
    /// Text columns start at this x, to the right of the tree column.
    /// </summary>
    private double _treeColumnWidth = 240;
    // The menu's two-key shortcuts ("C, C", "E, E") run their second command on a repeated key.
    private Key _lastKey;

    public TreeControl()
    {
        Focusable = true;
        FocusVisualStyle = null;
        Model = new TreeModel();
        Selection = new AreaSelection(() => Model.VisibleRowCount);
        Model.Changed += OnRowsChanged;
        Selection.SelectionChanged += OnSelectionChanged;

        _surface = new Surface(this);
        _surface.SizeChanged += (_, _) => UpdateScrollBar();
        _surface.MouseLeftButtonDown += OnSurfaceLeftButtonDown;
        _surface.MouseRightButtonUp += OnSurfaceRightButtonUp;
        // Only the sign of Delta counts, so each wheel event moves three rows: with _firstRow 10,
        // a positive Delta gives 7 and a negative one gives 13.
        _surface.MouseWheel += (_, e) => ScrollTo(_firstRow - Math.Sign(e.Delta) * WheelRows);
        _surface.MouseMove += OnSurfaceMouseMove;
        // The scroll bar's double value is rounded to a row. Scroll fires on user action only, so
        // UpdateScrollBar setting Value does not loop back here.
        _scrollBar.Scroll += (_, _) => ScrollTo((int)Math.Round(_scrollBar.Value));

        var layout = new DockPanel();
        // The scroll bar is docked right and added first, so the surface, as the DockPanel's last
        // child, fills the remaining space.
        DockPanel.SetDock(_scrollBar, Dock.Right);
        layout.Children.Add(_scrollBar);
        layout.Children.Add(_surface);
        Content = layout;
    }

    public TreeModel Model { get; }

    public AreaSelection Selection { get; }

    public bool ShowHeaders
    {
        get => _showHeaders;
        set
        {
            _showHeaders = value;
            Refresh();
        }
    }

    public double TreeColumnWidth
    {
        get => _treeColumnWidth;
        set
        {
            _treeColumnWidth = value;
            Refresh();
        }
    }

    /// <summary>The node of the current row, or null when no row is current.</summary>
    public TreeNode? CurrentNode =>
        (uint)Selection.Current < (uint)Model.VisibleRowCount ? Model[Selection.Current] : null;

    /// <summary>Adds items after the built-in ones each time the context menu opens.</summary>
    public Action<PopupMenu.Builder, TreeControl>? AugmentContextMenu { get; set; }

    /// <summary>
    /// The options of the last find; F3 reuses them.
    /// </summary>
    public TreeFindOptions FindOptions { get; set; }

    /// <summary>Index of the current match among the hits, or -1.</summary>
    public int FindMatchIndex { get; private set; } = -1;

    public int FindMatchCount => _findHits.Count;

    /// <summary>
    /// Hides the base method so callers get a TreeControl back for chaining, and keeps the services
    /// for the find dialog's language lookup.
    /// </summary>
    public new TreeControl Attach(FastServices services)
    {
        base.Attach(services);
        _services = services;
        return this;
    }

    /// <summary>
    /// Columns sit left to right in the order added. Their value function runs for each drawn row
    /// on every paint and for each visible row on every find.
    /// </summary>
    public TreeControl AddColumn(string title, Func<TreeNode, string?> value, double width,
        TextAlignment alignment, string? shortTitle = null, string? tooltip = null)
    {
        _columns.Add(new TreeColumn
        {
            Title = title,
            ShortTitle = shortTitle,
            Tooltip = tooltip,
            Value = value,
            Width = width,
            Alignment = alignment,
        });
        Refresh();
        return this;
    }

    /// <summary>
    /// The current node stays open and only the nodes below it collapse; a single C press lands
    /// here.
    /// </summary>
    public void CollapseSubFolders()
    {
        if (CurrentNode is { } node)
        {
            Model.CollapseDescendants(node);
        }
    }

    public void CollapseCurrent()
    {
        if (CurrentNode is { } node)
        {
            Model.Collapse(node);
        }
    }

    public Task ExpandCurrentAsync() =>
        CurrentNode is { } node ? Model.ExpandAsync(node) : Task.CompletedTask;

    public Task ExpandSubFoldersAsync() =>
        CurrentNode is { } node ? Model.ExpandChildrenAsync(node) : Task.CompletedTask;

    /// <summary>Only a node whose path is an existing folder can be opened in the file browser.</summary>
    public bool IsExploreEnabled(TreeNode? node) =>
        node?.Path is { Length: > 0 } path && Directory.Exists(path);

    /// <summary>Opens the current node's folder in the system's file browser.</summary>
    public void ExploreCurrent()
    {
        if (IsExploreEnabled(CurrentNode))
        {
            // IsExploreEnabled has just checked that Path is a non-empty existing folder. Shell
            // execute hands the folder to the shell to open instead of starting it as a program.
            Process.Start(new ProcessStartInfo(CurrentNode!.Path!) { UseShellExecute = true });
        }
    }

    /// <summary>Opens the find dialog, or brings the open one forward.</summary>
    public void ShowFind()
    {
        if (_findDialog is { } open)
        {
            open.Activate();
            return;
        }
        var dialog = new FindDialog(new FindSession(this));
        // The handler clears the field only while it still points at this dialog.
        dialog.Closed += (_, _) =>
        {
            if (ReferenceEquals(_findDialog, dialog))
            {
                _findDialog = null;
            }
        };
        _findDialog = dialog;
        dialog.Show();
    }

    /// <summary>
    /// Finds <paramref name="query"/> in the texts of the visible rows and makes the next hit
    /// (or the previous one with <paramref name="reverse"/>) current, wrapping at the ends. A fresh
    /// search may stop on the current row; find-next moves past it.
    /// </summary>
    public void ApplyFind(string query, TreeFindOptions options, bool next, bool reverse)
    {
        FindOptions = options;
        _findQuery = query;
        // Remember returns the new history list; the readonly field is refilled so FindSession
        // keeps reading the same list.
        var history = FindText.Remember(_findHistory, query);
        _findHistory.Clear();
        _findHistory.AddRange(history);

        var match = new FindMatchOptions(options.MatchCase, options.WholeWord);
        // Every visible row is tested on its tree text and each column text; rows inside collapsed
        // nodes are not searched.
        _findHits = Enumerable.Range(0, Model.VisibleRowCount)
            .Where(row => RowTexts(Model[row]).Any(text => FindText.Matches(text, query, match)))
            .ToList();
        // Reset before the early return, so a search without hits reports index -1 with count 0.
        FindMatchIndex = -1;
        if (_findHits.Count == 0)
        {
            return;
        }
        var from = Selection.Current;
        // With hits at rows 2, 5 and 9 and the current row 5: a fresh forward search stays on 5,
        // find-next goes to 9 and reverse find-next goes to 2. From row 9 a forward find-next
        // finds nothing past it and wraps to row 2.
        var index = reverse
            ? _findHits.FindLastIndex(row => next ? row < from : row <= from)
            : _findHits.FindIndex(row => next ? row > from : row >= from);
        if (index < 0)
        {
            index = reverse ? _findHits.Count - 1 : 0;
        }
        FindMatchIndex = index;
        Selection.SetCurrent(_findHits[index]);
    }

    private void ShowContextMenu(Point position) =>
        TreeContextMenuFactory.Build(this).Show(_surface, position);

    /// <summary>
    /// Row and header heights come from the palette, so a chrome change refits the scroll bar as
    /// well as repainting.
    /// </summary>
    protected override void OnApplyChrome() => Refresh();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        var mods = Keyboard.Modifiers;
        var key = e.Key;
        // Any key pressed in between breaks a pair. A held key's auto-repeat also counts as
        // repeated.
        var repeated = key == _lastKey;
        _lastKey = key;
        // Assumed handled; the default case resets it so other keys go on to other handlers.
        e.Handled = true;
        switch (key)
        {
            case Key.Up: MoveCurrent(Origin(mods) - 1, mods); break;
            case Key.Down: MoveCurrent(Origin(mods) + 1, mods); break;
            // A page is the number of rows that fully fit the body.
            case Key.PageUp: MoveCurrent(Origin(mods) - VisibleRows, mods); break;
            case Key.PageDown: MoveCurrent(Origin(mods) + VisibleRows, mods); break;
            case Key.Home: MoveCurrent(0, mods); break;
            case Key.End: MoveCurrent(Model.VisibleRowCount - 1, mods); break;
            case Key.Left: StepOut(); break;
            case Key.Right: _ = StepIn(); break;
            // Without a current node this case does not match and Enter falls to default,
            // unhandled.
            case Key.Enter when CurrentNode is { } node: _ = Toggle(node); break;
            case Key.A when mods == ModifierKeys.Control: Selection.SelectAll(); break;
            case Key.F when mods == ModifierKeys.Control: ShowFind(); break;
            case Key.F3 when FindText.ShouldOpenDialog(_findQuery): ShowFind(); break;
            // Repeats the last search. After a hit, FindMatchIndex >= 0 makes it move past the
            // current row. After no hits or a row change it is -1, so the search may stop on the
            // current row. Shift searches backwards.
            case Key.F3:
                ApplyFind(_findQuery!, FindOptions, FindMatchIndex >= 0, mods == ModifierKeys.Shift);
                break;
            case Key.C when mods == ModifierKeys.None:
                // A first C collapses the subfolders and a second C in a row collapses the node
                // itself. Clearing _lastKey makes a third C start the pair over.
                if (repeated)
                {
                    CollapseCurrent();
                    _lastKey = Key.None;
                }
                else
                {
                    CollapseSubFolders();
                }
                break;
            case Key.E when mods == ModifierKeys.None:
                // A first E expands the current node and a second E in a row also expands each of
                // its children.
                if (repeated)
                {
                    _ = ExpandSubFoldersAsync();
                    _lastKey = Key.None;
                }
                else
                {
                    _ = ExpandCurrentAsync();
                }
                break;
            case Key.X when mods == ModifierKeys.None: ExploreCurrent(); break;
            default: e.Handled = false; break;
        }
    }

    private double RowHeight => Palette.DefaultRowHeight;

    private double HeaderHeight => _showHeaders ? Palette.HeaderRowHeight : 0;

    /// <summary>Rows that fit the body fully; at least one.</summary>
    private int VisibleRows => Math.Max(1, (int)((_surface.ActualHeight - HeaderHeight) / RowHeight));

    /// <summary>
    /// The tree text comes first, then each column's value in column order; values may be null.
    /// </summary>
    private IEnumerable<string?> RowTexts(TreeNode node) =>
        _columns.Select(c => c.Value(node)).Prepend(node.Text);

    private void Refresh()
    {
        UpdateScrollBar();
        _surface.InvalidateVisual();
    }

    private void UpdateScrollBar()
    {
        var rows = VisibleRows;
        // With 100 rows and 20 fitting, max is 80, so a _firstRow of 95 becomes 80. With fewer
        // rows than fit, max is 0.
        var max = Math.Max(0, Model.VisibleRowCount - rows);
        _firstRow = Math.Clamp(_firstRow, 0, max);
        _scrollBar.Maximum = max;
        // The viewport size makes the thumb show the visible share of the rows.
        _scrollBar.ViewportSize = rows;
        _scrollBar.LargeChange = rows;
        _scrollBar.Value = _firstRow;
    }

    private void ScrollTo(int firstRow)
    {
        _firstRow = firstRow;
        Refresh();
    }

    /// <summary>
    /// Scrolls as little as needed: with _firstRow 10 and 20 visible rows, row 35 gives
    /// ScrollTo(16), so rows 16 to 35 show.
    /// </summary>
    private void ScrollIntoView(int row)
    {
        if (row < _firstRow)
        {
            ScrollTo(row);
        }
        else if (row >= _firstRow + VisibleRows)
        {
            ScrollTo(row - VisibleRows + 1);
        }
    }

    private void OnSelectionChanged()
    {
        // Cached so OnRowsChanged can find this node again after the rows are rebuilt.
        _current = CurrentNode;
        if (_current is not null)
        {
            ScrollIntoView(Selection.Current);
        }
        // Repaints even without a current row so selection changes still show.
        _surface.InvalidateVisual();
    }

    /// <summary>
    /// Rows moved: the current node keeps its selection at its new row; when a collapse hid it,
    /// its nearest visible ancestor becomes current.
    /// </summary>
    private void OnRowsChanged()
    {
        _findHits = [];
        FindMatchIndex = -1;
        // IndexOf scans the rows in order; -1 means the node is no longer visible.
        var row = Model.IndexOf(_current);
        if (row >= 0)
        {
            // Any multi-row selection shrinks to the node's new row, without notify; the Refresh
            // below repaints.
            Selection.Replace([(row, row)], row, notify: false);
        }
        else if (_current is not null)
        {
            // Roots are always rows, so the walk ends at a visible ancestor unless the node's
            // chain no longer reaches a current root, for example after new roots are set.
            var ancestor = _current.Parent;
            while (ancestor is not null && Model.IndexOf(ancestor) < 0)
            {
                ancestor = ancestor.Parent;
            }
            if (ancestor is null)
            {
                Selection.Clear();
            }
            else
            {
                Selection.SetCurrent(Model.IndexOf(ancestor));
            }
        }
        Refresh();
    }

    // With Shift the keys move the far end of the selection, which Lead tracks.
    private int Origin(ModifierKeys mods) => mods == ModifierKeys.Shift ? Selection.Lead : Selection.Current;

    private void MoveCurrent(int row, ModifierKeys mods)
    {
        if (Model.VisibleRowCount == 0)
        {
            return;
        }
        // Clamped so keys at either end stay there: Down on the last row keeps the last row.
        row = Math.Clamp(row, 0, Model.VisibleRowCount - 1);
        if (mods == ModifierKeys.Shift)
        {
            Selection.ExtendActive(row);
            // The current row does not move when the selection is extended, so the extended end is
            // scrolled into view here.
            ScrollIntoView(row);
        }
        else
        {
            Selection.SetCurrent(row);
        }
    }

    // Left collapses an open node, else moves to its parent.
    private void StepOut()
    {
        if (CurrentNode is not { } node)
        {
            return;
        }
        if (node.IsExpanded)
        {
            Model.Collapse(node);
        }
        else if (Model.IndexOf(node.Parent) is var parent and >= 0)
        {
            Selection.SetCurrent(parent);
        }
    }

    // Right expands a closed node, else moves to its first child.
    private Task StepIn()
    {
        if (CurrentNode is not { } node)
        {
            return Task.CompletedTask;
        }
        if (!node.IsExpanded)
        {
            return Model.ExpandAsync(node);
        }
        // The model only marks a node expanded when it has children and lists them right after it,
        // so the next row is the first child.
        Selection.SetCurrent(Selection.Current + 1);
        return Task.CompletedTask;
    }

    private Task Toggle(TreeNode node)
    {
        if (node.IsExpanded)
        {
            Model.Collapse(node);
            return Task.CompletedTask;
        }
        return Model.ExpandAsync(node);
    }

    /// <summary>The row under the point, or -1 over the header or below the last row.</summary>
    private int RowAt(Point p)
    {
        if (p.Y < HeaderHeight)
        {
            return -1;
        }
        // With a header of 24, rows of 20 and _firstRow 10, a click at y 70 gives (70 - 24) / 20 =
        // 2.3, which becomes row 12.
        var row = _firstRow + (int)((p.Y - HeaderHeight) / RowHeight);
        return row < Model.VisibleRowCount ? row : -1;
    }

    private static bool OnGlyph(TreeNode node, Point p) =>
        node.ShowsExpandGlyph && p.X >= node.Depth * Indent && p.X < node.Depth * Indent + GlyphWidth;

    private void OnSurfaceLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Takes focus so the keys work after a click.
        Focus();
        var p = e.GetPosition(_surface);
        var row = RowAt(p);
        if (row < 0)
        {
            return;
        }
        var node = Model[row];
        // The glyph opens or closes the node without moving the selection.
        if (OnGlyph(node, p))
        {
            _ = Toggle(node);
            return;
        }
        var mods = Keyboard.Modifiers;
        // Modifiers must match exactly: Ctrl+Shift does a plain select.
        if (mods == ModifierKeys.Control)
        {
            Selection.AddArea(row);
        }
        else if (mods == ModifierKeys.Shift)
        {
            Selection.ExtendActive(row);
        }
        else
        {
            Selection.SetCurrent(row);
        }
        // A double click toggles after its first click has already selected the row.
        if (e.ClickCount == 2)
        {
            _ = Toggle(node);
        }
    }

    private void OnSurfaceRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        Focus();
        var p = e.GetPosition(_surface);
        var row = RowAt(p);
        // A right click outside the selection selects the row first, so the menu acts on it.
        if (row >= 0 && !Selection.IsSelected(row))
        {
            Selection.SetCurrent(row);
        }
        ShowContextMenu(p);
        e.Handled = true;
    }

    // Over the header, the column's tooltip.
    private void OnSurfaceMouseMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(_surface);
        string? tip = null;
        if (p.Y < HeaderHeight)
        {
            // Walks the header from the tree column rightwards. Past the last column the tip is
            // null.
            var x = _treeColumnWidth;
            tip = p.X < x ? TreeColumnHeader : null;
            foreach (var column in _columns)
            {
                if (p.X >= x && p.X < x + column.Width)
                {
                    tip = column.Tooltip ?? column.Title;
                }
                x += column.Width;
            }
        }
        // The tooltip is only set when it differs, so an open tooltip is not reset on every move.
        if (!Equals(_surface.ToolTip, tip))
        {
            _surface.ToolTip = tip;
        }
    }

    private string TreeColumnHeader => Translate("Tree.Name", "Name");

    /// <summary>
    /// Paints the whole surface on each invalidate. Rows are drawn from _firstRow down to the
    /// surface bottom, and the last one may show only in part.
    /// </summary>
    private void Render(DrawingContext dc)
    {
        var width = _surface.ActualWidth;
        var height = _surface.ActualHeight;
        dc.DrawRectangle(Palette.Brush("GridBackground"), null, new Rect(0, 0, width, height));
        var dpi = VisualTreeHelper.GetDpi(_surface).PixelsPerDip;
        var typeface = Palette.GetTypeface();
        var glyphs = new Typeface(GlyphFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var foreground = Palette.Brush("Foreground");

        void DrawText(string? text, Typeface face, Brush brush, double x, double y, double w, double h,
            TextAlignment alignment)
        {
            var pad = Palette.CellPaddingX;
            // Text is skipped in cells too narrow for their padding. Otherwise it is drawn on one
            // line, trimmed with an ellipsis and centred vertically.
            if (string.IsNullOrEmpty(text) || w <= 2 * pad)
            {
                return;
            }
            var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face,
                Palette.FontSize, brush, dpi)
            {
                MaxTextWidth = w - 2 * pad,
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis,
                TextAlignment = alignment,
            };
            dc.DrawText(ft, new Point(x + pad, y + (h - ft.Height) / 2));
        }

        var top = HeaderHeight;
        if (_showHeaders)
        {
            var headerBrush = Palette.Brush("HeaderForeground");
            dc.DrawRectangle(Palette.HeaderBackground, null, new Rect(0, 0, width, top));
            DrawText(TreeColumnHeader, typeface, headerBrush, 0, 0, _treeColumnWidth, top, TextAlignment.Left);
            var x = _treeColumnWidth;
            foreach (var column in _columns)
            {
                DrawText(column.Header, typeface, headerBrush, x, 0, column.Width, top, column.Alignment);
                x += column.Width;
            }
            // The half-pixel offset puts the 1-pixel border line on whole pixels.
            dc.DrawLine(Palette.Pen("BorderColor", 1), new Point(0, top - 0.5), new Point(width, top - 0.5));
        }

        // Row drawing is clipped to the body below the header.
        dc.PushClip(new RectangleGeometry(new Rect(0, top, width, Math.Max(0, height - top))));
        var rowHeight = RowHeight;
        var y = top;
        for (var row = _firstRow; row < Model.VisibleRowCount && y < height; row++, y += rowHeight)
        {
            var node = Model[row];
            var rect = new Rect(0, y, width, rowHeight);
            if (Selection.IsSelected(row))
            {
                dc.DrawRectangle(Palette.SelectionRangeBrush, null, rect);
            }
            if (row == Selection.Current)
            {
                // Inset by half a pixel so the 1-pixel outline falls on whole pixels.
                dc.DrawRectangle(null, Palette.Pen("CurrentCellColor", 1),
                    new Rect(0.5, y + 0.5, Math.Max(0, width - 1), rowHeight - 1));
            }
            var indent = node.Depth * Indent;
            if (node.ShowsExpandGlyph)
            {
                // The cell is widened by the padding on each side, so DrawText's padding leaves
                // exactly the band from Depth * Indent to GlyphWidth beyond it, the same band
                // OnGlyph tests.
                DrawText(node.IsExpanded ? "\uE70D" : "\uE76C", glyphs, foreground, indent - Palette.CellPaddingX, y,
                    GlyphWidth + 2 * Palette.CellPaddingX, rowHeight, TextAlignment.Center);
            }
            var textX = indent + GlyphWidth;
            // The text cell narrows with depth, and DrawText skips the text once it is too narrow.
            DrawText(node.Text, typeface, foreground, textX, y, _treeColumnWidth - textX, rowHeight, TextAlignment.Left);
            var x = _treeColumnWidth;
            foreach (var column in _columns)
            {
                DrawText(column.Value(node), typeface, foreground, x, y, column.Width, rowHeight, column.Alignment);
                x += column.Width;
            }
        }
        dc.Pop();
    }

    // The drawing surface beside the scroll bar; it paints through the tree.
    private sealed class Surface : FrameworkElement
    {
        private readonly TreeControl _tree;

        public Surface(TreeControl tree)
        {
            _tree = tree;
            ClipToBounds = true;
        }

        /// <summary>
        /// All painting is done by the owning tree.
        /// </summary>
        protected override void OnRender(DrawingContext dc) => _tree.Render(dc);
    }

    // Adapts the tree's find to the find dialog.
    private sealed class FindSession : IFindDialogSession
    {
        private readonly TreeControl _tree;

        public FindSession(TreeControl tree) => _tree = tree;

        public FrameworkElement Owner => _tree;

        /// <summary>
        /// Uses the attached services' languages when present, else the shared chrome provider.
        /// </summary>
        public ILanguageProvider? Language => _tree._services?.Languages ?? ChromeProviders.Languages;

        public ThemePalette Palette => _tree.Palette;

        public int MatchIndex => _tree.FindMatchIndex;

        public int MatchCount => _tree.FindMatchCount;

        public bool MatchCase => _tree.FindOptions.MatchCase;

        public bool WholeWord => _tree.FindOptions.WholeWord;

        public string? SuggestQuery() => _tree._findQuery;

        /// <summary>
        /// A copy, so later finds do not change the list the dialog holds.
        /// </summary>
        public IReadOnlyList<string> LoadHistory() => _tree._findHistory.ToList();

        public void ApplyFind(string query, bool matchCase, bool wholeWord, bool next, bool reverse) =>
            _tree.ApplyFind(query, new TreeFindOptions(matchCase, wholeWord), next, reverse);
    }
}
