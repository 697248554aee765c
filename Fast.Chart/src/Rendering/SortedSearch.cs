namespace Fast.Chart.Rendering;

using Fast.Chart.Core;

using System;

/// <summary>Binary searches over sorted ascending double arrays.</summary>
public static class SortedSearch
{
    /// <summary>Index of the first element greater than or equal to <paramref name="v"/> (may be <paramref name="n"/>).</summary>
    public static int LowerBound(double[] a, int n, double v)
    {
        int lo = 0, hi = n;
        while (lo < hi)
        {
            // With n up to int.MaxValue, lo + hi may overflow.
            int mid = (lo + hi) / 2;
            // NaN compares false here, so it behaves like a value not less than v; the array must
            // be sorted ascending with no NaN.
            if (a[mid] < v)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }
        return lo;
    }

    /// <summary>Index of the first element strictly greater than <paramref name="v"/> (may be <paramref name="n"/>).</summary>
    public static int UpperBound(double[] a, int n, double v)
    {
        int lo = 0, hi = n;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            // Using <= skips runs of equal values; for [1, 2, 2, 3], LowerBound of 2 is 1 and
            // UpperBound is 3.
            if (a[mid] <= v)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }
        return lo;
    }
}
