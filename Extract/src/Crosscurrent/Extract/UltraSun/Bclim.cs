/*
 * Decodes a BCLIM texture to RGBA. Info reads width, height and format from the footer at the end
 * of the file. Decode then reads texel data from offset 0, one 8x8 tile at a time, over the size
 * rounded up to powers of two. Uncompressed formats go through Pix in Morton order within each
 * tile; ETC1 formats go through Etc as four 4x4 blocks per tile.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace Crosscurrent.Extract.UltraSun;

/// <summary>BCLIM is the 3DS texture format: pow2(w)*pow2(h) pixels, stored in 8x8 tiles in Morton order.</summary>
public static class Bclim
{
    /// <summary>
    /// Widens 5-, 6- and 4-bit channels to 8 bits by repeating their top bits, so full scale maps
    /// to 255: Ex5(31) = 248|7 = 255, Ex5(16) = 128|4 = 132, Ex4(15) = 255.
    /// </summary>
    private static int Ex5(int v) => (v << 3) | (v >> 2);
    private static int Ex6(int v) => (v << 2) | (v >> 4);
    private static int Ex4(int v) => v * 17;

    public static (int W, int H, int Format) Info(byte[] d)
    {
        var n = d.Length;
        // Header fields are read backwards from the end of the file, where the FLIM/CLIM block
        // sits 0x28 bytes and the imag block 0x14 bytes before the end. The format follows width
        // and height at imag+0x0C in a CLIM footer (32-bit), at imag+0x0E in a FLIM one.
        if (n < 0x28 || (!Is(d, n - 0x28, "FLIM") && !Is(d, n - 0x28, "CLIM")) || !Is(d, n - 0x14, "imag")) throw new InvalidDataException("not a BCLIM");
        return (BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(n - 0x14 + 8)), BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(n - 0x14 + 10)), d[n - 0x14 + (Is(d, n - 0x28, "CLIM") ? 12 : 14)]);
    }

    private static bool Is(byte[] d, int o, string s) => d[o] == s[0] && d[o + 1] == s[1] && d[o + 2] == s[2] && d[o + 3] == s[3];
    /// <summary>
    /// Rounds a side up to a power of two, never below one tile: 20 becomes 32, 5 becomes 8.
    /// </summary>
    private static int Pow2(int v) => Math.Max(8, (int)BitOperations.RoundUpToPowerOf2((uint)v));
    /// <summary>
    /// Bits per texel by format, which is how far Decode moves the data pointer; formats 10 and 11
    /// hold 0 because Decode handles ETC1 separately.
    /// </summary>
    private static readonly int[] Bpp = [8, 8, 8, 16, 16, 16, 24, 16, 16, 32, 0, 0, 4, 4];

    private static void Pix(int fmt, byte[] d, long o, Span<byte> px)
    {   // o is a bit offset; all texel formats are byte-aligned
        int r, g, b, a = 0xFF;
        // The 16-bit formats are read little-endian before their channels are split out.
        if (fmt is 5 or 7 or 8)
        {
            int v = d[o >> 3] | (d[(o >> 3) + 1] << 8);
            if (fmt == 5) { r = Ex5(v >> 11); g = Ex6((v >> 5) & 63); b = Ex5(v & 31); }
            else if (fmt == 7) { r = Ex5(v >> 11); g = Ex5((v >> 6) & 31); b = Ex5((v >> 1) & 31); a = (v & 1) != 0 ? 0xFF : 0; }
            else { r = Ex4(v >> 12); g = Ex4((v >> 8) & 15); b = Ex4((v >> 4) & 15); a = Ex4(v & 15); }
        }
        else
        {
            int i = (int)(o >> 3);
            switch (fmt)
            {
                // Channel bytes are reversed relative to RGBA: format 9 stores alpha first and
                // format 6 stores blue first.
                case 9: r = d[i + 3]; g = d[i + 2]; b = d[i + 1]; a = d[i]; break;
                case 6: r = d[i + 2]; g = d[i + 1]; b = d[i]; break;
                case 0: r = g = b = d[i]; break;
                case 1: r = g = b = 255; a = d[i]; break;
                case 3: r = g = b = d[i + 1]; a = d[i]; break;
                case 4: r = d[i + 1]; g = d[i]; b = 255; break;
                case 2: r = g = b = Ex4(d[i] >> 4); a = Ex4(d[i] & 15); break;
                default:
                    // Four-bit formats pack two texels per byte, and o moves by 4 bits per texel,
                    // so o & 4 picks the low nibble for even texels and the high nibble for odd
                    // ones.
                    int v = (d[i] >> (int)(o & 4)) & 15;
                    if (fmt == 12) r = g = b = Ex4(v);
                    else { r = g = b = 255; a = Ex4(v); }
                    break;
            }
        }
        px[0] = (byte)r; px[1] = (byte)g; px[2] = (byte)b; px[3] = (byte)a;
    }

    /// <summary>
    /// De-interleaves a tile index: x takes bits 0, 2 and 4, y takes bits 1, 3 and 5, so i = 5
    /// gives (3, 0) and i = 2 gives (0, 1).
    /// </summary>
    public static (int X, int Y) Morton(int i) => (i & 1 | (i >> 1) & 2 | (i >> 2) & 4, (i >> 1) & 1 | (i >> 2) & 2 | (i >> 3) & 4);

    // ETC1 intensity modifier table.
    private static readonly int[][] Mod = [[2, 8], [5, 17], [9, 29], [13, 42], [18, 60], [24, 80], [33, 106], [47, 183]];

    /// <summary>
    /// Returns the 16 colours column by column (index = x * 4 + y), the order Decode places them
    /// in.
    /// </summary>
    public static (int R, int G, int B)[] Etc(ulong v)
    {
        // Sign-extends a 3-bit delta: 0..3 stay the same, 4..7 become -4..-1.
        static int S3(int o) => o <= 3 ? o : o - 8;

        int[] bc = new int[3], bb = new int[3];
        // Differential mode: the second colour is the first colour's 5-bit value plus a signed
        // 3-bit delta, clamped to 0..31 before widening.
        if (((v >> 33) & 1) != 0)
        {
            int[] sh = [59, 51, 43];
            for (int k = 0; k < 3; k++)
            {
                bc[k] = Ex5((int)((v >> sh[k]) & 31));
                bb[k] = Ex5(Math.Min(31, Math.Max(0, (int)((v >> sh[k]) & 31) + S3((int)((v >> (sh[k] - 3)) & 7)))));
            }
        }
        else for (int k = 0; k < 3; k++)
        {
            // Individual mode: two separate 4-bit colours per channel, widened by multiplying by
            // 17.
            bc[k] = (int)((v >> (60 - 8 * k)) & 15) * 17;
            bb[k] = (int)((v >> (56 - 8 * k)) & 15) * 17;
        }

        var mod = new[] { Mod[(v >> 37) & 7], Mod[(v >> 34) & 7] };
        bool flip = ((v >> 32) & 1) != 0;
        int[][] bs = [bc, bb];
        var o = new (int R, int G, int B)[16];
        for (int i = 0; i < 16; i++)
        {
            int col = i >> 2, row = i & 3;
            // With flip set the block splits into top and bottom halves, otherwise into left and
            // right.
            int bi = (flip ? row >= 2 : col >= 2) ? 1 : 0;
            // Bit i picks the small or large magnitude and bit 16 + i negates it, so row [9, 29]
            // with both bits set gives -29.
            int delta = mod[bi][(int)((v >> i) & 1)] * (((v >> (16 + i)) & 1) != 0 ? -1 : 1);
            int[] b = bs[bi];
            static int Cl(int x) => Math.Min(255, Math.Max(0, x));
            o[i] = (Cl(b[0] + delta), Cl(b[1] + delta), Cl(b[2] + delta));
        }
        return o;
    }

    /// <summary>Decodes to RGBA; <c>swap</c> exchanges width and height.</summary>
    public static (int W, int H, byte[] Rgba) Decode(byte[] d, bool swap = false)
    {
        var (w, h, f) = Info(d);
        // The swap happens before padding, so it also swaps which padded size the tile loops
        // cover.
        if (swap) (w, h) = (h, w);
        if (f >= Bpp.Length) throw new InvalidDataException($"unsupported BCLIM format {f}");
        int pw = Pow2(w), ph = Pow2(h);
        // Output is packed at the real size; padded texels are decoded but not stored.
        var o = new byte[w * h * 4];
        long p = 0;
        if (f is 10 or 11)
        {   // ETC1: 4x4 blocks of 8 bytes (ETC1A4 puts 8 bytes of alpha before each), four blocks per 8x8 tile
            // An ETC1A4 block is 16 bytes, with the alpha word first and the colour word in the
            // last eight.
            int bw = f == 11 ? 16 : 8;
            for (int y = 0; y < ph; y += 8) for (int x = 0; x < pw; x += 8)
                for (int b = 0; b < 4; b++)
                {
                    ulong alpha = f == 11 ? BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan((int)p)) : 0;
                    var blk = Etc(BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan((int)p + bw - 8)));
                    p += bw;
                    for (int i = 0; i < 16; i++)
                    {
                        // Blocks in a tile run top-left, top-right, bottom-left, bottom-right;
                        // alpha uses one nibble per texel at bit i * 4.
                        int fx = x + (b & 1) * 4 + (i >> 2), gy = y + (b >> 1) * 4 + (i & 3);
                        if (fx >= w || gy >= h) continue;
                        int q = (gy * w + fx) * 4;
                        o[q] = (byte)blk[i].R; o[q + 1] = (byte)blk[i].G; o[q + 2] = (byte)blk[i].B; o[q + 3] = f == 11 ? (byte)(((alpha >> (i * 4)) & 15) * 17) : (byte)0xFF;
                    }
                }
            return (w, h, o);
        }
        int bpp = Bpp[f];
        for (int y = 0; y < ph; y += 8) for (int x = 0; x < pw; x += 8)
            for (int i = 0; i < 64; i++)
            {
                var (mx, my) = Morton(i);
                int gx = x + mx, gy = y + my;
                if (gx < w && gy < h) Pix(f, d, p, o.AsSpan((gy * w + gx) * 4, 4));
                // The pointer moves on even for skipped texels, because padding also takes up
                // space in the data.
                p += bpp;
            }
        return (w, h, o);
    }
}
