/*
 * Parses a sound data archive held in one byte array. The constructor checks the magic, reads a
 * table of file offsets and lengths, and reads sequence, bank and wave-archive entries plus
 * optional names from an offset-indexed block. Bank instrument tables and wave-archive offset
 * tables are parsed on first use and cached under one lock, so Lookup and GetWave can be called
 * from several threads. Lookup maps a bank, program and key to a zone. GetWave follows the bank's
 * wave-archive ids to a SWAR file and decodes one sub-wave through DecodeSwav, which calls Adpcm
 * for compressed data.
 */
using System.Buffers.Binary;
using System.Text;

namespace Crosscurrent.Extract.Music;

/// <summary>One Seq table entry: the file holding this song plus its bank/vol hints.</summary>
public sealed record SeqInfo(int File, int Bank, int Vol);

/// <summary>One bank instrument slot: kind 0 = direct zone, 1 = contiguous keygroup zones
/// starting at key <see cref="Lo"/> (one per key), 2 = split (<see cref="Ends"/> = upper bounds).</summary>
public sealed record Inst(int Kind, int Lo, int[] Ends, Zone[] Zones);

/// <summary>Decoded SWAV sub-wave: float samples [-1,1], playback rate, loop start and end (in samples).</summary>
public sealed record Wave(float[] Data, int Rate, int Loop, int End);

/// <summary>
/// SDAT reader: file allocation table, sequence/bank/wave archive INFO, bank instrument formats
/// (direct, range, split) and SWAV formats 0/1/2 (PCM8, PCM16, IMA-ADPCM), plus the SYMB section names.
/// </summary>
public sealed class Sdat
{
    public SeqInfo?[] Seq { get; }
    public string?[] Names { get; }

    /// <summary>
    /// Held by reference, not copied, and FileSpan slices into it, so changes to the caller's array
    /// show through.
    /// </summary>
    private readonly byte[] b;                              // whole SDAT
    private readonly (int Off, int Len)[] fat;              // file position table
    private readonly (int Info, int[] Wav)?[] bank;         // bank file ids + wave archive info ids
    private readonly int[] wavearc;                         // wave archive INFO id -> SWAR file id (or -1)
    /// <summary>
    /// Keyed by bank index and never evicted.
    /// </summary>
    private readonly Dictionary<int, (int[] Wi, Inst?[] Ins)> banks = new();   // cache
    private readonly Dictionary<int, (byte[] S, uint[] O)> swars = new();      // swar cache
    /// <summary>
    /// Keyed by wave-archive INFO id and sub-wave index.
    /// </summary>
    private readonly Dictionary<(int, int), Wave?> waves = new();
    private readonly object gate = new();                   // Sdat is shared across export worker threads

    private uint U32(int o) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o));
    private int U16(int o) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(o));

    /// <summary>
    /// Returns n only when n items of size bytes fit in avail bytes, and a negative avail counts as
    /// zero. Dividing instead of multiplying n by size avoids overflow. Example: avail 40 and size
    /// 16 allow n up to 2, so n = 3 throws.
    /// </summary>
    private static int Count(uint n, int avail, int size) =>
        n <= (uint)Math.Max(avail, 0) / (uint)size ? (int)n : throw new InvalidDataException("count exceeds data");

    public Sdat(byte[] data)
    {
        b = data;
        // The 64-byte minimum keeps the header words read at 16, 24 and 32 in range.
        if (b.Length < 64 || Encoding.ASCII.GetString(b, 0, 4) != "SDAT") throw new InvalidDataException("not SDAT");
        int info = (int)U32(16), fatOff = (int)U32(24), sy = (int)U32(32);
        int n = Count(U32(sy + 8), b.Length - sy - 12, 16);
        fat = new (int, int)[n];
        for (int i = 0; i < n; i++)
            fat[i] = ((int)U32(sy + 12 + 16 * i), (int)U32(sy + 16 + 16 * i));

        // All three words are used as offsets, relative to fatOff, of the sequence, bank and
        // wave-archive reference lists.
        int refOff = (int)U32(fatOff + 8), seqCnt = (int)U32(fatOff + 16), waCnt = (int)U32(fatOff + 20);
        // Reads a count word at bas+off, then that many 32-bit offsets, each relative to bas; a
        // zero offset marks an absent entry.
        int[] Refs(int bas, int off)
        {
            int vbywa = bas + off, c = Count(U32(vbywa), b.Length - vbywa - 4, 4);
            var r = new int[c];
            for (int i = 0; i < c; i++) r[i] = (int)U32(vbywa + 4 + 4 * i);
            return r;
        }
        var seqP = Refs(fatOff, refOff);
        Seq = new SeqInfo?[seqP.Length];
        for (int i = 0; i < seqP.Length; i++)
            if (seqP[i] != 0) { int o = fatOff + seqP[i]; Seq[i] = new SeqInfo(U16(o), U16(o + 4), b[o + 6]); }
        var bkP = Refs(fatOff, seqCnt);
        bank = new (int, int[])?[bkP.Length];
        for (int i = 0; i < bkP.Length; i++)
            if (bkP[i] != 0) { int o = fatOff + bkP[i]; bank[i] = (U16(o), new[] { U16(o + 4), U16(o + 6), U16(o + 8), U16(o + 10) }); }
        var waP = Refs(fatOff, waCnt);
        wavearc = new int[waP.Length];
        // -1 marks an empty wave-archive slot, which GetWave checks.
        for (int i = 0; i < waP.Length; i++) wavearc[i] = waP[i] == 0 ? -1 : U16(fatOff + waP[i]);

        Names = new string?[Seq.Length];
        // Without this tag every name stays null.
        if (Encoding.ASCII.GetString(b, info, 4) == "SYMB")
        {
            // The word at info+8 locates a reference list whose offsets are relative to info.
            int sp = (int)U32(info + 8);
            var p = Refs(info, sp);
            // Each name runs to the next zero byte, or to the end of data. Name entries beyond the
            // sequence count are ignored.
            for (int i = 0; i < Math.Min(p.Length, Names.Length); i++)
                if (p[i] != 0) { int o = info + p[i], e = Array.IndexOf(b, (byte)0, o); if (e < 0) e = b.Length; Names[i] = Encoding.Latin1.GetString(b, o, e - o); }
        }
    }

    /// <summary>
    /// FileSpan is a view into the archive array, while File copies the bytes out, so callers may
    /// keep or change that result.
    /// </summary>
    public ReadOnlySpan<byte> FileSpan(int fid) => b.AsSpan(fat[fid].Off, fat[fid].Len);
    public byte[] File(int fid) => b.AsSpan(fat[fid].Off, fat[fid].Len).ToArray();

    /// <summary>
    /// Builds a zone from the 10 bytes at o: two 16-bit fields, then six single bytes, with t
    /// passed as the first constructor argument.
    /// </summary>
    private static Zone One(ReadOnlySpan<byte> d, int o, int t)
    {
        int fine = t;
        return new Zone(fine, BinaryPrimitives.ReadUInt16LittleEndian(d[o..]), BinaryPrimitives.ReadUInt16LittleEndian(d[(o + 2)..]),
            d[o + 4], d[o + 5], d[o + 6], d[o + 7], d[o + 8], d[o + 9]);
    }

    /// <summary>
    /// t is the record type byte and off the record's offset within the bank file. Types 1 to 5
    /// give one direct zone, 16 and 17 the keygroup and split layouts, and 0 or any unknown type an
    /// empty slot.
    /// </summary>
    private static Inst? MakeInst(ReadOnlySpan<byte> d, int t, int off) => t switch
    {
        0 => null,
        >= 1 and <= 5 or 32768 => new Inst(0, 0, Array.Empty<int>(), new[] { One(d, off, t) }),
        16 => Range(d, off),
        17 => Split(d, off),
        _ => null
    };

    private static Inst Range(ReadOnlySpan<byte> d, int off)     // one wave per consecutive key
    {
        // Low and high key bytes, then one 12-byte entry per key: a 16-bit type, then a 10-byte
        // zone. Example: lo 36 and hi 38 give three zones, and hi below lo gives none.
        int lo = d[off], hi = d[off + 1], n = Math.Max(hi - lo + 1, 0);
        var z = new Zone[n];
        for (int i = 0; i < n; i++) z[i] = One(d, off + 4 + 12 * i, BinaryPrimitives.ReadUInt16LittleEndian(d[(off + 2 + 12 * i)..]));
        return new Inst(1, lo, Array.Empty<int>(), z);
    }

    private static Inst Split(ReadOnlySpan<byte> d, int off)     // up to 8 bands by upper key
    {
        int n = 8;
        // Eight upper-bound bytes come first. If the last one is zero, the band count is the
        // number of leading nonzero bounds. Example: bounds 40, 60, 127, 0, ... give three bands.
        if (d[off + 7] == 0) { n = 0; while (n < 8 && d[off + n] != 0) n++; }
        var ends = new int[n]; var z = new Zone[n];
        // Each band's 12-byte entry follows the bounds: a 16-bit type, then its 10-byte zone.
        for (int i = 0; i < n; i++) { ends[i] = d[off + i]; z[i] = One(d, off + 8 + 12 * i + 2, BinaryPrimitives.ReadUInt16LittleEndian(d[(off + 8 + 12 * i)..])); }
        return new Inst(2, 0, ends, z);
    }

    private (int[] W, Inst?[] Inst) GetBank(int bi)
    {
        lock (gate)
        {
            // Parsing and storing happen inside the lock, so two threads never fill the cache at
            // once, and later calls return the stored tuple.
            if (banks.TryGetValue(bi, out var v)) return v;
            // Callers must pass an index whose bank entry is non-null; Lookup checks this before
            // calling.
            var bk = bank[bi]!.Value;
            var d = FileSpan(bk.Info);
            // The bank file holds an instrument count at byte 56 and 4-byte records from byte 60,
            // each a type byte and a 16-bit offset into the file.
            int n = Count(BinaryPrimitives.ReadUInt32LittleEndian(d[56..]), d.Length - 60, 4);
            var inst = new Inst?[n];
            for (int i = 0; i < n; i++) inst[i] = MakeInst(d, d[60 + 4 * i], BinaryPrimitives.ReadUInt16LittleEndian(d[(61 + 4 * i)..]));
            return banks[bi] = (bk.Wav, inst);
        }
    }

    /// <summary>
    /// The zone this patch/key resolves to, or null. Contiguous keygroups (kind 1) index by key minus
    /// <see cref="Inst.Lo"/>; splits (kind 2) take the first band whose upper bound holds the key.
    /// </summary>
    public Zone? Lookup(int bi, int prog, int key)
    {
        if (bi >= bank.Length || bank[bi] == null) return null;
        var inst = GetBank(bi).Inst;
        if (prog >= inst.Length || inst[prog] is not { } e) return null;
        if (e.Kind == 0) return e.Zones[0];
        // Example: with Lo 36, key 37 takes zone 1, and keys outside the run give null.
        if (e.Kind == 1) { int i = key - e.Lo; return i < 0 || i >= e.Zones.Length ? null : e.Zones[i]; }
        // With bounds 40, 60 and 127, key 50 takes band 1, and a key above the last bound falls
        // through to null.
        for (int i = 0; i < e.Ends.Length; i++) if (key <= e.Ends[i]) return e.Zones[i];
        return null;
    }

    public Wave? GetWave(int bi, int waidx, int swav)
    {
        var wa = GetBank(bi).W;
        if (waidx >= wa.Length) return null;
        int id = wa[waidx];
        // 0xFFFF marks an unused slot. Ids outside the table, or with no SWAR file, also give
        // null.
        if (id == 0xFFFF || id >= wavearc.Length || wavearc[id] < 0) return null;
        lock (gate)
        {
            if (waves.TryGetValue((id, swav), out var w)) return w;
            int swar = wavearc[id];
            // Each SWAR file is read once: sub-wave count at byte 56, then 32-bit offsets from
            // byte 60, each relative to the file start.
            if (!swars.TryGetValue(swar, out var sw))
            {
                var d = File(swar);
                int n = Count(BitConverter.ToUInt32(d, 56), d.Length - 60, 4);
                var o = new uint[n];
                for (int i = 0; i < n; i++) o[i] = BitConverter.ToUInt32(d, 60 + 4 * i);
                swars[swar] = sw = (d, o);
            }
            // An out-of-range sub-wave returns null without touching the cache.
            if (swav >= sw.O.Length) return null;
            // Clearing the whole decoded-wave cache past 600 entries bounds its memory, while the
            // SWAR byte cache is kept.
            if (waves.Count > 600) waves.Clear();
            return waves[(id, swav)] = DecodeSwav(sw.S, (int)sw.O[swav]);
        }
    }

    /// <summary>IMA-ADPCM step table; the block header holds an int16 predictor and a step index, then nibbles follow, low nibble first.</summary>
    private static readonly int[] Step =
    {
        7,8,9,10,11,12,13,14,16,17,19,21,23,25,28,31,34,37,41,45,50,55,60,66,73,
        80,88,97,107,118,130,143,157,173,190,209,230,253,279,307,337,371,408,449,
        494,544,598,658,724,796,876,963,1060,1166,1282,1411,1552,1707,1878,2066,
        2272,2499,2749,3024,3327,3660,4026,4428,4871,5358,5894,6484,7132,7845,
        8630,9493,10442,11487,12635,13899,15289,16818,18500,20350,22385,24623,
        27086,29794,32767
    };
    private static readonly int[] IdxAdj = { -1, -1, -1, -1, 2, 4, 6, 8 };

    /// <summary>
    /// Decodes nbytes bytes from o: a 4-byte header, then two samples per byte. The result holds
    /// (nbytes - 4) * 2 floats, or fewer if the span ends first.
    /// </summary>
    public static float[] Adpcm(ReadOnlySpan<byte> d, int o, int nbytes)
    {
        int pred = BinaryPrimitives.ReadInt16LittleEndian(d[o..]);
        // Clamped to 88, the last index of Step's 89 entries.
        int idx = Math.Min((int)BinaryPrimitives.ReadUInt16LittleEndian(d[(o + 2)..]), 88);
        int end = Math.Min(o + nbytes, d.Length);
        var s = new float[Math.Max(end - o - 4, 0) * 2];
        int n = 0;
        for (int p = o + 4; p < end; p++)
        {
            int c = d[p];
            for (int h = 0; h < 2; h++)
            {
                int nb = h == 0 ? c & 0xF : c >> 4;
                // Example: idx 0 gives step 7. Nibble 5 adds 7>>3 = 0, 7>>2 = 1 and 7, so pred
                // rises by 8 and idx moves by IdxAdj[5] = 4.
                int st = Step[idx], df = st >> 3;
                if ((nb & 1) != 0) df += st >> 2;
                if ((nb & 2) != 0) df += st >> 1;
                if ((nb & 4) != 0) df += st;
                pred = (nb & 8) != 0 ? pred - df : pred + df;
                // The predictor stays within the int16 range, so each scaled sample lies in [-1,
                // 1).
                pred = Math.Clamp(pred, -32768, 32767);
                idx = Math.Clamp(idx + IdxAdj[nb & 7], 0, 88);
                s[n++] = pred / 32768f;
            }
        }
        return s;
    }

    public static Wave DecodeSwav(ReadOnlySpan<byte> d, int o)
    {
        int fmt = d[o], loop = d[o + 1];
        // Bytes 4 and 5 of the 12-byte header are not read, and loopPos counts 4-byte words from
        // the start of data.
        int rate = BinaryPrimitives.ReadUInt16LittleEndian(d[(o + 2)..]), loopPos = BinaryPrimitives.ReadUInt16LittleEndian(d[(o + 6)..]);
        int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(d[(o + 8)..]);   // words of 4 bytes after the loop start
        // The byte count is (loopPos + len) words, computed in long so large values cannot
        // overflow, and capped at what the span holds.
        int data = o + 12, nb = (int)Math.Min((loopPos + (long)(uint)len) * 4, Math.Max(d.Length - data, 0));
        float[] s;
        int loopSample;
        // One signed byte per sample, so each word holds four samples.
        if (fmt == 0)
        {
            s = new float[Math.Min(nb, d.Length - data)];
            for (int i = 0; i < s.Length; i++) s[i] = (sbyte)d[data + i] / 128f;
            loopSample = loopPos * 4;
        }
        else if (fmt == 1)
        {
            // Two bytes per sample, so each word holds two.
            int cnt = Math.Min(nb / 2, (d.Length - data) / 2);
            s = new float[cnt];
            for (int i = 0; i < cnt; i++) s[i] = BinaryPrimitives.ReadInt16LittleEndian(d[(data + 2 * i)..]) / 32768f;
            loopSample = loopPos * 2;
        }
        else                                                // IMA-ADPCM: first sample and index sit in the header
        {
            // Any format other than 0 or 1 is decoded here, and nb includes the 4-byte block
            // header.
            s = Adpcm(d, data, nb);
            // Example: loopPos 3 leaves two data words before the loop, so the loop starts at
            // sample 16.
            loopSample = (loopPos - 1) * 8;                 // header word, then 8 nibbles per word
        }
        // A zero loop flag gives a loop of -1, and End is the decoded sample count.
        return new Wave(s, rate, loop != 0 ? loopSample : -1, s.Length);
    }
}
