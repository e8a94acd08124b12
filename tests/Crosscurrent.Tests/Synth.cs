using System.Buffers.Binary;
using System.Text;

namespace Crosscurrent.Tests;

/// <summary>Small synthetic dumps, laid out as the public formats are.</summary>
static class Synth
{
    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "cc-test-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(d);
        return d;
    }

    public static string Write(string dir, string name, byte[] data)
    {
        var p = Path.Combine(dir, name);
        File.WriteAllBytes(p, data);
        return p;
    }

    static void U16(byte[] d, int o, int v) => BinaryPrimitives.WriteUInt16LittleEndian(d.AsSpan(o), (ushort)v);
    static void U32(byte[] d, int o, long v) => BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(o), (uint)v);
    static void Ascii(byte[] d, int o, string s) => Encoding.ASCII.GetBytes(s).CopyTo(d, o);

    /// <summary>Appends pieces at 4-byte aligned offsets; returns each one's offset.</summary>
    sealed class Blob
    {
        public readonly MemoryStream S = new();
        public int Add(byte[] b, int align = 4)
        {
            while (S.Length % align != 0) S.WriteByte(0);
            int at = (int)S.Length; S.Write(b); return at;
        }
        public byte[] Bytes => S.ToArray();
    }

    // ---- GBA -------------------------------------------------------------------------------

    /// <summary>A GBA cartridge header: logo start, game code at 0xAC, fixed 0x96, revision at 0xBC.</summary>
    public static byte[] Gba(string code, int size = 0x400, int revision = 0)
    {
        var d = new byte[size];
        d[4] = 0x24; d[5] = 0xFF; d[0xB2] = 0x96; d[0xBC] = (byte)revision;
        Ascii(d, 0xAC, code);
        return d;
    }

    const uint Rom = 0x08000000;

    /// <summary>Gen 3 text: A-Z, space, then 0xFF.</summary>
    static void G3(byte[] d, int o, string s)
    {
        foreach (var c in s) d[o++] = c == ' ' ? (byte)0 : (byte)(187 + c - 'A');
        d[o] = 0xFF;
    }

    /// <summary>FireRed (USA 1.0) with what every FireRed job reads: an M4A song table (two music songs on a
    /// square-wave voice, the rest sound effects), the badge palettes and LZ77 icon sheets, one wild map, the
    /// trainer, species-name, prize and item tables at their USA 1.0 addresses.</summary>
    public static byte[] FireRed()
    {
        var d = Gba("BPRE", 0x3E0000);
        // M4A: voice group (one square-wave voice), a track (voice 0, a 96-tick note, a 96-tick wait, end), a header.
        d[0x1000] = 1; d[0x1001] = 60; d[0x100A] = 15;
        new byte[] { 0xBD, 0, 0xFF, 60, 127, 0xB0, 0xB1 }.CopyTo(d, 0x1100);
        d[0x1200] = 1; U32(d, 0x1204, Rom + 0x1000); U32(d, 0x1208, Rom + 0x1100);
        for (int i = 0; i < 120; i++)
        {
            U32(d, 0x2000 + 8 * i, Rom + 0x1200);
            if (i >= 2) { U16(d, 0x2004 + 8 * i, 1); U16(d, 0x2006 + 8 * i, 1); }
        }
        // Badges: four 32-byte palettes, then two LZ77 sheets of 1024 bytes (literal blocks only).
        int pal = 0x3000;
        for (int k = 0; k < 4; k++)
        {
            U16(d, pal + 32 * k, 0x5FDF); U16(d, pal + 32 * k + 2, 0x7FFF); U16(d, pal + 32 * k + 6, 0x7BDD);
        }
        U16(d, pal + 8, 0x737B);
        var sheet = new byte[1024];
        for (int i = 0; i < sheet.Length; i++) sheet[i] = (byte)(i % 3 == 0 ? 0x21 : 0x43);
        int at = pal + 128;
        for (int s = 0; s < 2; s++)
        {
            var lz = Lz77Literal(sheet);
            lz.CopyTo(d, at);
            at = (at + lz.Length + 3) & ~3;
        }
        // Wild encounters: header table at 0x3C9CB8, 30 headers (the first with a grass table), then 0xFF.
        d[0x10000] = 21; U32(d, 0x10004, Rom + 0x10010);
        for (int i = 0; i < 12; i++) { d[0x10010 + 4 * i] = 3; d[0x10011 + 4 * i] = 5; U16(d, 0x10012 + 4 * i, 16 + i); }
        int tab = 0x3C9CB8;
        d[tab] = 3; d[tab + 1] = 19; U32(d, tab + 4, Rom + 0x10000);
        for (int g = 1; g < 30; g++) { d[tab + 20 * g] = 1; d[tab + 20 * g + 1] = (byte)g; }
        d[tab + 20 * 30] = 0xFF;
        // Items (44-byte records: 1 MASTER BALL, 2 POTION), species names (11 bytes), prize table.
        G3(d, 0x3DB028 + 44, "MASTER BALL"); G3(d, 0x3DB028 + 88, "POTION");
        G3(d, 0x245EE0 + 11, "BULBASAUR");
        d[0x24F220] = 5; d[0x24F221] = 8; d[0x24F224] = 0xFF; d[0x24F225] = 5;
        // Trainer 1: class 5, two mons with held items, items MASTER BALL and an unknown one.
        int t = 0x23EAC8 + 40;
        d[t] = 2; d[t + 1] = 5; U16(d, t + 16, 1); U16(d, t + 18, 7); U32(d, t + 28, 4); d[t + 32] = 2; U32(d, t + 36, Rom + 0x11000);
        for (int i = 0; i < 2; i++) { U16(d, 0x11000 + 8 * i, 255); d[0x11002 + 8 * i] = (byte)(10 + i); U16(d, 0x11004 + 8 * i, 1 + i); U16(d, 0x11006 + 8 * i, 2); }
        return d;
    }

    static byte[] Lz77Literal(byte[] data)
    {
        var o = new MemoryStream();
        o.WriteByte(0x10); o.WriteByte((byte)data.Length); o.WriteByte((byte)(data.Length >> 8)); o.WriteByte((byte)(data.Length >> 16));
        for (int i = 0; i < data.Length; i += 8)
        {
            o.WriteByte(0);
            o.Write(data, i, Math.Min(8, data.Length - i));
        }
        return o.ToArray();
    }

    // ---- Nintendo DS -------------------------------------------------------------------------

    /// <summary>An NDS image: header (title, code, FNT/FAT), a file name table built from the paths, the files.</summary>
    public static byte[] Nds(string title, string code, IDictionary<string, byte[]> files, byte[]? extra = null)
    {
        // Directories in order of first appearance; each lists its files and subdirectories.
        var dirs = new List<string> { "" };
        foreach (var p in files.Keys)
            for (int i = p.IndexOf('/'); i >= 0; i = p.IndexOf('/', i + 1))
                if (!dirs.Contains(p[..i])) dirs.Add(p[..i]);
        string Parent(string dir) => dir.Contains('/') ? dir[..dir.LastIndexOf('/')] : "";
        var order = new List<string>();
        var subTables = new List<byte[]>();
        foreach (var dir in dirs)
        {
            var t = new MemoryStream();
            foreach (var f in files.Keys.Where(k => Parent(k) == dir))
            {
                var name = f[(f.LastIndexOf('/') + 1)..];
                t.WriteByte((byte)name.Length); t.Write(Encoding.ASCII.GetBytes(name));
                order.Add(f);
            }
            foreach (var sub in dirs.Where(x => x != "" && Parent(x) == dir))
            {
                var name = sub[(sub.LastIndexOf('/') + 1)..];
                t.WriteByte((byte)(0x80 | name.Length)); t.Write(Encoding.ASCII.GetBytes(name));
                t.Write(BitConverter.GetBytes((ushort)(0xF000 + dirs.IndexOf(sub))));
            }
            t.WriteByte(0);
            subTables.Add(t.ToArray());
        }
        var fnt = new MemoryStream();
        int off = 8 * dirs.Count, first = 0;
        for (int i = 0; i < dirs.Count; i++)
        {
            fnt.Write(BitConverter.GetBytes((uint)off));
            fnt.Write(BitConverter.GetBytes((ushort)first));
            fnt.Write(BitConverter.GetBytes((ushort)(i == 0 ? dirs.Count : 0xF000 + dirs.IndexOf(Parent(dirs[i])))));
            off += subTables[i].Length;
            first += files.Keys.Count(k => Parent(k) == dirs[i]);
        }
        foreach (var t in subTables) fnt.Write(t);
        // File ids follow directory order, as the walk numbers them.
        var ids = dirs.SelectMany(dir => files.Keys.Where(k => Parent(k) == dir)).ToList();
        var blob = new Blob();
        blob.Add(new byte[0x200]);
        int fntAt = blob.Add(fnt.ToArray());
        int fatAt = blob.Add(new byte[8 * ids.Count]);
        var fat = new byte[8 * ids.Count];
        for (int i = 0; i < ids.Count; i++)
        {
            int a = blob.Add(files[ids[i]]);
            U32(fat, 8 * i, a); U32(fat, 8 * i + 4, a + files[ids[i]].Length);
        }
        if (extra != null) blob.Add(extra);
        var d = blob.Bytes;
        fat.CopyTo(d, fatAt);
        Ascii(d, 0, title); Ascii(d, 12, code);
        U32(d, 0x40, fntAt); U32(d, 0x44, fnt.Length); U32(d, 0x48, fatAt); U32(d, 0x4C, fat.Length);
        d[0xC0] = 0x24; d[0xC1] = 0xFF;
        return d;
    }

    /// <summary>A Gen 4 message file: each entry's offset and length XOR-keyed from the seed, each character keyed by a
    /// step that starts at 0x91BD3 x (entry + 1) and grows by 0x493D; A-z and space, ended by 0xFFFF.</summary>
    public static byte[] Gen4Text(params string[] lines)
    {
        const int seed = 0x1234;
        var head = new byte[4 + 8 * lines.Length];
        U16(head, 0, lines.Length); U16(head, 2, seed);
        var body = new MemoryStream();
        for (int m = 0; m < lines.Length; m++)
        {
            uint key = (uint)(seed * 765L * (m + 1) & 0xFFFF);
            key |= key << 16;
            int[] chars = [.. lines[m].Select(c => c == ' ' ? 478 : c >= 'a' ? 325 + c - 'a' : 299 + c - 'A'), 0xFFFF];
            U32(head, 4 + 8 * m, (head.Length + body.Length) ^ key); U32(head, 8 + 8 * m, chars.Length ^ key);
            int step = (int)(596947L * (m + 1) & 0xFFFF);
            foreach (var c in chars) { body.Write(BitConverter.GetBytes((ushort)(c ^ step))); step = step + 0x493D & 0xFFFF; }
        }
        return [.. head, .. body.ToArray()];
    }

    /// <summary>A NARC of the given members.</summary>
    public static byte[] Narc(params byte[][] members)
    {
        int n = members.Length, btafSize = 12 + 8 * n;
        var img = new MemoryStream();
        var btaf = new byte[btafSize];
        Ascii(btaf, 0, "BTAF"); U32(btaf, 4, btafSize); U16(btaf, 8, n);
        for (int i = 0; i < n; i++)
        {
            U32(btaf, 12 + 8 * i, img.Length); img.Write(members[i]); U32(btaf, 16 + 8 * i, img.Length);
            while (img.Length % 4 != 0) img.WriteByte(0);
        }
        var o = new MemoryStream();
        var head = new byte[16]; Ascii(head, 0, "NARC"); U16(head, 4, 0xFFFE); U16(head, 12, 16); U16(head, 14, 3);
        o.Write(head); o.Write(btaf);
        var fntb = new byte[16]; Ascii(fntb, 0, "BTNF"); U32(fntb, 4, 16); U32(fntb, 8, 4); U16(fntb, 14, 1);
        o.Write(fntb);
        var gmif = new byte[8]; Ascii(gmif, 0, "GMIF"); U32(gmif, 4, 8 + img.Length);
        o.Write(gmif); img.WriteTo(o);
        return o.ToArray();
    }

    /// <summary>An NCGR whose tile data (from byte 48) are the given bytes.</summary>
    public static byte[] Ncgr(byte[] tiles)
    {
        var d = new byte[48 + tiles.Length];
        Ascii(d, 0, "RGCN"); Ascii(d, 16, "RAHC"); tiles.CopyTo(d, 48);
        return d;
    }

    /// <summary>An NCLR of 15-bit BGR colours (from byte 40).</summary>
    public static byte[] Nclr(int colours, Func<int, int> bgr)
    {
        var d = new byte[40 + 2 * colours];
        Ascii(d, 0, "RLCN"); Ascii(d, 16, "TTLP");
        for (int i = 0; i < colours; i++) U16(d, 40 + 2 * i, bgr(i));
        return d;
    }

    /// <summary>4bpp tiles for n icons of the given size, every pixel colour index 1..15 in a pattern.</summary>
    public static byte[] Tiles(int icons, int w, int h)
    {
        var t = new byte[icons * w * h / 2];
        for (int i = 0; i < t.Length; i++) t[i] = (byte)(1 + i % 15 | (1 + (i + 7) % 15) << 4);
        return t;
    }

    /// <summary>A minimal SDAT: one named sequence whose SSEQ waits 48 ticks and ends.</summary>
    public static byte[] Sdat(string seqName)
    {
        var d = new byte[0x200];
        Ascii(d, 0, "SDAT");
        U32(d, 16, 0x40); U32(d, 24, 0x80); U32(d, 32, 0x100);
        Ascii(d, 0x40, "SYMB"); U32(d, 0x48, 0x10); U32(d, 0x50, 1); U32(d, 0x54, 0x18); Ascii(d, 0x58, seqName);
        Ascii(d, 0x80, "INFO"); U32(d, 0x88, 0x20); U32(d, 0x90, 0x30); U32(d, 0x94, 0x34);
        U32(d, 0xA0, 1); U32(d, 0xA4, 0x38); d[0xB8 + 6] = 100;
        Ascii(d, 0x100, "FAT "); U32(d, 0x108, 1); U32(d, 0x10C, 0x140); U32(d, 0x110, 0x20);
        Ascii(d, 0x140, "SSEQ"); U32(d, 0x140 + 24, 0x1C); d[0x15C] = 0x80; d[0x15D] = 0x30; d[0x15E] = 0xFF;
        return d;
    }

    // ---- Nintendo 3DS ------------------------------------------------------------------------

    /// <summary>A decrypted .3ds: NCSD, one NCCH (product code, exheader flag for a compressed .code), the
    /// ExeFS with .code at NCCH+0x1A0 and the RomFS (IVFC, level 3) at NCCH+0x1B0.</summary>
    public static byte[] Ctr(string product, IDictionary<string, byte[]> romfs, byte[]? code = null, bool compressed = false, bool encrypted = false)
    {
        var blob = new Blob();
        var ncsd = new byte[0x200]; Ascii(ncsd, 0x100, "NCSD"); U32(ncsd, 0x120, 1);
        blob.Add(ncsd);
        var ncch = new byte[0x400];
        Ascii(ncch, 0x100, "NCCH"); Ascii(ncch, 0x150, product);
        U32(ncch, 0x118, 0x0004000000175E00); ncch[0x18F] = (byte)(encrypted ? 0 : 4);
        if (compressed) ncch[0x200 + 0xD] = 1;
        blob.Add(ncch, 0x200);
        code ??= [];
        var exefs = new byte[0x200 + code.Length];
        Ascii(exefs, 0, ".code"); U32(exefs, 12, code.Length); code.CopyTo(exefs, 0x200);
        int exefsAt = blob.Add(exefs, 0x200);
        int romfsAt = blob.Add(RomFs(romfs), 0x200);
        var d = blob.Bytes;
        U32(d, 0x200 + 0x1A0, (exefsAt - 0x200) / 0x200);
        U32(d, 0x200 + 0x1B0, (romfsAt - 0x200) / 0x200);
        return d;
    }

    static byte[] RomFs(IDictionary<string, byte[]> files)
    {
        var dirs = new List<string> { "" };
        foreach (var p in files.Keys)
            for (int i = p.IndexOf('/'); i >= 0; i = p.IndexOf('/', i + 1))
                if (!dirs.Contains(p[..i])) dirs.Add(p[..i]);
        string Parent(string x) => x.Contains('/') ? x[..x.LastIndexOf('/')] : "";
        string Name(string x) => x[(x.LastIndexOf('/') + 1)..];
        int Pad4(int n) => (n + 3) & ~3;
        // Metadata offsets of every directory and file entry.
        var dirAt = new Dictionary<string, int>(); int o = 0;
        foreach (var x in dirs) { dirAt[x] = o; o += 0x18 + Pad4(Encoding.Unicode.GetByteCount(Name(x))); }
        var dirMeta = new byte[o];
        var names = files.Keys.ToList();
        var fileAt = new Dictionary<string, int>(); o = 0;
        foreach (var x in names) { fileAt[x] = o; o += 0x20 + Pad4(Encoding.Unicode.GetByteCount(Name(x))); }
        var fileMeta = new byte[o];
        var data = new MemoryStream();
        foreach (var x in dirs)
        {
            int e = dirAt[x];
            var sibs = dirs.Where(y => y != "" && x != "" && Parent(y) == Parent(x)).ToList();
            int si = sibs.IndexOf(x);
            U32(dirMeta, e + 4, x != "" && si + 1 < sibs.Count ? dirAt[sibs[si + 1]] : 0xFFFFFFFF);
            var kids = dirs.Where(y => y != "" && Parent(y) == x).ToList();
            U32(dirMeta, e + 8, kids.Count > 0 ? dirAt[kids[0]] : 0xFFFFFFFF);
            var fs = names.Where(f => Parent(f) == x).ToList();
            U32(dirMeta, e + 0xC, fs.Count > 0 ? fileAt[fs[0]] : 0xFFFFFFFF);
            var nb = Encoding.Unicode.GetBytes(x == "" ? "" : Name(x));
            U32(dirMeta, e + 0x14, nb.Length); nb.CopyTo(dirMeta, e + 0x18);
            for (int i = 0; i < fs.Count; i++)
            {
                int f = fileAt[fs[i]];
                U32(fileMeta, f + 4, i + 1 < fs.Count ? fileAt[fs[i + 1]] : 0xFFFFFFFF);
                while (data.Length % 16 != 0) data.WriteByte(0);
                BinaryPrimitives.WriteInt64LittleEndian(fileMeta.AsSpan(f + 8), data.Length);
                BinaryPrimitives.WriteInt64LittleEndian(fileMeta.AsSpan(f + 0x10), files[fs[i]].Length);
                data.Write(files[fs[i]]);
                var fb = Encoding.Unicode.GetBytes(Name(fs[i]));
                U32(fileMeta, f + 0x1C, fb.Length); fb.CopyTo(fileMeta, f + 0x20);
            }
        }
        var l3 = new Blob();
        l3.Add(new byte[0x28]);
        int dm = l3.Add(dirMeta), fm = l3.Add(fileMeta), fd = l3.Add(data.ToArray(), 16);
        var level3 = l3.Bytes;
        U32(level3, 0, 0x28); U32(level3, 0x0C, dm); U32(level3, 0x1C, fm); U32(level3, 0x24, fd);
        // IVFC header with a 0x20-byte master hash and 4 KiB level-3 blocks: level 3 starts at 0x1000.
        var r = new byte[0x1000 + level3.Length];
        Ascii(r, 0, "IVFC"); U32(r, 8, 0x20); U32(r, 0x4C, 12);
        level3.CopyTo(r, 0x1000);
        return r;
    }

    /// <summary>A GARC (version 0x400) of files with one subfile each.</summary>
    public static byte[] Garc(IReadOnlyList<byte[]> files)
    {
        int n = files.Count;
        int fato = 0x1C, fatoSize = 12 + 4 * n, fatb = fato + fatoSize, fatbSize = 12 + 16 * n, fimb = fatb + fatbSize, data = fimb + 12;
        var img = new MemoryStream();
        var h = new byte[data];
        Ascii(h, 0, "CRAG"); U32(h, 4, 0x1C); U16(h, 8, 0xFEFF); U16(h, 10, 0x400); U32(h, 12, 4); U32(h, 16, data);
        Ascii(h, fato, "OTAF"); U32(h, fato + 4, fatoSize); U16(h, fato + 8, n);
        Ascii(h, fatb, "BTAF"); U32(h, fatb + 4, fatbSize); U32(h, fatb + 8, n);
        for (int i = 0; i < n; i++)
        {
            U32(h, fato + 12 + 4 * i, 16 * i);
            int e = fatb + 12 + 16 * i;
            U32(h, e, 1); U32(h, e + 4, img.Length); U32(h, e + 8, img.Length + files[i].Length); U32(h, e + 12, files[i].Length);
            img.Write(files[i]);
            while (img.Length % 4 != 0) img.WriteByte(0);
        }
        Ascii(h, fimb, "BMIF"); U32(h, fimb + 4, 12); U32(h, fimb + 8, img.Length);
        U32(h, 20, data + img.Length);
        return [.. h, .. img.ToArray()];
    }

    /// <summary>An RGBA8 (format 9) BCLIM of w x h (padded to 8), every texel the given colour.</summary>
    public static byte[] Bclim(int w, int h, byte r, byte g, byte b, byte a = 255, bool clim = false)
    {
        int pw = Math.Max(8, (int)System.Numerics.BitOperations.RoundUpToPowerOf2((uint)w));
        int ph = Math.Max(8, (int)System.Numerics.BitOperations.RoundUpToPowerOf2((uint)h));
        var d = new byte[pw * ph * 4 + 0x28];
        for (int i = 0; i < pw * ph; i++) { d[4 * i] = a; d[4 * i + 1] = b; d[4 * i + 2] = g; d[4 * i + 3] = r; }
        int f = pw * ph * 4;
        // RGBA8 (format 9): a FLIM footer keeps the format at imag+0x0E, a CLIM one at imag+0x0C (32-bit).
        Ascii(d, f, clim ? "CLIM" : "FLIM"); Ascii(d, f + 0x14, "imag");
        U16(d, f + 0x14 + 8, w); U16(d, f + 0x14 + 10, h); d[f + 0x14 + (clim ? 12 : 14)] = 9;
        return d;
    }

    /// <summary>A GF pack: two magic bytes, a count, count + 1 offsets, then the pieces.</summary>
    public static byte[] Pak(params byte[][] pieces)
    {
        int head = 4 + 4 * (pieces.Length + 1), at = head;
        var d = new byte[head + pieces.Sum(p => p.Length)];
        Ascii(d, 0, "PK"); U16(d, 2, pieces.Length);
        for (int i = 0; i < pieces.Length; i++) { U32(d, 4 + 4 * i, at); pieces[i].CopyTo(d, at); at += pieces[i].Length; }
        U32(d, 4 + 4 * pieces.Length, at);
        return d;
    }

    // ---- 3DS sound -----------------------------------------------------------------------------

    /// <summary>A mono PCM16 CWAV of the given samples.</summary>
    public static byte[] Cwav(short[] samples, int rate = 32000)
    {
        var d = new byte[0x88 + 2 * samples.Length];
        Ascii(d, 0, "CWAV"); U32(d, 0x18, 0x40); U32(d, 0x24, 0x80);
        Ascii(d, 0x40, "INFO"); d[0x48] = 1; U32(d, 0x4C, rate); U32(d, 0x54, samples.Length); U32(d, 0x5C, 1);
        U32(d, 0x64, 0x10);                                      // channel 0 info at INFO + 28 + 0x10; its samples at DATA + 8 + 0
        Ascii(d, 0x80, "DATA");
        for (int i = 0; i < samples.Length; i++) BinaryPrimitives.WriteInt16LittleEndian(d.AsSpan(0x88 + 2 * i), samples[i]);
        return d;
    }

    /// <summary>A CWAR holding the given CWAVs.</summary>
    public static byte[] Cwar(params byte[][] waves)
    {
        int info = 0x40, data = info + 12 + 12 * waves.Length;
        var d = new byte[data + 8 + waves.Sum(w => w.Length)];
        Ascii(d, 0, "CWAR"); U32(d, 24, info); U32(d, 36, data);
        Ascii(d, info, "INFO"); U32(d, info + 8, waves.Length);
        Ascii(d, data, "DATA");
        for (int i = 0, at = 0; i < waves.Length; at += waves[i].Length, i++)
        {
            U32(d, info + 12 + 12 * i + 4, at); U32(d, info + 12 + 12 * i + 8, waves[i].Length);
            waves[i].CopyTo(d, data + 8 + at);
        }
        return d;
    }

    /// <summary>A CSAR: one sequence file whose labels name the given sounds (each played through bank 0),
    /// bank 0 holding wave 0 of wave archive 0, and that archive.</summary>
    public static byte[] Csar(IReadOnlyList<string> sounds, byte[] cwar)
    {
        // The sequence file: LABL (name k at index k), then a small DATA.
        var labl = new MemoryStream();
        var entries = new MemoryStream();
        int refs = 4 + 8 * sounds.Count;
        var body = new byte[refs];
        U32(body, 0, sounds.Count);
        for (int k = 0; k < sounds.Count; k++)
        {
            U32(body, 4 + 8 * k + 4, refs + entries.Length);
            var e = new byte[12 + ((sounds[k].Length + 4) & ~3)];
            U32(e, 4, k); U32(e, 8, sounds[k].Length); Ascii(e, 12, sounds[k]);
            entries.Write(e);
        }
        var seq = new MemoryStream();
        seq.Write(Encoding.ASCII.GetBytes("CSEQ")); seq.Write(new byte[28]);
        seq.Write(Encoding.ASCII.GetBytes("LABL")); seq.Write(BitConverter.GetBytes(8 + refs + (int)entries.Length)); seq.Write(body); entries.WriteTo(seq);
        seq.Write(Encoding.ASCII.GetBytes("DATA")); seq.Write(BitConverter.GetBytes(8 + sounds.Count + 2)); seq.Write(new byte[sounds.Count + 2]);
        var bank = new byte[0x40];
        Ascii(bank, 0, "CBNK"); Ascii(bank, 0x20, "INFO"); U32(bank, 0x2C, 8); U32(bank, 0x30, 1);
        byte[][] files = [seq.ToArray(), bank, cwar];

        // INFO body: eight typed tables (sounds 0x2100, banks 0x2101, wave archives 0x2103, files 0x2106, four empty).
        var info = new Blob();
        info.Add(new byte[64]);
        int Table(IReadOnlyList<byte[]> rows)
        {
            var t = new byte[4 + 8 * rows.Count];
            U32(t, 0, rows.Count);
            int at = info.Add(t), o = t.Length;
            var st = info.S;
            for (int i = 0; i < rows.Count; i++) { int r = info.Add(rows[i]); BinaryPrimitives.WriteUInt32LittleEndian(st.GetBuffer().AsSpan(at + 8 + 8 * i), (uint)(r - at)); }
            return at;
        }
        byte[] Sound(int bankIndex) { var e = new byte[0x30]; U16(e, 12, 0x2203); U32(e, 16, 0x20); U32(e, 0x24, 8); U32(e, 0x28, 1); U32(e, 0x2C, bankIndex); return e; }
        var fileRows = new List<byte[]>(); int fo = 0;
        foreach (var f in files) { var e = new byte[24]; U16(e, 0, 0x220c); U32(e, 16, fo); U32(e, 20, f.Length); fileRows.Add(e); fo += (f.Length + 3) & ~3; }
        int tSounds = Table([.. sounds.Select(_ => Sound(0))]);
        int tBanks = Table([BitConverter.GetBytes(1)]);
        int tWars = Table([BitConverter.GetBytes(2)]);
        int tFiles = Table(fileRows);
        int tEmpty = Table([]);
        var infoBody = info.Bytes;
        int[] types = [0x2100, 0x2101, 0x2103, 0x2106, 0x2104, 0x2105, 0x2107, 0x2108];
        int[] offs = [tSounds, tBanks, tWars, tFiles, tEmpty, tEmpty, tEmpty, tEmpty];
        for (int i = 0; i < 8; i++) { U16(infoBody, 8 * i, types[i]); U32(infoBody, 8 * i + 4, offs[i]); }

        var o = new Blob();
        o.Add(new byte[0x40]);
        int infoAt = o.Add(Encoding.ASCII.GetBytes("INFO\0\0\0\0")); o.Add(infoBody);
        int fileAt = o.Add(Encoding.ASCII.GetBytes("FILE\0\0\0\0"));
        foreach (var f in files) o.Add(f);
        var d = o.Bytes;
        Ascii(d, 0, "CSAR");
        U16(d, 20, 0x2000); U16(d, 32, 0x2001); U32(d, 36, infoAt); U16(d, 44, 0x2002); U32(d, 48, fileAt);
        return d;
    }
}
