namespace Fast;

public enum HAlign
{
    /// <summary>No alignment of its own; the value's type decides.</summary>
    Auto,
    Left,
    Center,
    Right,
}

public enum VAlign
{
    Top,
    Center,
    /// <summary>The same as Center.</summary>
    Middle = Center,
    Bottom,
}
