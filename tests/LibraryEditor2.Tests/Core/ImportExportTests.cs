/*
 * Round-trips spectral libraries through LibraryImport and LibraryIO in a temporary folder from
 * TempDir. Import tests feed the same benzene entry to each format and check the detected format,
 * the fields and the peaks. Export tests write two compounds and read them back, comparing fields
 * and normalised spectra. Further tests cover UTF-16 input, MassHunter product-ion spectra, CID
 * files, entries without peaks and MSL entries without CAS.
 */
using LibraryEditor2.Core;

namespace LibraryEditor2.Tests.Core;

public class ImportExportTests : TempDir
{
    /// <summary>
    /// Each text lists the peaks with 78 first and then 77; the import must still give them sorted
    /// by mass.
    /// </summary>
    public static TheoryData<string, string, ImportFormat> Minimal => new()
    {
        { "b.msp", "NAME: Benzene\nFORMULA: C6H6\nCAS#: 71-43-2\nNum Peaks: 2\n78 999; 77 200\n\n", ImportFormat.NistMsp },
        { "b.msl", "NAME: Benzene\nFORM: C6H6\nCASNO: 71432-N000001\nNUM PEAKS: 2\n( 78 999) ( 77 200)\n\n", ImportFormat.AmdisMsl },
        { "b.jdx", "##TITLE=Benzene\n##DATA TYPE=MASS SPECTRUM\n##MOLFORM=C6H6\n##CAS REGISTRY NO=71-43-2\n##PEAK TABLE=(XY..XY)\n78,999 77,200\n##END=\n", ImportFormat.Jcamp },
        { "b.sdf", "Benzene\n\n\nM  END\n> <FORMULA>\nC6H6\n\n> <CASNO>\n71432\n\n> <MASS SPECTRAL PEAKS>\n78 999\n77 200\n\n$$$$\n", ImportFormat.Sdf },
        { "b.mgf", "BEGIN IONS\nTITLE=Benzene\nFORMULA=C6H6\nCAS=71-43-2\n78 999\n77 200\nEND IONS\n", ImportFormat.Mgf },
        { "b.xml", Mh("1"), ImportFormat.MassHunterLibraryXml },
        { "b.xml", Mh("-1"), ImportFormat.MassHunterReferenceXml },
    };

    /// <summary>
    /// Wraps one benzene compound and one spectrum in MassHunter XML; the LibraryID value is what
    /// the library and reference rows differ in.
    /// </summary>
    static string Mh(string id) => $"<LibraryDataSet xmlns=\"Quantitation.LibraryDatabase\"><Library><LibraryID>{id}</LibraryID></Library><Compound><CompoundID>0</CompoundID><CompoundName>Benzene</CompoundName><Formula>C6H6</Formula><CASNumber>71-43-2</CASNumber></Compound><Spectrum><CompoundID>0</CompoundID><SpectrumID>0</SpectrumID><MzValues>AAAAAABAU0AAAAAAAIBTQA==</MzValues><AbundanceValues>AAAAAAAAaUAAAAAAADiPQA==</AbundanceValues></Spectrum></LibraryDataSet>";

    [Theory, MemberData(nameof(Minimal))]
    public void Import_reads_each_format(string name, string text, ImportFormat format)
    {
        var r = LibraryImport.Import(Write(name, text));

        Assert.Equal(format, r.Format);
        var c = Assert.Single(r.Compounds);
        Assert.Equal(("Benzene", "C6H6", "71-43-2", 78.0), (c.Name, c.Formula, c.CasNumber, c.MolWeight));
        // The peaks come back in ascending mass, even though every file lists 78 first.
        Assert.Equal([(77.0, 200.0), (78.0, 999.0)], c.Full.Select(p => (p.Mass, p.Resp)));
        Assert.Equal([77, 78], c.Condensed.Select(p => (int)p.Mass));
        Assert.False(c.CondensedDirty);
    }

    [Fact]
    public void Import_reads_utf16_text_and_each_product_ion_spectrum_with_its_own_notes()
    {
        // Encoding.Unicode writes UTF-16 text.
        File.WriteAllText(PathOf("u.msp"), "NAME: Benzene\nNum Peaks: 1\n78 999\n\n", System.Text.Encoding.Unicode);
        Assert.Equal("Benzene", Assert.Single(LibraryImport.Import(PathOf("u.msp")).Compounds).Name);

        string Spectrum(int id, int ce) => $"<Spectrum><CompoundID>0</CompoundID><SpectrumID>{id}</SpectrumID><ScanType>ProductIon</ScanType>" +
            $"<SelectedMZ>78</SelectedMZ><CollisionEnergy>{ce}</CollisionEnergy><MzValues>AAAAAABAU0A=</MzValues><AbundanceValues>AAAAAAA4j0A=</AbundanceValues></Spectrum>";
        // Two product-ion spectra go in ahead of the plain one, and each spectrum becomes its own
        // compound in file order.
        var r = LibraryImport.Import(Write("p.xml", Mh("1").Replace("<Spectrum>", Spectrum(-2, 10) + Spectrum(-1, 20) + "<Spectrum>")));

        // The notes are built from scan type, precursor and collision energy; the plain spectrum
        // gets an empty string.
        Assert.Equal(["Scan: ProductIon; Precursor: 78; CE: 10", "Scan: ProductIon; Precursor: 78; CE: 20", ""], r.Compounds.Select(c => c.MiscInfo));
    }

    [Fact]
    public void Import_refuses_cid_with_its_message()
    {
        var r = LibraryImport.Import(Write("b.cid", "|C71432-N000001 |RI650.000000\nBenzene\n"));

        Assert.Equal(ImportFormat.AmdisCid, r.Format);
        Assert.Empty(r.Compounds);
        Assert.Contains("without spectra", Assert.Single(r.Warnings));
    }

    [Fact]
    public void Import_skips_entries_without_peaks()
    {
        // The entry with Num Peaks 0 is skipped and counted in SkippedNoPeaks.
        var r = LibraryImport.Import(Write("b.msp", "NAME: Empty\nNum Peaks: 0\n\nNAME: Benzene\nNum Peaks: 1\n78 999\n\n"));

        Assert.Equal("Benzene", Assert.Single(r.Compounds).Name);
        Assert.Equal(1, r.SkippedNoPeaks);
    }

    static List<Compound> Library() =>
    [
        new() { Name = "Benzene", Formula = "C6H6", CasNumber = "71-43-2", MolWeight = 78, MiscInfo = "aromatic",
                Company = "Lab", RetentionIndex = 650, Full = [new(77, 200), new(78, 999)] },
        new() { Name = "Toluene", Formula = "C7H8", CasNumber = "108-88-3", MolWeight = 92, MiscInfo = "solvent",
                Company = "Lab", RetentionIndex = 760, Full = [new(91, 1000), new(92, 600)] },
    ];

    public static TheoryData<string, ImportFormat> Exports => new()
    {
        { "x.msp", ImportFormat.NistMsp }, { "x.msl", ImportFormat.AmdisMsl }, { "x.jdx", ImportFormat.Jcamp },
        { "x.mslibrary.xml", ImportFormat.MassHunterLibraryXml }, { "x.reflibrary.xml", ImportFormat.MassHunterReferenceXml },
    };

    [Theory, MemberData(nameof(Exports))]
    public void Export_reads_back_to_the_same_compounds(string name, ImportFormat format)
    {
        var lib = Library();
        var file = PathOf(name);
        // Picks the export method for the format; the two MassHunter kinds are told apart by file
        // name on import.
        Action<string, IList<Compound>, RetentionIndexSource, IProgress<(int, int)>?> export = format switch
        {
            ImportFormat.NistMsp => LibraryIO.ExportMsp,
            ImportFormat.AmdisMsl => LibraryIO.ExportMsl,
            ImportFormat.Jcamp => LibraryIO.ExportJcamp,
            ImportFormat.MassHunterLibraryXml => LibraryIO.ExportMassHunterXml,
            _ => LibraryIO.ExportMassHunterReference,
        };
        export(file, lib, RetentionIndexSource.RetentionIndex, null);

        var r = LibraryImport.Import(file);

        Assert.Equal(format, r.Format);
        Assert.Equal(lib.Select(c => (c.Name, c.Formula, c.CasNumber, c.MolWeight, c.RetentionIndex)),
                     r.Compounds.Select(c => (c.Name, c.Formula, c.CasNumber, c.MolWeight, c.RetentionIndex)));
        Assert.Equal(lib.Select(c => c.MiscInfo), r.Compounds.Select(c => c.MiscInfo));
        // Spectra are compared after normalising and on a scale of ten units, so small differences
        // in the written intensities still compare equal.
        Assert.Equal(lib.Select(c => c.Normalized().Select(p => (p.Mass, Math.Round(p.Resp / 10)))),
                     r.Compounds.Select(c => c.Normalized().Select(p => (p.Mass, Math.Round(p.Resp / 10)))));
        // Company is checked only for JCAMP.
        if (format == ImportFormat.Jcamp) Assert.Equal(["Lab", "Lab"], r.Compounds.Select(c => c.Company));
    }

    [Fact]
    public void Msl_export_of_entries_without_cas_reads_back_without_cas()
    {
        // One hundred entries with no CAS must all read back with an empty CAS.
        var lib = Enumerable.Range(0, 100).Select(_ => new Compound { Name = "Benzene", Full = [new(78, 999)] }).ToList();
        LibraryIO.ExportMsl(PathOf("x.msl"), lib, RetentionIndexSource.RetentionIndex);

        Assert.All(LibraryImport.Import(PathOf("x.msl")).Compounds, c => Assert.Equal("", c.CasNumber));
    }

    [Fact]
    public void Jcamp_export_keeps_an_entry_without_peaks_apart_from_the_next()
    {
        var lib = Library();
        // A compound without peaks goes first; it must not merge with Benzene after it, and it is
        // counted as skipped.
        lib.Insert(0, new Compound { Name = "Nothing" });
        LibraryIO.ExportJcamp(PathOf("x.jdx"), lib, RetentionIndexSource.RetentionIndex);

        var r = LibraryImport.Import(PathOf("x.jdx"));

        Assert.Equal(["Benzene", "Toluene"], r.Compounds.Select(c => c.Name));
        Assert.Equal(1, r.SkippedNoPeaks);
    }

    [Fact]
    public void Cid_export_is_detected_as_cid()
    {
        LibraryIO.ExportCid(PathOf("x.cid"), Library(), RetentionIndexSource.RetentionIndex);

        // The first CID line carries the CAS and the retention index of 650.
        Assert.Equal("|C71-43-2-N000001 |RI650.000000", File.ReadLines(PathOf("x.cid")).First());
        Assert.Equal(ImportFormat.AmdisCid, LibraryImport.Detect(PathOf("x.cid")));
    }
}
