/*
 * Sizes a zoom badge around its text and centres it horizontally near the host's bottom edge.
 */
namespace Fast;

public static class ZoomBadgeMetrics
{
    public readonly record struct Box(double X, double Y, double Width, double Height, double TextX, double TextY);

    public const double PadX = 12;
    public const double PadY = 6;
    public const double Radius = 6;
    public const double MarginBottom = 24;
    public const double FontSize = 15;

    /// <summary>
    /// For a 400 by 300 host and 50 by 20 text, the box is 74 by 32 at (163, 244), with the text at
    /// (175, 250).
    /// </summary>
    public static Box PlaceBottom(double hostWidth, double hostHeight, double textWidth, double textHeight)
    {
        var width = textWidth + 2 * PadX;
        var height = textHeight + 2 * PadY;
        var x = (hostWidth - width) / 2;
        var y = hostHeight - height - MarginBottom;
        return new Box(x, y, width, height, x + PadX, y + PadY);
    }
}
