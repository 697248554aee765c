using SkiaSharp;

namespace Fast.Chart.Charts;

internal static partial class PointLabelLayout
{
    private sealed partial class Solver
    {
        /// <summary>True when the box lies wholly inside the plot.</summary>
        private bool InsidePlot(SKRect box)
            => box.Left >= _plot.Left && box.Right <= _plot.Right && box.Top >= _plot.Top && box.Bottom <= _plot.Bottom;
    }
}
