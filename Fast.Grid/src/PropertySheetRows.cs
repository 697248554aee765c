using System.ComponentModel;
using System.Reflection;

namespace Fast.Grid;

/// <summary>
/// One row of a <see cref="PropertySheet"/>: a property with its caption, description and choices, or
/// a category heading (no property name).
/// </summary>
public sealed record PropertySheetRow(
    string? PropertyName,
    string Caption,
    string? Description,
    bool IsCategory,
    bool IsReadOnly,
    IReadOnlyList<string>? Choices);

public static class PropertySheetRows
{
    /// <summary>
    /// The rows for a type's public readable properties, in declaration order, grouped under a heading
    /// per [Category] (uncategorised ones first, without a heading). [Browsable(false)] hides a property,
    /// [DisplayName] and [Description] give its texts (else the humanized name), it is read-only without
    /// a public setter or with [ReadOnly(true)], and an enum property offers its names as choices.
    /// </summary>
    public static IReadOnlyList<PropertySheetRow> For(Type type)
    {
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0
                && p.GetCustomAttribute<BrowsableAttribute>()?.Browsable != false)
            .OrderBy(p => p.GetCustomAttribute<CategoryAttribute>() is null ? 0 : 1)
            .ThenBy(p => p.MetadataToken);
        var rows = new List<PropertySheetRow>();
        foreach (var group in properties.GroupBy(p => p.GetCustomAttribute<CategoryAttribute>()?.Category))
        {
            if (group.Key is { } category)
                rows.Add(new PropertySheetRow(null, category, null, true, true, null));
            foreach (var p in group)
            {
                var valueType = TypeUtil.Strip(p.PropertyType)!;
                rows.Add(new PropertySheetRow(
                    p.Name,
                    p.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? Fast.Caption.Humanize(p.Name),
                    p.GetCustomAttribute<DescriptionAttribute>()?.Description,
                    false,
                    p.SetMethod is not { IsPublic: true } || p.GetCustomAttribute<ReadOnlyAttribute>()?.IsReadOnly == true,
                    valueType.IsEnum ? Enum.GetNames(valueType) : null));
            }
        }
        return rows;
    }
}
