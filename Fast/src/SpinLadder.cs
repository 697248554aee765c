/*
 * Ladder math for spin values: a raw list is first turned into a sorted, distinct array by
 * Normalize, and Move and Nearest then expect that array. Both find their position with the same
 * lower-bound binary search, and all comparisons allow a tolerance of 1e-6, so values closer than
 * that count as the same rung.
 */
namespace Fast;

/// <summary>Pure numeric-list math for spin (up/down arrow) column value sources.</summary>
public static class SpinLadder
{
    /// <summary>
    /// Tolerance used both to merge near-equal values and to decide whether a current value sits on
    /// a rung.
    /// </summary>
    private const double Epsilon = 1e-6;

    /// <summary>Sorted, de-duplicated finite values from any supplied set; returns <c>null</c> when no finite value remains.</summary>
    public static double[]? Normalize(IReadOnlyList<double> values)
    {
        if (values == null || values.Count == 0)
            return null;
        var list = new List<double>(values.Count);
        foreach (var v in values)
            if (double.IsFinite(v))
                list.Add(v);
        if (list.Count == 0)
            return null;
        // Values are sorted, then each one is compared with the last kept value, so {3, 1,
        // 1.0000001, NaN} becomes [1, 3].
        list.Sort();
        var write = 1;
        for (var j = 1; j < list.Count; j++)
            if (Math.Abs(list[j] - list[write - 1]) > Epsilon)
                list[write++] = list[j];
        // If nothing was merged, the list is copied out whole; otherwise only the first write
        // entries are copied.
        if (write == list.Count)
            return list.ToArray();
        var exact = new double[write];
        for (var j = 0; j < write; j++)
            exact[j] = list[j];
        return exact;
    }

    /// <summary>Moves one or more ladder rungs from <paramref name="current"/>; positive steps go up, negative steps go down.</summary>
    public static double Move(IReadOnlyList<double> sorted, double current, int steps)
    {
        if (sorted.Count == 0)
            return current;
        if (!double.IsFinite(current))
            return sorted[0];
        if (steps == 0)
            return Nearest(sorted, current);
        // With [1, 2, 5]: from 2 with steps 1 the index is 2, giving 5; from 3 with steps -1 the
        // index is 1, giving 2; indexes past either end stop at the first or last rung.
        var lower = LowerBound(sorted, current);
        var onRung = lower < sorted.Count && Same(sorted[lower], current);
        var index = steps > 0
            ? (onRung ? lower + 1 : lower) + steps - 1
            : lower - 1 + (steps + 1);
        if (index < 0)
            index = 0;
        if (index >= sorted.Count)
            index = sorted.Count - 1;
        return sorted[index];
    }

    /// <summary>Snaps an arbitrary value to the nearest ladder rung.</summary>
    public static double Nearest(IReadOnlyList<double> sorted, double current)
    {
        if (sorted.Count == 0)
            return current;
        if (!double.IsFinite(current))
            return sorted[0];
        var lower = LowerBound(sorted, current);
        if (lower >= sorted.Count)
            return sorted[^1];
        if (lower == 0 || Same(sorted[lower], current))
            return sorted[lower];
        var next = sorted[lower];
        var previous = sorted[lower - 1];
        var nextDelta = next - current;
        var previousDelta = current - previous;
        if (nextDelta < previousDelta)
            return next;
        // An exact tie goes to the upper rung: with [1, 3] and current 2, both gaps are 1, so 3 is
        // returned.
        return nextDelta > previousDelta ? previous : next;
    }

    /// <summary>
    /// Returns the first index whose value is not below current minus the tolerance, or Count when
    /// every value is lower.
    /// </summary>
    private static int LowerBound(IReadOnlyList<double> sorted, double current)
    {
        var lo = 0;
        var hi = sorted.Count;
        while (lo < hi)
        {
            var mid = (lo + hi) >> 1;
            if (sorted[mid] < current - Epsilon)
                lo = mid + 1;
            else
                hi = mid;
        }
        return lo;
    }

    private static bool Same(double a, double b) => Math.Abs(a - b) <= Epsilon;
}
