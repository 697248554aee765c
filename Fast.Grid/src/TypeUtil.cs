namespace Fast.Grid;

/// <summary>Type helpers shared by the viewers, editors and services.</summary>
public static class TypeUtil
{
    /// <summary>The underlying type of a <see cref="Nullable{T}"/>, else the type itself (null stays null).</summary>
    public static Type? Strip(Type? type) => type is null ? null : Nullable.GetUnderlyingType(type) ?? type;
}
