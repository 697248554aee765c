using Fast.Model;
using Fast.Wpf;
using UiColor = System.Windows.Media.Color;

namespace Fast.Grid;

/// <summary>
/// Builds the grid context menu. Clipboard, find and fill handlers work on the grid's selection
/// at click time; row/column manipulation acts on the focus cell captured when the menu is built.
/// </summary>
public static class ContextMenuFactory
{
    /// <summary>
    /// Runs <paramref name="action"/> after the popup has closed. PopupMenu closes (and refocuses its
    /// trigger) as part of invoking the item, so deferring to the dispatcher keeps the action's own
    /// focus moves from being undone.
    /// </summary>
    private static void AfterMenu(GridControl grid, System.Action action) => grid.Dispatcher.BeginInvoke(action, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

    /// <summary>
    /// Each call builds a fresh menu, so the captured focus cell belongs to this one popup. A menu
    /// kept open while the selection changes still acts on the cell that was focused when it was
    /// built.
    /// </summary>
    public static PopupMenu Build(GridControl grid, ILanguageProvider lang)
    {
        var model = grid.Model;
        // Captured for the manipulation lambdas only — actions that operate on the clicked cell.
        var cur = grid.Selection.Current;
        return PopupMenu.Build(b =>
        {
            // Glyphs are Segoe Fluent Icons. Icon colors: amber for Cut, blue for Copy, violet for
            // Select All, green for Paste, gold for Find, teal for Fill down and orange for Increment down.
            b.Add("Cut", () => AfterMenu(grid, () => ClipboardService.Cut(grid)), key: "Cut", icon: "\uE8C6", shortcut: "Ctrl+X", iconColor: UiColor.FromRgb(245, 158, 11));
            b.Add("Copy", () => AfterMenu(grid, () => ClipboardService.Copy(grid, false)), key: "Copy", icon: "\uE8C8", shortcut: "Ctrl+C", iconColor: UiColor.FromRgb(59, 130, 246));
            b.Add("Copy headers", () => AfterMenu(grid, () => ClipboardService.Copy(grid, true)), key: "CopyWithHeaders", icon: "\uE8C8", shortcut: "Ctrl+Shift+C");
            b.Add("Copy image", () => AfterMenu(grid, () => ClipboardService.CopyAsImage(grid)), key: "CopyAsImage", icon: "\uE91B", iconColor: UiColor.FromRgb(14, 165, 233));
            b.Add("Paste", () => AfterMenu(grid, () => ClipboardService.Paste(grid)), key: "Paste", icon: "\uE77F", shortcut: "Ctrl+V", iconColor: UiColor.FromRgb(34, 197, 94));
            // Select all runs at once, without AfterMenu, because it moves no focus that the
            // closing popup could undo.
            b.Add("Select all", grid.Selection.SelectAll, key: "SelectAll", icon: "\uE8B3", shortcut: "Ctrl+A", iconColor: UiColor.FromRgb(139, 92, 246));
            b.Add("Find", () => AfterMenu(grid, grid.ShowFind), key: "Find", icon: "\uE721", shortcut: "Ctrl+F", iconColor: UiColor.FromRgb(230, 184, 0));
            b.AddSeparator();
            b.Add("Fill down", () => AfterMenu(grid, () =>
            {
                // The override returns true when it has handled the fill itself. False or a null
                // override falls through to the built-in fill.
                if (grid.FillDownOverride?.Invoke(grid) != true)
                    FillService.FillDown(grid);
            }), key: "FillDown", icon: "\uE74B", shortcut: "Ctrl+D", iconColor: UiColor.FromRgb(20, 184, 166));
            b.Add("Increment down", () => AfterMenu(grid, () => FillService.IncrementDown(grid)), key: "IncrementDown", icon: "\uE8EF", shortcut: "Ctrl+I", iconColor: UiColor.FromRgb(249, 115, 22));

            // Extra items go in after the built-in clipboard and fill items and before the
            // structure items.
            grid.AugmentContextMenu?.Invoke(b, grid);

            // Row/column structure manipulation (Insert/Delete) — only when enabled in the grid config.
            if (grid.Model.Config.ContextMenuRowColumnManipulation)
            {
            b.AddSeparator();
            // cur.Row is a view row, so it is mapped to a model row before inserting. Below uses
            // the model index plus one, which under sorting may not be the next row on screen.
            b.Add("Insert row above", () => model.InsertRow(model.ViewToModelRow(cur.Row)), key: "InsertRowAbove", icon: "\uE710");
            b.Add("Insert row below", () => model.InsertRow(model.ViewToModelRow(cur.Row) + 1), key: "InsertRowBelow", icon: "\uE710");
            // Columns take cur.Column directly, with no view-to-model mapping as rows get.
            b.Add("Insert column left", () => model.InsertColumn(cur.Column), key: "InsertColumnLeft", icon: "\uE710");
            b.Add("Insert column right", () => model.InsertColumn(cur.Column + 1), key: "InsertColumnRight", icon: "\uE710");
            b.AddSeparator();
            // The delete items share the red icon color so the destructive actions stand out.
            b.Add("Delete row", () => model.DeleteRow(model.ViewToModelRow(cur.Row)), key: "DeleteRow", icon: "\uE74D", iconColor: UiColor.FromRgb(239, 68, 68));
            b.Add("Delete column", () => model.DeleteColumn(cur.Column), key: "DeleteColumn", icon: "\uE74D", iconColor: UiColor.FromRgb(239, 68, 68));
            }
        });
    }
}
