namespace Fast.Grid {
	/// <param name="MatchCase">Whether the search is case sensitive.</param>
	/// <param name="WholeWord">Whether the search matches whole words only.</param>
	public readonly record struct GridFindOptions(bool MatchCase, bool WholeWord);
}
