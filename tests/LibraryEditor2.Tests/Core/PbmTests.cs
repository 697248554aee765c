/*
 * Covers the PBM library folder format through PbmLibrary: writing, reading back, exact file sizes
 * and the lock file in the folder. It also covers Condenser, which derives the condensed spectrum
 * from the full one, and PbmMatch, which scores entries against a query. Every test writes into
 * its own TempDir folder.
 */
using LibraryEditor2.Core;
using LibraryEditor2.Core.Pbm;

namespace LibraryEditor2.Tests.Core;

public class PbmTests : TempDir
{
    /// <summary>
    /// Benzene has every text and number field set and CondensedDirty true, so the condensed
    /// spectrum has to be rebuilt when the library is written.
    /// </summary>
    static Compound Benzene() => new()
    {
        Name = "Benzene", Formula = "C6H6", CasNumber = "71-43-2", MolWeight = 78, RetentionTime = 2.5,
        RetentionIndex = 650, Company = "Lab", MiscInfo = "aromatic", Full = [new(77, 200), new(78, 999)], CondensedDirty = true,
    };

    /// <summary>
    /// Toluene is marked Off and has three peaks; 91 is the largest.
    /// </summary>
    static Compound Toluene() => new()
    {
        Name = "Toluene", Formula = "C7H8", CasNumber = "108-88-3", MolWeight = 92, Off = true,
        Full = [new(65, 80), new(91, 999), new(92, 600)], CondensedDirty = true,
    };

    [Fact]
    public void Write_then_read_regenerates_dirty_condensed_spectra()
    {
        string lib = PathOf("T.L");
        PbmLibrary.Write(lib, [Benzene(), Toluene()]);

        Assert.True(PbmLibrary.IsLibrary(lib));
        var r = PbmLibrary.Read(lib);
        Assert.Equal(2, PbmLibrary.CountEntries(lib));
        var (b, t) = (r.Compounds[0], r.Compounds[1]);
        Assert.Equal(("Benzene", "C6H6", "71-43-2", 78.0, 2.5, 650.0, "Lab", "aromatic", false),
            (b.Name, b.Formula, b.CasNumber, b.MolWeight, b.RetentionTime, b.RetentionIndex, b.Company, b.MiscInfo, b.Off));
        Assert.True(t.Off);
        // The full spectrum comes back exactly as written.
        Assert.Equal([(77.0, 200.0), (78.0, 999.0)], b.Full.Select(p => (p.Mass, p.Resp)));
        // Toluene's condensed list holds its three peaks, in mass order.
        Assert.Equal([65, 91, 92], t.Condensed.Select(p => (int)p.Mass));
        // After the round trip, neither compound is left dirty.
        Assert.False(b.CondensedDirty || t.CondensedDirty);
        // Here HighFlagMass equals the mass of Toluene's largest peak (91, response 999).
        Assert.Equal(91, t.HighFlagMass);
    }

    [Fact]
    public void One_entry_library_has_the_standard_file_sizes()
    {
        string lib = PathOf("One.L");
        PbmLibrary.Write(lib, [Benzene()]);

        // These six files make up the folder. Their sizes for a one-entry library are fixed by the
        // format, so any change to the record layout shows up here.
        var sizes = new[] { "HEADER.IND", "HEADER", "CONDENSE", "CONDENSE.IND", "FULL.D", "ROOT" }
            .Select(f => new FileInfo(Path.Combine(lib, f)).Length);
        Assert.Equal([12L, 829, 116, 4012, 802, 1660], sizes);
        // Write leaves no folder named lib + "X" next to the library.
        Assert.False(Directory.Exists(lib + "X"));
    }

    [Fact]
    public void Lock_is_set_seen_as_foreign_from_another_owner_and_cleared()
    {
        string lib = PathOf("L.L");
        PbmLibrary.Write(lib, [Benzene()]);

        // Locking with no owner argument uses the current user and returns true, and that lock
        // does not count as foreign.
        Assert.True(PbmLibrary.LockBy(lib));
        Assert.Null(PbmLibrary.ForeignLock(lib));
        // LockedBy returns the owner text in the form LibraryLock.Current().ToString() produces.
        Assert.Equal(LibraryLock.Current().ToString(), PbmLibrary.LockedBy(lib));

        // Rewrites the lock under another owner.
        PbmLibrary.LockBy(lib, "someone@elsewhere");
        Assert.Equal("someone@elsewhere", PbmLibrary.ForeignLock(lib)?.Describe());
        Assert.False(PbmLibrary.LockedByMeOrNone(lib, LibraryLock.Current().ToString()));

        // After ClearLock, no lock can be read and nothing counts as foreign.
        Assert.True(PbmLibrary.ClearLock(lib));
        Assert.Null(LibraryLock.Read(lib));
        Assert.Null(PbmLibrary.ForeignLock(lib));
    }

    [Fact]
    public void Stale_foreign_lock_counts_for_nobody_and_is_removed()
    {
        string lib = PathOf("S.L");
        PbmLibrary.Write(lib, [Benzene()]);
        PbmLibrary.LockBy(lib, "someone@elsewhere");
        // The lock is kept in lock.txt. Backdating it by StaleAfter plus one minute makes it
        // stale.
        File.SetLastWriteTimeUtc(Path.Combine(lib, "lock.txt"), DateTime.UtcNow - LibraryLock.StaleAfter - TimeSpan.FromMinutes(1));

        // A stale lock has no owner, and checking it deletes the file, as the next asserts show.
        Assert.Null(PbmLibrary.LockedBy(lib));
        Assert.Null(PbmLibrary.ForeignLock(lib));
        Assert.False(File.Exists(Path.Combine(lib, "lock.txt")));
    }

    [Fact]
    public void Condense_keeps_at_most_26_peaks_never_the_excluded_masses_and_the_molecular_ion()
    {
        // 40 peaks at masses 10 to 49, with responses falling from 990 to 951. The extra peak at
        // mass 300 has the weakest response (50) but sits at MolWeight.
        var c = new Compound { MolWeight = 300, Full = [.. Enumerable.Range(10, 40).Select(i => new MassResp(i, 1000 - i)), new(300, 50)] };

        Condenser.Condense(c);

        var masses = c.Condensed.Select(p => (int)p.Mass).ToList();
        // 40 candidates are cut down to MaxPeaks, which is 26 by the test name.
        Assert.Equal(Condenser.MaxPeaks, masses.Count);
        // Masses 18, 28 and 32 are among the stronger peaks, yet none of them may be kept.
        Assert.DoesNotContain(18, masses);
        Assert.DoesNotContain(28, masses);
        Assert.DoesNotContain(32, masses);
        // The low five bits of SK2MI must hold the peak count; 26 fits, since five bits hold up to
        // 31.
        Assert.Equal(masses.Count, (c.SK2MI & 31));
        // The weak peak at 300 is kept and becomes SortMass.
        Assert.Equal(300, c.SortMass);
        Assert.True(c.CondensedRegenerated);
    }

    [Fact]
    public void Condense_of_an_empty_spectrum_stores_the_empty_values()
    {
        // Both peaks fall on excluded masses, so the condensed list comes out empty.
        var c = new Compound { Full = [new(18, 100), new(28, 50)], CondensedDirty = true };

        Condenser.Condense(c);

        Assert.Empty(c.Condensed);
        // An empty result stores these fixed values.
        Assert.Equal((1, (ushort)65504, (ushort)65533), (c.HighFlagMass, c.SK2MI, c.KVMax));
        Assert.False(c.CondensedDirty);
    }

    [Fact]
    public void PbmMatch_scores_the_library_against_a_query()
    {
        var lib = new List<Compound> { Benzene(), Toluene(), new() { Name = "no condensed" } };
        // The third entry is never condensed.
        foreach (var c in lib.Take(2)) Condenser.Condense(c);

        // Search returns one score per entry, in list order.
        var scores = PbmMatch.Search(lib, Toluene().Full);

        // Toluene against itself scores 100, Benzene (77, 78) shares no mass with the query (65,
        // 91, 92) and scores 0, and an entry with no condensed spectrum scores -1.
        Assert.Equal(100, scores[1]);
        Assert.Equal(0, scores[0]);
        Assert.Equal(-1, scores[2]);
        // Extra peaks of a mixture leave the reverse search whole; a missing peak lowers it.
        var mix = lib[1].Full.Concat([new MassResp(43, 999), new(57, 700)]).ToArray();
        // The same spectrum with the 92 peak cut down to response 1.
        var weak = lib[1].Full.Select(p => p with { Resp = p.Mass == 92 ? 1 : p.Resp }).ToArray();
        Assert.Equal(100, PbmMatch.Search([lib[1]], mix)[0]);
        // Losing a peak lowers the score but stays strictly above 0 and below 100.
        Assert.InRange(PbmMatch.Search([lib[1]], weak)[0], 1, 99);
    }
}
