/*
 * A find dialog for GridControl built on the shared FindDialog. A private adapter forwards the
 * dialog's state queries and find requests to the grid's find members.
 */
using System.Collections.Generic;
using System.Windows;

namespace Fast.Grid;
using Fast.Wpf;

// The find tool window for a GridControl; mechanics and chrome live in Fast.Wpf.FindDialog.
public sealed class GridFindDialog : FindDialog {
    public GridFindDialog(GridControl grid) : base(new Session(grid)) {
    }

    /// <summary>
    /// Snapshots the dialog's two checkboxes into a new options value on each read.
    /// </summary>
    internal GridFindOptions CurrentOptions => new(MatchCaseChecked, WholeWordChecked);

    // Adapts the grid's public find API to the dialog contract.
    private sealed class Session : IFindDialogSession {
        private readonly GridControl _grid;

        public Session(GridControl grid) => _grid = grid;

        public FrameworkElement Owner => _grid;

        public ILanguageProvider? Language => _grid.FindLanguage;

        public ThemePalette Palette => _grid.Palette;

        public int MatchIndex => _grid.FindMatchIndex;

        public int MatchCount => _grid.FindMatchCount;

        public bool MatchCase => _grid.FindOptions.MatchCase;

        public bool WholeWord => _grid.FindOptions.WholeWord;

        public string? SuggestQuery() => _grid.SuggestFindQuery();

        public IReadOnlyList<string> LoadHistory() => _grid.LoadFindHistory();

        /// <summary>
        /// Rebuilds GridFindOptions from the dialog's flags, so the grid's own FindOptions is not
        /// read here.
        /// </summary>
        public void ApplyFind(string query, bool matchCase, bool wholeWord, bool next, bool reverse)
            => _grid.ApplyFind(query, new GridFindOptions(matchCase, wholeWord), next, reverse);
    }
}
