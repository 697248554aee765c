using System.Diagnostics;

namespace Fast.Wpf;

/// <summary>
/// Decides whether a stream of layout-size samples describes a genuine
/// negotiation (an external app resizing the window) or a feedback loop. A
/// loop is never visually obvious before it becomes part of the product: the
/// window creeps, the content scales with it, and yet the interface still looks
/// plausible. What is observable is the <em>shape</em> of the samples, and that
/// shape separates the two cases cleanly.
///
/// A negotiation delivers samples that are at least
/// <see cref="MeaningfulChangeDip"/> — the smallest change a window can
/// usefully make. A loop re-measures under the very constraint it just
/// produced, so its samples differ only by the rounding a transform multiply
/// introduces.
///
/// Once a burst stops being <em>distinct</em> sizes but keeps revisiting the
/// <em>same</em> small set of sizes, the guard suspends and every later layout
/// is ignored until the size genuinely leaves the band the burst visited.
/// </summary>
public sealed class LayoutUpdateGuard
{
    /// <summary>
    /// The smallest change a window can usefully make in one step, in device
    /// independent pixels. Anything smaller is indistinguishable from the loop
    /// and ignored.
    /// </summary>
    public const double MeaningfulChangeDip = 1.0;

    /// <summary>
    /// Samples, all at one size, after which the burst is declared a settled
    /// oscillation hardened at that size. Generous, because a genuine resize
    /// delivers a flurry of identically sized passes between two different
    /// sizes, and must not be mistaken for one.
    /// </summary>
    public const int SameSizeBurstLimit = 24;

    /// <summary>
    /// Direction flips, each inside <see cref="ReversalGap"/> of the last, after
    /// which the burst is declared a settled oscillation. A ping-pong between
    /// exactly two sizes flips on every step with neither repeat count growing,
    /// so it is caught here rather than by <see cref="SameSizeBurstLimit"/>.
    /// </summary>
    public const int ReversalBurstLimit = 8;

    private readonly Func<long>? _clock;

    private bool _hasSample;
    private bool _hasStep;
    private double _anchorW, _anchorH;
    private double _width, _height;
    private double _minW, _minH, _maxW, _maxH;
    private double _stepW, _stepH;
    private int _sameSizeCount;
    private int _reversals;
    private long _burstStart;
    private long _lastStepStamp;

    /// <summary>A guard on the real monotonic clock.</summary>
    public LayoutUpdateGuard() : this(clock: null) { }

    /// <summary>A guard on the supplied clock, for tests.</summary>
    internal LayoutUpdateGuard(Func<long>? clock) => _clock = clock;

    /// <summary>
    /// <c>true</c> once a burst has settled and later samples inside its band are
    /// being ignored. Cleared when a size leaves the band or on <see cref="Reset"/>.
    /// </summary>
    public bool IsSuspended { get; private set; }

    /// <summary>
    /// Start the burst detector again from a genuine resize plateau. This also
    /// clears <see cref="IsSuspended"/>; the next sample starts a fresh burst.
    /// </summary>
    internal void Reset()
    {
        // Clearing only the flags is enough: the next Observe finds no sample and SetAnchor
        // re-seeds anchor, band, count and burst start.
        _hasSample = false;
        _hasStep = false;
        IsSuspended = false;
        _sameSizeCount = 0;
        _reversals = 0;
        _stepW = 0;
        _stepH = 0;
    }

    /// <summary>
    /// Bind a suspended oscillation to a size that was already negotiated during
    /// the burst. This is stronger than the ordinary, intentionally generous
    /// suspension band: the band collapses to exactly this size.
    /// </summary>
    internal void TightenTo(double width, double height)
    {
        // Only a suspended guard has a band worth narrowing; tightening a live burst would fake an
        // anchor mid-negotiation.
        if (!IsSuspended)
            return;

        width = Sanitize(width);
        height = Sanitize(height);
        // Anchor, current size and both band edges collapse together, so any sample at least
        // MeaningfulChangeDip off this size leaves the band.
        _anchorW = _width = _minW = _maxW = width;
        _anchorH = _height = _minH = _maxH = height;
    }

    /// <summary>
    /// Vertical slack, in device independent pixels, added to a suspended band
    /// for one title-bar row.
    /// </summary>
    internal const double ChromeRowSlackDip = 72.0;

    /// <summary>
    /// Widens only the vertical band, by 72 DIP each way, so a title-bar row appearing or vanishing
    /// does not read as an external resize. Calling it twice widens it twice.
    /// </summary>
    internal void IncludeChromeRowSlack()
    {
        // Outside suspension the band is rebuilt on the next anchor, so widening it would be lost
        // or would skew burst tracking.
        if (!IsSuspended) return;
        _minH -= ChromeRowSlackDip;
        _maxH += ChromeRowSlackDip;
    }

    /// <summary>
    /// Feed one layout pass. Returns <c>true</c> if the caller should run its layout,
    /// <c>false</c> if this is the loop talking to itself. Always call this before
    /// any work the pass would drive, or the loop keeps running.
    ///
    /// <para>While suspended this keeps ignoring every size inside the band the
    /// burst visited, until one outside it arrives, which is what an external
    /// resize looks like from inside a loop.</para>
    /// </summary>
    public bool Observe(double width, double height)
    {
        width = Sanitize(width);
        height = Sanitize(height);
        // The timestamp is taken once per pass so every comparison below uses the same instant.
        var now = _clock?.Invoke() ?? Stopwatch.GetTimestamp();

        // The very first sample can only anchor; there is nothing yet to compare it with.
        if (!_hasSample)
        {
            _hasSample = true;
            SetAnchor(width, height, now);
            return true;
        }

        if (IsSuspended)
        {
            // The band edges are inclusive at exactly MeaningfulChangeDip: with a band of 100..120
            // wide, 99 or 121 leave it and 99.5 stays inside.
            if (OutsideBand(width, height))
            {
                // A size the burst never visited is the other constraint talking,
                // or a constraint turning round again. Either way the negotiation
                // is genuine, so it gets a fresh burst of its own.
                IsSuspended = false;
                SetAnchor(width, height, now);
                return true;
            }

            // Inside the band: ignore without consulting the clock at all, so a
            // quiet gap of BurstWindow alone cannot let the loop start a burst.
            return false;
        }

        // Elapsed is measured from the burst start, not the last sample, so a steady stream of
        // sub-threshold passes still gets a fresh burst every 500 ms unless it suspends first.
        if (Elapsed(now) > BurstWindow)
        {
            // Time, not the step itself, restarts the burst: a slow resize whose
            // steps each exceed the meaningful-change threshold is a plateau the
            // caller must be able to settle on.
            SetAnchor(width, height, now);
            return true;
        }

        // Distance is taken from the anchor, not from the previous sample, so slow sub-DIP drift
        // still counts as the same size until it totals one DIP.
        var dw = width - _anchorW;
        var dh = height - _anchorH;

        if (Math.Abs(dw) < MeaningfulChangeDip && Math.Abs(dh) < MeaningfulChangeDip)
        {
            // A near-repeat still widens the band, so later suspension ignores every size the loop
            // actually touched.
            IncludeBand(width, height);
            _width = width;
            _height = height;
            _sameSizeCount++;
            // With the anchor count starting at 1, the 23rd near-repeat after anchoring reaches 24
            // and suspends.
            if (_sameSizeCount >= SameSizeBurstLimit)
            {
                IsSuspended = true;
                return false;
            }
            return true;
        }

        // The step is measured from the last laid-out size rather than the anchor, so the dot
        // product compares consecutive moves.
        var sw = width - _width;
        var sh = height - _height;

        // A direction flip against the last step, quickly enough to be the loop
        // rather than a human dragging. A resize never reverses that quickly;
        // an equilibrium search does on nearly every step.
        var flipped = _hasStep
            && Dot(_stepW, _stepH, sw, sh) < 0
            && ElapsedSince(_lastStepStamp, now) <= ReversalGap;

        _stepW = sw;
        _stepH = sh;
        _hasStep = true;
        _lastStepStamp = now;
        _width = width;
        _height = height;

        if (flipped)
        {
            // On a flip the anchor moves to the new size, so the next bounce back is again a full
            // step and not a near-repeat.
            IncludeBand(width, height);
            _anchorW = width;
            _anchorH = height;
            // The destination of this step counts, so the size the loop just
            // laid out is already on its way to being seen as repeated.
            _sameSizeCount = 1;
            // Only flips within ReversalGap count; SetAnchor is the only place this counter
            // resets, so a slow step in between ends the count.
            _reversals++;
            if (_reversals >= ReversalBurstLimit)
            {
                IsSuspended = true;
                return false;
            }
            return true;
        }

        // SetAnchor wipes the step state, so it is saved first and restored to let the next pass
        // detect a reversal against this step.
        var keptW = _stepW;
        var keptH = _stepH;
        var keptStamp = _lastStepStamp;

        // The old burst start is passed on purpose, so a forward step does not extend the burst
        // window and time-based restarts keep their cadence.
        SetAnchor(width, height, _burstStart);

        // SetAnchor cleared the step state; the step that led here still stands.
        _stepW = keptW;
        _stepH = keptH;
        _hasStep = true;
        _lastStepStamp = keptStamp;
        return true;
    }

    private void SetAnchor(double width, double height, long now)
    {
        // Every field that describes a burst starts from this one sample, making the band a single
        // point.
        _anchorW = _width = _minW = _maxW = width;
        _anchorH = _height = _minH = _maxH = height;
        _burstStart = now;
        // The anchoring sample itself counts as the first same-size sample.
        _sameSizeCount = 1;
        _reversals = 0;
        _hasStep = false;
        _stepW = 0;
        _stepH = 0;
    }

    private void IncludeBand(double width, double height)
    {
        if (width < _minW) _minW = width;
        if (width > _maxW) _maxW = width;
        if (height < _minH) _minH = height;
        if (height > _maxH) _maxH = height;
    }

    private bool OutsideBand(double width, double height)
        => width <= _minW - MeaningfulChangeDip
        || width >= _maxW + MeaningfulChangeDip
        || height <= _minH - MeaningfulChangeDip
        || height >= _maxH + MeaningfulChangeDip;

    /// <summary>How long a burst lasts before the next sample starts a new one.</summary>
    public static readonly TimeSpan BurstWindow = TimeSpan.FromMilliseconds(500);

    /// <summary>How soon a direction flip must follow the last step to be a loop.</summary>
    public static readonly TimeSpan ReversalGap = TimeSpan.FromMilliseconds(50);

    private TimeSpan Elapsed(long now) => ElapsedSince(_burstStart, now);
    private static TimeSpan ElapsedSince(long start, long now) => Stopwatch.GetElapsedTime(start, now);

    private static double Dot(double ax, double ay, double bx, double by) => ax * bx + ay * by;

    /// <summary>
    /// NaN and negative infinity become 0, positive infinity becomes MaxValue, so band arithmetic
    /// and comparisons never see NaN.
    /// </summary>
    private static double Sanitize(double value)
    {
        if (double.IsNaN(value) || double.IsNegativeInfinity(value)) return 0;
        if (double.IsPositiveInfinity(value)) return double.MaxValue;
        return value;
    }
}

/// <summary>
/// A per-thread marker around code that must <em>observe</em> its layout state
/// while producing no invalidation of its own.
///
/// The flag is a counter rather than a boolean so nested scopes stay suppressed
/// until the outermost one is disposed.
/// </summary>
public static class LayoutInvalidation
{
    /// <summary>
    /// ThreadStatic gives each UI thread its own depth; a scope disposed on another thread would
    /// decrement that thread's counter instead.
    /// </summary>
    [ThreadStatic] private static int _depth;

    /// <summary><c>true</c> inside a suppressed scope on this thread.</summary>
    public static bool IsSuppressed => _depth > 0;

    /// <summary>Suppress until the returned scope is disposed.</summary>
    public static IDisposable Suppress()
    {
        _depth++;
        return new Scope();
    }

    private sealed class Scope : IDisposable
    {
        public void Dispose()
        {
            // Never drops below zero, so an extra Dispose cannot make a later Suppress start
            // negative and read as unsuppressed.
            if (_depth > 0) _depth--;
        }
    }
}
