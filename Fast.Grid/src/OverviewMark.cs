namespace Fast.Grid {
	/// <param name="ModelRow">The model (original, unfiltered) row index of the match.</param>
	/// <param name="Color">The mark color.</param>
	public readonly record struct OverviewMark(int ModelRow, FastColor Color);
}
