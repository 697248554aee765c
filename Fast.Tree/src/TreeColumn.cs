/*
 * Describes one tree column: its captions, width, alignment, and a function that turns a node into
 * cell text, which yields null unless replaced.
 */
using System;
using System.Windows;

namespace Fast.Tree;

public sealed class TreeColumn {
	public string Title { get; init; } = "";
	public string? ShortTitle { get; init; }
	public string? Tooltip { get; init; }
	public double Width { get; set; } = 120;
	public Func<TreeNode, string?> Value { get; init; } = _ => null;
	public TextAlignment Alignment { get; set; } = TextAlignment.Left;

	/// <summary>
	/// Uses ShortTitle when Caption.NonBlank returns it, and otherwise falls back to Title.
	/// </summary>
	public string Header =>
		Caption.NonBlank(ShortTitle) ?? Title;

	/// <summary>
	/// Each read builds a new Caption; init copies all three parts from the given value.
	/// </summary>
	public Caption Caption {
		get => new(Title, ShortTitle, Tooltip);
		init { Title = value.Title; ShortTitle = value.ShortTitle; Tooltip = value.Tooltip; }
	}
}
