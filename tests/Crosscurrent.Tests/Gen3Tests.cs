/*
 * Runs the gen3 music and badges kinds on a synthetic FireRed ROM in two ways. The first goes
 * through Extractors.Run, which writes cache markers and splits progress between the kinds. The
 * second calls M4aExtractor and Badges directly, with the game code switched to Emerald. Events,
 * which the other test files also use, records every progress report for the assertions.
 */
using System.Text.Json;
using Crosscurrent.Extract;
using Crosscurrent.Extract.Badges;
using Crosscurrent.Extract.Music;

namespace Crosscurrent.Tests;

/// <summary>Collects progress events as they are reported.</summary>
sealed class Events : IProgress<ExtractEvent>
{
    /// <summary>
    /// Report takes the lock so that concurrent reports cannot corrupt the list; the tests read All
    /// without the lock, and only after the awaited run has finished.
    /// </summary>
    public readonly List<ExtractEvent> All = [];
    public void Report(ExtractEvent value) { lock (All) All.Add(value); }
}

public class Gen3Tests
{
    [Fact]
    public async Task FireRed_extracts_music_and_badges_then_skips_when_up_to_date()
    {
        var dir = Synth.TempDir();
        var rom = Synth.Write(dir, "fr.gba", Synth.FireRed());
        var outDir = Path.Combine(dir, "out");
        var ev = new Events();
        Assert.Equal(0, await Extractors.Run(new ExtractRequest("gen3", rom, outDir, null, false), ev, default));

        Assert.True(File.Exists(Path.Combine(outDir, "music", "mus_0000.wav")));
        Assert.True(File.Exists(Path.Combine(outDir, "music", "mus_0001.wav")));
        using (var index = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "music", "index.json"))))
            Assert.Equal("firered", index.RootElement.GetProperty("version").GetString());
        for (int b = 1; b <= 8; b++) Assert.True(File.Exists(Path.Combine(outDir, "badges", $"{b}.png")));
        using (var badges = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "badges", "index.json"))))
            Assert.Equal("boulder", badges.RootElement.GetProperty("badges")[0].GetProperty("name").GetString());
        Assert.True(File.Exists(Cache.Marker(outDir, "music")));
        Assert.True(File.Exists(Cache.Marker(outDir, "badges")));
        // Each kind reported its own slice: music 0..50, badges 50..100.
        Assert.Contains(ev.All, e => e.Event == "kind" && e.Item == "badges" && e.Pct == 50);
        Assert.All(ev.All.Where(e => e.Kind == "music" && e.Event == "progress"), e => Assert.InRange(e.Pct, 0, 50));

        // A second run over the unchanged ROM finds both kinds current and reports a single skip
        // event, with no per-kind events.
        var again = new Events();
        Assert.Equal(0, await Extractors.Run(new ExtractRequest("gen3", rom, outDir, null, false), again, default));
        Assert.Equal("skip", Assert.Single(again.All).Event);
    }

    [Fact]
    public async Task Emerald_music_and_Hoenn_badges_through_the_lower_level_calls_and_a_song_table_is_required()
    {
        var dir = Synth.TempDir();
        var em = Synth.FireRed();
        // 0xAC is the game code field of the GBA header. Writing BPEE over FireRed's BPRE makes
        // the same data read as Emerald, which changes the music version to emerald and the badge
        // region to hoenn.
        System.Text.Encoding.ASCII.GetBytes("BPEE").CopyTo(em, 0xAC);
        // The track ends in a jump back to its note instead of an end: the song loops, with no tied note.
        em[0x1106] = 0xB2; BitConverter.GetBytes(0x08001102).CopyTo(em, 0x1107);
        var rom = Synth.Write(dir, "em.gba", em);
        await new M4aExtractor().Run(new ExtractRequest("gen3", rom, dir, null, false), new Events(), default);
        using (var index = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "music", "index.json"))))
        {
            Assert.Equal("emerald", index.RootElement.GetProperty("version").GetString());
            var bgm = index.RootElement.GetProperty("bgm").EnumerateObject().Select(p => p.Value).ToList();
            Assert.Equal(2, bgm.Count);
            // Each song loops over its whole length, so loopStart is 0 and loopEnd equals its
            // sample count.
            Assert.All(bgm, s => Assert.Equal((0, s.GetProperty("samples").GetInt32()), (s.GetProperty("loopStart").GetInt32(), s.GetProperty("loopEnd").GetInt32())));
            Assert.InRange(bgm[0].GetProperty("secs").GetDouble(), 1, 2);
        }
        await Badges.Run(new ExtractRequest("gen3", rom, dir, "badges", false), new Events(), default);
        using (var badges = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "badges", "index.json"))))
        {
            Assert.Equal("hoenn", badges.RootElement.GetProperty("region").GetString());
            Assert.Equal("rain", badges.RootElement.GetProperty("badges")[7].GetProperty("name").GetString());
        }

        // A 0x10000-byte ROM that holds only a header has no song table, so M4aExtractor throws
        // code 3 with no_song_table.
        var bare = Synth.Write(dir, "bare.gba", Synth.Gba("BPRE", 0x10000));
        var ex = await Assert.ThrowsAsync<ExtractException>(() => new M4aExtractor().Run(new ExtractRequest("gen3", bare, dir, null, false), new Events(), default));
        Assert.Equal((3, "no_song_table"), (ex.Code, ex.ErrorCode));
    }
}
