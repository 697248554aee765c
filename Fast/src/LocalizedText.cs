namespace Fast;

/// <summary>Which text of a localized entry is asked for.</summary>
public enum LocalizedField
{
    Title,
    ShortTitle,
    Tooltip,
    Label,
    Text,
    Value,
}

/// <summary>The three texts one language holds for a key.</summary>
public sealed record LocalizedText(string Title, string ShortTitle, string Tooltip);
