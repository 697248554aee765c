using System.ComponentModel;
using System.Globalization;

namespace Fast.Model;

/// <summary>
/// Turns typed or pasted text into a value of a cell's type, in the current culture. Throws when the
/// text is not a value of that type; callers keep the editor open or the raw text.
/// </summary>
public static class ValueConversion
{
    public static object? ConvertTo(string text, Type targetType)
    {
        var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (type == typeof(string) || type == typeof(object))
            return text;
        // Blank text clears a nullable or reference-typed cell.
        if (string.IsNullOrWhiteSpace(text) && (type != targetType || !type.IsValueType))
            return null;
        if (type == typeof(FileName))
            return new FileName(text, false);
        var converter = TypeDescriptor.GetConverter(type);
        if (converter.CanConvertFrom(typeof(string)))
            return converter.ConvertFromString(null, CultureInfo.CurrentCulture, text.Trim());
        // Text-backed values such as CsvText and HtmlContent take the text whole.
        if (type.GetConstructor([typeof(string)]) is { } ctor)
            return ctor.Invoke([text]);
        throw new NotSupportedException($"Text cannot be converted to {type.Name}.");
    }
}
