/*
 * Gathers the distinct colors a grid uses. It always adds the palette's twelve named grid colors,
 * then any set background and foreground from column styles, column header styles, and row, cell,
 * column-header-cell and row-header-cell styles. Each FastColor is turned into a media color and
 * de-duplicated on its exact ARGB value. The result is ordered by alpha, red, green and blue, so
 * the same model gives the same order every time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Fast.ColorPicker;
using Fast.Model;
using Fast.Wpf;

namespace Fast.Grid.ColorPicker;

/// <summary>
/// Collects the distinct colors used by a <see cref="GridModel"/>: the palette's
/// grid colors plus explicit <see cref="FastColor"/> backgrounds and foregrounds
/// of column, row, cell and header styles.
/// </summary>
public static class FastColorCollector
{
    public static IReadOnlyList<Color> Collect(GridModel model, ThemePalette palette)
    {
        // Keyed by the packed ARGB value, so equal colors from different sources collapse into one
        // entry. TryAdd keeps the first one seen.
        var seen = new Dictionary<int, Color>();

        void Add(FastColor fc)
        {
            var mc = ColorFormatting.ToMediaColor(fc);
            // One byte per channel, so for example A=255, R=16, G=32, B=48 packs to 0xFF102030.
            // The value goes negative when A is 128 or more but stays unique for each color.
            var key = (mc.A << 24) | (mc.R << 16) | (mc.G << 8) | mc.B;
            seen.TryAdd(key, mc);
        }

        foreach (var key in new[]
                 {
                     "Background", "Foreground", "BorderColor", "SelectionColor",
                     "HeaderBackground", "HeaderForeground", "CurrentCellColor",
                     "EditBorderColor", "CheckBoxBorderColor", "GridBackground",
                     "AlternateRowBackground", "FindRowBackground"
                 })
        {
            // These twelve palette colors are added even when no style in the model uses them.
            Add(palette.GridColorOf(key));
        }

        foreach (var col in model.Columns)
        {
            // The property patterns skip styles that are null and colors that are not set.
            if (col.Style?.Background is { } bg) Add(bg);
            if (col.Style?.Foreground is { } fg) Add(fg);
            if (col.HeaderStyle?.Background is { } hbg) Add(hbg);
            if (col.HeaderStyle?.Foreground is { } hfg) Add(hfg);
        }

        foreach (var kv in model.Rows)
        {
            if (kv.Value.Style?.Background is { } bg) Add(bg);
            if (kv.Value.Style?.Foreground is { } fg) Add(fg);
        }

        foreach (var kv in model.Cells)
        {
            if (kv.Value.Style?.Background is { } bg) Add(bg);
            if (kv.Value.Style?.Foreground is { } fg) Add(fg);
        }

        foreach (var kv in model.ColumnHeaderCells)
        {
            if (kv.Value.Style?.Background is { } bg) Add(bg);
            if (kv.Value.Style?.Foreground is { } fg) Add(fg);
        }

        foreach (var kv in model.RowHeaderCells)
        {
            if (kv.Value.Style?.Background is { } bg) Add(bg);
            if (kv.Value.Style?.Foreground is { } fg) Add(fg);
        }

        // Sort for stability: alpha, then R, G, B
        return seen.Values
            .OrderBy(c => c.A).ThenBy(c => c.R).ThenBy(c => c.G).ThenBy(c => c.B)
            .ToList();
    }
}
