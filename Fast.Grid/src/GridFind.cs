/*
 * Find helpers for the grid, most of them thin wrappers over the shared FindText logic with this
 * grid's history limit and settings key. Scan walks the rows in view order and records at most one
 * hit per row, in the preferred column when it matches. IndexAfter and IndexBefore then step
 * through those hits with wrap-around. Callers keep the returned list and a current index between
 * calls.
 */
using System;
using System.Collections.Generic;
using Fast.Model;

namespace Fast.Grid;
public static class GridFind {
    public static readonly TimeSpan ShadeDuration = TimeSpan.FromSeconds(5);
    public const int HistoryLimit = 10;

    public static bool ShouldOpenDialog(string query) => FindText.ShouldOpenDialog(query);

    public static bool ShouldFindNext(bool hasPreviousMatch) => FindText.ShouldFindNext(hasPreviousMatch);

    /// <summary>
    /// Only the first hit of each run of same-row hits counts, so each row is one stop. With hits
    /// (0,1),(2,0),(5,2) and from (2,0), row 0 is skipped, (2,0) equals from, and index 2 is
    /// returned. From (5,2) nothing follows, so it wraps to index 0. A different column on the same
    /// row also counts as next.
    /// </summary>
    public static int IndexAfter(IReadOnlyList<CellRef> hits, CellRef from) {
        if (hits.Count == 0)
            return -1;
        int wrapped = -1;
        for (int i = 0; i < hits.Count; i++) {
            if (!IsFirstHitOnRow(hits, i))
                continue;
            if (wrapped < 0)
                wrapped = i;
            CellRef hit = hits[i];
            if (hit.Row == from.Row ? hit.Column != from.Column : hit.Row > from.Row)
                return i;
        }

        return wrapped;
    }

    public static int IndexBefore(IReadOnlyList<CellRef> hits, CellRef from) {
        if (hits.Count == 0)
            return -1;
        int wrapped = -1, last = -1;
        for (int i = 0; i < hits.Count; i++) {
            if (!IsFirstHitOnRow(hits, i))
                continue;
            last = i;
            CellRef hit = hits[i];
            // Keeps overwriting, so it ends on the last row-start hit before from. If none exists,
            // it falls back to the last row-start hit overall, which is the wrap-around.
            if (hit.Row < from.Row || hit.Row == from.Row && hit.Column != from.Column)
                wrapped = i;
        }

        return wrapped < 0 ? last : wrapped;
    }

    /// <summary>
    /// Compares only with the previous entry, so same-row hits must be adjacent for this to work.
    /// </summary>
    private static bool IsFirstHitOnRow(IReadOnlyList<CellRef> hits, int index)
        => index >= 0 && index < hits.Count && (index == 0 || hits[index].Row != hits[index - 1].Row);

    // The preferred column when it matches, else the first matching column across the row, else none.
    public static int? PreferredHitColumn(int columnCount, int preferredColumn, Func<int, bool> columnMatches) {
        if (columnCount <= 0 || columnMatches is null)
            return null;
        // The uint cast also rejects a negative preferredColumn. With 4 columns, preferred 2, and
        // matches only in column 0, the loop below returns 0.
        if ((uint)preferredColumn < columnCount && columnMatches(preferredColumn))
            return preferredColumn;
        for (int c = 0; c < columnCount; c++)
            if (c != preferredColumn && columnMatches(c))
                return c;
        return null;
    }

    public static bool TextMatches(string? text, string query, GridFindOptions options)
        => FindText.Matches(text, query, new FindMatchOptions(options.MatchCase, options.WholeWord));

    public static bool IsWordChar(char c) => FindText.IsWordChar(c);

    public static List<string> Remember(IReadOnlyList<string>? existing, string query)
        => FindText.Remember(existing, query, HistoryLimit);

    public static List<string> LoadHistory(IAppSettings settings)
        => FindText.LoadHistory(settings, "Fast.Grid.FindHistory", HistoryLimit);

    public static void SaveHistory(IAppSettings settings, IReadOnlyList<string>? history)
        => FindText.SaveHistory(settings, "Fast.Grid.FindHistory", history);

    /// <summary>
    /// A blank or whitespace-only query returns an empty list. Cells are tested on their formatted
    /// display text, not their raw value, and cells with a null value never match. Hits hold view
    /// rows, while cell lookups use the mapped model row.
    /// </summary>
    public static List<CellRef> Scan(GridControl grid, string query, GridFindOptions options, int preferredColumn = 0) {
        var matches = new List<CellRef>();
        if (string.IsNullOrWhiteSpace(query))
            return matches;

        GridModel model = grid.Model;
        int rowCount = model.RowCount;
        int columnCount = model.ColumnCount;
        for (int viewRow = 0; viewRow < rowCount; viewRow++) {
            int modelRow = model.ViewToModelRow(viewRow);
            int? column = PreferredHitColumn(columnCount, preferredColumn,
                c => model.Look(modelRow, c) is var look && look.Value is not null
                     && TextMatches(grid.CreateRenderContext(modelRow, c, look, viewRow).FormatValue(), query, options));
            if (column is int hitColumn)
                matches.Add(new CellRef(viewRow, hitColumn));
        }

        return matches;
    }

    // The match-count status line; empty when there is nothing to count.
    public static string FormatStatus(ILanguageProvider? language, int index, int count)
        => FindText.FormatStatus(language, index, count);
}
