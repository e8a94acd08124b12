/*
 * Reads species, learnset, evolution, egg-move, TM, growth, move, item, move-animation and
 * mega-form tables from a ROM dump and writes them as JSON files into a staging folder. Run opens
 * the numbered containers and hashes their raw records for the manifests. It decodes personal
 * records through Personal, maps record entries to (dex, form) pairs, and walks that ordering to
 * build the per-entry lists. Move and item records go through Move and Item, which use the name
 * tables at the bottom. Every Bad check runs before the first file is written, and Cache.Commit
 * runs only after all files are written.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace Crosscurrent.Extract.UltraSun;

public static class Species
{
    /// <summary>
    /// NEntry bounds how many personal records are read. Records numbered above NSpecies are only
    /// used when a species points at them as alternate forms.
    /// </summary>
    private const int NSpecies = 807, NEntry = 976, TmOff = 4962702, TmN = 100, NMove = 728, NAbil = 233, NItem = 959;
    private static readonly string[] Types = ["Normal", "Fighting", "Flying", "Poison", "Ground", "Rock", "Bug", "Ghost", "Steel",
        "Fire", "Water", "Grass", "Electric", "Psychic", "Ice", "Dragon", "Dark", "Fairy"];
    private static readonly string[] EggNames = ["Monster", "Water 1", "Bug", "Flying", "Field", "Fairy", "Grass", "Human-Like",
        "Water 3", "Mineral", "Amorphous", "Water 2", "Ditto", "Dragon", "Undiscovered"];
    private static readonly string[] Growth = ["Medium Fast", "Erratic", "Fluctuating", "Medium Slow", "Fast", "Slow"];
    /// <summary>
    /// Methods missing from this map still produce evolution rows, with a null name.
    /// </summary>
    private static readonly Dictionary<int, string> EvoNames = new() { [1] = "friendship", [2] = "friendship_day", [3] = "friendship_night",
        [4] = "level", [5] = "trade", [6] = "trade_item", [8] = "use_item" };

    /// <summary>
    /// Builds an ordinal-sorted map, so the serialized JSON keys come out in the same order on
    /// every run. A repeated key keeps its last value: D(("a", 1), ("a", 2)) holds a = 2.
    /// </summary>
    private static SortedDictionary<string, object> D(params (string, object)[] kv)
    {
        var d = new SortedDictionary<string, object>(StringComparer.Ordinal);
        foreach (var (k, v) in kv) d[k] = v;
        return d;
    }

    /// <summary>
    /// The work runs on the thread pool. Cancellation is checked once per species entry, and ct is
    /// also passed to Task.Run. Progress goes 0, 20, 50 and 100 percent.
    /// </summary>
    public static Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct) => Task.Run(() =>
    {
        progress.Report(new ExtractEvent("start", null, 0, "species"));
        // rom stays open until the lambda ends, because the move, item, animation and mega
        // containers are opened from it much later.
        using var rom = new Ctr(req.RomPath);
        var code = ExeFsCode.Read(req.RomPath);
        // The executable must hold the TM table plus the ride table right after it: TmN * 2 = 200
        // bytes, then 7 words (14 bytes).
        if (code.Length < TmOff + TmN * 2 + 14) throw Bad("code.bin too small");
        var g = new[] { 2, 3, 4, 6, 7, 8 }.ToDictionary(k => k, k => new Garc(rom, "a/0/1/" + k));
        var input = new SortedDictionary<string, object>(StringComparer.Ordinal);
        // The manifest records one SHA-256 per container, taken over all its records in index
        // order.
        foreach (var (k, gg) in g)
            input[$"a/0/1/{k}"] = Sha(Enumerable.Range(0, gg.Count).Select(i => gg.Raw(i, 0)));
        input["exefs.code"] = Sha([code]);

        progress.Report(new ExtractEvent("progress", Item: "personal", Pct: 20));
        // g[8] needs at least 808 records because the baby table below reads indexes 0 to 807.
        if (g[7].Count < NEntry || g[8].Count <= NSpecies) throw Bad("personal table too short");
        var perRecords = Enumerable.Range(0, NEntry).Select(i => g[7].Raw(i, 0)).ToArray();
        // 84 bytes is the end of the tutor bit range, the furthest byte Personal reads.
        if (perRecords.Any(r => r.Length < 84)) throw Bad("personal record size");
        var per = perRecords.Select(Personal).ToArray();
        var key = new Dictionary<int, (int dex, int form)> { };
        // Entries 1 to NSpecies are the base forms, so their entry number equals their dex number.
        for (var i = 1; i <= NSpecies; i++) key[i] = (i, 0);
        // Each species may point at a block of alternate-form records. With formStatsIndex 900 and
        // formCount 3, entry 900 becomes form 1 and entry 901 becomes form 2. Entries outside
        // NSpecies+1 to NEntry-1 are ignored. TryAdd keeps the first species that claims an entry.
        for (var f = 1; f <= NSpecies; f++)
        {
            var off = U16(per[f], "formStatsIndex");
            var form = U16(per[f], "formCount");
            for (var k = 1; k < form; k++)
            {
                var e = off + k - 1;
                if (off > 0 && e is < NEntry and > NSpecies) key.TryAdd(e, (f, k));
            }
        }
        // Sorting by dex and then form places each alternate form right after its base species.
        var order = key.Keys.OrderBy(e => key[e].dex).ThenBy(e => key[e].form).ToList();

        var baby = Enumerable.Range(0, 808).Select(i => U16(g[8].Raw(i, 0), 0)).ToArray();
        var pokemon = new List<object>();
        var learnsets = new List<object>();
        var evolutions = new List<object>();
        var eggMoves = new List<object>();
        foreach (var e in order)
        {
            ct.ThrowIfCancellationRequested();
            var (dex, form) = key[e];
            var t = new SortedDictionary<string, object>(per[e], StringComparer.Ordinal) { ["dex"] = dex, ["form"] = form, ["entry"] = e };
            // eggSpecies is taken from the first word of the dex-numbered record, so it is
            // attached to base forms only.
            if (form == 0) t["eggSpecies"] = baby[dex];
            pokemon.Add(t);

            var lup = g[3].Raw(e, 0);
            var levelUp = new List<int[]>();
            // Each 4-byte pair is a move word followed by a level word. The loop stops at a 0xFFFF
            // move or at the end of the record, and the output flips the order to [level, move].
            for (var i = 0; i + 3 < lup.Length; i += 4)
            {
                var move = U16(lup, i); var level = U16(lup, i + 2);
                if (move == 0xFFFF) break;
                levelUp.Add([level, move]);
            }
            learnsets.Add(D(("dex", dex), ("form", form), ("levelUp", levelUp)));

            var evo = g[4].Raw(e, 0);
            var rows = new List<object>();
            // There are eight 8-byte slots, so the record must be at least 64 bytes. Empty slots
            // (method 0) are skipped without ending the loop.
            for (var i = 0; i < 64; i += 8)
            {
                int method = U16(evo, i);
                if (method == 0) continue;
                rows.Add(D(("method", method), ("name", EvoNames.GetValueOrDefault(method)),
                    ("param", U16(evo, i + 2)), ("species", U16(evo, i + 4)),
                    ("form", evo[i + 6]), ("level", evo[i + 7])));
            }
            evolutions.Add(D(("dex", dex), ("form", form), ("evolutions", rows)));

            // Entries at or past the last index of g[2] get no egg-move row. The egg-move list is
            // therefore shorter than the other lists in that case.
            if (e < g[2].Count - 1)
            {
                var ego = g[2].Raw(e, 0);
                var header = U16(ego, 0); var count = U16(ego, 2);
                // Layout: a header word, a count word, then count move words starting at offset 4.
                eggMoves.Add(D(("dex", dex), ("form", form), ("moves", Enumerable.Range(0, count).Select(k => U16(ego, 4 + 2 * k)).ToList()),
                    ("header", header)));
            }
        }

        var tm = Enumerable.Range(0, TmN).Select(k => U16(code, TmOff + 2 * k)).ToList();
        // The seven ride words sit right after the 100 TM words, which take 200 bytes.
        var ride = Enumerable.Range(0, 7).Select(k => U16(code, TmOff + 200 + 2 * k)).ToList();
        var exp = Enumerable.Range(0, g[6].Count).Select(i =>
        {
            var r = g[6].Raw(i, 0);
            // Each growth record must hold 101 little-endian 32-bit totals (404 bytes), one per
            // level from 0 to 100.
            return Enumerable.Range(0, 101).Select(k => BinaryPrimitives.ReadUInt32LittleEndian(r.AsSpan(4 * k))).ToList();
        }).ToList();
        progress.Report(new ExtractEvent("progress", Item: "moves", Pct: 50));

        var mg = new Garc(rom, "a/0/1/1");
        var mp = mg[0, 0];
        // The single packed record must split into NMove + 1 parts of 40 bytes. Index 0 is never
        // emitted, because moves.json starts at id 1.
        var mvs = Gf.Pak(mp);
        if (mvs.Count != NMove + 1 || mvs.Any(x => x.Length != 40)) throw Bad("move table");
        var ig = new Garc(rom, "a/0/1/9");
        if (ig.Count != NItem + 1) throw Bad("item table");
        var its = Enumerable.Range(0, NItem + 1).Select(i => ig.Raw(i, 0)).ToArray();
        if (its.Any(x => x.Length != 36)) throw Bad("item record size");
        // The same input hashes are stored in both moves.json and items.json.
        var movesInputs = D(("a/0/1/1", Sha([mp])), ("a/0/1/9", Sha(its)));
        var moveanim = new Garc(rom, "a/0/9/2");
        var anims = Enumerable.Range(0, NMove + 1).Select(i => moveanim[i, 0]).ToArray();
        var hex = anims.Select(Convert.ToHexString).ToArray();
        // The most common animation content among moves 1 and up is treated as the stub. On a tie,
        // the content seen first wins, because GroupBy keeps first-appearance order and MaxBy
        // returns the first maximum.
        var stub = hex.Skip(1).GroupBy(x => x).MaxBy(x => x.Count())!.Key;
        // This maps entries to dex numbers for base forms only, so a mega record numbered as an
        // alternate-form entry, or as 0, fails the lookup.
        var megaContext = pokemon.OfType<SortedDictionary<string, object>>().Where(x => (int)x["form"] == 0)
            .ToDictionary(x => (int)x["entry"], x => (int)x["dex"]);
        var megaFile = new Garc(rom, "a/0/1/5");
        var megas = new List<object>();
        for (var e = 0; e < megaFile.Count; e++)
        {
            var row = megaFile.Raw(e, 0);
            // Each mega record holds two 8-byte slots. A slot whose first three words are zero is
            // empty. Any other slot must belong to a base species, have a zero fourth word and
            // kind 1 or 2, or the whole extraction aborts.
            foreach (var off in new[] { 0, 8 })
            {
                int formArg = U16(row, off), kind = U16(row, off + 2), item = U16(row, off + 4), unused = U16(row, off + 6);
                if (formArg == 0 && kind == 0 && item == 0) continue;
                if (!megaContext.TryGetValue(e, out var dex) || unused != 0 || kind is not (1 or 2))
                    throw Bad($"mega row {e}");
                megas.Add(D(("species", dex), ("megaForm", formArg), ("kind", kind), ("itemId", item)));
            }
        }

        // Files go to the partial cache area. Nothing is published until Commit.
        var stage = Path.Combine(Cache.Partial(req.OutDir), "species");
        Directory.CreateDirectory(stage);
        var opts = new JsonSerializerOptions { WriteIndented = true };
        int files = 0; long bytes = 0;
        // Counts files and on-disk bytes for the Commit call. A trailing newline is appended to
        // every file.
        void Write(string name, object o)
        {
            var p = Path.Combine(stage, name);
            File.WriteAllText(p, JsonSerializer.Serialize(o, opts) + "\n");
            files++; bytes += new FileInfo(p).Length;
        }
        Write("personal.json", D(
            ("names", D(("types", Types), ("eggGroups", D(EggNames.Select((n, i) => ((i + 1).ToString(), (object)n)).ToArray())),
                ("growth", Growth), ("statOrder", Stats))),
            ("entries", pokemon)));
        Write("learnsets.json", D(("entries", learnsets)));
        Write("evolutions.json", D(("entries", evolutions)));
        Write("egg_moves.json", D(("entries", eggMoves)));
        Write("tm.json", D(("tm", tm), ("tmNote", "index i = TM(i+1); personal.tmBits index = same i"), ("ride", ride)));
        Write("growth.json", D(("expByLevel", exp), ("note", "index = personal.growth id; [level] = total exp, level 0 unused")));
        Write("manifest.json", D(("source", "usum"), ("schema", 1), ("generatedBy", "Crosscurrent.Extract species"), ("inputs", input)));
        Write("moves.json", D(("source", "usum"), ("schema", 2), ("inputs", movesInputs),
            ("entries", Enumerable.Range(1, NMove).Select(i => Move(i, mvs[i])).ToList())));
        Write("abilities.json", D(("source", "usum"), ("schema", 1), ("note", "no data table in USUM; ids only"),
            ("entries", Enumerable.Range(1, NAbil).Select(i => (object)D(("id", i))).ToList())));
        Write("items.json", D(("source", "usum"), ("schema", 2), ("inputs", movesInputs),
            ("entries", Enumerable.Range(1, NItem).Select(i => Item(i, its[i])).ToList())));
        Write("moveanim.json", D(("source", "usum"), ("schema", 1), ("inputs", D(("a/0/9/2", Sha(anims)))),
            ("stub", Enumerable.Range(1, NMove).Where(i => hex[i] == stub).ToList()),
            ("rows", Enumerable.Range(1, NMove).Where(i => hex[i] != stub).Select(i => new[] { i, i }).ToList())));
        Write("megas.json", D(("source", "a/0/1/5"),
            ("entries", megas)));
        // Commit comes after the last Write so the totals cover every file.
        Cache.Commit(req.OutDir, req, "species", files, bytes);
        progress.Report(new ExtractEvent("done", Pct: 100, Items: files));
    }, ct);

    /// <summary>
    /// Decodes one personal record of at least 84 bytes. Stat order is hp, atk, def, spe, spa, spd
    /// throughout.
    /// </summary>
    private static SortedDictionary<string, object> Personal(byte[] d)
    {
        int ev = U16(d, 10);
        return D(
            ("baseStats", D(Stats.Select((k, i) => (k, (object)(int)d[i])).ToArray())),
            ("types", new[] { d[6], d[7] }.Select(x => (int)x).ToArray()),
            ("catchRate", d[8]),
            ("evoStage", d[9]),
            ("evYield", D(Stats.Select((k, i) => (k, (object)((ev >> 2 * i) & 3))).ToArray())),
            ("heldItems", new[] { U16(d, 12), U16(d, 14), U16(d, 16) }),
            ("genderRatio", d[18]),
            ("hatchCycles", d[19]), ("baseFriendship", d[20]),
            ("growth", d[21]),
            ("eggGroups", new int[] { d[22], d[23] }),
            ("abilities", new int[] { d[24], d[25], d[26] }),
            ("formStatsIndex", U16(d, 28)),
            ("formSprite", U16(d, 30)),
            ("formCount", d[32]),
            ("color", d[33] & 0x3F), ("baseExp", U16(d, 34)),
            ("height", U16(d, 36)), ("weight", U16(d, 38)),
            ("tmBits", Bits(d, 40, 53)), ("tutorBits", Bits(d, 56, 84)));
    }
    /// <summary>
    /// Reads back a boxed byte or int from a decoded personal map. The name matches the byte
    /// overload but it reads no bytes.
    /// </summary>
    internal static int U16(SortedDictionary<string, object> p, string k) => Convert.ToInt32(p[k]);
    private static int U16(byte[] b, int o) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(o));
    private static readonly string[] Stats = ["hp", "atk", "def", "spe", "spa", "spd"];

    private static string Sha(IEnumerable<byte[]> parts)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var p in parts) h.AppendData(p);
        // SHA-256 over the parts concatenated in order, returned as lowercase hex.
        return Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant();
    }
    /// <summary>
    /// Lists set bit positions in bytes from to to-1, lowest bit of each byte first. If d[from] is
    /// 0x05, the result starts with 0 and 2.
    /// </summary>
    private static List<int> Bits(byte[] d, int from, int to)
    {
        var o = new List<int>();
        for (var i = 0; i < (to - from) * 8; i++)
            if ((d[from + (i >> 3)] >> (i & 7) & 1) != 0) o.Add(i);
        return o;
    }
    private static ExtractException Bad(string why) =>
        new(6, "unexpected_data", $"This dump's species data is not the expected Ultra Sun layout ({why}).");
    /// <summary>
    /// Decodes one 40-byte move record. d[1] must be below 14 and d[20] below 14, or the name
    /// lookups throw.
    /// </summary>
    private static SortedDictionary<string, object> Move(int i, byte[] d)
    {
        uint fl = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(36));
        int St(int o) => U16(d, o);
        int Sb(int o) => (sbyte)d[o];
        int inf = St(8);
        return D(
            ("id", i), ("type", d[0]), ("quality", d[1]), ("qualityName", Quality[d[1]]),
            ("category", d[2]), ("power", d[3]), ("accuracy", d[4]), ("pp", d[5]),
            ("priority", Sb(6)), ("hitMin", d[7] & 15), ("hitMax", d[7] >> 4),
            ("inflict", inf), ("inflictName", Inflict.GetValueOrDefault(inf, "unknown")),
            ("inflictPercent", d[10]), ("inflictDuration", d[11]),
            ("inflictTurns", d[11]), ("turnMin", d[12]), ("turnMax", d[13]),
            ("badlyPoison", inf == 5 && d[13] == 15 ? 1 : 0),
            ("critStage", d[14]), ("flinch", d[15]), ("effectSeq", St(16)),
            ("drainRecoil", Sb(18)), ("heal", Sb(19)),
            ("target", d[20]), ("targetName", Target[d[20]]),
            ("statChange", Enumerable.Range(0, 3).Select(k => D(
                ("stat", d[21 + k]), ("stage", Sb(24 + k)), ("percent", d[27 + k]))).ToList()),
            ("zMove", St(30)), ("zPower", d[32]), ("zEffect", d[33]),
            ("flags", fl), ("flagNames", Flags.Where((a, b) => (fl >> b & 1) != 0).ToList()),
            ("unk22a", d[34]), ("unk22b", d[35]));
    }
    private static readonly string[] Quality = ["damage", "status_only", "stat_target", "heal", "damage_status", "status_stat", "damage_lower_target", "damage_raise_user",
        "damage_drain", "ohko", "field_weather", "field_side", "force_switch", "unique"];
    private static readonly string[] Target = ["selected", "ally_or_self", "ally", "selected_foe", "all_adjacent", "all_adjacent_foes", "user_party", "self", "all_pokemon",
        "random_foe", "field", "foe_side", "user_side", "special"];
    private static readonly Dictionary<int, string> Inflict = new() { [0] = "none", [1] = "paralysis", [2] = "sleep", [3] = "freeze", [4] = "burn", [5] = "poison", [6] = "confusion", [7] = "attract",
        [8] = "trap", [9] = "nightmare", [12] = "torment", [13] = "disable", [14] = "yawn", [15] = "heal_block", [17] = "identify", [18] = "leech_seed", [19] = "embargo", [20] = "perish_song",
        [21] = "ingrain", [24] = "throat_chop", [65535] = "special" };
    private static readonly string[] Flags = ["contact", "charge", "recharge", "protect", "reflectable", "snatch", "mirror", "punch", "sound", "gravity", "defrost", "distance", "heal",
        "ignore_substitute", "fail_sky_battle", "animate_ally", "dance"];

    /// <summary>
    /// Decodes one 36-byte item record. The pocket byte d[13] must be below 9 for the name lookup.
    /// Price is stored divided by ten, so a stored 30 is reported as 300.
    /// </summary>
    private static SortedDictionary<string, object> Item(int i, byte[] d) =>
        D(("id", i), ("price", U16(d, 0) * 10), ("heldEffect", d[2]), ("heldArg", d[3]),
            ("naturalGiftEffect", d[4]), ("flingEffect", d[5]), ("flingPower", d[6]), ("naturalGiftPower", d[7]),
            ("naturalGiftType", d[8] & 31), ("flagsHi", d[8] >> 5), ("pocket", d[13]), ("pocketName", Pocket[d[13]]),
            ("useFlags", d[9]),
            ("battleUse", (d[9] & 120) != 0 ? 1 : 0), ("fieldUse", d[10]),
            ("consumable", d[12] is >= 1 and <= 2 ? 1 : 0), ("useKind", d[11]),
            ("healHp", d[29]), ("healPp", d[30]),
            ("cureFlags", d[13] is 0 or 7 ? d[16] : 0),
            ("zCrystal", (d[9] & 3) == 3 && d[13] == 1 ? 1 : 0),
            ("raw", d[9..36].Select(x => (int)x).ToArray()));
    private static readonly string[] Pocket = ["medicine", "items", "treasure", "battle", "ball", "mail", "tm", "berry", "key"];
}
