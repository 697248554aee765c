namespace Fast.Model;

/// <summary>Case-insensitive natural comparer (treats embedded integers by value).
/// Thread-safe.</summary>
public static class NaturalStringComparer
{
    private sealed class Comparer : IComparer<string?>
    {
        private readonly StringComparison _comparison;
        public Comparer(StringComparison comparison) => _comparison = comparison;
        public int Compare(string? x, string? y) => NaturalStringComparer.Compare(x, y, _comparison);
    }

    /// <summary>Default instance: case-insensitive, ordinal fast path for non-digit characters.</summary>
    public static IComparer<string?> OrdinalIgnoreCase { get; } = new Comparer(StringComparison.OrdinalIgnoreCase);

    /// <summary>Compatible with callers that compared using current culture IgnoreCase.</summary>
    public static IComparer<string?> CurrentCultureIgnoreCase { get; } = new Comparer(StringComparison.CurrentCultureIgnoreCase);

    /// <summary>Compares strings naturally: "E11" > "E5".
    /// Null sorts first. Default: current culture, case-insensitive for non-digit characters.</summary>
    public static int Compare(string? a, string? b) => Compare(a, b, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>Same algorithm with an explicit comparison kind for the non-digit runs.</summary>
    public static int Compare(string? a, string? b, StringComparison comparison) {
        // Same reference, including both null, is equal; otherwise a null sorts before any string,
        // even an empty one.
        if (ReferenceEquals(a, b)) return 0;
        if (a is null) return -1;
        if (b is null) return 1;
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length) {
            var aDigit = char.IsAsciiDigit(a[i]);
            var bDigit = char.IsAsciiDigit(b[j]);
            if (aDigit && bDigit) {
                // {D} Consume-Zeros from both sides
                int startA = i, startB = j;
                while (i < a.Length && a[i] == '0') i++;
                while (j < b.Length && b[j] == '0') j++;
                // an all-zero run keeps its last zero
                int runA = i < a.Length && char.IsAsciiDigit(a[i]) ? i : i - 1;
                int runB = j < b.Length && char.IsAsciiDigit(b[j]) ? j : j - 1;
                if (runA < startA) runA = startA;
                if (runB < startB) runB = startB;
                // {D} Scan-Digit-Run
                while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                // {D} Compare-Run
                int lenA = i - runA, lenB = j - runB;
                // After leading zeros are skipped, a longer digit run is a larger number, so 11
                // beats 5 without parsing and without overflow on long runs.
                if (lenA != lenB) return lenA.CompareTo(lenB);
                // Equal lengths make an ordinal digit compare a value compare, e.g. 0042 and 042
                // both reach 42 and tie here.
                int c = string.Compare(a, runA, b, runB, lenA, StringComparison.Ordinal);
                if (c != 0) return c;
                // Equal values are then ordered by total run length, so 042 sorts before 0042.
                int zerosA = i - startA, zerosB = j - startB;
                if (zerosA != zerosB) return zerosA.CompareTo(zerosB);
            } else if (!aDigit && !bDigit) {
                // {T} Scan-To-Digit
                int startA = i, startB = j;
                while (i < a.Length && !char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && !char.IsAsciiDigit(b[j])) j++;
                // {T} Compare-Text-Run: same length fast path, else lossy prefix compare + length
                if (i - startA != j - startB) {
                    // Runs of different length compare only their common prefix; if that ties, the
                    // shorter run sorts first.
                    int c = string.Compare(a, startA, b, startB, Math.Min(i - startA, j - startB), comparison);
                    if (c != 0) return c;
                    return (i - startA).CompareTo(j - startB);
                }
                int d = string.Compare(a, startA, b, startB, i - startA, comparison);
                if (d != 0) return d;
            } else {
                // {X} One side has a number, the other text - compare a single character
                int c = string.Compare(a, i, b, j, 1, comparison);
                if (c != 0) return c;
                i++;
                j++;
            }
        }
        // When one side runs out, the one with fewer characters left sorts first; equal leftovers
        // mean the strings compare equal.
        return (a.Length - i).CompareTo(b.Length - j);
    }
}
