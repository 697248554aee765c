using System.Globalization;
using LibraryEditor2.Core;

namespace LibraryEditor2;

/// <summary>
/// One grid row: a compound of the document. An edit made through a
/// property is written to the compound at once and handed to the document as a one-cell
/// <see cref="EditBatch"/>, which the view records for undo or reverses when editing is refused.
/// The Match, Dot and PBM% scores belong to the row only.
/// </summary>
public sealed class CompoundRow
{
    private readonly LibraryDocument _doc;

    internal CompoundRow(LibraryDocument doc, Compound compound)
    {
        _doc = doc;
        Compound = compound;
    }

    public Compound Compound { get; }
    /// <summary>The entry number, which the document keeps equal to the 1-based position.</summary>
    public int Index => Compound.HeaderIndex;

    public bool Included { get => !Compound.Off; set => Set(Field.On, value.ToString()); }
    public string Name { get => Compound.Name; set => Set(Field.Name, value); }
    public string Formula { get => Compound.Formula; set => Set(Field.Formula, value); }
    public string CasNumber { get => Compound.CasNumber; set => Set(Field.Cas, value); }
    public double MolWeight { get => Compound.MolWeight; set => Set(Field.MW, Number(value)); }
    public double RetentionTime { get => Compound.RetentionTime; set => Set(Field.RT, Number(value)); }
    public double RetentionIndex { get => Compound.RetentionIndex; set => Set(Field.RI, Number(value)); }
    public double UserIndex { get => Compound.UserIndex; set => Set(Field.User, Number(value)); }
    public double BoilingPoint { get => Compound.BoilingPoint; set => Set(Field.BP, Number(value)); }
    public double MeltingPoint { get => Compound.MeltingPoint; set => Set(Field.MP, Number(value)); }
    public string Company { get => Compound.Company; set => Set(Field.Company, value); }
    public string MiscInfo { get => Compound.MiscInfo; set => Set(Field.Info, value); }

    public int FullPeaks => Compound.Full.Length;
    public int CondensedPeaks => Compound.Condensed.Length;
    public bool CondensedDirty => Compound.CondensedDirty;

    public int? Match { get; set; }
    public int? Dot { get; set; }
    public int? Pbm { get; set; }

    private static string Number(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    private void Set(Field f, string? value)
    {
        var old = TableEdit.GetText(Compound, f);
        TableEdit.SetRaw(Compound, f, value);
        var now = TableEdit.GetText(Compound, f);
        // Writing the value a cell already holds records nothing.
        if (now == old)
            return;
        var batch = new EditBatch("Edit " + TableEdit.Captions[(int)f]);
        batch.Edits.Add(new CellEdit(Compound, f, old, now));
        _doc.OnEdited(batch);
    }
}
