namespace Fast.Grid;

public sealed partial class GridLayoutEngine
{
    /// <summary>
    /// Builds the column offsets. A fixed column takes its width; relative columns share the
    /// viewport width left over by the fixed ones by weight, each at least its own width (the
    /// floor set with the relative width). The cache is kept while the column count is the same
    /// and, when relative columns exist, the viewport width too.
    /// </summary>
    private void EnsureColumns()
    {
        int count = _model.ColumnCount;
        if (_colOffsets is { } cached && cached.Length == count + 1)
        {
            if (_cachedFitViewportWidthLogical == _fitViewportWidthLogical)
                return;
            if (!HasRelativeColumns())
            {
                _cachedFitViewportWidthLogical = _fitViewportWidthLogical;
                return;
            }
        }

        var widths = new double[count];
        double fixedTotal = 0, weightTotal = 0;
        for (int c = 0; c < count; c++)
        {
            var column = _model.GetColumn(c);
            widths[c] = Math.Max(MinExtent, column?.Width ?? MinExtent);
            if (column?.RelativeWidth is > 0 and double weight)
                weightTotal += weight;
            else
                fixedTotal += widths[c];
        }

        if (weightTotal > 0)
        {
            // Example: a 600 wide viewport with one 100 fixed column leaves 500; weights 1 and 4
            // give 100 and 400, raised to each column's floor where that is larger.
            double free = Math.Max(0, _fitViewportWidthLogical - fixedTotal);
            for (int c = 0; c < count; c++)
                if (_model.GetColumn(c)?.RelativeWidth is > 0 and double weight)
                    widths[c] = Math.Max(widths[c], free * weight / weightTotal);
        }

        var offsets = new double[count + 1];
        for (int c = 0; c < count; c++)
            offsets[c + 1] = offsets[c] + widths[c];
        _colOffsets = offsets;
        _cachedFitViewportWidthLogical = _fitViewportWidthLogical;
    }
}
