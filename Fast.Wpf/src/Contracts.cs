using System.Windows;
using System.Windows.Media;

namespace Fast.Wpf;

/// <summary>The search state a <see cref="FindDialog"/> reads and the find it forwards.</summary>
public interface IFindDialogSession
{
    /// <summary>The element searched; the dialog centres on its window and closes with it.</summary>
    FrameworkElement Owner { get; }

    ILanguageProvider? Language { get; }

    ThemePalette Palette { get; }

    /// <summary>Index of the current match, negative when none is selected.</summary>
    int MatchIndex { get; }

    int MatchCount { get; }

    bool MatchCase { get; }

    bool WholeWord { get; }

    string? SuggestQuery();

    IReadOnlyList<string> LoadHistory();

    void ApplyFind(string query, bool matchCase, bool wholeWord, bool next, bool reverse);
}

/// <summary>Marks a control that hosts in-place editors (the grid).</summary>
public interface IEditingSurface
{
}

/// <summary>A check that a host can recolour without a palette.</summary>
public interface IThemeableCheck
{
    void ApplyTheme(Brush foreground, Brush checkBorder);
}

/// <summary>A list item with its own caption and identity colour (swatch, halo or background).</summary>
public interface IColoredListItem
{
    string DisplayText { get; }

    FastColor? Background { get; }
}
