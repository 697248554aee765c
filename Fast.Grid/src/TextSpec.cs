using System.Windows.Media;

namespace Fast.Grid;

/// <summary>
/// One piece of cell text to draw with <see cref="TextRenderCache.Draw"/>: the text with its font,
/// brush, alignment, rotation, wrapping, padding and underline.
/// </summary>
public readonly record struct TextSpec(
    string Text,
    Typeface Typeface,
    double FontSize,
    Brush Brush,
    HAlign HAlign,
    VAlign VAlign,
    double Rotation,
    bool Wrap,
    double PaddingX,
    double PaddingY,
    bool Underline);
