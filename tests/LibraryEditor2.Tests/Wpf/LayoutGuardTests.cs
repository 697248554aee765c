/*
 * Checks LayoutUpdateGuard, whose Observe takes a size and returns whether a layout pass should
 * run, using a clock the test sets by hand. It also checks the counted suppression given by
 * LayoutInvalidation.Suppress and undone by disposing its result.
 */
using System.Diagnostics;
using Fast.Wpf;

namespace LibraryEditor2.Tests.Wpf;

public class LayoutGuardTests
{
    private long _now;
    /// <summary>
    /// Stopwatch ticks per millisecond, so adding 5 * _ms to _now moves the fake clock forward 5
    /// ms.
    /// </summary>
    private readonly long _ms = Stopwatch.Frequency / 1000;

    /// <summary>
    /// The guard reads _now on each call, so the tests move time by changing the field.
    /// </summary>
    private LayoutUpdateGuard Guard() => new(() => _now);

    [Fact]
    public void Ping_pong_between_two_sizes_suspends_until_a_size_leaves_the_band()
    {
        var guard = Guard();
        var results = new List<bool>();
        for (int i = 0; i < 12; i++)
        {
            _now += 5 * _ms;
            // Sizes alternate between 400 and 410 wide every 5 ms, the pattern of a layout
            // bouncing between two sizes.
            results.Add(guard.Observe(i % 2 == 0 ? 400 : 410, 300));
        }

        Assert.True(guard.IsSuspended);
        Assert.Contains(false, results);
        // Sizes the loop already visited stay ignored, even after a quiet spell.
        _now += 2000 * _ms;
        // 405 falls between the two sizes already seen, so it stays ignored even after two quiet
        // seconds.
        Assert.False(guard.Observe(405, 300));
        // An external resize leaves the band and runs again.
        Assert.True(guard.Observe(500, 300));
        Assert.False(guard.IsSuspended);
    }

    [Fact]
    public void Genuine_resize_in_one_direction_always_runs()
    {
        var guard = Guard();
        for (int i = 0; i < 100; i++)
        {
            _now += 5 * _ms;
            // The width grows by 3 and the height by 1 each step, so no size repeats and every
            // pass runs.
            Assert.True(guard.Observe(400 + i * 3, 300 + i));
        }
        Assert.False(guard.IsSuspended);
    }

    [Fact]
    public void Sub_pixel_repeats_suspend_after_the_same_size_limit()
    {
        var guard = Guard();
        int ran = 0;
        for (int i = 0; i < LayoutUpdateGuard.SameSizeBurstLimit + 5; i++)
        {
            _now += _ms;
            // A width of 400 or 400.3 counts as the same size here, so only SameSizeBurstLimit - 1
            // passes run before the guard suspends.
            if (guard.Observe(400 + (i % 2) * 0.3, 300)) ran++;
        }
        Assert.True(guard.IsSuspended);
        Assert.Equal(LayoutUpdateGuard.SameSizeBurstLimit - 1, ran);
    }

    [Fact]
    public void Suppression_nests_and_an_extra_dispose_does_not_go_negative()
    {
        var outer = LayoutInvalidation.Suppress();
        var inner = LayoutInvalidation.Suppress();
        inner.Dispose();
        Assert.True(LayoutInvalidation.IsSuppressed);
        outer.Dispose();
        // The second Dispose of outer leaves the count at zero rather than below it, so the using
        // block after it still turns suppression on and off.
        outer.Dispose();
        Assert.False(LayoutInvalidation.IsSuppressed);
        using (LayoutInvalidation.Suppress())
            Assert.True(LayoutInvalidation.IsSuppressed);
        Assert.False(LayoutInvalidation.IsSuppressed);
    }
}
