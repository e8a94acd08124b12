using System.Buffers.Binary;
using System.Text;

namespace Crosscurrent.Extract.UltraSun;

/// <summary>CSAR sound archive: INFO (0x2001) holds the typed entry tables;
/// FILE (0x2002) holds the blobs the offsets point to.</summary>
internal sealed class Bcsar
{
    private readonly byte[] d;
    private readonly Dictionary<int, int> tabs = new();
    private readonly int fbody;

    private static uint U32(byte[] b, int o) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o));
    private static int U16(byte[] b, int o) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(o));

    public Bcsar(byte[] data)
    {
        d = data;
        // The header holds three section references of 12 bytes each, starting at 20: a 16-bit
        // type id, then a 32-bit offset four bytes later.
        if (d.Length < 64 || d[0] != 'C' || d[1] != 'S' || d[2] != 'A' || d[3] != 'R')
            throw new InvalidDataException("not a CSAR");
        var refs = new Dictionary<int, uint>();
        for (int i = 0; i < 3; i++)
            refs[U16(d, 20 + i * 12)] = U32(d, 24 + i * 12);
        // Section offsets point at the 8-byte section header, so the body starts 8 bytes in; INFO
        // table offsets are relative to that body.
        int info = (int)refs[0x2001] + 8;
        fbody = (int)refs[0x2002] + 8;
        if (d[info - 8] != 'I') throw new InvalidDataException("no INFO");
        // Exactly eight typed tables are read from the INFO body, each an 8-byte pair of type id
        // and body-relative offset.
        for (int s = 0; s < 8; s++)
            tabs[U16(d, info + s * 8)] = info + (int)U32(d, info + s * 8 + 4);
    }

    /// <summary>Absolute offsets of the type's entries.</summary>
    public int[] Entries(int type)
    {
        int t = tabs[type];
        // A table starts with its entry count; entry references follow from byte 8 in 8-byte
        // steps, with their offset in the second word, relative to the table.
        return Enumerable.Range(0, (int)U32(d, t)).Select(i => t + (int)U32(d, t + 8 + i * 8)).ToArray();
    }

    public byte[]? File(int i)
    {
        int en = Entries(0x2106)[i];
        // Only entries tagged 0x220c carry an offset and size into the FILE body; any other entry
        // gives null.
        if (U16(d, en) != 0x220c) return null;
        return d.AsSpan(fbody + (int)U32(d, en + 16), (int)U32(d, en + 20)).ToArray();
    }

    private static int Find(byte[] q, string tag)
    {
        // This is a plain byte scan for the first match, so a tag that also occurs earlier inside
        // data would be found there instead.
        for (int o = 0; o + 4 <= q.Length; o++)
            if (q[o] == tag[0] && q[o + 1] == tag[1] && q[o + 2] == tag[2] && q[o + 3] == tag[3]) return o;
        return -1;
    }

    public static List<(string Name, uint Idx)> Labels(byte[] q)
    {
        var list = new List<(string, uint)>();
        int lb = Find(q, "LABL");
        if (lb < 0) return list;
        int n = (int)U32(q, lb + 8);
        for (int i = 0; i < n; i++)
        {
            // Label entry offsets are relative to the LABL body, which begins 8 bytes after the
            // tag.
            int e = lb + 8 + (int)U32(q, lb + 16 + i * 8);
            // Each label entry gives its index at +4, its name length at +8 and the name at +12;
            // trailing NULs are dropped.
            list.Add((Encoding.Latin1.GetString(q, e + 12, (int)U32(q, e + 8)).TrimEnd('\0'), U32(q, e + 4)));
        }
        return list;
    }

    /// <summary>Sequence entries grouped by their sequence file and paired with
    /// that file's labels in offset order (DELAY_ labels skipped). Yields the
    /// label, the entry row, the bank index (null when none) and the byte that
    /// follows the first 0x81 command within 48 bytes of the label's offset.</summary>
    public IEnumerable<(string Name, int Row, int? Layer, int Side)> Sequences()
    {
        var swars = new SortedDictionary<uint, List<(int Row, int? Layer)>>();
        int[] seqs = Entries(0x2100);
        for (int r = 0; r < seqs.Length; r++)
        {
            int e = seqs[r];
            // Only sequence entries carrying the 0x2203 extra-info reference are grouped; the
            // others have no bank data to read here.
            if (U16(d, e + 12) != 0x2203) continue;
            int o = e + (int)U32(d, e + 16);
            int h = o + (int)U32(d, o + 4);
            if (!swars.TryGetValue(U32(d, e), out var rows)) swars[U32(d, e)] = rows = new();
            // A zero bank count gives a null bank; otherwise the low 24 bits of the first bank
            // reference are the bank index.
            rows.Add((r, U32(d, h) == 0 ? null : (int)(U32(d, h + 4) & 0xffffff)));
        }
        foreach (var (fi, srows) in swars)
        {
            byte[] q = File((int)fi)!;
            var names = Labels(q).Where(l => !l.Item1.StartsWith("DELAY_")).OrderBy(l => l.Idx).ToList();
            int ds = Find(q, "DATA") + 8;
            // Labels and rows are paired by position, so any surplus on either side is dropped.
            for (int k = 0; k < Math.Min(names.Count, srows.Count); k++)
            {
                int r = (int)names[k].Idx, s = 0;
                // The scan stops one byte before the end so that the byte after a 0x81 can always
                // be read.
                for (int o = r; o < Math.Min(r + 48, q.Length - ds - 1); o++)
                    if (q[ds + o] == 0x81) { s = q[ds + o + 1]; break; }
                yield return (names[k].Name, srows[k].Row, srows[k].Layer, s);
            }
        }
    }

    /// <summary>The bank's wave: its member blob out of the wave archive, or null when the bank has none.</summary>
    public byte[]? Wave(int bank)
    {
        byte[] bk = File((int)U32(d, Entries(0x2101)[bank]))!;
        int c = Find(bk, "INFO") + 8;
        int sound = c + (int)U32(bk, c + 4);
        // A zero count in the bank's info body means the bank has no wave to return.
        if (U32(bk, sound) == 0) return null;
        int wi = (int)U32(bk, sound + 4) & 0xffffff;
        return Cwav(File((int)U32(d, Entries(0x2103)[wi]))!, (int)U32(bk, sound + 8));
    }

    /// <summary>One member blob out of a CWAR archive.</summary>
    public static byte[] Cwav(byte[] w, int idx)
    {
        if (w[0] != 'C' || w[1] != 'W' || w[2] != 'A' || w[3] != 'R') throw new InvalidDataException("not CWAR");
        int info = (int)U32(w, 24), data = (int)U32(w, 36);
        if (w[info] != 'I') throw new InvalidDataException("bad CWAR");
        // Member entries are 12 bytes each after a 4-byte count; the second word is the offset
        // from the DATA body and the third the size.
        int inf = info + 8, at = inf + 4 + idx * 12;
        int s = data + 8 + (int)U32(w, at + 4);
        return w.AsSpan(s, (int)U32(w, at + 8)).ToArray();
    }
}
