/*
 * Covers SpectrumMatch. Align merges two peak lists by mass, and Score counts shared and unique
 * peaks and gives Xcorr and Dot on a 0 to 1000 scale. Search scores every compound against a query
 * and honours a cancellation token.
 */
using LibraryEditor2.Core;

namespace LibraryEditor2.Tests.Core;

public class SpectrumMatchTests
{
    static readonly MassResp[] A = [new(78, 1000), new(77, 200), new(51, 100)];
    /// <summary>
    /// 77.2 lies near A's 77, 91 appears only in B, and 51 appears only in A.
    /// </summary>
    static readonly MassResp[] B = [new(77.2, 200), new(78, 1000), new(91, 300)];

    [Fact]
    public void Align_pairs_peaks_within_the_window_and_score_counts_them()
    {
        var al = SpectrumMatch.Align(A, B);

        // The output is in mass order. 77.2 is paired with 77 and listed under A's mass, and a
        // missing side reads 0.
        Assert.Equal([(51.0, 100.0, 0.0), (77.0, 200.0, 200.0), (78.0, 1000.0, 1000.0), (91.0, 0.0, 300.0)],
            al.Select(p => (p.Mz, p.A, p.B)));
        var s = SpectrumMatch.Score(A, B);
        Assert.Equal((2, 1, 1), (s.Shared, s.UniqueA, s.UniqueB));
        // Unique responses 100 + 300 over the total 1300 + 1500. With integer division this gives
        // 1000 - 142 = 858.
        Assert.Equal(1000 - 400 * 1000 / 2800, s.Xcorr);
        Assert.Equal(1000, SpectrumMatch.Score(A, A).Xcorr);
        // A spectrum against itself gives 999 on Dot, not 1000.
        Assert.Equal(999, SpectrumMatch.Score(A, A).Dot);
    }

    [Fact]
    public void Search_ranks_an_entry_first_against_itself_and_leaves_empty_ones_at_zero()
    {
        // self holds a quarter of A's responses; it must still score 1000 against its own
        // spectrum, so scale does not matter.
        var self = new Compound { Full = [.. A.Select(p => p with { Resp = p.Resp / 4 })] };
        // Differs from A only at mass 51.
        var nearCopy = new Compound { Full = [.. A.Select(p => p.Mass == 51 ? p with { Resp = 150 } : p)] };
        var lib = new List<Compound> { nearCopy, new() { Full = [] }, self };

        // condensed: false scores against the full spectra.
        var (x, d) = SpectrumMatch.Search(lib, SpectrumMatch.Spectrum(self, false), condensed: false);

        Assert.Equal(0, x[1]);
        Assert.Equal(0, d[1]);
        Assert.Equal(1000, x[2]);
        Assert.Equal(999, d[2]);
        Assert.InRange(x[0], 1, 999);
    }

    [Fact]
    public void Search_is_cancelled_with_an_exception()
    {
        using var cts = new CancellationTokenSource();
        // The token is cancelled before the call, so Search must throw rather than return.
        cts.Cancel();

        Assert.ThrowsAny<OperationCanceledException>(() => SpectrumMatch.Search([new Compound { Full = A }], A, false, cts.Token));
    }
}
