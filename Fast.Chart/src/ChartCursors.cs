using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Text;
using Fast.Chart.Core;

namespace Fast.Chart;

/// <summary>
/// Helpers for mapping core cursor hints to WPF cursors.
/// </summary>
public static class ChartCursors
{
    /// <summary>
    /// Gets the WPF cursor that corresponds to a core cursor hint.
    /// </summary>
    /// <param name="hint">Cursor hint from a chart core plugin.</param>
    /// <returns>The matching WPF cursor.</returns>
    public static Cursor FromHint(Core.ChartCursor hint) => hint switch
    {
        Core.ChartCursor.Cross     => Bullseye,
        Core.ChartCursor.SizeWE    => System.Windows.Input.Cursors.SizeWE,
        Core.ChartCursor.SizeNS  => System.Windows.Input.Cursors.SizeNS,
        Core.ChartCursor.Hand      => System.Windows.Input.Cursors.Hand,
        Core.ChartCursor.DownArrow => System.Windows.Input.Cursors.ScrollS,
        _ => System.Windows.Input.Cursors.Arrow,
    };

    /// <summary>
    /// Gets the target-style cursor used by chart plot areas (cross-hair in a
    /// circle). The bitmap is drawn at runtime: black cross-hair and circle
    /// over a white under-stroke, and a small solid center point. Falls back
    /// to the standard cross cursor if the bitmap cannot be built.
    /// </summary>
    public static Cursor Bullseye { get; } = CreateBullseye() ?? System.Windows.Input.Cursors.Cross;

    /// <summary>
    /// Builds the cursor once, for the static property. A null return makes Bullseye use the
    /// standard cross cursor.
    /// </summary>
    private static Cursor? CreateBullseye()
    {
        try
        {
            const int Size = 32;
            byte[] pixels = RenderBullseyePixels(Size);
            using MemoryStream stream = BuildCurStream(pixels, Size, 15, 15);
            return new Cursor(stream);
        }
        catch
        {
            // Any failure in rendering or in parsing the cursor stream ends up here, so the
            // property initializer never throws.
            return null;
        }
    }

    private static byte[] RenderBullseyePixels(int size)
    {
        DrawingVisual visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
        {
            // The center sits on a pixel center, for example 15.5 when size is 32. The hotspot
            // passed as 15,15 is the pixel whose area holds that point.
            double center = (size - 1) * 0.5;

            // Each arm runs from 3.5 to 14 pixels out from the center. This leaves a gap inside
            // the 6.5-radius circle. With size 32 the ends reach 1.5 and 29.5, inside the bitmap.
            void Cross(Pen pen)
            {
                dc.DrawLine(pen, new Point(center - 14, center), new Point(center - 3.5, center));
                dc.DrawLine(pen, new Point(center + 3.5, center), new Point(center + 14, center));
                dc.DrawLine(pen, new Point(center, center - 14), new Point(center, center - 3.5));
                dc.DrawLine(pen, new Point(center, center + 3.5), new Point(center, center + 14));
            }

            // White under-stroke first, then the black line on top: dark
            // chart colors stay visible and the black line stays crisp.
            Pen whiteCross = new Pen(Brushes.White, 3.0) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat };
            Pen blackCross = new Pen(Brushes.Black, 1.25) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat };
            // Freezing makes the pens immutable before both passes draw with them.
            whiteCross.Freeze();
            blackCross.Freeze();

            // Order matters here. The white pass has to come before the black pass, or the wider
            // white stroke would cover the black line.
            Cross(whiteCross);
            Cross(blackCross);

            // Circle around the center, plus a small solid center point.
            dc.DrawEllipse(null, whiteCross, new Point(center, center), 6.5, 6.5);
            dc.DrawEllipse(null, blackCross, new Point(center, center), 6.5, 6.5);
            dc.DrawEllipse(Brushes.Black, null, new Point(center, center), 1.2, 1.2);
        }

        // The 96 DPI makes one drawing unit equal one bitmap pixel, so the fixed offsets above map
        // straight to cursor pixels.
        var rtb = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        byte[] pixels = new byte[size * size * 4];
        // The stride is size times 4 bytes per pixel. The result is premultiplied BGRA, top row
        // first.
        rtb.CopyPixels(pixels, size * 4, 0);
        return pixels;
    }

    private static MemoryStream BuildCurStream(byte[] topDownBgra, int size, int hotX, int hotY)
    {
        int rowBytes = size * 4;
        int imageBytes = rowBytes * size;
        // Each AND-mask row is padded to a 32-bit boundary. For size 32 that gives 4 bytes per row
        // and 128 bytes in all.
        int maskRowBytes = (((size + 31) / 32) * 32 / 8);
        int maskBytes = maskRowBytes * size;
        // The 40 is the BITMAPINFOHEADER. For size 32 the total is 40 + 4096 + 128 = 4264.
        int dibSize = 40 + imageBytes + maskBytes;

        var stream = new MemoryStream(6 + 16 + dibSize);
        // With leaveOpen set, the writer can be dropped without closing the stream that is
        // returned.
        var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);

        // ICONDIR
        writer.Write((ushort)0);      // reserved
        writer.Write((ushort)2);      // type: cursor
        writer.Write((ushort)1);      // image count

        // ICONDIRENTRY
        writer.Write((byte)size);
        writer.Write((byte)size);
        writer.Write((byte)0);        // palette count
        writer.Write((byte)0);        // reserved
        writer.Write((ushort)hotX);   // planes field holds the hotspot for cursors
        writer.Write((ushort)hotY);   // bits-per-pixel field holds it for cursors
        writer.Write(dibSize);
        // The image data starts right after the 6-byte directory header and one 16-byte entry.
        writer.Write(6 + 16);         // image data offset

        // BITMAPINFOHEADER (height is doubled for the XOR + AND image pair)
        writer.Write(40);
        writer.Write(size);
        // This height covers the XOR image and the AND mask stacked together.
        writer.Write(size * 2);
        writer.Write((ushort)1);      // planes
        writer.Write((ushort)32);     // bits per pixel
        writer.Write(0);              // BI_RGB
        writer.Write(imageBytes);
        writer.Write(0); writer.Write(0); writer.Write(0); writer.Write(0);

        // XOR image: rows bottom-up, BGRA with real per-pixel alpha
        for (int y = size - 1; y >= 0; y--)
        {
            // The DIB rows are stored bottom-up, so the source rows are copied in reverse.
            writer.Write(topDownBgra, y * rowBytes, rowBytes);
        }

        // AND mask: all zero (opaque per the alpha channel)
        writer.Write(new byte[maskBytes]);

        writer.Flush();
        // The stream is rewound so the Cursor constructor reads from the start.
        stream.Position = 0;
        return stream;
    }
}
