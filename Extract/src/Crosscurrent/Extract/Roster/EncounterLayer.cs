using System.Text.Json;
using System.Text.Json.Nodes;

namespace Crosscurrent.Extract.Roster;

/// <summary>The encounter block: one row per set, maps ordered by MapKey, sets in their JSON order. Fails closed on unknown methods and unknown condition values.</summary>
internal static class EncounterLayer
{
    private const int WalkDefault = 30;
    private const int FishDefault = 50;

    private static readonly string[] Regions = ["kanto", "johto", "hoenn", "sevii", "unova", "kalos", "alola", "sinnoh"];

    /// <summary>region:rest packed into one sortable integer. rest is either a route "NN.N" or a named interior "Z…", which sorts after all of the region's routes.</summary>
    private static int MapKey(string k)
    {
        int colon = k.IndexOf(':');
        string reg = k[..colon], rest = k[(colon + 1)..];
        int ri = Array.IndexOf(Regions, reg), zid;
        if (ri < 0) throw Roster.Bad($"map key region {k}");
        if (rest.StartsWith('Z'))
        {
            zid = int.Parse(rest[1..]);
            if (zid >= 1000) throw Roster.Bad(k);
            // Interiors sit at 900000 and up, so they sort after every route in the same region,
            // whose ids stay below 900000.
            zid += 900000;
        }
        else
        {
            string[] rp = rest.Split('.');
            int major = int.Parse(rp[0]), minor = int.Parse(rp[1]);
            // Capping major below 900 keeps every route under 900000, which is where the interior
            // ids begin. A minor of 1000 or more would spill into the next major.
            if (major >= 900 || minor >= 1000) throw Roster.Bad(k);
            zid = major * 1000 + minor;
        }
        // The region index takes the millions and the zone the rest, so one region's keys all sort
        // before the next region's. For example kanto:12.3 packs to 12003, and johto:Z5 packs to
        // 1000000 + 900005 = 1900005.
        return ri * 1000000 + zid;
    }

    /// <summary>First zone id of each region's packed range.</summary>
    private static readonly (string Region, int Base)[] ZoneBase = [("kanto", 10000), ("johto", 11000), ("hoenn", 12000), ("sevii", 13000), ("unova", 14000), ("kalos", 15000), ("alola", 16000)];

    /// <summary>The Johto maps that take the last zone ids of their region.</summary>
    private static readonly HashSet<string> ZoneLate = ["johto:Z386", "johto:Z400", "johto:Z401", "johto:Z520"];

    private static readonly string[] Methods = "grass surf rock_smash old_rod good_rod super_rod cave swarm horde desert fishing shaking_grass tall_grass_double surf_ripple fishing_ripple flowers meadow rough_terrain".Split(' ');

    private static readonly Dictionary<string, string[]> Bits = new()
    {
        ["version"] = "firered leafgreen ruby sapphire emerald heartgold soulsilver platinum black white x y ultrasun ultramoon authored".Split(' '),
        ["time"] = ["morning", "day", "night"],
        ["season"] = ["spring", "summer", "autumn", "winter"],
        ["weather"] = ["clear", "rain", "snow", "sandstorm", "fog", "sun"],
        ["dualSlot"] = ["ruby", "sapphire", "emerald", "firered", "leafgreen"],
        ["flags"] = ["radio:hoenn", "radio:sinnoh", "swarm", "pokeradar", "flowers:yellow", "flowers:red", "flowers:purple"],
    };

    private static readonly HashSet<string> Fishing = ["old_rod", "good_rod", "super_rod", "fishing", "fishing_ripple"];

    /// <summary>Offset of each rod's rate byte in a map's raw encounter header.</summary>
    private static readonly Dictionary<string, int> XRodByte = new() { ["old_rod"] = 7, ["good_rod"] = 8, ["super_rod"] = 9 };

    /// <summary>The parts of a map key after the region, with the Z marker dropped.</summary>
    internal static string[] ZoneParts(string s) => s[(s.IndexOf(':') + 1)..].Replace("Z", "").Split('.');

    /// <summary>Compares two key parts: numerically when both are all digits, ordinally when neither is; a mixed pair fails.</summary>
    internal static int ComparePart(string a, string b) => (a.All(char.IsAsciiDigit), b.All(char.IsAsciiDigit)) switch
    {
        (true, true) => long.Parse(a).CompareTo(long.Parse(b)),
        (false, false) => string.CompareOrdinal(a, b),
        _ => throw Roster.Bad($"zone id parts not comparable: {a} vs {b}"),
    };

    /// <summary>A set's encounterRate, 0 when absent.</summary>
    internal static int EncounterRate(JsonObject s) => s["encounterRate"] is JsonValue a ? a.GetValue<int>() : 0;

    /// <summary>Packs each region's world and interior maps into consecutive zone ids from the region's base: late maps last, otherwise by key parts, then by part count.</summary>
    private static Dictionary<string, int> PackZones(JsonObject manifest)
    {
        Dictionary<string, int> ids = [];
        foreach ((string region, int b) in ZoneBase)
        {
            List<string> keys = manifest.Where(x => (string?)x.Value!["region"] == region && (string?)x.Value["plane"] is "world" or "interior").Select(x => x.Key).ToList();
            keys.Sort((x, y) =>
            {
                // Comparing the two booleans puts false before true, so the late maps go to the
                // end of their region's range.
                int late = ZoneLate.Contains(x).CompareTo(ZoneLate.Contains(y));
                if (late != 0) return late;
                // Zip stops at the shorter key, so when one key is a prefix of the other, the part
                // count on the next line settles the order.
                int parts = ZoneParts(x).Zip(ZoneParts(y), ComparePart).FirstOrDefault(d => d != 0);
                return parts != 0 ? parts : ZoneParts(x).Length.CompareTo(ZoneParts(y).Length);
            });
            for (int i = 0; i < keys.Count; i++) ids[keys[i]] = b + i;
        }
        return ids;
    }

    /// <summary>(rows, maps without a zone id, variant maps dropped from the build). A set without a rate takes the rod byte from the map's raw header, else the median rate of its region and method, else a walking or fishing default; such rates are marked imputed.</summary>
    public static (List<JsonNode> Rows, List<string> Unzoned, List<string> Dropped) Build(JsonObject merged, string continentPath, string xEncountersPath)
    {
        JsonObject maps = merged["maps"]!.AsObject();
        JsonObject cm = Roster.J(continentPath)["maps"]!.AsObject();
        Dictionary<string, int> zones = PackZones(cm);
        // A map is dropped only if it is outside sinnoh, has no packed zone id, and is a variant
        // in the continent manifest. Sorting them keeps the returned list stable between runs.
        List<string> dropped = maps.Select(x => x.Key).Where(k => !k.StartsWith("sinnoh:") && !zones.ContainsKey(k) && (string?)cm[k]?["plane"] == "variant").Order(StringComparer.Ordinal).ToList();
        List<(string Key, JsonObject Map)> kept = maps.Where(x => !dropped.Contains(x.Key)).Select(x => (x.Key, x.Value!.AsObject())).ToList();

        Dictionary<string, byte[]> rawHeaders = [];
        if (File.Exists(xEncountersPath))
        {
            foreach ((string key, JsonNode? node) in Roster.J(xEncountersPath)["maps"]!.AsObject())
            {
                if (node?["rawHeader"] is JsonValue hv && hv.GetValue<string>() is { Length: > 0 } hex)
                    rawHeaders[key] = Convert.FromHexString(hex);
            }
        }

        // Rates of 0 (or absent) are left out, so an imputed rate never feeds a median. The key is
        // (region, method).
        Dictionary<(string, string), int> medianRate = kept
            .SelectMany(m => m.Map["sets"]!.AsArray().Select(s => ((m.Key.Split(':')[0], (string)s!["method"]!), EncounterRate(s.AsObject()))))
            .Where(x => x.Item2 != 0)
            .GroupBy(x => x.Item1)
            .ToDictionary(g => g.Key, g =>
            {
                List<int> rates = g.Select(x => x.Item2).Order().ToList();
                // With an even count this takes the upper of the two middle values. For the rates
                // [10, 20, 30, 40] it gives 30.
                return rates[rates.Count / 2];
            });

        List<JsonNode> rows = [];
        List<string> unzoned = [];
        foreach ((string k, JsonObject v) in kept.OrderBy(m => MapKey(m.Key)))
        {
            int mapKey = MapKey(k);
            // Sinnoh takes its zone id straight from the Z number in the key and skips the packed
            // ranges. Any other map without a packed id gets -1 and is reported as unzoned.
            int zone = k.StartsWith("sinnoh:") ? int.Parse(k.Split(":Z")[1]) : zones.GetValueOrDefault(k, -1);
            if (zone < 0) unzoned.Add(k);
            bool authored = (string?)v["origin"] == "authored";
            JsonArray sets = v["sets"]!.AsArray();
            if (sets.Count == 0)
            {
                // A map with no sets still gets one row of 12 values: method 0, no masks and no
                // slots. This keeps the map in the table.
                rows.Add(Arr([mapKey, zone, 0, authored ? 1 : 0, 0, 0, 0, 0, 0, 0, 0, 0]));
            }
            else
            {
                foreach (JsonNode? node in sets)
                {
                    JsonObject set = node!.AsObject();
                    JsonObject cond = set["conditions"]!.AsObject();
                    string method = (string)set["method"]!;
                    int rate = EncounterRate(set);
                    bool imputed = false;
                    if (rate == 0)
                    {
                        // Only the three rod methods have a byte in the header, and a zero byte
                        // falls through to imputation. A rate read from the header is not marked
                        // imputed.
                        if (rawHeaders.TryGetValue(k, out byte[]? raw) && XRodByte.TryGetValue(method, out int at) && raw[at] != 0)
                        {
                            rate = raw[at];
                        }
                        else
                        {
                            rate = medianRate.TryGetValue((k.Split(':')[0], method), out int median) ? median : Fishing.Contains(method) ? FishDefault : WalkDefault;
                            imputed = true;
                        }
                    }
                    IEnumerable<string> listed = cond["flags"]?.AsArray().Select(f => (string)f!) ?? Array.Empty<string>();
                    // Listed flags that are not in the flags bit table are skipped here instead of
                    // failing. Swarm and pokeradar are added from their own condition keys
                    // whenever those are truthy.
                    IEnumerable<string> flags = listed.Where(f => Bits["flags"].Contains(f)).Concat(new[] { "swarm", "pokeradar" }.Where(f => Truthy(cond[f])));
                    // Bit 0 marks authored, from the set's origin or else the map's origin. Bit 1
                    // marks an imputed rate.
                    int status = ((string?)(set["origin"] ?? v["origin"]) == "authored" ? 1 : 0) | (imputed ? 2 : 0);
                    int methodIndex = Array.IndexOf(Methods, method);
                    if (methodIndex < 0) throw Roster.Bad($"{k}: unknown method '{method}'");
                    JsonArray slots = set["slots"]!.AsArray();
                    // Methods are stored 1-based, so 0 is left for the empty-map row. The slot
                    // count comes before its slots, which take five ints each.
                    List<int> row = [mapKey, zone, methodIndex + 1, status, rate, Mask("version", One("version")), Mask("time", One("time")), Mask("season", One("season")), Mask("weather", One("weather")), Mask("flags", flags), Mask("dualSlot", One("dualSlot")), slots.Count];
                    row.AddRange(slots.SelectMany(e => new[] { Roster.I(e!["species"]), Roster.I(e["form"]), Roster.I(e["minLevel"]), Roster.I(e["maxLevel"]), Roster.I(e["rate"]) }));
                    rows.Add(Arr(row.ToArray()));

                    // A condition that is not a string gives an empty list and so a zero mask. A
                    // string outside the bit table fails the build in Mask.
                    string[] One(string n) => cond[n] is JsonValue a && a.GetValueKind() == JsonValueKind.String ? [a.GetValue<string>()] : [];
                }
            }

            int Mask(string kind, IEnumerable<string> vals)
            {
                int mask = 0;
                foreach (string d in vals)
                {
                    int e = Array.IndexOf(Bits[kind], d);
                    if (e < 0) throw Roster.Bad($"{k}: unknown {kind} '{d}'");
                    // The bit number is the value's position in its Bits list, so reordering a
                    // list changes every mask already built with it.
                    mask |= 1 << e;
                }
                return mask;
            }
        }
        return (rows, unzoned, dropped);
    }

    /// <summary>Python truthiness of a JSON node.</summary>
    private static bool Truthy(JsonNode? n) => n switch
    {
        JsonValue a => a.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.Number => a.GetValue<double>() != 0d,
            JsonValueKind.String => a.GetValue<string>().Length > 0,
            _ => false,
        },
        JsonArray b => b.Count > 0,
        JsonObject c => c.Count > 0,
        _ => false,
    };

    private static JsonArray Arr(int[] xs) => new(xs.Select(x => (JsonNode)x).ToArray());
}
