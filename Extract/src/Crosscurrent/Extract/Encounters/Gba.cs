/*
 * Reads wild encounter tables from GBA ROM images of two games and returns them as JSON with a
 * manifest, the ROM's SHA-256 and per-map encounter sets. Each public entry point first checks the
 * cartridge header, then finds the wild header table, either at an expected offset or by scanning
 * for bytes that fit its layout. Headers walks that table, Sets turns each record's four pointers
 * into grass, surf, rock smash and fishing sets through Mons, and National converts species to
 * national numbers. FireRed keys maps through region lists, while Emerald reads each map's section
 * name from the ROM's map name table.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Crosscurrent.Extract.Encounters;

static class Gba
{

    // GBA character codes to ASCII.
    internal static readonly Dictionary<int, char> G3 = BuildG3();

    static Dictionary<int, char> BuildG3()
    {
        var m = new Dictionary<int, char> {
          {0,' '}, {171,'!'}, {172,'?'}, {173,'.'}, {174,'-'}, {177,'"'},
          {178,'"'}, {179,'\''}, {180,'\''}, {181,'m'}, {182,'f'}, {184,','},
          {186,'/'} };
        // Digits start at 161, capitals at 187 and lower case at 213, so 189 decodes to 'C' and
        // 215 to 'c'.
        for (int i = 0; i < 10; i++) m[161 + i] = (char)('0' + i);
        for (int i = 0; i < 26; i++) { m[187 + i] = (char)('A' + i); m[213 + i] = (char)('a' + i); }
        return m;
    }

    // Gen III species in internal order (indices 277 to 411) and in
    // national order (from 252).
    static readonly string[] Internal277 = "Treecko Grovyle Sceptile Torchic Combusken Blaziken Mudkip Marshtomp Swampert Poochyena Mightyena Zigzagoon Linoone Wurmple Silcoon Beautifly Cascoon Dustox Lotad Lombre Ludicolo Seedot Nuzleaf Shiftry Nincada Ninjask Shedinja Taillow Swellow Shroomish Breloom Spinda Wingull Pelipper Surskit Masquerain Wailmer Wailord Skitty Delcatty Kecleon Baltoy Claydol Nosepass Torkoal Sableye Barboach Whiscash Luvdisc Corphish Crawdaunt Feebas Milotic Carvanha Sharpedo Trapinch Vibrava Flygon Makuhita Hariyama Electrike Manectric Numel Camerupt Spheal Sealeo Walrein Cacnea Cacturne Snorunt Glalie Lunatone Solrock Azurill Spoink Grumpig Plusle Minun Mawile Meditite Medicham Swablu Altaria Wynaut Duskull Dusclops Roselia Slakoth Vigoroth Slaking Gulpin Swalot Tropius Whismur Loudred Exploud Clamperl Huntail Gorebyss Absol Shuppet Banette Seviper Zangoose Relicanth Aron Lairon Aggron Castform Volbeat Illumise Lileep Cradily Anorith Armaldo Ralts Kirlia Gardevoir Bagon Shelgon Salamence Beldum Metang Metagross Regirock Regice Registeel Kyogre Groudon Rayquaza Latias Latios Jirachi Deoxys Chimecho"
      .Split(' ');
    static readonly string[] National252 = "Treecko Grovyle Sceptile Torchic Combusken Blaziken Mudkip Marshtomp Swampert Poochyena Mightyena Zigzagoon Linoone Wurmple Silcoon Beautifly Cascoon Dustox Lotad Lombre Ludicolo Seedot Nuzleaf Shiftry Taillow Swellow Wingull Pelipper Ralts Kirlia Gardevoir Surskit Masquerain Shroomish Breloom Slakoth Vigoroth Slaking Nincada Ninjask Shedinja Whismur Loudred Exploud Makuhita Hariyama Azurill Nosepass Skitty Delcatty Sableye Mawile Aron Lairon Aggron Meditite Medicham Electrike Manectric Plusle Minun Volbeat Illumise Roselia Gulpin Swalot Carvanha Sharpedo Wailmer Wailord Numel Camerupt Torkoal Spoink Grumpig Spinda Trapinch Vibrava Flygon Cacnea Cacturne Swablu Altaria Zangoose Seviper Lunatone Solrock Barboach Whiscash Corphish Crawdaunt Baltoy Claydol Lileep Cradily Anorith Armaldo Feebas Milotic Castform Kecleon Shuppet Banette Duskull Dusclops Tropius Chimecho Absol Wynaut Snorunt Glalie Spheal Sealeo Walrein Clamperl Huntail Gorebyss Relicanth Luvdisc Bagon Shelgon Salamence Beldum Metang Metagross Regirock Regice Registeel Latias Latios Kyogre Groudon Rayquaza Jirachi Deoxys"
      .Split(' ');

    internal static int National(int i)
    {
        if (i >= 1 && i <= 251) return i;
        // Gen III species are matched by name. Internal 301 is Nincada at position 24 of
        // Internal277, and it sits at position 38 of National252, so it becomes 290. Internal
        // numbers 252 to 276 and any above 411 fall through to the throw.
        if (i >= 277 && i <= 411) return 252 + Array.IndexOf(National252, Internal277[i - 277]);
        throw Encounters.Bad($"internal species {i} has no national id");
    }

    /// <summary>
    /// Each rod takes a slice of the single 10-slot fishing list: old rod slots 0-1, good rod slots
    /// 2-4 and super rod slots 5-9. The rates weight those slots, and each rate array sums to 100.
    /// </summary>
    static readonly (string m, int[] r, int off)[] Fish = {
  ("old_rod", new[]{70,30}, 0), ("good_rod", new[]{60,20,20}, 2),
  ("super_rod", new[]{40,40,15,4,1}, 5)};

    // ---- GBA ROM access ----

    sealed class Rom
    {
        /// <summary>
        /// Whole ROM image; every offset used below indexes into it.
        /// </summary>
        public readonly byte[] D;
        public Rom(string path) => D = File.ReadAllBytes(path);
        public uint U32(int o) => Encounters.U32(D, o);
        /// <summary>
        /// Converts a GBA ROM bus address to a file offset, so 0x08123456 becomes 0x123456.
        /// </summary>
        public static int Ptr(uint a) => (int)a - 0x08000000;
        public string Text(int o, int n = 24)
        {
            var s = new StringBuilder();
            // Stops at the 0xFF terminator, after n bytes, or at the end of the data; codes
            // missing from G3 come out as '?'.
            for (int i = o; i < o + n && i < D.Length && D[i] != 0xFF; i++)
                s.Append(G3.TryGetValue(D[i], out var c) ? c : '?');
            return s.ToString();
        }

        public int FindTable(int want, int ngroups)
        {
            // A candidate needs 30 consecutive 20-byte records. In each, the group byte must be
            // below ngroups and the fourth byte must be zero. Each of the four little-endian
            // pointers must have a top byte of 0 (null) or 8 (a ROM address).
            bool Ok(int o)
            {
                for (int g = 0; g < 30; g++)
                {
                    int e = o + 20 * g;
                    if (D[e] >= ngroups || D[e + 3] != 0)
                        return false;
                    for (int t = 0; t < 4; t++)
                    {
                        byte r = D[e + 4 + 4 * t + 3];
                        if (r != 0 && r != 8)
                            return false;
                    }
                }
                return true;
            }
            if (Ok(want)) return want;
            // Falls back to a 4-aligned scan; stopping 700 bytes short keeps Ok's 600-byte reach
            // inside the array.
            for (int o = 0; o < D.Length - 700; o += 4)
                if (Ok(o)) return o;
            throw Encounters.Bad("wild header table not found");
        }

        public IEnumerable<(int a, int b, uint[] ptrs)> Headers(int tab)
        {
            // Each record is 20 bytes: group, map number, two bytes not read here, then four
            // pointers. A group byte of 0xFF ends the table.
            for (int o = tab; D[o] != 0xFF; o += 20)
                yield return ((int)D[o], (int)D[o + 1],
                  new[] { U32(o + 4), U32(o + 8), U32(o + 12), U32(o + 16) });
        }

        (int seed, (int, int, int, int)[] mons)? Mons(uint p, int n)
        {
            // A null pointer means the map has no set of this kind, and Sets then skips it.
            if (p == 0) return null;
            int b = Ptr(p);
            // The info struct has a rate byte at 0 and a slot-array pointer at 4. Each 4-byte slot
            // is min level, max level, then a 16-bit species, and it is returned as (national
            // species, 0, min, max).
            int mp = Ptr(U32(b + 4));
            return ((int)D[b], Enumerable.Range(0, n).Select(i =>
                (National(Encounters.U16(D, mp + 4 * i + 2)), 0, (int)D[mp + 4 * i], (int)D[mp + 4 * i + 1])
              ).ToArray());
        }

        public JsonArray Sets(uint[] ptrs, string version)
        {
            var outArr = new JsonArray();
            // Keeps only the rates.Length slots starting at off, so the rate array length decides
            // how many slots each set gets.
            void Mon(string method, (int seed, (int, int, int, int)[] mons)? data, int[] rates, int off = 0)
            {
                if (data is null) return;
                outArr.Add(Encounters.Set(method, data.Value.seed, rates,
                  data.Value.mons.Skip(off).Take(rates.Length), Encounters.Cond(version)));
            }
            Mon("grass", Mons(ptrs[0], 12), Encounters.Land);
            Mon("surf", Mons(ptrs[1], 5), Encounters.Water);
            Mon("rock_smash", Mons(ptrs[2], 5), Encounters.Water);
            // The fishing list is decoded once and shared by the three rods, each taking its own
            // slice.
            var f = Mons(ptrs[3], 10);
            foreach (var (m, r, o) in Fish) Mon(m, f, r, o);
            return outArr;
        }
    }

    static JsonObject Manifest(string game, string sha, params (string, JsonNode)[] extra)
    {
        var j = new JsonObject
        {
            ["schema"] = 1, ["sourceGame"] = game, ["sourceRomSha256"] = sha,
            ["generatedBy"] = "Crosscurrent.Extract/Encounters"
        };
        // Extras are written after the base fields, so an extra with the same key replaces it.
        foreach (var (k, v) in extra) j[k] = v;
        return j;
    }

    static string Sha(byte[] d) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(d)).ToLowerInvariant();

    static void Check(Rom rom, string code, string what)
    {
        // The GBA cartridge header holds the four-letter game code at 0xAC and the version byte at
        // 0xBC; a nonzero version is rejected.
        if (Encoding.ASCII.GetString(rom.D, 0xAC, 4) != code || rom.D[0xBC] != 0)
            throw new ExtractException(3, "wrong_rom", $"Encounters expect {what}.");
    }

    public static JsonObject FireRed(string path)
    {
        var rom = new Rom(path);
        Check(rom, "BPRE", "FireRed USA 1.0");
        // Groups must be below 43 for the table check; 0x3C9CB8 is returned directly when the
        // records there fit.
        int tab = rom.FindTable(0x3C9CB8, 43);
        var regions = new[] { "kanto", "sevii" }.Select(r => (r, Encounters.Region(r))).ToArray();
        var maps = new Dictionary<string, JsonObject>();
        var missing = new List<string>();
        foreach (var (a, b, p) in rom.Headers(tab))
        {
            string id = $"{a}.{b}";
            // The header is looked up as region:group.num in each region list in order, so the
            // first region that holds it wins. For example, header 3.1 gives kanto:3.1 if the
            // kanto list contains that key.
            string? key = regions.Where(x => x.Item2.Contains($"{x.r}:{id}")).Select(x => $"{x.r}:{id}").FirstOrDefault();
            var sets = rom.Sets(p, "firered");
            // Headers with no set are dropped before the unmapped check, so only headers with
            // encounters reach the unmapped list.
            if (sets.Count == 0) continue;
            if (key is null)
            {
                missing.Add(id);
                key = "unmapped:" + id;
            }
            // A map listed by several headers (alternate variants) keeps the first, default table.
            maps.TryAdd(key, new JsonObject { ["sourceMapId"] = id, ["name"] = null, ["sets"] = sets });
        }
        // The unmapped list is deduplicated and ordinal-sorted, and maps go through Sorted, so
        // output order does not follow header order.
        var o = new JsonObject
        {
            ["manifest"] = Manifest("firered", Sha(rom.D), ("headerTable", $"0x{tab:x}"),
                ("note", "LeafGreen tables differ and are not extracted (no LG ROM)"),
                ("unmapped", Encounters.Arr(missing.Distinct().Order(StringComparer.Ordinal)))),
            ["maps"] = Encounters.Sorted(maps)
        };
        return o;
    }

    public static JsonObject Emerald(string path)
    {
        var rom = new Rom(path);
        Check(rom, "BPEE", "Emerald USA 1.0");
        int tab = rom.FindTable(0x552D48, 34);
        var enc = new Dictionary<char, byte>();
        // Inverts G3 to encode text; where two codes share a character, the one enumerated later
        // overwrites the earlier.
        foreach (var (i, c) in G3) enc[c] = (byte)i;

        byte bdt(char c) => enc[c];
        // The pattern ends with 0xFF, so only a whole terminated name matches, not a prefix of a
        // longer string.
        var want = "LITTLEROOT TOWN".Select(bdt).Append((byte)255).ToArray();
        int ms = rom.D.AsSpan().IndexOf(want);
        // IndexOf gives -1 when absent, and offset 0 is rejected as well.
        if (ms <= 0) throw Encounters.Bad("LITTLEROOT TOWN string not found");
        // Looks for the string's ROM address stored as a pointer, and the name table is taken to
        // start there. Entry 7 (8 bytes each, so offset 56) must read PETALBURG CITY to confirm
        // it.
        int nt = rom.D.AsSpan().IndexOf(BitConverter.GetBytes(0x08000000u + (uint)ms));
        if (nt <= 0 || rom.Text(Rom.Ptr(rom.U32(nt + 56)), 30) != "PETALBURG CITY")
            throw Encounters.Bad("map name table not found");
        // Entry i is 8 bytes at nt + 8*i with the name pointer first, so section numbers count
        // from the LITTLEROOT TOWN entry.
        string bdu(int i) => rom.Text(Rom.Ptr(rom.U32(nt + 8 * i)), 30);

        var maps = new Dictionary<string, JsonObject>();
        var names = new Dictionary<string, JsonObject>();
        foreach (var (a, b, p) in rom.Headers(tab))
        {
            // Follows the group pointer table at 0x486578 to group a, then to map b's header,
            // whose byte 20 is the section number used for the name.
            int g = Rom.Ptr(rom.U32(0x486578 + 4 * a));
            int hp = Rom.Ptr(rom.U32(g + 4 * b));
            int sec = rom.D[hp + 20];
            string nm = bdu(sec);
            // A repeated header overwrites its earlier name entry, unlike maps, where TryAdd keeps
            // the first.
            names[$"{a}.{b}"] = new JsonObject { ["mapsec"] = sec, ["name"] = nm };
            var sets = rom.Sets(p, "emerald");
            // Names are recorded for every header, but encounter entries only for maps with at
            // least one set; a map listed by several headers keeps the first, default table.
            if (sets.Count > 0) maps.TryAdd($"emerald:{a}.{b}",
              new JsonObject { ["sourceMapId"] = $"{a}.{b}", ["name"] = nm, ["sets"] = sets });
        }
        var o = new JsonObject
        {
            ["manifest"] = Manifest("emerald", Sha(rom.D), ("headerTable", $"0x{tab:x}"),
                ("mapNameTable", $"0x{nt:x}"),
                ("note", "keys are emerald:<group>.<num>; a later pass aligns them to ORAS hoenn:Z<n> via mapNames")),
            ["maps"] = Encounters.Sorted(maps), ["mapNames"] = Encounters.Sorted(names)
        };
        return o;
    }
}
