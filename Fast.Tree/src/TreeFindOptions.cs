namespace Fast.Tree;

/// <summary>
/// 在树中查找节点的选项。
/// </summary>
/// <param name="MatchCase">Gets a value indicating whether to match the case of the search string.<br/>
/// 获取一个值, 指定是否匹配搜索字符串的大小写。</param>
/// <param name="WholeWord">Matches only whole words.<br/>
/// 仅匹配整个单词。</param>
public readonly record struct TreeFindOptions(bool MatchCase, bool WholeWord);
