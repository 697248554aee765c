/*
 * Declares shared enums: the library import formats, the possible sources of a retention index
 * value, and the editable, searchable record fields.
 */
namespace LibraryEditor2.Core;

public enum ImportFormat
{
    /// <summary>
    /// Unknown is the first member, so it is the default value of an ImportFormat.
    /// </summary>
    Unknown, NistMsp, AmdisMsl, Jcamp, Sdf, Mgf, MassHunterLibraryXml, MassHunterReferenceXml, AmdisCid
}

public enum RetentionIndexSource { UserIndex, RetentionIndex, BoilingPoint, MeltingPoint, RetentionTime }

/// <summary>Editable searchable field.</summary>
public enum Field
{
    Index, On, Name, Formula, Cas, MW, RT, RI, User,
    BP, MP, Company, Info, Full, Cond,
    Dirty,
}
