/*
 * Reads and writes a big-endian binary spectrum container in which positions are stored as 1-based
 * indexes of 2-byte words. Read finds the table of contents through the header, decodes each
 * block's mass and response pairs, and works out a tie-break rule for the base peak. It then
 * re-encodes every block with EncodeSpectrum and keeps the original bytes only where they differ.
 * Write lays out a 754-byte header, the blocks, the table of contents and optional padding, then
 * fills in the header fields. Because both directions share EncodeSpectrum, a clean round trip
 * needs the tieHigh value that Read returned to be passed back to Write.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace LibraryEditor2.Core.Pbm;

/// <summary>
/// Reader/writer for the full spectrum files: a 754-byte header, one block per spectrum
/// with compressed response words, and a table of contents with the sum of resp per spectrum.
/// </summary>
public static class FullSpectrumFile
{
    /// <summary>Reads the spectra.</summary>
    public static MassResp[][] Read(string path)
    {
        // Discards the header, the tie rule and the verbatim block bytes.
        return Read(path, out _, out _, out _);
    }

    /// header: the 754-byte file header (title etc.).
    /// tieHigh: true when, among spectra whose maximum response is tied, the stored base-peak
    /// mass matches the heaviest tied peak more often than the lightest one:
    /// heavier ions win the tie.
    public static MassResp[][] Read(string path, out byte[] header, out bool tieHigh) => Read(path, out header, out tieHigh, out _);

    /// raw: verbatim block bytes per record when the stored block differs from a
    /// re-encoding of its decoded peaks, so that files can be written back unchanged.
    public static MassResp[][] Read(string path, out byte[] header, out bool tieHigh, out byte[][] raw)
    {
        raw = [];
        var data = File.ReadAllBytes(path);
        // The header is copied before the length check, so a short file still returns up to 754 of
        // its bytes.
        header = data.AsSpan(0, Math.Min(data.Length, 754)).ToArray();
        var tieAbove = 0; var tieBelow = 0; tieHigh = false;
        if (data.Length < 512) return [];
        var tocIndex = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(0x104));
        // Converts the 1-based word index to a byte offset: an index of 500 gives byte 998, while
        // an index of 0 gives -2, which makes fit zero.
        var tocStart = (tocIndex - 1L) * 2;
        // only table-of-contents records that lie inside the file can be read
        var fit = tocStart >= 0 && tocStart + 4 <= data.Length ? (data.Length - 4 - tocStart) / 12 + 1 : 0;
        // The spectrum count at 0x116 is capped to the 12-byte entries (block index, rt, sum) that
        // fit in the file: with 1000 bytes and tocStart 900, (1000-4-900)/12+1 = 9.
        var n = (uint)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(0x116)), fit);
        var result = new MassResp[n][];
        var extent = new (int Pos, int Len)[n]; // block location for verbatim raw storage
        for (long i = 0; i < n; i++)
        {
            // Unreadable entries stay as empty arrays, so result indexes keep matching
            // table-of-contents positions.
            result[i] = [];
            var tocEntryOffset = tocStart + i * 12;
            if (tocEntryOffset < 0 || tocEntryOffset + 4 > data.Length) continue;
            var blockIndex = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan((int)tocEntryOffset));
            // A block index of 0 marks an entry with no block.
            if (blockIndex == 0) continue;
            var off = (long)(blockIndex - 1) * 2;
            if (off + 18 > data.Length) continue;
            // Block layout: word length at 0, rt at 2, peak count at 12, base-peak mass at 14,
            // compressed maximum at 16, and 4-byte mass/response pairs from 18.
            var count = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan((int)off + 12));
            if (off + 18 + count * 4L > data.Length) continue;
            var s = new MassResp[count];
            for (var p = 0; p < count; p++)
            {
                var q = (int)off + 18 + 4 * p;
                // Masses are stored in twentieths, so 2000 decodes to 100.0.
                var mass = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(q)) / 20.0;
                var resp = Expand(BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(q + 2)));
                s[count - 1 - p] = new MassResp(Math.Round(mass, 2, MidpointRounding.AwayFromZero), resp, 0); // block stores peaks in reverse order
            }
            // Tie statistics stop once 5000 decisive ties have been counted.
            if (count > 1 && tieAbove + tieBelow < 5000)
            {
                var mx = s.Max(x => x.Resp);
                var ties = s.Where(x => x.Resp == mx).ToArray();
                if (ties.Length > 1)
                {
                    var lastMaxMass = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan((int)off + 14));
                    // The stored base mass is compared with the last and the first tied peak in
                    // decoded order.
                    if (lastMaxMass == (int)Math.Round(ties[^1].Mass * 20)) tieAbove++;
                    else if (lastMaxMass == (int)Math.Round(ties[0].Mass * 20)) tieBelow++;
                }
            }
            result[i] = s;
            var declLen = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan((int)off)) * 2;
            // An extent is recorded only when the declared length covers the head and all pairs
            // and stays inside the file; otherwise raw[i] stays null.
            if (declLen >= 18 + count * 4 && off + declLen <= data.Length) extent[i] = ((int)off, declLen);
        }
        // Equal counts give false, so the first tied peak wins.
        tieHigh = tieAbove > tieBelow;
        raw = new byte[n][];
        for (long i = 0; i < n; i++)
        {
            var (pos, len) = extent[i];
            if (len == 0) continue;
            // Re-encoding with the block's own rt makes only content differences count.
            var miscTime = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(pos + 2));
            var reenc = EncodeSpectrum(result[i], miscTime, tieHigh, out _);
            if (!reenc.AsSpan().SequenceEqual(data.AsSpan(pos, len)))
                raw[i] = data.AsSpan(pos, len).ToArray();
        }
        return result;
    }

    // (word&0x3FFF)<<(3*(word>>14)): inverse of Compress below;
    // segments: 0 -> weight 1, 1 -> x8 (spectra >= 16384), 2 -> x64, 3 -> x512.
    public static double Expand(ushort w) => (w & 0x3FFF) << (3 * (w >> 14));
    /// <summary>
    /// Divides by 8 until the value drops below 16384 and keeps the shift count in the top two
    /// bits: 100000 becomes 12500 with c=1, giving 28884, which expands back to 100000; 100001 also
    /// gives 100000, so low bits are lost.
    /// </summary>
    public static ushort Compress(long a) { var c = 0; while (a >= 16384) { a /= 8; c++; } return (ushort)((c << 14) + a); }

    public static byte[] EncodeSpectrum(MassResp[] s, uint rt, bool tieHigh, out long ltic)
    {
        int n = s.Length;
        double lastMax = 0, max = 0, sum = 0;
        foreach (var p in s)
        {
            // With tieHigh, a later equal response replaces the base peak, so the last tied peak
            // wins; zero responses never take part in a tie.
            if (p.Resp > max || (tieHigh && p.Resp == max && p.Resp > 0)) { max = p.Resp; lastMax = p.Mass; }
            sum += p.Resp;
        }
        // The sum uses the uncompressed responses, not the values after compression.
        ltic = (long)Math.Round(sum);
        // An 18-byte head, 4 bytes per peak, and a 10-byte trailer holding the terminator, two
        // zero bytes and the sum.
        var blk = new byte[18 + 4 * n + 10];
        var wr = blk.AsSpan();
        // The length in words is (18+4n+10)/2 = 2n+14.
        BinaryPrimitives.WriteUInt16BigEndian(wr, (ushort)(n * 2 + 14));
        BinaryPrimitives.WriteUInt32BigEndian(wr[2..], rt);
        BinaryPrimitives.WriteUInt16BigEndian(wr[6..], (ushort)(n * 2 + 6));
        BinaryPrimitives.WriteUInt16BigEndian(wr[8..], 1);
        BinaryPrimitives.WriteUInt16BigEndian(wr[12..], (ushort)n);
        BinaryPrimitives.WriteUInt16BigEndian(wr[14..], (ushort)Math.Round(lastMax * 20));
        BinaryPrimitives.WriteUInt16BigEndian(wr[16..], Compress((long)Math.Round(max)));
        var q = 18;
        // Peaks are written from last to first, matching the reversal in Read.
        for (var p = n - 1; p >= 0; p--, q += 4)
        {
            BinaryPrimitives.WriteUInt16BigEndian(wr[q..], (ushort)Math.Round(s[p].Mass * 20));
            BinaryPrimitives.WriteUInt16BigEndian(wr[(q + 2)..], Compress((long)Math.Round(s[p].Resp)));
        }
        blk[q + 1] = 5; blk[q + 3] = 4; // terminator 00 05 00 04; sum as uint after it
        BinaryPrimitives.WriteUInt32BigEndian(wr[(q + 6)..], (uint)ltic);
        return blk;
    }

    public static void Write(string path, IReadOnlyList<MassResp[]> spectra, string? title = null, byte[]? header = null,
                             bool tieHigh = false, int padTo = 0, IReadOnlyList<byte[]?>? raw = null)
    {
        using var ms = new MemoryStream();
        // The zeroed header is filled in afterwards, so the first block starts at word 754/2+1 =
        // 378.
        ms.Write(new byte[754]);
        var toc = new byte[spectra.Count * 12];
        var firstBlockIndex = (uint)(ms.Position / 2 + 1);
        long maxSum = 0, minSum = long.MaxValue;
        for (var i = 0; i < spectra.Count; i++)
        {
            // Retention times are made up: 1000 per spectrum, starting at 1000.
            var rt = (uint)((i + 1) * 1000);
            byte[] blk; long sum;
            // A stored block is reused only if it is at least 28 bytes, the size of an empty
            // encoded spectrum; its sum is read from the last 4 bytes, where EncodeSpectrum puts
            // it.
            if (raw != null && i < raw.Count && raw[i] is { Length: >= 28 } v)
            {
                blk = (byte[])v.Clone(); // keep stored bytes verbatim (rt refreshed)
                BinaryPrimitives.WriteUInt32BigEndian(blk.AsSpan(2), rt);
                sum = BinaryPrimitives.ReadUInt32BigEndian(blk.AsSpan(blk.Length - 4));
            }
            else blk = EncodeSpectrum(spectra[i], rt, tieHigh, out sum);
            maxSum = Math.Max(maxSum, sum); minSum = Math.Min(minSum, sum);
            // Each table-of-contents entry holds the block's word index, its rt and its sum.
            BinaryPrimitives.WriteUInt32BigEndian(toc.AsSpan(i * 12), (uint)(ms.Position / 2 + 1));
            BinaryPrimitives.WriteUInt32BigEndian(toc.AsSpan(i * 12 + 4), rt);
            BinaryPrimitives.WriteUInt32BigEndian(toc.AsSpan(i * 12 + 8), (uint)sum);
            ms.Write(blk);
        }
        var tocIndex = (uint)(ms.Position / 2 + 1);
        ms.Write(toc);
        // Pads to a multiple of padTo: with a length of 1000 and padTo 512, (512-488)%512 = 24
        // bytes are added, giving 1024; an exact multiple gets 0.
        var pad = padTo > 0 ? (padTo - ms.Length % padTo) % padTo : 0;
        ms.Write(new byte[pad]);
        var all = ms.ToArray();
        if (header != null && header.Length == 754)
        {
            // verbatim header; only counts/offsets are updated below
            header.CopyTo(all, 0);
        }
        else
        {
            // Header: two Pascal strings.
            void Pascal(int at, int max, string s) { var b = Encoding.Latin1.GetBytes(s.Length > max ? s[..max] : s); all[at] = (byte)b.Length; b.CopyTo(all, at + 1); }
            Pascal(0, 3, "2");
            if (!string.IsNullOrEmpty(title)) Pascal(4, 19, title + " MS DATA");
        }
        // The fields from here on overwrite any header that was passed in.
        BinaryPrimitives.WriteUInt32BigEndian(all.AsSpan(0x0F8), 2);
        BinaryPrimitives.WriteUInt16BigEndian(all.AsSpan(0x102), 1);
        BinaryPrimitives.WriteUInt32BigEndian(all.AsSpan(0x104), tocIndex); // toc index
        BinaryPrimitives.WriteUInt32BigEndian(all.AsSpan(0x108), firstBlockIndex);
        BinaryPrimitives.WriteUInt32BigEndian(all.AsSpan(0x116), (uint)spectra.Count);
        // First and last retention times, matching the rt values given to the blocks.
        BinaryPrimitives.WriteUInt32BigEndian(all.AsSpan(0x11A), spectra.Count > 0 ? 1000u : 0);
        BinaryPrimitives.WriteUInt32BigEndian(all.AsSpan(0x11E), (uint)(spectra.Count * 1000));
        BinaryPrimitives.WriteUInt32BigEndian(all.AsSpan(0x122), (uint)maxSum);
        // With no spectra, minSum would still be long.MaxValue, so 0 is written instead.
        BinaryPrimitives.WriteUInt32BigEndian(all.AsSpan(0x126), (uint)(spectra.Count > 0 ? minSum : 0));
        File.WriteAllBytes(path, all);
    }
}
