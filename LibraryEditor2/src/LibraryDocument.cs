using LibraryEditor2.Core;
using LibraryEditor2.Core.Pbm;
using LibraryEditor2.Dialogs;

namespace LibraryEditor2;

/// <summary>
/// An open library: its compounds in library order, the grid rows over them, the PBM directory and
/// layout it was read from (none for an imported one), and its undo history. The document counts as
/// modified while the undo stack is off its save point, and always before its first save.
/// </summary>
public sealed class LibraryDocument
{
    /// <summary>Each format <see cref="Export"/> writes, with the writer behind it.</summary>
    public static readonly (FileFormat Format, Action<string, IList<Compound>, RetentionIndexSource, IProgress<(int, int)>?> Write)[] ExportFormats =
    [
        (new("NIST MSP (*.msp)", ".msp"), LibraryIO.ExportMsp),
        (new("AMDIS MSL (*.msl)", ".msl"), LibraryIO.ExportMsl),
        (new("AMDIS CID (*.cid)", ".cid"), LibraryIO.ExportCid),
        (new("JCAMP-DX (*.jdx)", ".jdx"), LibraryIO.ExportJcamp),
        (new("MassHunter library (*.mslibrary.xml)", ".mslibrary.xml"), LibraryIO.ExportMassHunterXml),
        (new("MassHunter reference library (*.reflibrary.xml)", ".reflibrary.xml"), LibraryIO.ExportMassHunterReference),
    ];

    public LibraryDocument(List<Compound> compounds, string name, string? path = null,
        PbmLibrary.LibraryLayout? layout = null, bool varLengthFields = false)
    {
        Compounds = compounds;
        Name = name;
        Path = path;
        Layout = layout;
        VarLengthFields = varLengthFields;
        Modified = path is null;
        RebuildRows();
    }

    public List<Compound> Compounds { get; }
    public List<CompoundRow> Rows { get; } = [];
    public string Name { get; private set; }
    /// <summary>The PBM library directory, or null until an imported library is saved.</summary>
    public string? Path { get; private set; }
    public PbmLibrary.LibraryLayout? Layout { get; }
    /// <summary>Whether the HEADER was read with variable-length text fields.</summary>
    public bool VarLengthFields { get; private set; }
    public UndoStack Undo { get; } = new();
    public bool Modified { get; private set; }

    public event Action? ModifiedChanged;
    /// <summary>Raised with the applied one-cell batch of an edit made through a <see cref="CompoundRow"/>.</summary>
    public event Action<EditBatch>? Edited;

    internal void OnEdited(EditBatch batch) => Edited?.Invoke(batch);

    /// <summary>Reads a PBM library directory.</summary>
    public static LibraryDocument Load(string dir, IProgress<(int Read, int Total)>? progress = null, CancellationToken ct = default)
    {
        var r = PbmLibrary.Read(dir, false, progress, ct);
        return new LibraryDocument(r.Compounds, System.IO.Path.GetFileName(dir.TrimEnd('\\', '/')), dir, r.Layout, r.VarLengthFields);
    }

    /// <summary>
    /// Writes the library to <paramref name="dir"/> (dirty condensed spectra are regenerated) and
    /// makes that its place and save point; <see cref="SyncModified"/> then reports the change.
    /// </summary>
    public void Save(string dir, bool varLengthFields, bool readOnlyInChemStation,
        IProgress<(int, int)>? progress = null, CancellationToken ct = default)
    {
        PbmLibrary.Write(dir, Compounds, varLengthFields, false, progress, ct, Layout, readOnlyInChemStation);
        Path = dir;
        Name = System.IO.Path.GetFileName(dir.TrimEnd('\\', '/'));
        VarLengthFields = varLengthFields;
        Undo.MarkSaved();
    }

    public void Export(string file, FileFormat format, RetentionIndexSource ri, IProgress<(int, int)>? progress = null)
        => ExportFormats.First(f => f.Format == format).Write(file, Compounds, ri, progress);

    /// <summary>
    /// Numbers the entries 1, 2, … in library order, as a save does, and keeps each compound's row
    /// (and its scores).
    /// </summary>
    public void RebuildRows()
    {
        var old = Rows.ToDictionary(r => r.Compound);
        Rows.Clear();
        for (var i = 0; i < Compounds.Count; i++)
        {
            Compounds[i].HeaderIndex = i + 1;
            Rows.Add(old.GetValueOrDefault(Compounds[i]) ?? new CompoundRow(this, Compounds[i]));
        }
    }

    public void SyncModified()
    {
        var modified = Path is null || !Undo.AtSavePoint;
        if (modified == Modified)
            return;
        Modified = modified;
        ModifiedChanged?.Invoke();
    }

    /// <summary>Inserts <paramref name="items"/> at <paramref name="at"/> as one undo step.</summary>
    public void Insert(int at, IReadOnlyList<Compound> items, string label) => Do(UndoSteps.Insert(label, Compounds, at, items));

    /// <summary>Deletes the entries at <paramref name="indices"/> as one undo step.</summary>
    public void Remove(IReadOnlyList<int> indices, string label) => Do(UndoSteps.Remove(label, Compounds, indices));

    /// <summary>
    /// Moves the entries at <paramref name="indices"/> one place up (or down) as one undo step; an
    /// entry already at that end, and the ones packed against it, stay. Returns whether any moved.
    /// </summary>
    public bool Move(IReadOnlyList<int> indices, bool down)
    {
        var set = indices.ToHashSet();
        var order = down ? set.OrderDescending() : set.Order();
        var swaps = new List<IUndoStep>();
        var blocked = new HashSet<int>();
        foreach (var i in order)
        {
            var j = down ? i + 1 : i - 1;
            // An entry whose neighbour stays (the list end, or a selected entry that could not move)
            // stays too.
            if (j < 0 || j >= Compounds.Count || blocked.Contains(j))
            {
                blocked.Add(i);
                continue;
            }
            swaps.Add(UndoSteps.Swap("", Compounds, i, j));
        }
        if (swaps.Count == 0)
            return false;
        Do(new ActionStep(down ? "Move down" : "Move up", true,
            undo: () => { for (var k = swaps.Count - 1; k >= 0; k--) swaps[k].Undo(); },
            redo: () => { foreach (var s in swaps) s.Redo(); }));
        return true;
    }

    /// <summary>Includes or excludes the given entries (the On column) as one undo step.</summary>
    public void SetIncluded(IReadOnlyList<Compound> items, bool included)
    {
        Undo.Push(SnapshotStep<bool>.Capture(included ? "Include entries" : "Exclude entries", items,
            c => c.Off, (c, off) => c.Off = off, () => { foreach (var c in items) c.Off = !included; }));
        SyncModified();
    }

    private void Do(IUndoStep step)
    {
        Undo.Do(step);
        RebuildRows();
        SyncModified();
    }
}
