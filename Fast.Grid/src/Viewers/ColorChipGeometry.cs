using System;
using System.Windows;

namespace Fast.Grid.Viewers;

/// <summary>Computes a centered square chip inside a cell, inset by a zoom-scaled margin.</summary>
internal static class ColorChipGeometry
{
    public static bool TryCenteredSquare(Rect bounds, double zoom, double minSize, out Rect chip)
    {
        // Inset is 4 px per zoom unit, never below 3: zoom 0.5 gives 3, zoom 2 gives 8.
        var inset = Math.Max(3, 4 * zoom);
        var side = Math.Min(bounds.Width, bounds.Height) - inset * 2;
        // Cells too small for minSize after insetting get no chip.
        if (side < minSize)
        {
            chip = default;
            return false;
        }
        chip = new Rect(bounds.X + (bounds.Width - side) / 2, bounds.Y + (bounds.Height - side) / 2, side, side);
        return true;
    }
}
