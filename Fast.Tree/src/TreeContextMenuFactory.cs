/*
 * Builds the tree's popup menu with fixed commands for selection, find, collapse, expand and
 * explore. Each command is queued on the dispatcher instead of run inline. Enabled-state lambdas
 * read the tree's current node at the time they are evaluated. Afterwards, tree.AugmentContextMenu
 * can add more entries to the same builder.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Fast.Wpf;

namespace Fast.Tree;

public static class TreeContextMenuFactory {
	/// <summary>
	/// BeginInvoke returns at once, so the action runs only after the current click handling
	/// finishes and the dispatcher is idle.
	/// </summary>
	private static void AfterMenu(TreeControl tree, Action action) =>
		tree.Dispatcher.BeginInvoke(action, DispatcherPriority.ApplicationIdle);

	public static PopupMenu Build(TreeControl tree) => PopupMenu.Build(b => {
		// Enabled only when the model has at least one visible row.
		b.Add("Select all", () => AfterMenu(tree, () => tree.Selection.SelectAll()),
			id: "SelectAll", icon: "\uE8B3", keyGesture: "Ctrl+A",
			iconColor: Color.FromRgb(139, 92, 246),
			isEnabled: () => tree.Model.VisibleRowCount > 0);
		b.Add("Find", () => AfterMenu(tree, tree.ShowFind),
			id: "Find", icon: "\uE721", keyGesture: "Ctrl+F",
			iconColor: Color.FromRgb(230, 184, 0));

		b.AddSeparator();
		// A null current node, or one with no children, leaves this disabled.
		b.Add("Collapse sub", () => AfterMenu(tree, tree.CollapseSubFolders),
			id: "Tree.CollapseSubFolders", icon: "\uE70E", keyGesture: "C",
			isEnabled: () => tree.CurrentNode?.Children is { Count: > 0 });
		b.Add("Collapse current", () => AfterMenu(tree, tree.CollapseCurrent),
			id: "Tree.CollapseCurrentFolder", icon: "\uE70E", keyGesture: "C, C",
			isEnabled: () => tree.CurrentNode?.IsExpanded == true);
		// The async call's result is discarded by the wrapping lambda.
		b.Add("Expand", () => AfterMenu(tree, () => tree.ExpandCurrentAsync()),
			id: "Tree.Expand", icon: "\uE70D", keyGesture: "E",
			isEnabled: () => tree.CurrentNode?.ShowsExpandGlyph == true);
		b.Add("Expand children", () => AfterMenu(tree, () => tree.ExpandSubFoldersAsync()),
			id: "Tree.ExpandSubFolders", icon: "\uE70D", keyGesture: "E, E",
			isEnabled: () => tree.CurrentNode?.ShowsExpandGlyph == true);
		b.Add("Explorer", () => AfterMenu(tree, tree.ExploreCurrent),
			id: "Tree.Explore", icon: "\uE8DA", keyGesture: "X",
			iconColor: Color.FromRgb(14, 165, 233),
			isEnabled: () => tree.IsExploreEnabled(tree.CurrentNode));

		// Runs after the built-in items, so extra entries come last. A null delegate adds nothing.
		tree.AugmentContextMenu?.Invoke(b, tree);
	});
}
