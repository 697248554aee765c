namespace Fast;

/// The options a find applies when matching text: whether letter case must
/// agree, and whether a match must stand as a whole word.
public readonly record struct FindMatchOptions(bool MatchCase, bool WholeWord);
