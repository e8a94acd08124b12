/*
 * Runs the Ultra Sun text and species kinds into root/ultrasun, then has Roster.Run build the
 * roster pack and per-language dex text under root/roster from that output. It checks the pack's
 * species, dex metadata, battle rows and manifest hash. It then removes one input and checks that
 * the run fails with code 2 and missing_input.
 */
using System.Text.Json;
using Crosscurrent.Extract;
using Crosscurrent.Extract.Roster;

namespace Crosscurrent.Tests;

public class RosterTests
{
    [Fact]
    public async Task Run_writes_the_pack_and_dex_text_from_the_Ultra_Sun_kinds_and_a_missing_input_is_code_2()
    {
        var root = Synth.TempDir();
        var rom = Gen7Tests.UltraSun(root);
        // These three kinds produce the ultrasun/text files that Roster.Run reads. Each must
        // succeed before the roster can be built.
        foreach (var kind in new[] { "text", "textall", "species" })
            Assert.Equal(0, await Extractors.Run(new ExtractRequest("gen7", rom, Path.Combine(root, "ultrasun"), kind, false), new Events(), default));
        var ev = new Events();
        // Roster.Run takes the root folder, not the ROM, and reports progress through ev, ending
        // with "done".
        Assert.Equal(0, Roster.Run(root, ev));
        using var pack = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "roster", Roster.PackId + ".json")));
        var species = pack.RootElement.GetProperty("species");
        Assert.Equal(1, species[0].GetProperty("dex").GetInt32());
        var dexmeta = pack.RootElement.GetProperty("dexmeta");
        Assert.Equal(2, dexmeta.GetArrayLength());
        // Height and weight come out as formatted imperial strings.
        Assert.Equal(("Ivysaur", "Seed", "3'03\"", "28.7 lbs."), (dexmeta[1].GetProperty("name").GetString(), dexmeta[1].GetProperty("category").GetString(),
            dexmeta[1].GetProperty("height").GetString(), dexmeta[1].GetProperty("weight").GetString()));
        // Battle rows come sorted by file, line, then language slot.
        var battle = pack.RootElement.GetProperty("battlemsg");
        Assert.Equal([15, 0, 1], battle[1].EnumerateArray().Take(3).Select(x => x.GetInt32()));
        // The manifest hash is 64 hex characters, a SHA-256 digest.
        Assert.Equal(64, pack.RootElement.GetProperty("manifest").GetProperty("sha256").GetString()!.Length);
        using var dex = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "roster", "text", "en", "dex_entries.json")));
        Assert.Equal(805, dex.RootElement.GetProperty("missing").GetArrayLength());
        // One folder per language under roster/text.
        Assert.Equal(10, Directory.GetDirectories(Path.Combine(root, "roster", "text")).Length);
        Assert.Equal("done", ev.All[^1].Event);

        // Without species.json the run stops with exit code 2, and its last event carries
        // missing_input.
        File.Delete(Path.Combine(root, "ultrasun", "text", "species.json"));
        var failed = new Events();
        Assert.Equal(2, Roster.Run(root, failed));
        Assert.Equal("missing_input", failed.All[^1].Code);
    }
}
