/*
 * Extension methods that return the same tree so setup calls can chain. From hands the roots to
 * the model, and both Col overloads add a column.
 */
using System.Collections.Generic;
using System.Windows;

namespace Fast.Tree;

public static class TreeFluent {
	public static TreeControl From(this TreeControl tree, IEnumerable<TreeNode> roots) {
		tree.Model.SetRoots(roots);
		return tree;
	}

	/// <summary>
	/// A missing shortTitle is taken from Caption.Complete(title), and a missing tooltip becomes
	/// the title itself.
	/// </summary>
	public static TreeControl Col(this TreeControl tree, string title,
		System.Func<TreeNode, string?> value,
		double width = 120, TextAlignment alignment = TextAlignment.Left,
		string? shortTitle = null, string? tooltip = null) =>
		tree.AddColumn(title, value, width, alignment,
			shortTitle ?? Caption.Complete(title).ShortTitle, tooltip ?? title);

	/// <summary>
	/// The caption's parts are passed through as they are, with no defaults filled in.
	/// </summary>
	public static TreeControl Col(this TreeControl tree, Caption caption,
		System.Func<TreeNode, string?> value,
		double width = 120, TextAlignment alignment = TextAlignment.Left) =>
		tree.AddColumn(caption.Title, value, width, alignment,
			caption.ShortTitle, caption.Tooltip);
}
