using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Crosscurrent.Extract.UltraSun;


namespace Crosscurrent.Extract.Roster;

/// <summary>Assembles the self-describing per-species roster pack and its manifest
/// from extractor outputs already in the cache.</summary>
public static partial class Roster
{
    /// <summary>Identifier of the pack written by <see cref="BuildPack"/>.</summary>
    public const string PackId = "species-cc-gen7";

    /// <summary>
    /// Exit codes: 0 on success, 130 on cancellation, the exception's own Code for
    /// ExtractException, 5 for IO failures and 6 for anything else; each failure except
    /// cancellation is reported as an "error" event before returning.
    /// </summary>
    public static int Run(string cacheRoot, IProgress<ExtractEvent> progress)
    {
        try
        {
            BuildPack(cacheRoot, progress);
            return 0;
        }
        catch (OperationCanceledException) { return 130; }
        catch (ExtractException ex)
        {
            progress.Report(new ExtractEvent("error", null, 0, ex.Message, ex.ErrorCode, 0, null));
            return ex.Code;
        }
        catch (IOException ex)
        {
            progress.Report(new ExtractEvent("error", null, 0, ex.Message, "output_failed", 0, null));
            return 5;
        }
        catch (Exception ex)
        {
            progress.Report(new ExtractEvent("error", null, 0, "Unexpected error: " + ex.Message, "bug", 0, null));
            return 6;
        }
    }

    /// <summary>
    /// Fixed order for the checksum and the manifest's layer list; a name with no list in P is
    /// skipped rather than failing.
    /// </summary>
    private static readonly string[] Layers =
        ["species", "learnsets", "evolutions", "eggmoves", "tm", "growth", "typechart", "moves", "abilities", "baseItems", "megas", "dexmeta", "battlemsg", "moveanim"];

    /// <summary>Loads and assembles the pack from already-present extractor
    /// outputs (a missing input throws), writes the pack + manifest +
    /// per-language dex text, and returns the content sha256.</summary>
    public static string BuildPack(string cacheRoot, IProgress<ExtractEvent>? progress = null)
    {
        // A null progress is replaced so the Report calls below never need a null check.
        progress ??= new Progress<ExtractEvent>();
        void Step(string item, double pct, string? msg = null) => progress.Report(new ExtractEvent("progress", item, pct, msg, null, 0, "roster"));
        string Src(string name) => Path.Combine(cacheRoot, "ultrasun", "species", name + ".json");
        progress.Report(new ExtractEvent("start", "roster", 0, null, null, 0, "roster"));

        // Keyed by layer name; each list's order is the exact record order that is hashed and
        // written, so every layer is sorted before it is stored.
        var P = new Dictionary<string, List<JsonNode>>();

        Step("species", 5);
        var personal = J(Src("personal"))["entries"]!.AsArray();
        var keep = new[] {"baseStats","types","abilities","catchRate","genderRatio","growth","eggGroups","baseExp","evYield",
            "baseFriendship","hatchCycles","heldItems","height","weight"};
        // Records are sorted by dex then form; only form 0 keeps the source formCount, and every
        // other form gets 0 (a form 2 row reports formCount 0).
        P["species"] = [.. ByDexForm(personal).Select(e =>
        {
            var o = new JsonObject { ["dex"] = C(e["dex"]), ["form"] = C(e["form"]), ["formCount"] = I(e["form"]!) == 0 ? C(e["formCount"]) : (JsonNode)0,
                ["tm"] = C(e["tmBits"]), ["tutorBits"] = C(e["tutorBits"]), ["evoStage"] = C(e["evoStage"]) };
            foreach (var k in keep) o[k] = C(e[k]);
            if (e.ContainsKey("eggSpecies")) o["eggSpecies"] = C(e["eggSpecies"]);
            return (JsonNode)o;
        })];
        // Each source levelUp pair [a, b] is stored reversed as [b, a].
        P["learnsets"] = [.. ByDexForm(J(Src("learnsets"))["entries"]!.AsArray()).Select(e => (JsonNode)new JsonObject
            { ["dex"] = C(e["dex"]), ["form"] = C(e["form"]),
              ["levelUp"] = new JsonArray(e["levelUp"]!.AsArray().Select(p => (JsonNode)new JsonArray(C(p![1]), C(p[0]))).ToArray())})];
        // Only the five picked keys survive; a key absent in the source becomes null.
        P["evolutions"] = [.. ByDexForm(J(Src("evolutions"))["entries"]!.AsArray()).Select(e => (JsonNode)new JsonObject
            { ["dex"] = C(e["dex"]), ["form"] = C(e["form"]),
              ["evolutions"] = new JsonArray(e["evolutions"]!.AsArray().Select(x => (JsonNode)Pick(x!.AsObject(), "method", "param", "species", "form", "level")).ToArray()) })];
        P["eggmoves"] = [.. ByDexForm(J(Src("egg_moves"))["entries"]!.AsArray()).Select(e => (JsonNode)new JsonObject
            { ["dex"] = C(e["dex"]), ["form"] = C(e["form"]), ["moves"] = C(e["moves"]) })];
        var tm = J(Src("tm"));
        // TM rows get ids 1, 2, 3… in list order, and ride rows start at 101, so the third ride
        // entry gets id 103.
        P["tm"] = [.. tm["tm"]!.AsArray().Select((m, i) => (JsonNode)new JsonObject { ["id"] = i + 1, ["move"] = C(m) }),
                   .. tm["ride"]!.AsArray().Select((m, i) => (JsonNode)new JsonObject { ["id"] = 101 + i, ["move"] = C(m) })];
        // The id is the zero-based position in expByLevel.
        P["growth"] = [.. J(Src("growth"))["expByLevel"]!.AsArray().Select((x, i) => (JsonNode)new JsonObject { ["id"] = i, ["exp"] = C(x) })];
        P["typechart"] = TypeChart();
        P["moves"] = [.. J(Src("moves"))["entries"]!.AsArray().Select(e => (JsonNode)Num(e!.AsObject()))];
        P["abilities"] = [.. J(Src("abilities"))["entries"]!.AsArray().Select(e => C(e))];
        P["baseItems"] = [.. J(Src("items"))["entries"]!.AsArray().Select(e => (JsonNode)Num(e!.AsObject()))];

        // Mega-capability rows, sorted by species then mega form. Kind 2 rows
        // carry a forced move id.
        var megas = new List<(int S, int MF, int I, int K)>();
        // Tuple fields are species, mega form, item id and kind; the two extra rows are added
        // before sorting, so they land in species order with the rest.
        megas.AddRange(J(Src("megas"))["entries"]!.AsArray().Select(e => (e!["species"]!.GetValue<int>(), e["megaForm"]!.GetValue<int>(), e["itemId"]!.GetValue<int>(), e["kind"]!.GetValue<int>())));
        megas.Add((382, 1, 535, 3));
        megas.Add((383, 1, 534, 3));
        // baseForm is always 0, and moveId is 620 only for kind 2 rows and 0 otherwise.
        P["megas"] = [.. megas.OrderBy(r => r.S).ThenBy(r => r.MF).Select(r => (JsonNode)new JsonObject
            { ["species"] = r.S, ["baseForm"] = 0, ["megaForm"] = r.MF, ["itemId"] = r.I, ["kind"] = r.K,
              ["moveId"] = r.K == 2 ? 620 : 0 })];
        P["moveanim"] = [.. J(Src("moveanim"))["rows"]!.AsArray().Select(e => (JsonNode)C(e))];

        // --- dex identity text (dexmeta layer) ---
        Step("dexmeta", 30);
        P["dexmeta"] = DexMeta(cacheRoot);

        // --- battle message catalog ---
        P["battlemsg"] = [.. J(Path.Combine(cacheRoot, "ultrasun", "textall", "battlemsg_layer.json"))["rows"]!.AsArray()
            .Select(r => C(r)).OrderBy(r => I(r[0]!)).ThenBy(r => I(r[1]!)).ThenBy(r => I(r[2]!))];

        // --- checksum (Layers contract order) ---
        var layersPresent = Layers.Where(P.ContainsKey).ToArray();
        // The digest covers only the layer lists, not the manifest: for each layer it hashes
        // "#name\n" followed by each record's W text plus "\n". Reordering Layers or records, or
        // changing W, changes the hash.
        string digest;
        using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            // The whole text of one layer is built before it is passed to the hash, so memory use
            // grows with the largest layer.
            var tail = new StringBuilder();
            foreach (var l in layersPresent)
            {
                tail.Clear().Append('#').Append(l).Append('\n');
                foreach (var rec in P[l])
                {
                    W(tail, rec);
                    tail.Append('\n');
                }
                sha.AppendData(Encoding.UTF8.GetBytes(tail.ToString()));
            }
            digest = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        }
        var manifest = new JsonObject
        {
            ["packId"] = PackId,
            ["version"] = 1,
            ["schema"] = 1,
            ["ruleset"] = "cc-gen7",
            ["layers"] = new JsonArray([.. layersPresent.Select(l => (JsonNode)l)]),
            ["sha256"] = digest,
        };

        Step("write", 85);
        var dir = Path.Combine(cacheRoot, "roster");
        Directory.CreateDirectory(dir);

        // --- pack file ---
        var loose = Path.Combine(dir, $"{PackId}.json");
        // The pack is written to a .tmp file and moved into place afterwards, so a failed write
        // never leaves a partial file under the final name.
        using (var w = new StreamWriter(loose + ".tmp", false, new UTF8Encoding(false)))
        {
            var tail = new StringBuilder();
            var first = true;
            // Keys are emitted in ordinal order with manifest mixed in, giving abilities,
            // baseItems, battlemsg, … learnsets, manifest, megas and so on, which matches W's
            // sorted-key style.
            foreach (var l in layersPresent.Append("manifest").Order(StringComparer.Ordinal))
            {
                tail.Clear();
                // The first key opens the top-level object; every later key is preceded by a
                // comma.
                tail.Append(first ? "{" : ",").Append('"').Append(l).Append("\":");
                first = false;
                if (l == "manifest")
                    W(tail, manifest);
                else
                {
                    tail.Append('[');
                    var first2 = 0;
                    foreach (var rec in P[l])
                    {
                        if (first2++ > 0) tail.Append(',');
                        W(tail, rec);
                    }
                    tail.Append(']');
                }
                w.Write(tail);
            }
            // Closes the top-level object opened by the first key.
            w.Write("}\n");
        }
        File.Move(loose + ".tmp", loose, overwrite: true);

        // --- per-language dex identity text ---
        Step("text", 92);
        // persisted counts language files written; miss0 is the largest missing-entry count over
        // all languages.
        var (persisted, miss0) = DexText(cacheRoot, dir);
        Step("text", 95, $"{miss0} species without a USUM dex entry (need authored text)");

        // The done event carries the digest as its item, per-layer record counts in the message,
        // and 1 + persisted as the count of files written (the pack plus one per language).
        progress.Report(new ExtractEvent("done", digest, 100, $"{string.Join(",", layersPresent.Select(l => $"{l}:{P[l].Count}"))},dexTextMissing:{miss0}", null, 1 + persisted, "roster"));
        return digest;
    }

    /// <summary>
    /// Throws ExtractException with code 2 when the file is absent; a file containing only JSON
    /// null would pass through as null.
    /// </summary>
    internal static JsonNode J(string path)
    {
        if (!File.Exists(path))
            throw new ExtractException(2, "missing_input",
                $"Missing input {path}: run the extractor kind that writes it first.");
        return JsonNode.Parse(File.ReadAllText(path))!;
    }

    /// <summary>
    /// Deep copies let nodes be attached under new parents, since a System.Text.Json node can
    /// belong to only one parent; null maps to null.
    /// </summary>
    internal static JsonNode C(JsonNode? n) => n?.DeepClone()!;

    internal static int I(JsonNode n) => n.GetValue<int>();

    /// <summary>
    /// Orders entries by integer dex, then form; a missing or non-integer dex or form throws.
    /// </summary>
    private static IEnumerable<JsonObject> ByDexForm(JsonArray a) => a.Select(e => e!.AsObject()).OrderBy(e => I(e["dex"]!)).ThenBy(e => I(e["form"]!));

    /// <summary>
    /// Copies only the named keys, and a key absent from o is set to null.
    /// </summary>
    private static JsonObject Pick(JsonObject o, params string[] keys) { var x = new JsonObject(); foreach (var k in keys) x[k] = C(o[k]); return x; }

    /// <summary>
    /// Keeps only non-text data: it drops the key "raw", keys starting with 'x' or "unk", string
    /// values and arrays whose first element is a string. Empty arrays, objects and nulls are kept.
    /// </summary>
    private static JsonObject Num(JsonObject e)
    {
        var o = new JsonObject();
        foreach (var (k, v) in e)
        {
            if (k == "raw" || k.StartsWith('x') || k.StartsWith("unk")) continue;
            if (v is JsonValue jv && jv.GetValueKind() == JsonValueKind.String) continue;
            if (v is JsonArray arr && arr.Count > 0 && arr[0] is JsonValue f && f.GetValueKind() == JsonValueKind.String) continue;
            o[k] = C(v);
        }
        return o;
    }

    /// <summary>
    /// Type codes; a code's position here is the column index in each chart row.
    /// </summary>
    static readonly string[] T = "Nor Fig Fly Poi Gro Roc Bug Gho Ste Fir Wat Gra Ele Psy Ice Dra Dar Fai".Split(' ');

    /// <summary>
    /// Row a lists, for type a, only the codes whose entry is not neutral, each followed by .5, 0
    /// or 2.
    /// </summary>
    static readonly string[] CH = [
        "Roc.5 Gho0 Ste.5",
        "Nor2 Fly.5 Poi.5 Roc2 Bug.5 Gho0 Ste2 Psy.5 Ice2 Dar2 Fai.5",
        "Fig2 Roc.5 Bug2 Ste.5 Gra2 Ele.5",
        "Poi.5 Gro.5 Roc.5 Gho.5 Ste0 Gra2 Fai2",
        "Poi2 Fly0 Roc2 Bug.5 Ste2 Fir2 Gra.5 Ele2",
        "Fig.5 Fly2 Gro.5 Bug2 Ste.5 Fir2 Ice2",
        "Fig.5 Fly.5 Poi.5 Gho.5 Ste.5 Fir.5 Gra2 Psy2 Dar2 Fai.5",
        "Nor0 Gho2 Psy2 Dar.5",
        "Roc2 Ste.5 Fir.5 Wat.5 Ele.5 Ice2 Fai2",
        "Roc.5 Bug2 Ste2 Fir.5 Wat.5 Gra2 Ice2 Dra.5",
        "Gro2 Roc2 Fir2 Wat.5 Gra.5 Dra.5",
        "Fly.5 Poi.5 Gro2 Roc2 Bug.5 Ste.5 Fir.5 Wat2 Gra.5 Dra.5",
        "Fly2 Gro0 Wat2 Gra.5 Ele.5 Dra.5",
        "Fig2 Poi2 Ste.5 Psy.5 Dar0",
        "Fly2 Gro2 Ste.5 Fir.5 Wat.5 Gra2 Ice.5 Dra2",
        "Ste.5 Dra2 Fai0",
        "Fig.5 Gho2 Psy2 Dar.5 Fai.5",
        "Fig2 Poi.5 Ste.5 Fir.5 Dra2 Dar2"];

    /// <summary>
    /// Each row starts at 10 everywhere and overrides the listed codes, so row 0 ("Roc.5 Gho0
    /// Ste.5") gives mult[5]=5, mult[7]=0, mult[8]=5 and 10 elsewhere.
    /// </summary>
    static List<JsonNode> TypeChart() =>
        [..Enumerable.Range(0, 18).Select(a =>
        {
            int[] r = Enumerable.Repeat(10, 18).ToArray();
            foreach (var x in CH[a].Split(' '))
            {
                // The first three characters pick the column and the rest picks the value. A code
                // not in T gives index -1 and the write throws, as does any unknown suffix.
                r[Array.IndexOf(T, x[..3])] = x[3..] switch
                {
                    ".5" => 5,
                    "0" => 0,
                    "2" => 20,
                    _ => throw new FormatException(x[3..])
                };
            }
            return (JsonNode)new JsonObject { ["id"] = a, ["mult"] = new JsonArray([.. r.Select(x => (JsonNode)x)]) };
        })];

    /// <summary>
    /// Code 6 with "unexpected_data", the same number Run uses for unexpected errors.
    /// </summary>
    internal static ExtractException Bad(string why) => new(6, "unexpected_data", why);

    /// <summary>Copies each language's dex entries for species 1..807 into
    /// outDir/text/&lt;lang&gt;/dex_entries.json together with the species that
    /// lack a base-form entry. Returns (languages persisted, largest missing
    /// count over all languages).</summary>
    static (int langs, int missingText) DexText(string cacheRoot, string outDir)
    {
        const int MonsCount = 807;
        int persisted = 0;
        int maxMissing = 0;
        // Every subdirectory of textall is treated as one language, processed in ordinal name
        // order, and each must contain dex_entries.json or J throws.
        foreach (var dir in Directory.GetDirectories(Path.Combine(cacheRoot, "ultrasun", "textall")).Order(StringComparer.Ordinal))
        {
            var lang = Path.GetFileName(dir);
            var src = J(Path.Combine(dir, "dex_entries.json"))["entries"]!.AsObject();
            var entries = new JsonObject(); var missing = new JsonArray { };
            for (int dex = 1; dex <= MonsCount; dex++)
            {
                // A species absent from the source becomes an empty object; it counts as missing
                // when it has no "0" form key, and it is written to entries only if it has any
                // form.
                var cleaned = src[dex.ToString()]?.DeepClone().AsObject() ?? new JsonObject();
                if (!cleaned.ContainsKey("0")) missing.Add(dex);
                if (cleaned.Count > 0) entries[dex.ToString()] = cleaned;
            }
            var t = Path.Combine(outDir, "text", lang);
            Directory.CreateDirectory(t);
            // These files go through TextAll.Opts rather than W and are not part of the digest.
            File.WriteAllText(Path.Combine(t, "dex_entries.json"),
                JsonSerializer.Serialize(new JsonObject { ["missing"] = missing, ["entries"] = entries }, TextAll.Opts)
                + "\n");
            persisted++;
            maxMissing = Math.Max(maxMissing, missing.Count);
        }
        return (persisted, maxMissing);
    }

    /// <summary>The byte-exact value serializer (ordinally sorted object keys,
    /// no whitespace); only string and number scalars are accepted.</summary>
    internal static void W(StringBuilder sb, JsonNode? n)
    {
        // Object keys are sorted ordinally and escaped with JsonSerializer. Strings and numbers
        // are written as their JSON text, null as null, and any other scalar, such as a boolean,
        // throws Bad.
        switch (n)
        {
            case JsonObject o:
                sb.Append('{');
                var oi = 0;
                foreach (var (k, v) in o.OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    if (oi++ > 0) sb.Append(',');
                    sb.Append(JsonSerializer.Serialize(k)).Append(':');
                    W(sb, v);
                }
                sb.Append('}');
                break;
            case JsonArray a:
                sb.Append('[');
                for (var i = 0; i < a.Count; i++) { if (i > 0) sb.Append(','); W(sb, a[i]); }
                sb.Append(']');
                break;
            case null: sb.Append("null"); break;
            default:
                switch (n.GetValueKind())
                {
                    case JsonValueKind.String:
                    case JsonValueKind.Number: sb.Append(n.ToJsonString()); break;
                    default: throw Bad($"non-numeric pack value {n.ToJsonString()}");
                }
                break;
        }
    }
}
