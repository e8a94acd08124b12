/*
 * Extracts FireRed USA 1.0 trainer battles into a trainers_layer.json layer, one flat integer row
 * per trainer with a non-empty party, laid out as Columns describes. Run confirms the revision by
 * decoding two known names at fixed addresses. It then needs Ultra Sun's English items.json beside
 * the output directory, because Build turns each Gen 3 item id into an Ultra Sun id by matching
 * normalized names. Build reads the prize table, the trainer table and the party data straight
 * from the ROM bytes, and the result is written to the partial cache and committed.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Crosscurrent.Extract.Encounters;

namespace Crosscurrent.Extract.Trainers;

/// <summary>FireRed (USA 1.0) trainer battles.
/// Item ids are re-mapped to Ultra Sun ids by name; items without a match are written as 0 and reported in a warning.</summary>
public static class FrlgTrainers
{
    public const string Kind = "trainers";
    public static bool Applies(string romPath) => RomId.Identify(romPath).Slot?.Id == "firered";

    /// <summary>
    /// Trainer ids are written as Band plus the table index, so trainer 1 becomes 20001; index 0 is
    /// never read.
    /// </summary>
    private const int Band = 20000, NTrainers = 743;
    /// <summary>
    /// Fixed file offsets of the item, species-name, trainer and prize-base tables; items are
    /// 44-byte records with the name first, and trainers are 40-byte records.
    /// </summary>
    private const int Items = 0x3DB028, Species = 0x245EE0, TrainersAt = 0x23EAC8, Money = 0x24F220;
    private const string Columns = "trainerId, trainerClass (FRLG class id), rule (0 single, 1 double), aiTier (0 basic, 1 normal, 2 strong), prizeBase (prize = 4 * last mon level * prizeBase, x2 doubles), item1..item4 (USUM item ids), partyCount, partyCount x [species (national), form, level, gender (0 any), abilitySlot, nature (-1 random), heldItem (USUM id or 0), move1..move4 (0 = default level-up set), ivAll (0..31)]";

    public static Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct) => Task.Run(() =>
    {
        if (!Applies(req.RomPath)) throw new ExtractException(7, "not_implemented", "Trainer parties are only extracted from FireRed.");
        // Trimming a trailing separator makes GetDirectoryName return OutDir's parent, so the file
        // is looked for in a sibling ultrasun folder.
        var itemsJson = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(req.OutDir).TrimEnd(Path.DirectorySeparatorChar))!, "ultrasun", "textall", "en", "items.json");
        if (!File.Exists(itemsJson)) throw new ExtractException(6, "missing_input", "Extract Ultra Sun first: FireRed trainer items are mapped to Ultra Sun items.");
        progress.Report(new ExtractEvent("start", "firered", 0, null, null, 0, Kind));
        var d = File.ReadAllBytes(req.RomPath);
        string Text(int adr, int n)
        {
            var sb = new StringBuilder();
            // Decodes at most n bytes and stops at the 0xFF terminator; bytes missing from the Gen
            // 3 table become '?'.
            for (int i = adr; i < adr + n && d[i] != 0xFF; i++) sb.Append(Gba.G3.TryGetValue(d[i], out var ch) ? ch : '?');
            return sb.ToString();
        }
        // The names of item 1 and species 1 must decode as expected, otherwise every fixed address
        // would point at the wrong data.
        if (Text(Items + 44, 14) != "MASTER BALL" || Text(Species + 11, 11) != "BULBASAUR")
            throw new ExtractException(3, "wrong_rom", "This FireRed dump is not USA 1.0 (trainer tables not at the expected addresses).");
        var layer = Build(d, Text, itemsJson, out var unresolved);
        if (unresolved.Count > 0) progress.Report(new ExtractEvent("warn", null, 0, "unresolved Gen 3 items: " + string.Join(",", unresolved)));
        ct.ThrowIfCancellationRequested();
        var part = Path.Combine(Cache.Partial(req.OutDir), Kind);
        Directory.CreateDirectory(part);
        var path = Path.Combine(part, "trainers_layer.json");
        File.WriteAllText(path, layer.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        Cache.Commit(req.OutDir, req, Kind, 1, new FileInfo(path).Length);
        progress.Report(new ExtractEvent("done", null, 100, null, null, 1, Kind));
    }, ct);

    /// <summary>
    /// Compatibility decomposition splits accented letters, dropping non-ASCII removes the accents,
    /// and stripping the rest turns both 'Master Ball' and 'MASTER BALL' into 'masterball'.
    /// </summary>
    private static string Norm(string s) =>
        System.Text.RegularExpressions.Regex.Replace(new string(s.Normalize(NormalizationForm.FormKD).Where(c => c < 128).ToArray()).ToLowerInvariant(), "[^a-z0-9]", "");

    private static JsonObject Build(byte[] d, Func<int, int, string> text, string itemsJson, out List<int> unresolved)
    {
        int U16(int a) => BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(a));
        var trainerClass = new Dictionary<int, int>();
        int c = Money;
        // The prize table holds 4-byte records of class id and prize base and ends at a record
        // whose first byte is 0xFF; that record's second byte serves classes that are not listed.
        for (; d[c] != 0xFF; c += 4) trainerClass[d[c]] = d[c + 1];
        int fallback = d[c + 1];
        var usum = new Dictionary<string, int>();
        // Keys are visited in ascending numeric order, so when two items normalize to the same
        // name the lowest id wins.
        foreach (var kv in JsonNode.Parse(File.ReadAllText(itemsJson))!.AsObject().OrderBy(kv => int.Parse(kv.Key, CultureInfo.InvariantCulture)))
            usum.TryAdd(Norm((string)kv.Value!["name"]!), int.Parse(kv.Key, CultureInfo.InvariantCulture));
        var bad = new SortedSet<int>();
        // Gen 3 id 0 means no item; an unmatched name is added to bad and written as 0.
        int Item(int g3) => g3 == 0 ? 0 : usum.TryGetValue(Norm(text(Items + 44 * g3, 14)), out var i) ? i : (bad.Add(g3), 0).Item2;
        var rows = new JsonArray();
        for (int id = 1; id < NTrainers; id++)
        {
            int A = TrainersAt + 40 * id;
            // Fields read from the trainer record: flags at 0, class at 1, items at 16-23, rule at
            // 24, AI flags at 28, party count at 32 and the party pointer at 36.
            byte flags = d[A], @class = d[A + 1], rule = d[A + 24], n = d[A + 32];
            uint ai = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(A + 28));
            if (n == 0) continue;
            // Bit 2 of the AI flags gives tier 2 and any other value above 1 gives tier 1, so 3
            // gives 1, 5 gives 2 and 1 gives 0.
            int aiLevel = (ai & 4) != 0 ? 2 : ai > 1 ? 1 : 0;
            var row = new List<int> { Band + id, @class, rule, aiLevel, trainerClass.GetValueOrDefault(@class, fallback) };
            for (int k = 0; k < 4; k++) row.Add(Item(U16(A + 16 + 2 * k)));
            row.Add(n);
            // Flag bit 0 means entries carry four moves and take 16 bytes, otherwise 8; bit 1 puts
            // a held item at offset 6, which moves the moves from offset 6 to 8.
            int pSize = (flags & 1) != 0 ? 16 : 8, move0 = (flags & 2) != 0 ? 8 : 6;
            // The party pointer is a GBA bus address; subtracting the ROM base 0x08000000 gives
            // the file offset.
            int pBase = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(A + 36)) - 0x08000000;
            for (int i = 0; i < n; i++)
            {
                int p = pBase + pSize * i;
                // The species index is converted to national; form, gender and ability slot are
                // written as 0, and nature as -1.
                row.AddRange(new int[] { Encounters.Gba.National(U16(p + 4)), 0, d[p + 2], 0, 0, -1, (flags & 2) != 0 ? Item(U16(p + 6)) : 0 });
                for (int k = 0; k < 4; k++) row.Add((flags & 1) != 0 ? U16(p + move0 + 2 * k) : 0);
                // The first u16 is scaled from 0-255 to 0-31 with integer division, so 255 gives
                // 31 and 100 gives 12.
                row.Add(U16(p) * 31 / 255);
            }
            rows.Add(new JsonArray(row.Select(x => (JsonNode)x).ToArray()));
        }
        unresolved = [.. bad];
        return new JsonObject
        {
            ["schema"] = "1", ["source"] = "frlg", ["rom"] = Convert.ToHexString(SHA1.HashData(d)).ToLowerInvariant(),
            ["band"] = Band, ["columns"] = Columns, ["rows"] = rows
        };
    }
}
