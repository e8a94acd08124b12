/*
 * Reads Nintendo DS ROMs of three games and turns their wild encounter data into JSON objects,
 * each with a manifest, a maps dictionary keyed by game and map id, and a mapNames table. Shared
 * helpers handle the formats: Narc splits an archive into files, Unpack undoes LZ10/LZ11
 * compression, Text4 and Text5 decode the two message formats used for place names, and Arm9 loads
 * the ARM9 code. HeartGold and Platinum search that code for their map header tables, while Black
 * reads fixed-size zone records from an archive file. Each entry point checks the ROM's game code
 * first, then parses every referenced encounter file into sets through Encounters.Set and attaches
 * them to each header that points at that file.
 */
namespace Crosscurrent.Extract.Encounters;

// Wild encounter tables from Nintendo DS ROMs: NARC archives, LZ10/LZ11 compression, Gen 4/5 message text.
internal static class NdsEnc
{
    /// <summary>
    /// Returns the input array itself when the first byte is not 0x10 or 0x11, and also when
    /// decoding fails (a back-reference before the start of the output, or a read past either
    /// buffer). Input that merely starts with one of those bytes is therefore tried and then passed
    /// through.
    /// </summary>
    private static byte[] Unpack(byte[] d)
    {
        if (d.Length < 4 || d[0] is not (0x10 or 0x11)) return d;
        try
        {
            // The header packs a 24-bit decompressed size after the type byte. A size of zero
            // means a 32-bit size follows at offset 4, and the data then starts at 8.
            int magic = d[0], size = d[1] | d[2] << 8 | d[3] << 16, p = 4;
            if (size == 0)
            {
                size = (int)Encounters.U32(d, 4);
                p = 8;
            }

            var o = new System.Collections.Generic.List<byte>(size);
            while (o.Count < size)
            {
                // Each flag byte covers up to eight tokens, read most significant bit first: a
                // clear bit copies one literal byte and a set bit is a back-reference.
                int mask = d[p++];
                for (int i = 0; i < 8 && o.Count < size; i++)
                {
                    if ((mask & 0x80 >> i) == 0) o.Add(d[p++]);
                    else
                    {
                        int n, disp;
                        if (magic == 0x10)
                        {
                            // LZ10 references are two big-endian bytes: the top nibble is length
                            // minus 3 and the low 12 bits are distance minus 1. For example, bytes
                            // 0x30 0x05 give v = 0x3005, a length of 6 and a distance of 6.
                            int v = d[p] << 8 | d[p + 1];
                            p += 2;
                            (n, disp) = (v >> 12 & 15, v & 0x0FFF);
                            n += 3;
                            disp += 1;
                        }
                        else
                        {
                            // LZ11 picks the token width from the top nibble. A value of 0 gives a
                            // 3-byte token with an 8-bit length plus 17, 1 gives a 4-byte token
                            // with a 16-bit length plus 273, and 2 to 15 gives a 2-byte token
                            // whose length is the nibble plus 1.
                            int hi = d[p] >> 4;
                            if (hi == 0)
                            {
                                (n, disp) = (((d[p] & 0xF) << 4 | d[p + 1] >> 4) + 17, ((d[p + 1] & 0xF) << 8 | d[p + 2]) + 1);
                                p += 3;
                            }
                            else if (hi == 1)
                            {
                                (n, disp) = (((d[p] & 0xF) << 12 | d[p + 1] << 4 | d[p + 2] >> 4) + 273, ((d[p + 2] & 0xF) << 8 | d[p + 3]) + 1);
                                p += 4;
                            }
                            else
                            {
                                (n, disp) = (hi + 1, ((d[p] & 0xF) << 8 | d[p + 1]) + 1);
                                p += 2;
                            }
                        }

                        if (disp > o.Count) return d;
                        // Copying one byte at a time lets a reference overlap the bytes it
                        // produces. A distance of 1 with a length of 5 repeats the last byte five
                        // times.
                        for (; n > 0; n--) o.Add(o[^disp]);
                    }
                }
            }

            // A final reference can run past the declared size, so the result is trimmed to
            // exactly size bytes.
            return [..o.GetRange(0, size)];
        }
        catch (System.IndexOutOfRangeException)
        {
            return d;
        }
    }

    /// <summary>
    /// Parses only the archive's allocation table. Each entry is a start/end pair of offsets
    /// relative to the file data area, which Raw uses to slice out one file.
    /// </summary>
    private sealed class Narc
    {
        private readonly byte[] d;
        private readonly (int s, int e)[] fat;
        private readonly int bas;

        public Narc(byte[] d)
        {
            // Throws if the first four bytes are not the ASCII magic. A buffer shorter than four
            // bytes throws from GetString instead.
            if (System.Text.Encoding.ASCII.GetString(d, 0, 4) != "NARC") throw Encounters.Bad("not a NARC");
            this.d = d;
            // The 16-bit value at offset 12 is the header length, so p points at the first chunk.
            // Its size is at p+4, its entry count is at p+8, and its 8-byte start/end entries
            // begin at p+12.
            int p = Encounters.U16(d, 12), fs = (int)Encounters.U32(d, p + 4);
            int cnt = Encounters.U16(d, p + 8);
            fat = new (int, int)[cnt];
            for (int i = 0; i < cnt; i++) fat[i] = ((int)Encounters.U32(d, p + 12 + 8 * i), (int)Encounters.U32(d, p + 16 + 8 * i));
            // This skips the allocation chunk, then adds the size of the next chunk to reach the
            // data chunk. bas then skips that chunk's 8-byte header, so file offsets are added to
            // bas.
            p += fs;
            p += (int)Encounters.U32(d, p + 4);
            bas = p + 8;
        }

        public int Count => fat.Length;
        /// <summary>
        /// The indexer decompresses when possible, while Raw returns the stored bytes as a fresh
        /// copy.
        /// </summary>
        public byte[] this[int i] => Unpack(Raw(i));
        public byte[] Raw(int i) => d.AsSpan(bas + fat[i].s, fat[i].e - fat[i].s).ToArray();
    }

    // Gen 4 message text: each entry and character is XOR-keyed; a leading 0xF100 marks
    // 9-bit codes packed into 15-bit words.
    private static readonly Dictionary<int, char> G4 = BuildG4();

    /// <summary>
    /// Slot rates for the two HeartGold rock smash slots.
    /// </summary>
    private static readonly int[] Rock = [90, 10];
    /// <summary>
    /// Slot rates for the five good and super rod slots, used by HeartGold and Platinum.
    /// </summary>
    private static readonly int[] Good = [40, 40, 15, 4, 1];

    // Black/White table layout: method, rate byte, slot offset, slot count, slot rates.
    private static readonly (string Method, int RateAt, int Offset, int Count, int[] Rates)[] BwMethods =
    [
        ("grass", 0, 8, 12, Encounters.Land),
        ("tall_grass_double", 1, 56, 12, Encounters.Land),
        ("shaking_grass", 2, 104, 12, Encounters.Land),
        ("surf", 3, 152, 5, Encounters.Water),
        ("surf_ripple", 4, 172, 5, Encounters.Water),
        ("fishing", 5, 192, 5, Encounters.Water),
        ("fishing_ripple", 6, 212, 5, Encounters.Water),
    ];

    /// <summary>
    /// In four-table Black encounter files, the table index picks the season name in this order.
    /// </summary>
    private static readonly string[] Seasons = ["spring", "summer", "autumn", "winter"];

    /// <summary>
    /// Maps text codes to characters: punctuation is listed one by one, while digits, uppercase and
    /// lowercase letters each occupy a run of consecutive codes. Text4 silently drops codes missing
    /// from this map.
    /// </summary>
    private static Dictionary<int, char> BuildG4()
    {
        var d = new Dictionary<int, char>
        {
            [478] = ' ', [427] = '!', [428] = '?', [429] = ',', [430] = '.', [435] = '\'', [441] = '(',
            [442] = ')', [446] = '-', [452] = ':', [392] = 'é', [450] = '&', [433] = '/', [443] = '♂', [444] = '♀',
            [0xE000] = ' ',
        };
        for (int i = 0; i < 10; i++) d[289 + i] = (char)('0' + i);
        for (int i = 0; i < 26; i++) { d[299 + i] = (char)('A' + i); d[325 + i] = (char)('a' + i); }
        return d;
    }

    private static System.Collections.Generic.List<string> Text4(byte[] d)
    {
        // The header gives the entry count and a seed. Entry m's 8-byte offset/length record at
        // 4+8m is XORed with a key derived from the seed and m+1.
        int n = Encounters.U16(d, 0), seed = Encounters.U16(d, 2);
        var r = new System.Collections.Generic.List<string>();
        for (int m = 0; m < n; m++)
        {
            // With seed 1 and m = 0, the key is 765 = 0x02FD, duplicated into both halves as
            // 0x02FD02FD, so one XOR covers the 32-bit offset and count alike.
            uint key = (uint)(seed * 765L * (m + 1) & 0xFFFF);
            key |= key << 16;
            uint off = Encounters.U32(d, 4 + 8 * m) ^ key, nch = Encounters.U32(d, 8 + 8 * m) ^ key;
            // Each character has its own 16-bit key, which starts from m+1 and advances by 0x493D
            // modulo 65536. For m = 0 the keys run 0x1BD3, 0x6510, and so on.
            int step = (int)(596947L * (m + 1) & 0xFFFF);
            var seq = new System.Collections.Generic.List<int>();
            for (int c = 0; c < nch; c++)
            {
                seq.Add(Encounters.U16(d, (int)off + 2 * c) ^ step);
                step = step + 0x493D & 0xFFFF;
            }

            // 0xF100 escape: 15-bit words carrying 9-bit codes.
            if (seq.Count > 0 && seq[0] == 0xF100)
            {
                // Bits are gathered least significant first. The first 15-bit word yields one
                // 9-bit code with 6 bits left over; the next word raises that to 21 bits, yielding
                // two codes with 3 left over. Bits still left over after the last word are
                // discarded.
                long acc = 0;
                int have = 0;
                var un = new System.Collections.Generic.List<int>();
                foreach (int w in seq.Skip(1))
                {
                    acc |= (long)(w & 0x7FFF) << have;
                    for (have += 15; have >= 9; )
                    {
                        int x = (int)(acc & 0x1FF);
                        acc >>= 9;
                        have -= 9;
                        // The all-ones 9-bit code becomes the 0xFFFF terminator so the loop below
                        // can stop on it.
                        un.Add(x == 0x1FF ? 0xFFFF : x);
                    }
                }

                seq = un;
            }

            var sb = new System.Text.StringBuilder();
            foreach (int ch in seq)
            {
                if (ch == 0xFFFF) break;
                if (G4.TryGetValue(ch, out char c)) sb.Append(c);
            }

            // One string is added per entry, including empty ones, so list indexes stay equal to
            // message indexes.
            r.Add(sb.ToString());
        }

        return r;
    }

    // Gen 5 message text: characters are XOR-keyed backwards from the last one;
    // 0xFFFF ends a string, 0xFFFE is a line break, codes from 0xF000 up are skipped.
    private static System.Collections.Generic.List<string> Text5(byte[] d)
    {
        // The entry count is at offset 2, and the section start is at offset 12. Per-entry offsets
        // are relative to that section, and each entry record is 8 bytes starting at section+4.
        int n = Encounters.U16(d, 2), so = (int)Encounters.U32(d, 12);
        var r = new System.Collections.Generic.List<string>();
        for (int m = 0; m < n; m++)
        {
            int off = (int)Encounters.U32(d, so + 4 + 8 * m), live = Encounters.U16(d, so + 8 + 8 * m);
            int[] enc = Enumerable.Range(0, live).Select(i => Encounters.U16(d, so + off + 2 * i)).ToArray();
            int[] ch = new int[live];
            // Assumes the last character decodes to 0xFFFF, which makes the starting key the last
            // word XOR 0xFFFF. Each earlier character's key is the previous key rotated right by 3
            // bits, so 0x0008 becomes 0x0001 and then 0x2000.
            int key = enc[^1] ^ 0xFFFF;
            for (int i = live - 1; i >= 0; i--)
            {
                ch[i] = enc[i] ^ key;
                key = (key >> 3 | key << 13) & 0xFFFF;
            }

            var sb = new System.Text.StringBuilder();
            foreach (int c in ch)
            {
                if (c == 0xFFFF) break;
                // 0xFFFE is tested before the 0xF000 filter because it lies inside that range.
                if (c == 0xFFFE) sb.Append('\n');
                else if (c < 0xF000) sb.Append((char)c);
            }

            r.Add(sb.ToString());
        }

        return r;
    }

    // ARM9 binary up to the autoload section, BLZ-unpacked when compressed.
    private static byte[] Arm9(string path)
    {
        using FileStream f = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        byte[] At(long o, int n)
        {
            var b = new byte[n];
            f.Seek(o, SeekOrigin.Begin);
            f.ReadExactly(b);
            return b;
        }

        // Reads the standard DS header fields at 0x20: ARM9 ROM offset, RAM load address (at +8)
        // and size (at +12).
        var hdr = At(32, 16);
        uint rom = Encounters.U32(hdr, 0), ram = Encounters.U32(hdr, 8), sz = Encounters.U32(hdr, 12);
        var m = At(rom, (int)sz);
        // The fixed eight-byte signature sits 28 bytes into a parameter block. Offset 20 of that
        // block holds the autoload start as a RAM address. A missing signature (index -1) also
        // fails the at < 28 check.
        int at = ((ReadOnlySpan<byte>)m).IndexOf((ReadOnlySpan<byte>)[0x21, 0x06, 0xC0, 0xDE, 0xDE, 0xC0, 0x06, 0x21]);
        if (at < 28) throw Encounters.Bad("ARM9 module params not found");
        uint autoload = Encounters.U32(m, at - 28 + 20);
        if (autoload == 0) return m;
        // Subtracting the load address turns the autoload RAM address into a length within the
        // module.
        byte[] full = m.AsSpan(0, (int)(autoload - ram)).ToArray();
        // A zero in the low 24 bits of the word 8 bytes from the end means the module is
        // uncompressed. Anything else sends it through the BLZ unpacker.
        return (Encounters.U32(full, full.Length - 8) & 0xFFFFFF) == 0
            ? full
            : UltraSun.ExeFsCode.Blz(full);
    }

    private static System.Text.Json.Nodes.JsonObject Manifest(string game, string sha, string by, params (string, System.Text.Json.Nodes.JsonNode?)[] extra)
    {
        var m = new System.Text.Json.Nodes.JsonObject
        {
            ["schema"] = 1,
            ["sourceGame"] = game,
            ["sourceRomSha256"] = sha,
            ["generatedBy"] = by,
        };
        // Extra pairs are applied in order after the fixed fields, so a repeated key overwrites
        // the earlier value.
        foreach (var (k, v) in extra) m[k] = v;
        return m;
    }

    private static void Code(Music.Nds rom, string want)
    {
        // Throws ExtractException with code 3 when the 4-character game code in the ROM differs
        // from the one expected.
        if (rom.Code != want) throw new ExtractException(3, "wrong_rom", $"Encounters expect game code {want}, got {rom.Code}.");
    }

    private static Narc N(Music.Nds rom, string name) => new(rom.Read(name));
    /// <summary>
    /// Sort key for map keys: the text after the first colon, with leading Zs removed, parsed as an
    /// int. "johto:Z7" gives 7 and "black:10" gives 10, so ids sort numerically. A key without a
    /// colon is parsed whole.
    /// </summary>
    private static IComparable NumKey(string k) => int.Parse(k[(k.IndexOf(':') + 1)..].TrimStart('Z'));

    // --- HeartGold ---------------------------------------------------------------
    // Record: 6 rates, 12 grass levels, morning/day/night grass species, Hoenn/Sinnoh
    // radio pairs, surf/rock smash/old/good/super rod slots (min level, max level, species)
    // and four swarm species.
    private record Hg(
        int[] R, int[] Lv, Dictionary<string, int[]> Time, int[] Hoenn, int[] Sinnoh,
        (int Min, int Max, int S)[] Surf, (int Min, int Max, int S)[] Rock, (int Min, int Max, int S)[] Old,
        (int Min, int Max, int S)[] Good, (int Min, int Max, int S)[] Super, int[] Swarm);

    private static Hg Parse(byte[] d)
    {
        // U reads n consecutive 16-bit words. T reads n 4-byte slots holding a min-level byte, a
        // max-level byte and a 16-bit species.
        int[] U(int o, int n) => Enumerable.Range(0, n).Select(i => (int)Encounters.U16(d, o + 2 * i)).ToArray();
        (int, int, int)[] T(int o, int n) => Enumerable.Range(0, n).Select(i => ((int)d[o + 4 * i], (int)d[o + 4 * i + 1], Encounters.U16(d, o + 4 * i + 2))).ToArray();
        // Fixed layout: rates in bytes 0–5 (bytes 6–7 unused here), 12 grass levels at 8, three
        // 12-word time tables at 20/44/68, radio pairs at 92/96, then surf (5 slots), rock smash
        // (2), old/good/super rod (5 each) from 100, and four swarm words at 188.
        return new(
            d[..6].Select(x => (int)x).ToArray(), d[8..20].Select(x => (int)x).ToArray(),
            new() { ["morning"] = U(20, 12), ["day"] = U(44, 12), ["night"] = U(68, 12) },
            U(92, 2), U(96, 2), T(100, 5), T(120, 2), T(128, 5), T(148, 5), T(168, 5), U(188, 4));
    }

    private static System.Text.Json.Nodes.JsonObject? HgSet(string method, int rate, IEnumerable<(int Lv0, int Lv1, int S)> ents, int[] rates, System.Text.Json.Nodes.JsonObject cond)
    {
        var e = ents.ToArray();
        // A method whose slots are all species 0 is treated as absent. Species above 493 are
        // rejected as out of range, and the form is always 0.
        if (e.Length == 0 || e.All(x => x.S == 0)) return null;
        if (e.Any(x => x.S > 493)) throw Encounters.Bad($"{method}: species out of range");
        return Encounters.Set(method, rate, rates, e.Select(x => (x.S, 0, x.Lv0, x.Lv1)), cond);
    }

    internal static System.Text.Json.Nodes.JsonObject HgCond(params (string, System.Text.Json.Nodes.JsonNode)[] kv) =>
        Encounters.Cond("heartgold", kv);

    private static System.Text.Json.Nodes.JsonArray HgSets(Hg e)
    {
        var outv = new System.Text.Json.Nodes.JsonArray();
        // Helper methods may return null for empty tables; only non-null sets are appended.
        void Add(System.Text.Json.Nodes.JsonObject? s) { if (s != null) outv.Add(s); }
        int[] r = e.R, lv = e.Lv;
        string[] times = ["morning", "day", "night"];
        if (r[0] != 0)
        {
            foreach (string t in times)
                Add(HgSet("grass", r[0], lv.Zip(e.Time[t], (l, s) => (l, l, s)), Encounters.Land,
                    HgCond(("time", t))));
            foreach ((string tag, int[] radio) in new[] { ("hoenn", e.Hoenn), ("sinnoh", e.Sinnoh) })
            {
                // Radio variants are skipped when both radio species are 0. Otherwise each time of
                // day's table is copied and slots 2 and 3 replaced, so the shared time tables stay
                // unchanged.
                if (!radio.Any(x => x != 0)) continue;
                foreach (string t in times)
                {
                    int[] set = [.. e.Time[t]];
                    set[2] = radio[0];
                    set[3] = radio[1];
                    Add(HgSet("grass", r[0], lv.Zip(set, (l, s) => (l, l, s)), Encounters.Land,
                        HgCond(("time", t), ("flags", Encounters.Arr([$"radio:{tag}"])))));
                }
            }

            // Each swarm is a single 100% slot that borrows its method's rate and level range:
            // grass slot 0's level, or slot 0 of the surf or rod table.
            if (e.Swarm[0] != 0)
                Add(HgSet("swarm", r[0], [(lv[0], lv[0], e.Swarm[0])], [100],
                    HgCond(("flags", Encounters.Arr(["swarm:grass"])))));
        }

        if (r[1] != 0)
        {
            Add(HgSet("surf", r[1], e.Surf, Encounters.Water, HgCond()));
            if (e.Swarm[1] != 0)
                Add(HgSet("swarm", r[1], [(e.Surf[0].Min, e.Surf[0].Max, e.Swarm[1])], [100],
                    HgCond(("flags", Encounters.Arr(["swarm:surf"])))));
        }

        if (r[2] != 0) Add(HgSet("rock_smash", r[2], e.Rock, Rock, HgCond()));
        if (r[3] != 0) Add(HgSet("old_rod", r[3], e.Old, Encounters.Water, HgCond()));
        if (r[4] != 0) Add(HgSet("good_rod", r[4], e.Good, Good, HgCond()));
        if (r[5] != 0) Add(HgSet("super_rod", r[5], e.Super, Good, HgCond()));
        // Rod swarms are only emitted when that rod's own rate is nonzero.
        if (e.Swarm[2] != 0 && r[4] != 0)
            Add(HgSet("swarm", r[4], [(e.Good[0].Min, e.Good[0].Max, e.Swarm[2])], [100],
                HgCond(("flags", Encounters.Arr(["swarm:good_rod"])))));
        if (e.Swarm[3] != 0 && r[5] != 0)
            Add(HgSet("swarm", r[5], [(e.Super[0].Min, e.Super[0].Max, e.Swarm[3])], [100],
                HgCond(("flags", Encounters.Arr(["swarm:super_rod"])))));
        return outv;
    }

    public static System.Text.Json.Nodes.JsonObject HeartGold(string path)
    {
        using var rom = new Music.Nds(path);
        Code(rom, "IPKE");
        byte[] hdr = Arm9(path);
        // itor and wild1 are used only for their file counts, which serve as bounds when
        // validating candidate header tables. Place names come from raw, uncompressed message file
        // 279.
        Narc itor = N(rom, "poketool/person/wd/itor.narc"), enc = N(rom, "fielddata/encountdata/wild1.narc");
        var names = Text4(N(rom, "msgdata/msg.narc").Raw(279));

        // Locate the map header table: ten 24-byte records matching a fixed template,
        // then 540 records whose two file indexes are in range.
        int[] tpl = [0, 0, 1, 0, 2, 3, 4, 5, 0, 6];
        // Takes the first match. Each template value sits 16 bytes into its 24-byte record, so the
        // table starts 16 bytes before the match. All 540 records must then have their fields at
        // +4 and +16 below the two archive counts.
        int p = -1;
        for (int o = 16; o + 540 * 24 <= hdr.Length && p < 0; o++)
        {
            bool ok = true;
            for (int i = 0; i < tpl.Length && ok; i++) ok = Encounters.U16(hdr, o + 24 * i) == tpl[i];
            if (ok)
            {
                int c0 = o - 16;
                bool good = true;
                for (int z = 0; z < 540 && good; z++) good = Encounters.U16(hdr, c0 + 24 * z + 4) < itor.Count && Encounters.U16(hdr, c0 + 24 * z + 16) < enc.Count;
                if (good) p = c0;
            }
        }

        if (p < 0) throw Encounters.Bad("map header table not found");
        NdsEnc.Narc wild = N(rom, "fielddata/encountdata/wild2.narc");
        // Sets are built for every wild2 file up front so emptiness can be tested both for headers
        // and for orphan files.
        System.Text.Json.Nodes.JsonArray[] rowSets = Enumerable.Range(0, wild.Count).Select(i => HgSets(Parse(wild.Raw(i)))).ToArray();
        var johto = Encounters.Region("johto");
        Dictionary<string, System.Text.Json.Nodes.JsonObject> maps = new();
        Dictionary<string, System.Text.Json.Nodes.JsonObject> mapNames = new();
        var unmapped = new List<string>();
        var claimed = new HashSet<int>();
        for (int z = 0; z < 540; z++)
        {
            // The record's first byte is the wild2 file index and byte 18 indexes the place-name
            // list. One file may be shared by several headers.
            int grass = hdr[p + 24 * z], z2 = hdr[p + 24 * z + 18];
            if (grass >= wild.Count) continue;
            // A file counts as claimed even when its sets are empty, so it never becomes an
            // orphan.
            claimed.Add(grass);
            if (rowSets[grass].Count == 0) continue;
            string zone = names[z2];
            string key = $"johto:Z{z}";
            // Headers outside the known Johto region are kept under an unmapped: key and listed in
            // the manifest.
            if (!johto.Contains(key))
            {
                key = $"unmapped:Z{z}";
                unmapped.Add($"Z{z}");
            }

            maps[key] = new System.Text.Json.Nodes.JsonObject
            {
                ["sourceMapId"] = $"{z}",
                ["name"] = zone,
                ["wildFile"] = grass,
                ["sets"] = HgSets(Parse(wild.Raw(grass))),
            };
            mapNames[$"Z{z}"] = new System.Text.Json.Nodes.JsonObject
            {
                ["name"] = zone,
                ["wildFile"] = grass,
            };
        }

        // Files no header references are emitted as orphan sets.
        var orphans = new List<int>();
        for (int i = 0; i < wild.Count; i++)
        {
            if (claimed.Contains(i) || rowSets[i].Count == 0) continue;
            maps[$"hgss:{i}"] = new System.Text.Json.Nodes.JsonObject
            {
                ["sourceMapId"] = $"file{i}",
                ["name"] = null,
                ["wildFile"] = i,
                ["sets"] = HgSets(Parse(wild.Raw(i))),
            };
            orphans.Add(i);
        }

        return new System.Text.Json.Nodes.JsonObject
        {
            ["manifest"] = Manifest("heartgold", Encounters.Sha256(path), "Crosscurrent.Extract/Encounters",
                ("unmapped", Encounters.Arr(unmapped.OrderBy(s => int.Parse(s[1..])))), ("orphanFiles", Encounters.Arr(orphans)),
                ("note", "keys johto:Z<header index>; wildFile = a/0/3/7 index (several zones may share one); swarm sets = one 100% slot (game replaces grass slot 0); radio sets = hoenn/sinnoh sound replacing grass slots 2,3; fishing slot rates old 60/30/5/4/1, good/super 40/40/15/4/1 (verify)")),
            ["maps"] = Encounters.Sorted(maps),
            ["mapNames"] = Encounters.Sorted(mapNames, k => int.Parse(k[1..])),
        };
    }

    // --- Platinum ----------------------------------------------------------------
    private static System.Text.Json.Nodes.JsonObject? NSet(
        string method, int rate, int[] rates, (int S, int F, int L0, int L1)[] mons, System.Text.Json.Nodes.JsonObject cond) =>
        mons.Length == 0 || mons.Any(m => m.S == 0) ? null : Encounters.Set(method, rate, rates, mons, cond);

    // 424-byte encounter files: word 0 = grass rate, words 1..24 = 12 level/species pairs,
    // 25 = swarm, 27..30 = day/night slots 2,3, 31..34 = radar slots 4,5,10,11,
    // 41..50 = dual-slot cart pairs for slots 8,9, 51.. = water and rock smash blocks.
    public static System.Text.Json.Nodes.JsonObject Platinum(string path)
    {
        using Music.Nds rom = new(path);
        Code(rom, "CPUE");
        NdsEnc.Narc data = N(rom, "fielddata/encountdata/pl_enc_data");
        int matrixCount = N(rom, "").Count;
        byte[] arm9 = Arm9(path);
        int words = arm9.Length / 2;

        // The map header table is the longest run of 12-word rows whose word 1 is a valid index.
        (int Run, int Phase, int Start) best = (0, 0, 0);
        // Reads 16-bit word col of header row, relative to the best run found below, skipping its
        // first four rows. It is only meaningful after the search loop has set best.
        int Word(int row, int col) => Encounters.U16(arm9, 2 * (best.Phase + 12 * (best.Start + 4 + row) + col));
        // Rows are 12 words (24 bytes), but the table's alignment is unknown, so all 12 word
        // phases are scanned. The longest run of rows whose word 1 is below the matrix count wins,
        // and ties keep the earlier run.
        for (int phase = 0; phase < 12; phase++)
        {
            int rows = (words - phase) / 12, run = 0;
            for (int r = 0; r < rows; r++)
            {
                run = Encounters.U16(arm9, 2 * (phase + 12 * r + 1)) < matrixCount ? run + 1 : 0;
                if (run > best.Run) best = (run, phase, r - run + 1);
            }
        }

        // Fewer than 593 consecutive valid rows is treated as not finding the table.
        if (best.Run < 593) throw Encounters.Bad($"header table run {best.Run}");

        NdsEnc.Narc msg = N(rom, "");
        System.Collections.Generic.List<string>? placeNames = null;
        for (int i = 0; i < msg.Count && placeNames == null; i++)
        {
            var strings = Text4(msg.Raw(i));
            // The place-name list is found by content: the first message file with over 100
            // strings that include "Twinleaf" and one starting "Route 20".
            if (strings.Count > 100 && strings.Any(x => x.Contains("Twinleaf")) && strings.Any(x => x.StartsWith("Route 20")))
                placeNames = strings;
        }

        if (placeNames == null) throw Encounters.Bad("map name message file not found");

        // Word 9 (low byte) names the place, word 7 is the encounter file (65535 = none).
        var mapNames = new System.Text.Json.Nodes.JsonObject();
        var byFile = new Dictionary<int, List<int>>();
        // mapNames gets an entry for every one of the 593 headers, while only files below the
        // archive count (excluding 0xFFFF) are grouped for encounters.
        for (int h = 0; h < 593; h++)
        {
            int label = Word(h, 9) & 0xFF, file = Word(h, 7);
            mapNames[$"{h}"] = new System.Text.Json.Nodes.JsonObject
            {
                ["name"] = label < placeNames.Count ? placeNames[label] : null,
                ["label"] = label,
                ["encounterFile"] = file == 0xFFFF ? null : (System.Text.Json.Nodes.JsonNode)file,
            };
            if (file < data.Count)
            {
                if (!byFile.TryGetValue(file, out var list)) byFile[file] = list = new List<int>();
                list.Add(h);
            }
        }

        var maps = new Dictionary<string, System.Text.Json.Nodes.JsonObject>();
        foreach ((int file, List<int> headers) in byFile)
        {
            byte[] d = data.Raw(file);
            if (d.Length != 424) throw Encounters.Bad($"encounter file {file} is {d.Length} B");
            // The file is read as 106 little-endian 32-bit words. Grass slot i uses word 1+2i as
            // its level (min and max alike) and word 2+2i as its species.
            int[] u = Enumerable.Range(0, 106).Select(i => (int)Encounters.U32(d, 4 * i)).ToArray();
            (int S, int F, int L0, int L1)[] grass = Enumerable.Range(0, 12).Select(i => (u[2 + 2 * i], 0, u[1 + 2 * i], u[1 + 2 * i])).ToArray();
            int rate = u[0];
            string[] carts = ["ruby", "sapphire", "emerald", "firered", "leafgreen"];
            var sets = new List<System.Text.Json.Nodes.JsonObject>();
            void Add(System.Text.Json.Nodes.JsonObject? s) { if (s != null) sets.Add(s); }
            // Copies the base grass table and swaps species into the given slots while keeping
            // each slot's level. The base table itself is the morning set.
            void Grass(Dictionary<int, int> repl, System.Text.Json.Nodes.JsonObject cond)
            {
                var a = grass.ToArray();
                foreach ((int slot, int species) in repl) a[slot] = (species, 0, grass[slot].L0, grass[slot].L1);
                Add(NSet("grass", rate, Encounters.Land, a, cond));
            }

            if (rate != 0)
            {
                Grass(new(), Encounters.Cond("platinum", ("time", "morning")));
                Grass(new() { [2] = u[27], [3] = u[28] }, Encounters.Cond("platinum", ("time", "day")));
                Grass(new() { [2] = u[29], [3] = u[30] }, Encounters.Cond("platinum", ("time", "night")));
                // The range 31..35 excludes 35, so it covers the four radar words 31 to 34.
                if (u[31..35].Any(x => x != 0))
                    Grass(new() { [4] = u[31], [5] = u[32], [10] = u[33], [11] = u[34] }, Encounters.Cond("platinum", ("pokeradar", true)));
                if (u[25] != 0)
                    Grass(new() { [0] = u[25] }, Encounters.Cond("platinum", ("swarm", true)));
                // Cart index c selects words 41+2c and 42+2c, covering words 41 to 50 for the five
                // carts in order.
                for (int c = 0; c < carts.Length; c++)
                {
                    if (u[41 + 2 * c] != 0 || u[42 + 2 * c] != 0)
                        Grass(new() { [8] = u[41 + 2 * c], [9] = u[42 + 2 * c] }, Encounters.Cond("platinum", ("dualSlot", carts[c])));
                }
            }

            (int O, string Method, int[] Rates)[] water =
            [
                (51, "surf", Encounters.Water), (62, "rock_smash", Encounters.Water),
                (73, "old_rod", Encounters.Water), (84, "good_rod", Good),
                (95, "super_rod", Good)
            ];
            // Each block is 11 words: a rate, then five pairs of a level word and a species word.
            // In the level word, byte 1 is the min and byte 0 the max. The last block at 95 ends
            // at word 105.
            foreach ((int o, string method, int[] rates) in water)
            {
                if (u[o] == 0) continue;
                var mons = Enumerable.Range(0, 5).Select(i =>
                    (u[o + 2 + 2 * i], 0, (int)d[4 * (o + 1 + 2 * i) + 1], (int)d[4 * (o + 1 + 2 * i)])).ToArray();
                Add(NSet(method, u[o], rates, mons, Encounters.Cond("platinum")));
            }

            if (sets.Count != 0)
            {
                foreach (int h in headers)
                {
                    // Sets and names are deep-cloned per header because a System.Text.Json node
                    // can belong to only one parent.
                    maps[$"platinum:{h}"] = new System.Text.Json.Nodes.JsonObject
                    {
                        ["sourceMapId"] = $"{h}",
                        ["name"] = mapNames[$"{h}"]!["name"]?.DeepClone(),
                        ["encounterFile"] = file,
                        ["sets"] = new System.Text.Json.Nodes.JsonArray(sets.Select(s => s.DeepClone()).ToArray()),
                    };
                }
            }
        }

        return new System.Text.Json.Nodes.JsonObject
        {
            ["manifest"] = Manifest("platinum", Encounters.Sha256(path), "Crosscurrent.Extract/Encounters",
                ("headerTable", $"arm9+0x{best.Phase * 2 + (best.Start + 4) * 24:X}"),
                ("unmapped", new System.Text.Json.Nodes.JsonArray()),
                ("note", "keys platinum:<map header id>; several headers may share one encounter file. Species ids are national already. Time: base table = morning, day/night replace slots 2,3; radar replaces 4,5,10,11; swarm[0] replaces slot 0 (swarm[1] not emitted); dual-slot cart tables replace slots 8,9 (conditions.dualSlot). Fishing uses per-rod fixed rates old 60/30/5/4/1, good/super 40/40/15/4/1.")),
            ["maps"] = Encounters.Sorted(maps, NumKey),
            ["mapNames"] = mapNames,
        };
    }

    // --- Black -------------------------------------------------------------------
    // Zone headers are 48 bytes; encounter files hold one 232-byte table, or four (one per season).
    public static System.Text.Json.Nodes.JsonObject Black(string path)
    {
        using var rom = new Music.Nds(path);
        Code(rom, "IRBO");
        NdsEnc.Narc enc = N(rom, "");
        var names = Text5(N(rom, "")[89]);
        byte[] zones = N(rom, "")[0];
        var maps = new Dictionary<string, System.Text.Json.Nodes.JsonObject>();
        var mapNames = new System.Text.Json.Nodes.JsonObject();
        for (int z = 0; z < zones.Length / 48; z++)
        {
            // Each 48-byte zone record carries the encounter file index in the low 13 bits of the
            // word at +20 and the location name index in the low 10 bits of the word at +26.
            int file = Encounters.U16(zones, 48 * z + 20) & 0x1FFF, loc = Encounters.U16(zones, 48 * z + 26) & 0x3FF;
            mapNames[$"{z}"] = new System.Text.Json.Nodes.JsonObject
            {
                ["name"] = loc < names.Count ? names[loc] : null,
                ["location"] = loc,
                ["encounterFile"] = file < enc.Count ? (System.Text.Json.Nodes.JsonNode)file : null,
            };
            if (file >= enc.Count) continue;

            byte[] d = enc.Raw(file);
            // A file holds either one 232-byte table or four, one per season, so only 232 or 928
            // bytes are accepted.
            if (d.Length % 232 != 0 || d.Length / 232 is not (1 or 4)) throw Encounters.Bad($"encounter file {file} is {d.Length} B");
            var per = Enumerable.Range(0, d.Length / 232).Select(i => BwTables(d[(232 * i)..(232 * i + 232)])).ToArray();
            var sets = new System.Text.Json.Nodes.JsonArray();
            foreach (string method in per.SelectMany(p => p.Keys).Distinct())
            {
                (int, int[], (int, int, int, int)[])? Get(int i) => per[i].TryGetValue(method, out var t) ? t : null;
                // A method counts as the same across seasons when every season's table equals
                // season 0's, or when all lack it. It is then emitted once without a season
                // condition; otherwise each season that has it gets its own set.
                bool same = per.Length == 1 || Enumerable.Range(0, per.Length).All(i => SameTable(Get(i), Get(0)));
                for (int s = 0; s < (same ? 1 : per.Length); s++)
                {
                    if (Get(s) is not { } v) continue;
                    var set = NSet(method, v.Item1, v.Item2, v.Item3,
                        same ? Encounters.Cond("black") : Encounters.Cond("black", ("season", Seasons[s])));
                    if (set != null) sets.Add(set);
                }
            }

            if (sets.Count > 0)
            {
                maps[$"black:{z}"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["sourceMapId"] = $"{z}",
                    ["name"] = mapNames[$"{z}"]!["name"]?.DeepClone(),
                    ["encounterFile"] = file,
                    ["sets"] = sets,
                };
            }
        }

        return new System.Text.Json.Nodes.JsonObject
        {
            ["manifest"] = Manifest("black", Encounters.Sha256(path), "Crosscurrent.Extract/Encounters",
                ("unmapped", new System.Text.Json.Nodes.JsonArray()),
                ("note", "keys black:<zone id>; season-dependent tables carry conditions.season, identical-in-all-seasons tables carry none. Rods are not split in BW (one fishing table). Forms from species>>11.")),
            ["maps"] = Encounters.Sorted(maps, NumKey),
            ["mapNames"] = mapNames,
        };
    }

    // One 232-byte table: per method a rate byte and slots of (species|form<<11, min level, max level).
    internal static Dictionary<string, (int Rate, int[] Rates, (int S, int F, int L0, int L1)[] Mons)> BwTables(byte[] x)
    {
        var r = new Dictionary<string, (int Rate, int[] Rates, (int S, int F, int L0, int L1)[] Mons)>();
        foreach ((string method, int rateAt, int off, int count, int[] rates) in BwMethods)
        {
            // Methods whose rate byte is 0 are left out of the result, so callers see them as
            // missing.
            if (x[rateAt] == 0) continue;
            // Each slot is 4 bytes: a 16-bit word whose low 11 bits are the species and high 5
            // bits the form, then min and max level bytes. For example, 0x0819 gives species 25
            // and form 1.
            r[method] = (x[rateAt], rates, Enumerable.Range(0, count).Select(i =>
            {
                int e = Encounters.U16(x, off + 4 * i);
                return (e & 0x7FF, e >> 11, (int)x[off + 4 * i + 2], (int)x[off + 4 * i + 3]);
            }).ToArray());
        }

        return r;
    }

    internal static bool SameTable((int, int[], (int, int, int, int)[])? a, (int, int[], (int, int, int, int)[])? b)
    {
        // Two missing tables are equal, and a missing table never equals a present one. Present
        // tables must match in rate, slot-rate array and every slot tuple.
        if (a.HasValue)
            return b.HasValue && a.Value.Item1 == b.Value.Item1 && a.Value.Item2.SequenceEqual(b.Value.Item2) && a.Value.Item3.SequenceEqual(b.Value.Item3);
        return !b.HasValue;
    }
}
