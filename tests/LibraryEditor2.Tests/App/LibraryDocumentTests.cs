/*
 * Tests of LibraryDocument, run without WPF. Most tests import a two-compound MSP text into a new
 * document, then check save and load round trips, undo and redo against the save point, cell edits
 * passed on as Edited batches, row order after inserts, moves and removals, export formats, and
 * the folder lists kept by Settings. Files are written under the TempDir folder through Write and
 * PathOf. Where Modified depends on the save point, the tests call SyncModified first.
 */
using LibraryEditor2.Core;
using LibraryEditor2.Core.Pbm;
using LibraryEditor2.Dialogs;
using LibraryEditor2.Tests.Core;
using LibraryEditor2.Tests.FastCore;

namespace LibraryEditor2.Tests.App;

/// <summary>The program's document jobs, WPF-free: open, save, import, cell edits, entry edits, export, pins.</summary>
public class LibraryDocumentTests : TempDir
{
    /// <summary>
    /// Two records, each ended by a blank line; only Benzene has a CAS number, and each has two
    /// peaks, which the first test reads back as CondensedPeaks of 2.
    /// </summary>
    const string Msp = "NAME: Benzene\nFORMULA: C6H6\nCAS#: 71-43-2\nNum Peaks: 2\n78 999; 77 200\n\n" +
                       "NAME: Toluene\nFORMULA: C7H8\nNum Peaks: 2\n91 999; 92 600\n\n";

    /// <summary>
    /// A freshly imported document is already Modified, as the first test asserts, because it has
    /// never been saved.
    /// </summary>
    LibraryDocument Imported() => new(LibraryImport.Import(Write("lib.msp", Msp)).Compounds, "lib");

    [Fact]
    public void Save_then_load_gives_the_library_back_and_sets_the_save_point()
    {
        var doc = Imported();
        Assert.True(doc.Modified);
        doc.Rows[1].Name = "Methylbenzene";
        string dir = PathOf("LIB.L");

        doc.Save(dir, false, false);
        // Modified is asserted false only after this call, so Save by itself is not relied on to
        // clear it; Name takes the saved folder's name.
        doc.SyncModified();

        Assert.False(doc.Modified);
        Assert.Equal("LIB.L", doc.Name);
        var back = LibraryDocument.Load(dir);
        Assert.Equal(dir, back.Path);
        Assert.False(back.Modified);
        Assert.Equal(["Benzene", "Methylbenzene"], back.Rows.Select(r => r.Name));
        // Row indices are 1-based library positions.
        Assert.Equal([1, 2], back.Rows.Select(r => r.Index));
        Assert.Equal([2, 2], back.Rows.Select(r => r.CondensedPeaks));
    }

    [Fact]
    public void Saving_a_loaded_library_again_keeps_its_layout_and_reads_back_whole()
    {
        string standard = PathOf("STD.L"), variable = PathOf("VAR.L");
        Imported().Save(standard, false, false);
        Imported().Save(variable, true, true);

        var doc = LibraryDocument.Load(standard);
        doc.Save(standard, false, false);
        // An unchanged standard library saved over itself reports its core files as unchanged.
        Assert.Equal(["core files byte-identical to the source"], doc.Layout!.Notes);
        // A variable-length library made editable is written with fixed-length headers, also on
        // the next save; its first entry has the no-retention-time mark, so its header is kept raw.
        using (var header = File.OpenWrite(Path.Combine(variable, "HEADER")))
        {
            // OpenWrite does not truncate, so only these four bytes at offset 34 are replaced.
            header.Position = 34;
            header.Write([0x44, 0x16, 0xF7, 0xBF]);
        }
        doc = LibraryDocument.Load(variable);
        doc.Save(variable, false, false);
        doc.Save(variable, false, false);
        var back = LibraryDocument.Load(variable);
        Assert.False(back.VarLengthFields);
        Assert.Equal(["Benzene", "Toluene"], back.Rows.Select(r => r.Name));
    }

    [Fact]
    public void Undo_past_the_save_point_marks_the_document_modified_and_redo_clears_it()
    {
        var doc = Imported();
        doc.Save(PathOf("LIB.L"), false, false);
        // Removing a row after the save makes the document Modified at once, before any
        // SyncModified.
        doc.Remove([0], "Delete");
        Assert.True(doc.Modified);

        doc.Undo.Undo();
        doc.SyncModified();
        Assert.False(doc.Modified);
        doc.Undo.Redo();
        doc.SyncModified();
        Assert.True(doc.Modified);
    }

    [Fact]
    public void Import_into_the_open_library_is_one_undo_step()
    {
        var doc = Imported();
        var more = LibraryImport.Import(Write("more.msp", "NAME: Xylene\nNum Peaks: 1\n106 999\n\n")).Compounds;

        // Inserting at Compounds.Count appends; the whole import is one labelled undo step.
        doc.Insert(doc.Compounds.Count, more, "Import more.msp");

        Assert.Equal(["Benzene", "Toluene", "Xylene"], doc.Rows.Select(r => r.Name));
        Assert.Equal(3, doc.Rows[2].Index);
        Assert.Equal("Import more.msp", doc.Undo.Undo()!.Label);
        // Undo does not refresh Rows here, so RebuildRows runs before the count drops back to 2.
        doc.RebuildRows();
        Assert.Equal(2, doc.Rows.Count);
    }

    [Fact]
    public void A_cell_edit_reaches_the_compound_and_is_handed_on_as_an_undoable_batch()
    {
        var doc = Imported();
        var batches = new List<EditBatch>();
        doc.Edited += batches.Add;
        var row = doc.Rows[0];

        row.Name = "Benzol";
        row.RetentionIndex = 651.5;
        row.Included = false;
        // The formula is set to the value it already has, so no batch is raised; three edits give
        // three batches.
        row.Formula = "C6H6";

        // Included and Off are inverse: setting Included to false stores Off as true.
        Assert.Equal(("Benzol", 651.5, true), (row.Compound.Name, row.Compound.RetentionIndex, row.Compound.Off));
        Assert.Equal(["Name", "RI", "On"], batches.Select(b => b.Edits.Single().Field.ToString()));
        batches.ForEach(b => b.Undo());
        Assert.Equal(("Benzene", 0.0, false), (row.Compound.Name, row.Compound.RetentionIndex, row.Compound.Off));
    }

    [Fact]
    public void Delete_move_and_exclude_are_undone_and_rows_follow_the_library_order()
    {
        var doc = Imported();
        doc.Insert(2, [new Compound { Name = "Xylene" }], "Insert");
        var toluene = doc.Rows[1];
        toluene.Match = 900;

        // Moving rows 1 and 2 up puts them ahead of Benzene, keeping the same row objects with
        // Index renumbered and Match kept.
        Assert.True(doc.Move([1, 2], down: false));
        Assert.Equal(["Toluene", "Xylene", "Benzene"], doc.Rows.Select(r => r.Name));
        Assert.Same(toluene, doc.Rows[0]);
        Assert.Equal((1, 900), (toluene.Index, toluene.Match));
        // Rows already at the top cannot move up, so Move returns false.
        Assert.False(doc.Move([0, 1], down: false));

        doc.Remove([0, 2], "Delete");
        Assert.Equal(["Xylene"], doc.Rows.Select(r => r.Name));

        doc.SetIncluded([doc.Compounds[0]], false);
        Assert.False(doc.Rows[0].Included);
        doc.Undo.Undo();
        // Undoing the include change refreshes Rows without a rebuild.
        Assert.True(doc.Rows[0].Included);
        doc.Undo.Undo();
        // These two undos reverse the removal and the move, leaving the earlier Insert in place,
        // so three rows remain.
        doc.Undo.Undo();
        doc.RebuildRows();
        Assert.Equal(["Benzene", "Toluene", "Xylene"], doc.Rows.Select(r => r.Name));
    }

    [Fact]
    public void Each_export_format_writes_the_format_it_names()
    {
        var doc = Imported();
        ImportFormat[] expected = [ImportFormat.NistMsp, ImportFormat.AmdisMsl, ImportFormat.AmdisCid, ImportFormat.Jcamp,
            ImportFormat.MassHunterLibraryXml, ImportFormat.MassHunterReferenceXml];

        var written = LibraryDocument.ExportFormats.Select(f =>
        {
            // Each file takes its format's extension, and the expected list follows the order of
            // ExportFormats.
            var file = PathOf("out" + f.Format.Ext);
            doc.Export(file, f.Format, RetentionIndexSource.RetentionIndex);
            return LibraryImport.Detect(file);
        });

        Assert.Equal(expected, written);
    }

    [Fact]
    public void Pinned_and_recent_folders_of_the_file_dialog_are_kept_in_the_settings()
    {
        var store = new MemorySettings();
        var settings = new Settings(store);
        var dialogStore = new SettingsStore(settings);

        new Fast.QuickAccessFolders(dialogStore).PinMany([Dir]);
        // 25 recent folders are saved, but a new Settings reads back only 20, starting with r0.
        dialogStore.Save(settings.PinnedFolders, [.. Enumerable.Range(0, 25).Select(i => "r" + i)]);

        var again = new Settings(store);
        Assert.Equal([Dir], again.PinnedFolders);
        Assert.Equal(20, again.RecentFolders.Count);
        Assert.Equal("r0", again.RecentFolders[0]);
    }
}
