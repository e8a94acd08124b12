// GARC containers: a table of files, each holding up to 32 subfiles.

internal sealed class Garc
{
    // entry = file × subfile, as the game addresses them
    private readonly List<List<(long At, int Size)>> entries = [];
    private readonly Ctr ctr;
    private readonly string name;
    private readonly long data;

    public int Count => entries.Count;                              // number of files
    public int Subs(int e) => entries[e].Count;                     // number of subfiles in a file

    public Garc(Ctr ctr, string name)
    {
        this.ctr = ctr;
        this.name = name;

        var head = ctr.Read(name, 0, 0x1C);
        if (System.Text.Encoding.ASCII.GetString(head, 0, 4) != "CRAG") throw new InvalidDataException(name + " is not a GARC");
        int headerSize = BitConverter.ToInt32(head, 4);
        int version    = BitConverter.ToUInt16(head, 10);
        data           = BitConverter.ToUInt32(head, 16);

        // Everything before the data offset (the header and both tables) is read in one piece, and
        // all positions below index into it.
        var d = ctr.Read(name, 0, (int)data);
        int p = headerSize;
        int entryCount = BitConverter.ToUInt16(d, p + 8);
        // Each file is reached through this table of offsets, so entries come out in the table's
        // order and not the order they sit on disk.
        var remap = Enumerable.Range(0, entryCount).Select(i => BitConverter.ToInt32(d, p + 12 + i * 4)).ToArray();

        // This skips the first table by its own length field to reach the second.
        p += BitConverter.ToInt32(d, p + 4);
        foreach (int r in remap)
        {
            int at = p + 12 + r;
            uint mask = BitConverter.ToUInt32(d, at); at += 4;
            var subs = new List<(long, int)>();
            for (int i = 0; i < 32; i++)
            {
                // Only the set bits of the mask have a stored record, in bit order, so subfile
                // indexes are packed and skip the missing ones.
                if ((mask >> i & 1) == 0) continue;
                // A subfile's start is relative to the data offset, and Raw adds the data offset
                // back.
                subs.Add((BitConverter.ToUInt32(d, at), BitConverter.ToInt32(d, at + 8)));
                at += version == 0x400 ? 12 : 16;                   // 12-byte entries in version 0x400, 16 otherwise
            }
            entries.Add(subs);
        }
    }

    public byte[] this[int entry, int sub = 0] => Gf.Unpack(Raw(entry, sub));
    public byte[] Raw(int entry, int sub = 0) { var (at, size) = entries[entry][sub]; return ctr.Read(name, data + at, size); }

    public override string ToString() => name;
}

// GF sub-format compression (a .pak container and LZ77).
internal static class Gf
{
    // The container directly under a .garc subfile: a little header and the offsets of what's inside.
    public static List<byte[]> Pak(byte[] d)
    {
        int count = BitConverter.ToUInt16(d, 2);
        // There are count + 1 offsets, so each piece ends where the next one starts.
        var offs = Enumerable.Range(0, count + 1).Select(i => BitConverter.ToInt32(d, 4 + i * 4)).ToArray();
        return Enumerable.Range(0, count).Select(i => d.AsSpan(offs[i], offs[i + 1] - offs[i]).ToArray()).ToList();
    }

    // LZ77 (type 0x11). Anything else, or anything that fails to decode, comes back as it is.
    public static byte[] Unpack(byte[] d)
    {
        if (d.Length < 4 || d[0] != 0x11) return d;
        try { return Lz11(d); } catch (Exception e) when (e is IndexOutOfRangeException or InvalidDataException) { return d; }
    }

    private static byte[] Lz11(byte[] d)
    {
        int size = d[1] | d[2] << 8 | d[3] << 16;
        int s = 4;
        // A 24-bit size of zero means the real size follows as a 32-bit value.
        if (size == 0)                                                  // over 16 MiB: a 32-bit size instead
        {
            if (d.Length < 8) throw new InvalidDataException("LZ11: truncated header");
            size = BitConverter.ToInt32(d, 4); s = 8;
        }
        // a 4-byte back-reference expands to at most 0x10110 bytes, so no stream can decode to more than that per input byte
        if (size < 0 || size > (long)(d.Length - s) * 0x10110) throw new InvalidDataException("LZ11: bad size");

        var o = new byte[size];
        int n = 0;
        while (n < size)
        {
            byte flags = d[s++];
            for (int bit = 0; bit < 8 && n < size; bit++)
            {
                // Flag bits are read from the most significant bit down, and each one marks either
                // a literal byte or a back-reference.
                if ((flags & 0x80 >> bit) == 0)
                {
                    o[n++] = d[s++];
                    continue;
                }
                // A back-reference, whose length and distance are packed two different ways depending on the first nibble...
                int a = d[s] >> 4, count, disp;
                // Disp is counted back from the current output position, so a reference into the
                // output before position zero throws and the input comes back unchanged.
                if (a == 0) { count = ((d[s] & 0xF) << 4 | d[s + 1] >> 4) + 17;           disp = ((d[s + 1] & 0xF) << 8 | d[s + 2]) + 1; s += 3; }
                else if (a == 1) { count = ((d[s] & 0xF) << 12 | d[s + 1] << 4 | d[s + 2] >> 4) + 273; disp = ((d[s + 2] & 0xF) << 8 | d[s + 3]) + 1; s += 4; }
                else { count = a + 1;                                                    disp = ((d[s] & 0xF) << 8 | d[s + 1]) + 1; s += 2; }
                // The copy goes one byte at a time, so when disp is smaller than count, bytes
                // written in this same run are copied again to give a repeat.
                for (int i = 0; i < count && n < size; i++, n++) o[n] = o[n - disp];
            }
        }
        return o;
    }
}
