namespace Fast.Chart.Core;

/// <summary>A data-space rectangle: the full extent of a chart's data or a view of it.</summary>
public readonly record struct ChartRange(double XMin, double XMax, double YMin, double YMax);

/// <summary>
/// The visible data window of one chart. An axis the user has not zoomed follows the full range
/// (<see cref="FullRangeProvider"/>), which is read again on every <see cref="EnsureView"/>, so new
/// data shows without a reset. Pointer drags change it silently and notify once on release.
/// </summary>
public sealed class ChartViewport
{
    ChartViewAxes _zoomed;
    ChartViewAxes _silent;

    public event Action? Changed;

    public Func<ChartRange>? FullRangeProvider { get; set; }

    public double XMin { get; private set; }
    public double XMax { get; private set; } = 1;
    public double YMin { get; private set; }
    public double YMax { get; private set; } = 1;

    /// <summary>True while either axis shows a window the user or the host set.</summary>
    public bool IsZoomed => _zoomed != ChartViewAxes.None;

    /// <summary>True when <see cref="SetXSilent"/> or <see cref="SetYSilent"/> moved the view since the last notification.</summary>
    public bool HasSilentChanges => _silent != ChartViewAxes.None;

    /// <summary>The axes whose range the last notification changed.</summary>
    public ChartViewAxes LastChangedAxes { get; private set; }

    /// <summary>Resolves every axis that is not zoomed from the full range.</summary>
    public void EnsureView()
    {
        if (_zoomed == ChartViewAxes.Both || FullRangeProvider is not { } provider) return;
        var full = provider();
        if (!_zoomed.HasFlag(ChartViewAxes.X)) { XMin = full.XMin; XMax = full.XMax; }
        if (!_zoomed.HasFlag(ChartViewAxes.Y)) { YMin = full.YMin; YMax = full.YMax; }
    }

    public void Set(double x0, double x1, double y0, double y1)
    {
        var changed = ChartViewAxes.None;
        if (x0 != XMin || x1 != XMax) changed |= ChartViewAxes.X;
        if (y0 != YMin || y1 != YMax) changed |= ChartViewAxes.Y;
        (XMin, XMax, YMin, YMax) = (x0, x1, y0, y1);
        _zoomed = ChartViewAxes.Both;
        Notify(changed);
    }

    public void Reset() => Reset(ChartViewAxes.Both);

    /// <summary>Returns the given axes to the full range.</summary>
    public void Reset(ChartViewAxes axes)
    {
        _zoomed &= ~axes;
        EnsureView();
        Notify(axes);
    }

    /// <summary>Starts a drag: silent changes are counted from here.</summary>
    public void BeginPointerGesture() => _silent = ChartViewAxes.None;

    public void SetXSilent(double x0, double x1)
    {
        (XMin, XMax) = (x0, x1);
        _zoomed |= ChartViewAxes.X;
        _silent |= ChartViewAxes.X;
    }

    public void SetYSilent(double y0, double y1)
    {
        (YMin, YMax) = (y0, y1);
        _zoomed |= ChartViewAxes.Y;
        _silent |= ChartViewAxes.Y;
    }

    /// <summary>Raises <see cref="Changed"/> for the silent changes made since the gesture began.</summary>
    public void NotifyChanged() => Notify(_silent);

    void Notify(ChartViewAxes axes)
    {
        _silent = ChartViewAxes.None;
        LastChangedAxes = axes;
        Changed?.Invoke();
    }
}
