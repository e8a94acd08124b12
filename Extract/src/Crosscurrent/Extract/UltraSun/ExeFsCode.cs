namespace Crosscurrent.Extract.UltraSun;

/// <summary>The game's code (<c>.code</c>) out of the ExeFS of a .3ds image's first NCCH partition,
/// decompressed when the exheader marks it compressed. Callers index it by virtual address - 0x100000.</summary>
public static class ExeFsCode
{
    public static byte[] Read(string romPath)
    {
        using var f = File.OpenRead(romPath);
        byte[] At(long o, int n)
        {
            var b = new byte[n];
            f.Seek(o, SeekOrigin.Begin);
            f.ReadExactly(b);
            return b;
        }

        var ncsd = At(0, 0x200);
        if (System.Text.Encoding.ASCII.GetString(ncsd, 0x100, 4) != "NCSD") throw new InvalidDataException("not a .3ds (NCSD) image");
        // Partition and ExeFS offsets are counted in 512-byte media units.
        long ncch = BitConverter.ToUInt32(ncsd, 0x120) * 512L;
        var h = At(ncch, 0x400);
        if (System.Text.Encoding.ASCII.GetString(h, 0x100, 4) != "NCCH") throw new InvalidDataException("no NCCH partition");
        if ((h[0x18F] & 4) == 0)
            throw new InvalidDataException("encrypted ROM: decrypt it first (e.g. with your own console / GodMode9).");
        long exefs = ncch + BitConverter.ToUInt32(h, 0x1A0) * 512L;
        var table = At(exefs, 0x200);
        // Up to ten {name[8], offset, size} entries; file data starts after the 0x200-byte header.
        for (int i = 0; i < 10; i++)
        {
            if (System.Text.Encoding.ASCII.GetString(table, i * 16, 8).TrimEnd('\0') != ".code") continue;
            var code = At(exefs + 0x200 + BitConverter.ToUInt32(table, i * 16 + 8), (int)BitConverter.ToUInt32(table, i * 16 + 12));
            // Exheader (right after the 0x200-byte NCCH header), system control info flag byte 0xD, bit 0: the code is compressed.
            return (h[0x200 + 0xD] & 1) != 0 ? Blz(code) : code;
        }
        throw new InvalidDataException("no .code in the ExeFS");
    }

    /// <summary>Bottom-up LZ ("BLZ"), as used for 3DS code and DS ARM9 images. The last 8 bytes are the footer:
    /// the size of the compressed tail (24 bits) and of the footer itself (byte 3), then how much the data grows.
    /// Everything before the compressed tail is stored as it is; the tail is decoded from its end backwards.</summary>
    public static byte[] Blz(byte[] data)
    {
        int grow = BitConverter.ToInt32(data, data.Length - 4);
        if (grow == 0) return data[..^8];
        int footer = data[data.Length - 5];
        int tail = BitConverter.ToInt32(data, data.Length - 8) & 0xFFFFFF;
        int plain = data.Length - tail;
        var o = new byte[data.Length + grow];
        Array.Copy(data, o, plain);
        int src = data.Length - footer, dst = o.Length;
        while (dst > plain)
        {
            byte flags = data[--src];
            for (int bit = 0; bit < 8 && dst > plain; bit++, flags <<= 1)
            {
                if ((flags & 0x80) == 0) { o[--dst] = data[--src]; continue; }
                // A back-reference: 4 bits of length - 3, 12 bits of distance - 3, counted towards the end.
                int hi = data[--src], lo = data[--src];
                int len = (hi >> 4) + 3, disp = ((hi & 0xF) << 8 | lo) + 3;
                for (int i = 0; i < len && dst > plain; i++) { dst--; o[dst] = o[dst + disp]; }
            }
        }
        return o;
    }
}
