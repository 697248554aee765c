using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Windows.Input;

namespace Fast.Grid;
// The drag cursors for divider resizing: double arrows across a divider bar, with the glyph
// center as the hot spot. Coloring (white outline behind a black glyph) makes them readable on
// any background.
internal static class GridCursors {
    /// <summary>
    /// Cursor images are 32x32 pixels, and each mask byte is one pixel.
    /// </summary>
    internal const int Size = 32; // one glyph per cursor; the painting below is a literal 1:1 mask
    internal const int Hotspot = 15; // glyph center = the exact grabbed position

    internal static Cursor ColumnMove => Cursors.SizeWE;

    internal static Cursor RowMove => Cursors.SizeNS;

    // The double-arrow glyph mask (one byte per pixel, 32x32 top-down: 0 clear, 1 black, 2 white):
    // a two-pixel divider bar crossed by a shaft with an arrowhead at each end.
    // Ink the painting into a mask, then ring it with white in a 4-direction pass.
    internal static byte[] ResizeMask(bool column) {
        var ink = new byte[Size * Size];
        if (column)
            PaintColumn(ink);
        else
            PaintRow(ink);

        return Outline(ink, column);
    }

    private static void PaintColumn(byte[] ink) {
        // The bar is two pixels wide, columns 15 and 16, so the hot spot sits on its left pixel.
        for (int y = 9; y <= 21; y++) { // the divider bar
            Black(ink, Hotspot, y);
            Black(ink, 16, y);
        }

        for (int x = 8; x <= 23; x++)
            Black(ink, x, Hotspot);

        // arrowheads
        Black(ink, 10, 13);
        Black(ink, 21, 13);
        Black(ink, 9, 14);
        Black(ink, 10, 14);
        Black(ink, 21, 14);
        Black(ink, 22, 14);
        Black(ink, 9, 16);
        Black(ink, 10, 16);
        Black(ink, 21, 16);
        Black(ink, 22, 16);
        Black(ink, 10, 17);
        Black(ink, 21, 17);
    }

    private static void PaintRow(byte[] ink) {
        for (int x = 8; x <= 22; x++) { // the divider bar
            Black(ink, x, Hotspot);
            Black(ink, x, 16);
        }

        for (int y = 9; y <= 22; y++)
            Black(ink, Hotspot, y);

        Black(ink, 14, 10);
        Black(ink, 16, 10);
        for (int x = 13; x <= 17; x++)
            Black(ink, x, 11);
        Black(ink, 14, 21);
        Black(ink, 16, 21);
        for (int x = 13; x <= 17; x++)
            Black(ink, x, 20);
    }

    private static void Black(byte[] ink, int x, int y)
        => ink[(y * Size) + x] = 1;

    private static byte[] Outline(byte[] ink, bool column) {
        // The ring is decided from the unmodified ink copy, so white pixels that have just been
        // added never spread more white.
        var mask = (byte[])ink.Clone();
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
                if (ink[(y * Size) + x] == 1) {
                    White(mask, x + 1, y);
                    White(mask, x - 1, y);
                    White(mask, x, y + 1);
                    White(mask, x, y - 1);
                }

        // the divider bar's ends also get white corner pads
        if (column) {
            White(mask, 14, 8);
            White(mask, 17, 8);
            White(mask, 14, 22);
            White(mask, 17, 22);
        }
        else {
            White(mask, 7, 14);
            White(mask, 23, 14);
            White(mask, 7, 17);
            White(mask, 23, 17);
        }

        return mask;
    }

    private static void White(byte[] mask, int x, int y) {
        // Ring pixels that would fall off the 32x32 edge are dropped.
        if ((uint)x >= Size || (uint)y >= Size)
            return;

        int i = (y * Size) + x;
        // White only fills empty pixels, so it never covers the black glyph.
        if (mask[i] == 0)
            mask[i] = 2;
    }

    /// <summary>
    /// If building the cursor throws, the stock system cursor for the same direction is used
    /// instead.
    /// </summary>
    internal static Cursor ColumnResize { get; } = Create(column: true) ?? Cursors.SizeWE;
    internal static Cursor RowResize { get; } = Create(column: false) ?? Cursors.SizeNS;

    // A hand-assembled one-frame .cur file, the Win32 image format a cursor is. The Cursor
    // constructor reads the stream to completion during the call, so it may be disposed once the
    // call returns.
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "The Cursor constructor reads the stream to completion and retains no reference; ownership transfers to it.")]
    private static Cursor? Create(bool column) {
        try {
            byte[] mask = ResizeMask(column);
            var bgra = new byte[Size * Size * 4];
            for (int i = 0; i < mask.Length; i++) {
                if (mask[i] == 0)
                    continue;

                int o = i * 4;
                // Empty mask pixels stay fully transparent because the BGRA buffer starts at zero.
                byte ink = mask[i] == 1 ? (byte)0 : (byte)255; // 1 = black glyph, 2 = white ring
                bgra[o] = ink;
                bgra[o + 1] = ink;
                bgra[o + 2] = ink;
                bgra[o + 3] = 255;
            }

            var stream = BuildCurStream(bgra, Size, Hotspot, Hotspot);
            // The stream is disposed after the constructor has read it, whether or not the
            // constructor succeeds.
            try {
                return new Cursor(stream);
            }
            finally {
                stream.Dispose();
            }
        }
        catch {
            return null; // the caller falls back to the stock cursor
        }
    }

    // 32bpp BGRA DIB + AND mask; the mask is ignored for alpha images, but legacy consumers want it.
    private static MemoryStream BuildCurStream(byte[] topDownBgra, int size, int hotX, int hotY) {
        int rowBytes = size * 4;
        int xor = rowBytes * size;
        // The AND mask is 1 bit per pixel with rows padded to 4 bytes. At size 32 this is
        // (63/32)*4*32 = 128 bytes.
        int and = (((size + 31) / 32 * 4) * size); // rows padded to DWORDs
        // At size 32 the image is 40 + 4096 + 128 = 4264 bytes.
        int imageSize = 40 + xor + and;
        // 22 is the 6-byte ICONDIR plus one 16-byte directory entry.
        var ms = new MemoryStream(22 + imageSize);
        var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true);
        w.Write((ushort)0); // ICONDIR
        // Type 2 marks the file as a cursor, which is what lets the entry carry a hot spot.
        w.Write((ushort)2);
        w.Write((ushort)1);
        w.Write((byte)size); // ICONDIRENTRY
        w.Write((byte)size);
        w.Write((byte)0); // 0 colors = 32bpp
        w.Write((byte)0);
        w.Write((ushort)hotX);
        w.Write((ushort)hotY);
        w.Write(imageSize);
        w.Write(22); // image data follows the two headers
        w.Write(40); // BITMAPINFOHEADER
        w.Write(size);
        // The header height counts both the colour image and the AND mask.
        w.Write(size * 2); // XOR + AND stacked
        w.Write((ushort)1);
        // 32 bits per pixel.
        w.Write((ushort)32);
        w.Write(0); // BI_RGB
        w.Write(xor);
        w.Write(0);
        w.Write(0);
        w.Write(0);
        w.Write(0);
        // The image is written starting from its last row, because DIB rows are stored bottom-up.
        for (int y = size - 1; y >= 0; y--) // DIB rows are bottom-up
            w.Write(topDownBgra, y * rowBytes, rowBytes);
        w.Write(new byte[and]);
        w.Flush();
        ms.Position = 0;
        return ms;
    }
}
