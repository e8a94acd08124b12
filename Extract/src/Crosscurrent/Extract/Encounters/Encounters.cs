/*
 * Extracts wild-encounter tables from an identified ROM dump and writes them as indented JSON
 * files in a partial cache directory, then commits that cache entry. Run identifies the dump's
 * slot, calls the matching reader, and turns unexpected parse failures into unexpected_data
 * errors. The other members are small helpers: little-endian reads, JSON array builders, slot-set
 * and condition objects, key-sorted objects and a lazily loaded region-key resource.
 */
namespace Crosscurrent.Extract.Encounters;

using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

/// <summary>
/// Wild encounters from the ROM, per area: the Gen 3 tables in a FireRed or
/// Emerald ROM, the NDS tables in a HeartGold, SoulSilver, Platinum, Black or
/// White ROM, or the overworld tables of X, Y, Sun, Moon, Ultra
/// Sun or Ultra Moon.
/// </summary>
public static class Encounters
{
    public const string Kind = "encounters";
    internal const string By = "Crosscurrent.Extract/Encounters";

    /// <summary>
    /// Null until Keys is first read, then holds the parsed resource.
    /// </summary>
    static JsonObject keys;

    /// <summary>
    /// Slot percentages in slot order; each table sums to 100 (land 20+20+10×4+5+5+4+4+1+1, water
    /// 60+30+5+4+1).
    /// </summary>
    internal static readonly int[] Land = [20, 20, 10, 10, 10, 10, 5, 5, 4, 4, 1, 1];
    internal static readonly int[] Water = [60, 30, 5, 4, 1];

    public static Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            var slot = RomId.Identify(req.RomPath).Slot?.Id;
            // An unrecognised dump exits with code 3 before any progress is reported.
            if (slot == null) throw new ExtractException(3, "wrong_rom", "Not a supported dump.");
            var g = slot;
            progress.Report(new("start", g));
            List<(string, JsonObject)> files;
            // Each supported slot yields exactly one output file; any other slot gets code 7.
            try { files = (g switch
            {
                "firered" => [("frlg", Gba.FireRed(req.RomPath))],
                "emerald" => [("emerald", Gba.Emerald(req.RomPath))],
                "heartgold" => [("hgss", NdsEnc.HeartGold(req.RomPath))],
                "platinum" => [("platinum", NdsEnc.Platinum(req.RomPath))],
                "black" => [("black", NdsEnc.Black(req.RomPath))],
                "x" => [("x", CtrEnc.X(req.RomPath))],
                "ultrasun" => [("usum", CtrEnc.UltraSun(req.RomPath))],
                _ => throw new ExtractException(7, "not_implemented", $"No encounter tables for {g}."),
            }); }
            catch (Exception e) when (e is not ExtractException and not OperationCanceledException and not IOException)
                { throw new ExtractException(6, "unexpected_data", $"This dump's encounter data is not the expected layout ({e.Message})."); }
            // Checked after parsing, so a cancelled run writes nothing.
            ct.ThrowIfCancellationRequested();

            var dir = Path.Combine(Cache.Partial(req.OutDir), Kind);
            Directory.CreateDirectory(dir);
            long bytes = 0;
            foreach (var (name, json) in files)
            {
                var p = Path.Combine(dir, name + ".json");
                File.WriteAllText(p, json.ToJsonString(new()
                {
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                }));
                // Sizes are measured from the written files and passed to Commit.
                bytes += new FileInfo(p).Length;
            }
            Cache.Commit(req.OutDir, req, Kind, files.Count, bytes);
            progress.Report(new("done", null, 100, null, null, files.Count));
        }, ct);
    }

    internal static JsonObject Keys => keys ??= JsonNode
        .Parse(typeof(Encounters).Assembly.GetManifestResourceStream("encounters/continent-keys.json")!)!
        .AsObject();

    /// <summary>
    /// A region absent from the resource throws rather than giving an empty set.
    /// </summary>
    internal static HashSet<string> Region(string r) => [.. Keys[r]!.AsArray().Select(x => (string)x!)];

    internal static string Sha256(string path)
    {
        using var s = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
    }

    internal static int U16(byte[] d, int o) => BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o));
    internal static uint U32(byte[] d, int o) => BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o));
    internal static JsonArray Arr(IEnumerable<int> xs) => new(xs.Select(x => (JsonNode)x).ToArray());
    internal static JsonArray Arr(IEnumerable<string> xs) => new(xs.Select(x => (JsonNode)x).ToArray());
    internal static ExtractException Bad(string why) => new(6, "unexpected_data", why);

    /// <summary>
    /// Zip pairs the mons with rates and stops at the shorter list, so five mons with Water give
    /// slots rated 60, 30, 5, 4, 1, while extra mons are dropped.
    /// </summary>
    internal static JsonObject Set(string method, int? rate, int[] rates, IEnumerable<(int Species, int Form, int Min, int Max)> mons, JsonObject cond) => new()
    {
        ["method"] = method, ["encounterRate"] = rate, ["slotRates"] = Arr(rates), ["conditions"] = cond,
        ["slots"] = new JsonArray(mons.Zip(rates).Select(p => (JsonNode)new JsonObject
            { ["species"] = p.First.Species, ["form"] = p.First.Form, ["minLevel"] = p.First.Min,
              ["maxLevel"] = p.First.Max, ["rate"] = p.Second }).ToArray()),
    };

    internal static JsonObject Cond(string version, params (string K, JsonNode V)[] kv)
    {
        var o = new JsonObject { ["version"] = version };
        // Later pairs overwrite earlier ones, including "version".
        foreach (var (k, v) in kv) o[k] = v;
        return o;
    }

    internal static JsonObject Sorted(IEnumerable<KeyValuePair<string, JsonObject>> kv, Func<string, IComparable>? key = null)
    {
        var o = new JsonObject();
        // Ordinal key order by default, otherwise ordered by the given key function.
        foreach (var (k, v) in key == null
            ? kv.OrderBy(x => x.Key, StringComparer.Ordinal)
            : kv.OrderBy(x => key(x.Key))) o[k] = v;
        return o;
    }
}
