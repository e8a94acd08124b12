using System.Text.Json;
using Crosscurrent.Extract;
using Crosscurrent.Extract.Badges;
using Crosscurrent.Extract.Roster;

namespace Crosscurrent.Tests;

public class NdsTests
{
    static byte[] Platinum() => Synth.Nds("POKEMON PL", "CPUE", new Dictionary<string, byte[]>
    {
        ["data/sound/pl_sound_data.sdat"] = Synth.Sdat("SEQ_TOWN01"),
        ["graphic/trainer_case.narc"] = Synth.Narc([.. Enumerable.Range(0, 34).Select(i =>
            i == 33 ? Synth.Ncgr(Synth.Tiles(16, 64, 64)) : i == 14 ? Synth.Nclr(128, c => c * 0x421 & 0x7FFF) : new byte[4])]),
    });

    static byte[] Black() => Synth.Nds("POKEMON B", "IRBO", new Dictionary<string, byte[]>
    {
        ["data/sound/swan_sound_data.sdat"] = Synth.Sdat("SEQ_ME_LVUP"),
        ["a/0/4/0"] = Synth.Narc([.. Enumerable.Range(0, 28).Select(i =>
            i == 27 ? Synth.Ncgr(Synth.Tiles(8, 32, 64)) : i == 2 ? Synth.Nclr(128, c => c * 0x21 & 0x7FFF) : new byte[4])]),
    }, extra: [.. Enumerable.Range(494, 156).SelectMany(n => BitConverter.GetBytes((ushort)n))]);

    static byte[] HeartGold() => Synth.Nds("POKEMON HG", "IPKE", new Dictionary<string, byte[]>
    {
        ["data/sound/gs_sound_data.sdat"] = Synth.Sdat("SEQ_GS_TITLE"),
        ["a/0/5/0"] = Synth.Narc(Synth.Nclr(128, c => c * 0x401 & 0x7FFF), Synth.Ncgr(Synth.Tiles(8, 64, 64))),
    });

    static void AssertBadges(string outDir, string game, string first)
    {
        for (int b = 1; b <= 8; b++) Assert.True(File.Exists(Path.Combine(outDir, "badges", $"{b}.png")));
        using var index = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "badges", "index.json")));
        Assert.Equal(game, index.RootElement.GetProperty("game").GetString());
        Assert.Equal(first, index.RootElement.GetProperty("badges")[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task Platinum_music_and_badges_through_the_engine()
    {
        var dir = Synth.TempDir();
        var rom = Synth.Write(dir, "pl.nds", Platinum());
        var outDir = Path.Combine(dir, "out");
        Assert.Equal(0, await Extractors.Run(new ExtractRequest("gen4", rom, outDir, null, false), new Events(), default));
        Assert.True(File.Exists(Path.Combine(outDir, "music", "SEQ_TOWN01.wav")));
        using (var index = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "music", "index.json"))))
            Assert.True(index.RootElement.GetProperty("bgm").TryGetProperty("SEQ_TOWN01", out _));
        AssertBadges(outDir, "platinum", "coal");
    }

    [Fact]
    public async Task Black_music_and_badges_through_the_engine_and_a_gen4_request_is_refused()
    {
        var dir = Synth.TempDir();
        var rom = Synth.Write(dir, "b.nds", Black());
        var outDir = Path.Combine(dir, "out");
        Assert.Equal(0, await Extractors.Run(new ExtractRequest("gen5", rom, outDir, null, false), new Events(), default));
        using (var index = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "music", "index.json"))))
            Assert.True(index.RootElement.GetProperty("me").TryGetProperty("SEQ_ME_LVUP", out _));
        AssertBadges(outDir, "black", "trio");

        var ev = new Events();
        Assert.Equal(3, await Extractors.Run(new ExtractRequest("gen4", rom, outDir, null, false), ev, default));
        Assert.Equal("wrong_rom", ev.All.Single(e => e.Event == "error").Code);
    }

    [Fact]
    public async Task HeartGold_badges_from_the_trainer_case_archive_and_a_bad_layout_is_unexpected_data()
    {
        var dir = Synth.TempDir();
        var rom = Synth.Write(dir, "hg.nds", HeartGold());
        var outDir = Path.Combine(dir, "out");
        Assert.Equal(0, await Extractors.Run(new ExtractRequest("gen4", rom, outDir, "badges", false), new Events(), default));
        AssertBadges(outDir, "heartgold", "zephyr");
        var icons = HgssBadges.Johto(rom);
        Assert.Equal(8, icons.Length);
        Assert.Equal((64, 64), (icons[0].Item1, icons[0].Item2));

        var broken = Synth.Write(dir, "hg-bad.nds", Synth.Nds("POKEMON HG", "IPKE", new Dictionary<string, byte[]> { ["a/0/5/0"] = Synth.Narc(Synth.Nclr(128, c => c)) }));
        var ex = Assert.Throws<ExtractException>(() => HgssBadges.Johto(broken));
        Assert.Equal((6, "unexpected_data"), (ex.Code, ex.ErrorCode));
    }

    [Fact]
    public async Task DexOrder_scans_Unova_from_a_Black_dump()
    {
        var dir = Synth.TempDir();
        var rom = Synth.Write(dir, "b.nds", Black());
        await DexOrder.Run(new ExtractRequest("gen5", rom, dir, null, false), new Events(), default);
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "dexorder", "dexorder.json")));
        var unova = doc.RootElement.GetProperty("lists").GetProperty("unova");
        Assert.Equal(156, unova.GetArrayLength());
        Assert.Equal(494, unova[0].GetInt32());
    }
}
