namespace Fast;

/// <summary>How a row's identity colour is shown; see <see cref="IdentityColorDisplay"/>.</summary>
public enum IdentityColorMode
{
    Swatch,
    Background,
    None,
}

/// <summary>How a checkbox column's identity colour is shown; see <see cref="IdentityColorDisplay"/>.</summary>
public enum CheckboxIdentityMode
{
    Swatch,
    Background,
    Halo,
    None,
    Chip,
}
