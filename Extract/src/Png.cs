/// <summary>
/// Writes straight 8-bit RGBA pixels as a PNG file. The rows are zlib-compressed into memory first,
/// then written after the PNG signature as IHDR, IDAT and IEND chunks, each closed by a CRC-32
/// built from the shared lookup table.
/// </summary>
static class Png
{
    /// <summary>
    /// Byte-wise CRC-32 table for the reflected polynomial 0xEDB88320, the checksum PNG chunks use.
    /// </summary>
    static readonly uint[] Crc = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ c >> 1 : c >> 1;
        return c;
    }).ToArray();

    public static void Write(string path, int w, int h, byte[] rgba, bool bottomUp = true)     // straight 8-bit RGBA
    {
        var raw = new MemoryStream();
        // The zlib stream must be disposed before raw.ToArray() so its final block and checksum
        // are flushed; leaveOpen keeps raw usable afterwards.
        using (var z = new System.IO.Compression.ZLibStream(raw, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            for (int r = 0; r < h; r++)                              // bottom row first by default (PICA textures are upside-down)
            {
                int y = bottomUp ? h - 1 - r : r;
                // Filter type 0 (None): each scanline is stored as-is behind this byte.
                z.WriteByte(0);
                z.Write(rgba, y * w * 4, w * 4);
            }

        using var f = File.Create(path);
        f.Write([137, 80, 78, 71, 13, 10, 26, 10]);

        var hdr = new byte[13];
        // Bit depth 8, colour type 6 (RGBA); the last three bytes stay zero for deflate, the
        // standard filters and no interlacing.
        BE(hdr, 0, (uint)w); BE(hdr, 4, (uint)h); hdr[8] = 8; hdr[9] = 6;
        Chunk(f, "IHDR", hdr);
        Chunk(f, "IDAT", raw.ToArray());
        Chunk(f, "IEND", []);
    }

    private static void BE(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o+1] = (byte)(v >> 16); b[o+2] = (byte)(v >> 8); b[o+3] = (byte)v; }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        BE(head, 0, (uint)data.Length);
        System.Text.Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
        uint c = uint.MaxValue;
        // The CRC covers the chunk type and data, not the length field.
        foreach (byte b in head.AsSpan(4).ToArray().Concat(data))
            c = Crc[((int)c ^ b) & 0xFF] ^ c >> 8;
        var foot = new byte[4];
        BE(foot, 0, c ^ uint.MaxValue);
        s.Write(head); s.Write(data); s.Write(foot);
    }
}
