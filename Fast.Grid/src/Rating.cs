using System;

namespace Fast.Grid;

/// <summary>
/// Represents a rating with a number of stars.
/// </summary>
public sealed record Rating(int Stars)
{
    /// <summary>
    /// Returns a string representation of the rating using star characters.
    /// </summary>
    public override string ToString() => new string('★', Math.Clamp(Stars, 0, 5));
}
