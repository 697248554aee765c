using SkiaSharp;

namespace Fast.Chart.Core;

/// <summary>
/// What a host view (<see cref="ChartControl"/>) needs from a chart: drawing, the repaint
/// signal, the pointer API and the cursor hint.
/// </summary>
public interface IChart
{
    event Action? NeedsRepaint;

    ChartCursor CursorHint { get; }

    void Draw(SKCanvas canvas, SKRect bounds);

    void OnPointerDown(SKPoint p, ChartPointerButton button, bool ctrl);

    void OnPointerMove(SKPoint p, bool ctrl = false);

    void OnPointerUp(SKPoint p, ChartPointerButton button);

    void OnPointerDoubleClick(SKPoint p, ChartPointerButton button);

    void OnMouseWheel(SKPoint p, int delta, bool ctrl = false, bool shift = false);

    void OnMouseLeave();
}

/// <summary>Geometry, theme and mapping the renderers read from the chart being drawn.</summary>
internal interface IChartRenderContext
{
    SKRect PlotRect { get; }
    SKRect XAxisStrip { get; }
    SKRect YAxisStrip { get; }
    ChartTheme Theme { get; }
    ChartLocalization Localization { get; }
    double ViewXMin { get; }
    double ViewXMax { get; }
    double ViewYMin { get; }
    double ViewYMax { get; }
    float XToPx(double x);
    float YToPx(double y);
}

/// <summary>What <see cref="Interaction.ChartInteraction"/> drives on its chart.</summary>
internal interface IInteractiveChart
{
    SKRect PlotRect { get; }
    SKRect XAxisStrip { get; }
    SKRect YAxisStrip { get; }
    bool AnchorZoomYAtViewMin { get; }
    ChartViewport Viewport { get; }
    void PlotLeftDown(SKPoint p, bool ctrl);
    void PlotLeftMove(SKPoint p);
    void PlotLeftUp(SKPoint p);
    void PlotLeftDoubleClick(SKPoint p);
    ChartCursor PlotCursor(SKPoint p);
    void RequestRepaint();
    double PxToX(float px);
    double PxToY(float py);
}

/// <summary>Cursor the host should show; mapped to a WPF cursor by <see cref="ChartCursors"/>.</summary>
public enum ChartCursor
{
    Default,
    Cross,
    SizeWE,
    SizeNS,
    Hand,
    DownArrow,
}

/// <summary>How much chrome a chart draws around its plot.</summary>
public enum ChartSurfaceMode
{
    /// <summary>Title, axes with ticks and titles, frame, legend.</summary>
    Full,
    /// <summary>Mini axes for a cell in a batch mosaic.</summary>
    CompactCell,
    /// <summary>The plot fills the bounds; no axes.</summary>
    Bare,
}

public enum ChartPointerButton
{
    Left,
    Right,
}

[Flags]
public enum ChartViewAxes
{
    None = 0,
    X = 1,
    Y = 2,
    Both = X | Y,
}
