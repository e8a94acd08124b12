/*
 * Checks the gen3 data kinds on synthetic FireRed ROMs: the wild encounter tables, the dex order
 * list and the trainer layer, each read back from the JSON it writes, plus a GfText round trip.
 * The trainer kind maps items through Ultra Sun's item names, so its test first runs
 * Gen7Tests.UltraSun's textall kind; until then the same request fails with missing_input.
 */
using System.Buffers.Binary;
using System.Text.Json;
using Crosscurrent.Extract;
using Crosscurrent.Extract.Roster;
using Crosscurrent.Extract.Trainers;
using Crosscurrent.Extract.UltraSun;
using EncountersKind = Crosscurrent.Extract.Encounters.Encounters;

namespace Crosscurrent.Tests;

public class FireRedDataTests
{
    [Fact]
    public async Task Encounters_reads_the_wild_tables_and_refuses_another_game()
    {
        var dir = Synth.TempDir();
        var fr = Synth.FireRed();
        // A second header for map 3.19 (an alternate variant, species 40 on) follows the first: the first is kept.
        int second = 0x3C9CB8 + 20;
        // Bytes 0 and 1 give the map as 3.19, and the word at +4 is the GBA ROM address
        // 0x08010100, which is file offset 0x10100; headers are 20 bytes long, so this header
        // follows the first directly.
        fr[second] = 3; fr[second + 1] = 19; BinaryPrimitives.WriteUInt32LittleEndian(fr.AsSpan(second + 4), 0x08010100);
        // The block at 0x10100 holds at +4 a pointer to 0x10110, where twelve 4-byte slots start,
        // each with its species at +2 (here 40 to 51). Because slot 0 is later asserted as species
        // 16, the table read must come from the earlier header.
        BinaryPrimitives.WriteUInt32LittleEndian(fr.AsSpan(0x10104), 0x08010110);
        for (int i = 0; i < 12; i++) BinaryPrimitives.WriteUInt16LittleEndian(fr.AsSpan(0x10112 + 4 * i), (ushort)(40 + i));
        var rom = Synth.Write(dir, "fr.gba", fr);
        await EncountersKind.Run(new ExtractRequest("gen3", rom, dir, null, false), new Events(), default);
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "encounters", "frlg.json")));
        // The shipped continent keys name no map, so the one map with encounters is listed as unmapped.
        var map = doc.RootElement.GetProperty("maps").GetProperty("unmapped:3.19");
        var grass = map.GetProperty("sets")[0];
        Assert.Equal("grass", grass.GetProperty("method").GetString());
        Assert.Equal(16, grass.GetProperty("slots")[0].GetProperty("species").GetInt32());
        Assert.Equal(12, grass.GetProperty("slots").GetArrayLength());
        Assert.Equal("3.19", Assert.Single(doc.RootElement.GetProperty("manifest").GetProperty("unmapped").EnumerateArray()).GetString());

        // A bare 0x1000-byte BPRE ROM with revision 1 is refused with code 3 instead of being
        // read.
        var bare = Synth.Write(dir, "x.gba", Synth.Gba("BPRE", 0x1000, revision: 1));
        var ex = await Assert.ThrowsAsync<ExtractException>(() => EncountersKind.Run(new ExtractRequest("gen3", bare, dir, null, false), new Events(), default));
        Assert.Equal(3, ex.Code);
    }

    [Fact]
    public async Task DexOrder_for_FireRed_is_national_1_to_151()
    {
        var dir = Synth.TempDir();
        var rom = Synth.Write(dir, "fr.gba", Synth.Gba("BPRE"));
        await DexOrder.Run(new ExtractRequest("gen3", rom, dir, null, false), new Events(), default);
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "dexorder", "dexorder.json")));
        var kanto = doc.RootElement.GetProperty("lists").GetProperty("kanto");
        // The kanto list runs 1 to 151 in national order, so its last entry, at index 150, is 151.
        Assert.Equal(151, kanto.GetArrayLength());
        Assert.Equal(151, kanto[150].GetInt32());
    }

    [Fact]
    public async Task Trainers_map_items_to_Ultra_Sun_and_need_its_items_file()
    {
        var root = Synth.TempDir();
        var outDir = Path.Combine(root, "firered");
        var rom = Synth.Write(root, "fr.gba", Synth.FireRed());
        // Without the Ultra Sun items file in the sibling folder, the run throws code 6 with
        // missing_input.
        var missing = await Assert.ThrowsAsync<ExtractException>(() => FrlgTrainers.Run(new ExtractRequest("gen3", rom, outDir, null, false), new Events(), default));
        Assert.Equal((6, "missing_input"), (missing.Code, missing.ErrorCode));

        // The Ultra Sun items file comes from the textall kind, run into the sibling cache folder.
        Assert.Equal(0, await Extractors.Run(new ExtractRequest("gen7", Gen7Tests.UltraSun(root), Path.Combine(root, "ultrasun"), "textall", false), new Events(), default));
        var ev = new Events();
        await FrlgTrainers.Run(new ExtractRequest("gen3", rom, outDir, null, false), ev, default);
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "trainers", "trainers_layer.json")));
        var row = doc.RootElement.GetProperty("rows")[0].EnumerateArray().Select(x => x.GetInt32()).ToArray();
        // id, class, rule, ai tier, prize base, items 1..4, party count, then 12 columns a mon.
        Assert.Equal([20001, 5, 0, 2, 8, 1, 0, 0, 0, 2], row[..10]);
        Assert.Equal([1, 0, 10, 0, 0, -1, 17, 0, 0, 0, 0, 31], row[10..22]);
        Assert.Contains(ev.All, e => e.Event == "warn" && e.Message!.EndsWith(": 7"));
    }

    [Fact]
    public void GfText_encodes_and_decodes_lines_with_tokens()
    {
        // The lines cover a plain name, an inline variable token, an empty line and non-ASCII
        // text, and each must come back unchanged from EncodeFile followed by DecodeFile.
        string[] lines = ["Pikachu", "Hello {var:0100:0000,0001} there", "", "Ünïcode ✓"];
        Assert.Equal(lines, GfText.DecodeFile(GfText.EncodeFile(lines)));
    }
}
