/*
 * Reads wild-encounter tables out of a ROM image through Ctr and Garc and turns them into one JSON
 * document with a manifest, a sorted maps object and a sorted mapNames object. X reads one archive
 * entry per zone and cuts its fixed 392-byte table into slot groups described by XGroups. UltraSun
 * reads one entry per area, decodes each 768-byte table once per version and copies the resulting
 * sets onto every zone key that shares the area. Both build each set through CSet. UltraSun also
 * gathers weather blocks that differ from block 0 into a separate weatherAlt list.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Crosscurrent.Extract.Encounters;

/// <summary>
/// CTR GARC encounter extractor. X: archive a/0/1/2, one entry per zone, table =
/// packed file 3 (392 bytes). Ultra Sun: archive a/0/8/2, entry 11*area+9 holds
/// the 768-byte tables of an area.
/// </summary>
internal static class CtrEnc
{
    // (method, first slot record, count, rates, flags)
    static readonly (string Method, int Slot0, int Count, int[] Rates, string[] Flags)[] XGroups =
        [("grass", 0, 12, Encounters.Land, []),
         ("flowers", 12, 12, Encounters.Land, ["flowers:yellow"]), ("flowers", 24, 12, Encounters.Land, ["flowers:purple"]), ("flowers", 36, 12, Encounters.Land, ["flowers:red"]),
         ("rough_terrain", 48, 12, Encounters.Land, []),
         ("surf", 60, 5, Encounters.Water, []),
         ("rock_smash", 65, 5, Encounters.Water, []),
         ("old_rod", 70, 3, [60, 35, 5], []), ("good_rod", 73, 3, [60, 20, 20], []), ("super_rod", 76, 3, [40, 40, 20], []),
         ("horde", 79, 5, [20, 20, 20, 20, 20], ["horde:1"]), ("horde", 84, 5, [20, 20, 20, 20, 20], ["horde:2"]), ("horde", 89, 5, [20, 20, 20, 20, 20], ["horde:3"])];

    /// <summary>
    /// Keyed by the table type word (word 0 of a table). UltraSun labels unlisted types
    /// "type&lt;t&gt;", and types 2 and 8 both map to cave.
    /// </summary>
    static readonly Dictionary<uint, string> Method = new()
    {
        [0] = "grass", [1] = "meadow", [2] = "cave", [3] = "desert", [4] = "surf", [6] = "fishing", [8] = "cave",
    };

    /// <summary>
    /// Returns null when every slot species is 0, so callers drop empty groups by checking for
    /// null. The set is built with no encounter rate.
    /// </summary>
    static JsonObject CSet(string method, (int Species, int Form, int Lo, int Hi)[] slots, int[] rates, JsonObject cond)
    {
        if (slots.All(s => s.Species == 0)) return null;            // PokeSet requires >= 1 non-empty slot
        // A species above 807 aborts the whole extraction through the exception returned by
        // Encounters.Bad, rather than emitting a partial map.
        if (slots.Any(s => s.Species > 807)) throw Encounters.Bad(method + ": species out of range");
        return Encounters.Set(method, null, rates, slots, cond);
    }

    public static JsonObject X(string path)
    {
        using var c = new Ctr(path);
        var f = new Garc(c, "a/0/1/2");
        var zones = Encounters.Region("kalos");
        var maps = new Dictionary<string, JsonObject>();
        var mn = new Dictionary<string, JsonObject>(); var nonstd = new List<int>(); var unmapped = new List<string>();
        // The loop stops one entry short of f.Count, so the last archive entry is never read.
        for (int i = 0; i < f.Count - 1; i++)
        {
            var pak = Gf.Pak(f[i, 0]);
            var x = pak.Count > 3 ? pak[3] : [];
            // Only tables of length 0 are skipped silently; any other wrong size is skipped and
            // its zone index is listed in the manifest.
            if (x.Length != 392) { if (x.Length != 0) nonstd.Add(i); continue; }   // free slots: size 0
            var sets = new JsonArray();
            foreach (var (m, s0, n, g, fl) in XGroups)
            {
                // Slot records are 4 bytes each, starting at offset 16. For example, a word of
                // 0x1819 gives species 0x1819 & 2047 = 25 and form 0x1819 >> 11 = 3. The record's
                // third and fourth bytes are the minimum and maximum levels.
                var slots = Enumerable.Range(s0, n).Select(k => {
                    var w = Encounters.U16(x, 16 + 4 * k);
                    return (w & 2047, w >> 11, (int)x[18 + 4 * k], (int)x[19 + 4 * k]);
                }).ToArray();
                // A new condition object is built for each group, so the flags of one group never
                // end up on another.
                var cond = Encounters.Cond("x");
                if (fl.Length != 0) cond["flags"] = Encounters.Arr(fl);
                var s = CSet(m, slots, g, cond);
                if (s != null) sets.Add(s);
            }
            if (sets.Count == 0) continue;
            // Zone keys absent from the kalos region list are stored under an unmapped: prefix and
            // reported in the manifest.
            var key = $"kalos:Z{i}"; if (!zones.Contains(key)) { key = $"unmapped:Z{i}"; unmapped.Add(key); }
            // The 16 header bytes come before the slot records and are kept only as lowercase hex.
            maps[key] = new JsonObject { ["sourceMapId"] = $"{i}", ["name"] = null, ["rawHeader"] = Convert.ToHexString(x, 0, 16).ToLowerInvariant(), ["sets"] = sets };
            mn[$"Z{i}"] = new JsonObject { ["name"] = null };
        }
        return new JsonObject
        {
            ["manifest"] = new JsonObject
            {
                ["schema"] = 1, ["sourceGame"] = "x", ["sourceRomSha256"] = Encounters.Sha256(path),
                ["generatedBy"] = "Crosscurrent.Extract/Encounters",
                ["unmapped"] = Encounters.Arr(unmapped),
                ["skippedZones(nonstandard size)"] = Encounters.Arr(nonstd),
                ["note"] = "keys kalos:Z<zone id> (same zone table as work/continent/kalos). encounterRate null: header rate bytes not decoded (rawHeader kept). grass/flowers/rough/surf/rock rates 20/20/10x4/5/5/4/4/1/1, 60/30/5/4/1 are the known XY values; rod rates 60/35/5, 60/20/20, 40/40/20 and horde 5x20 are UNVERIFIED. Yellow/purple/red flower order, form ids (Scatterbug pattern 30 = random by region) unverified. Levels min/max per slot.",
            },
            ["maps"] = Encounters.Sorted(maps), ["mapNames"] = Encounters.Sorted(mn),
        };
    }

    public static JsonObject UltraSun(string path)
    {
        using var c = new Ctr(path);
        // Rejects any image whose product code differs, before the archive is opened.
        if (c.Product != "CTR-P-A2AA") throw new ExtractException(3, "wrong_rom", "Encounters expect Ultra Sun, got " + c.Product + ".");
        var f = new Garc(c, "a/0/8/2");
        var area = new Dictionary<int, List<(string Key, bool Water)>>();
        // Each alola key entry is read as [zone key, area, water flag == 1].
        // GetValueRefOrAddDefault creates the area's list on first use with a single lookup.
        foreach (var k in Encounters.Keys["alola"].AsArray()) { int a = (int)k[1]; (CollectionsMarshal.GetValueRefOrAddDefault(area, a, out _) ??= []).Add(((string)k[0], (int)k[2] == 1)); }
        var maps = new Dictionary<string, JsonObject>(); var mn = new Dictionary<string, JsonObject>();
        var types = new SortedDictionary<uint, int>();
        // Per area: u16 table count at +2, table offsets from +4; each 768-byte table
        // is 192 u32 words, word 0 = table type.
        for (int a = 0; a < f.Count / 11; a++)
        {
            // Record 0 of entry 11*a+9 holds the area's tables.
            var x = f[11 * a + 9, 0];
            var n = Encounters.U16(x, 2); if (n == 0) continue;
            // Reads n+1 offsets, so table i spans p[i] up to p[i+1], including the last table.
            var p = new int[n + 1]; for (int k = 0; k <= n; k++) p[k] = (int)Encounters.U32(x, 4 + 4 * k);
            var ks = area.GetValueOrDefault(a, []);
            // Counts fishing tables in file order within the area, giving them the flags
            // rodTable:0, rodTable:1 and so on.
            int rods = 0;
            var sh = new List<(uint Type, JsonObject S)>();
            // Keyed by (version, table index) and sorted, so weatherAlt comes out in a stable
            // order.
            var acc = new SortedDictionary<(string V, int Tb), List<(uint[] Sp, List<int> W)>>();
            for (int i = 0; i < n; i++)
            {
                // Tables of the wrong size and tables made only of zero bytes are skipped.
                var d = x[p[i]..p[i + 1]]; if (d.Length != 768 || d.All(b => b == 0)) continue;
                var b = Enumerable.Range(0, 192).Select(k => Encounters.U32(d, 4 * k)).ToArray();
                // Counts every table by type across all areas, for recordTypeCounts.
                uint t = b[0]; types[t] = types.GetValueOrDefault(t) + 1;
                string method = Method.GetValueOrDefault(t, $"type{t}");
                var flags = new List<string>();
                if (t == 6) flags.Add($"rodTable:{rods++}");
                foreach (var (bk, ct) in new[] { (0, "ultrasun"), (1, "ultramoon") })
                {
                    // The version block starts at word 1 for the first version and at word 90 for
                    // the second. Word s holds the min and max level bytes followed by 10 rate
                    // bytes, and the slot words begin at s+3.
                    int s = 1 + 89 * bk;
                    int lo = d[4 * s], hi = d[4 * s + 1];
                    var sh2 = d[(4 * s + 2)..(4 * s + 12)].Select(x => (int)x).ToArray();
                    // The slot count is the position of the last nonzero rate. For example, rates
                    // 100,0,…,0 give end = 1 and one slot. When all rates are zero, this version's
                    // block is skipped.
                    int end = Array.FindLastIndex(sh2, x => x != 0) + 1;
                    if (end == 0) continue;
                    sh2 = sh2[..end];
                    var w = b[(s + 3)..(s + 3 + end)];
                    var cond = Encounters.Cond(ct, ("flags", Encounters.Arr([$"table:{a}.{i}", "selection:union", .. flags])));
                    // The unsigned shift >>> keeps the form value non-negative even if bit 31 is
                    // set.
                    var set = CSet(method, w.Select(v => ((int)v & 2047, (int)v >>> 11, lo, hi)).ToArray(), sh2, cond);
                    if (set != null) sh.Add((t, set));
                    // Weather block wb occupies words s+3+10*wb onward, truncated to the same end.
                    // For the first version, block 1 starts at word 14.
                    for (int wb = 1; wb < 8; wb++) {                                              // differing weather blocks go to weatherAlt
                        var wo = b[(s + 3 + 10 * wb)..(s + 3 + 10 * wb + end)];
                        if (wo.SequenceEqual(w)) continue;
                        if (!acc.TryGetValue((ct, i), out var g2)) acc[(ct, i)] = g2 = [];
                        // Identical alternate species lists are merged into one entry, and each
                        // block number is appended to its W list.
                        int j = g2.FindIndex(x => x.Sp.SequenceEqual(wo));
                        if (j < 0) g2.Add((wo, [wb])); else g2[j].W.Add(wb);
                    }
                }
            }
            // hasLand is true when any set has a type other than 4 (surf) or 6 (fishing).
            bool hasLand = sh.Any(x => x.Type is not (4 or 6));
            foreach (var (key, water) in ks)
            {
                // Water zones receive the surf and fishing sets, and land zones receive the
                // others. When an area has no land tables, every zone receives the water sets.
                // Sets are deep-cloned because a JsonNode has one parent and each zone may add its
                // own flag.
                var alt = sh.Where(x => (x.Type is 4 or 6) == (water || !hasLand)).Select(x => x.S.DeepClone().AsObject()).ToList();
                if (alt.Count == 0) continue;
                // The areaShared flag is added only when more than one zone key maps to this area.
                if (ks.Count > 1) foreach (var s2 in alt) s2["conditions"]["flags"].AsArray().Add($"areaShared:{a}");
                var kv = new JsonArray();
                // Built from the whole area's acc, so every zone of an area gets the same
                // weatherAlt list, whether its tables are land or water.
                foreach (var ((ct, tb), ent) in acc) foreach (var (sp, wb) in ent)
                    kv.Add(new JsonObject { ["version"] = ct, ["table"] = $"{a}.{tb}", ["blocks"] = Encounters.Arr(wb), ["species"] = Encounters.Arr(sp.Select(x => (int)x & 2047)) });
                maps[key] = new JsonObject { ["sourceMapId"] = $"{a}", ["name"] = null, ["sets"] = new JsonArray([.. alt]), ["weatherAlt"] = kv };
                mn[key] = new JsonObject { ["area"] = a, ["sharesAreaWith"] = Encounters.Arr(ks.Where(x => x.Key != key).Select(x => x.Key)), ["name"] = null };
            }
        }
        // Types are visited in ascending order, so the counts object is ordered by type number.
        var rt = new JsonObject(); foreach (var (t, n) in types) rt[$"{t}"] = n;
        return new JsonObject
        {
            ["manifest"] = new JsonObject
            {
                ["schema"] = 1, ["sourceGame"] = "ultrasun", ["sourceRomSha256"] = Encounters.Sha256(path),
                ["generatedBy"] = "Crosscurrent.Extract/Encounters",
                ["unmapped"] = new JsonArray(),
                ["recordTypeCounts"] = rt,
                ["note"] = "a/0/8/2 entry 11*area+9: 768 B tables per AREA (WorldData zone->area, = region.json area), not per zone. Every root zone of the area is keyed alola:Z<n>; zones sharing an area share the same sets (flag areaShared:<area>), water tables (surf/fishing) only on water zones. Which table a specific grass patch/polygon uses inside an area (ED section 5 4xx polygons / 5xx point triggers) is NOT decoded. Type labels: 0 grass, 1 meadow (flower fields), 2/8 cave, 3 desert, 4 surf, 6 fishing (rodTable:k order unverified; 1-slot/4-slot land tables are special patches). Tables: Ultra Sun first, Ultra Moon second. Only weather block 0 is emitted (Ghidra E8/E9: PokeSet::SetNormalEncountData reads block 0); differing blocks 1..7 sit in per-map weatherAlt (unverified unused). Table selection per patch is undecoded: every set carries selection:union (union of the area tables). 6 trailing words per table (all zero in sampled areas) and SOS not decoded. Rates are the ROM header (land 20/20/10x5/5/4/1).",
            },
            ["maps"] = Encounters.Sorted(maps), ["mapNames"] = Encounters.Sorted(mn),
        };
    }
}
