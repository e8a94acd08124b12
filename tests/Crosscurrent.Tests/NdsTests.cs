/*
 * Builds small NDS images with Synth and runs the gen4 and gen5 extractors on them. Platinum,
 * Black and HeartGold each place a sound archive and a badge graphics archive at the paths the
 * extractors read. HeartGoldWild also carries an ARM9 with a map header table, plus the wild
 * encounter and message archives. The tests check the JSON and PNG output, the exit codes, and the
 * error codes for a wrong game or a bad layout.
 */
using System.Text.Json;
using Crosscurrent.Extract;
using Crosscurrent.Extract.Badges;
using Crosscurrent.Extract.Roster;
using EncountersKind = Crosscurrent.Extract.Encounters.Encounters;

namespace Crosscurrent.Tests;

public class NdsTests
{
    /// <summary>
    /// trainer_case.narc holds 34 files: tiles at 33, a 128-colour palette at 14, and 4-byte
    /// fillers everywhere else.
    /// </summary>
    static byte[] Platinum() => Synth.Nds("POKEMON PL", "CPUE", new Dictionary<string, byte[]>
    {
        ["data/sound/pl_sound_data.sdat"] = Synth.Sdat("SEQ_TOWN01"),
        ["graphic/trainer_case.narc"] = Synth.Narc([.. Enumerable.Range(0, 34).Select(i =>
            i == 33 ? Synth.Ncgr(Synth.Tiles(16, 64, 64)) : i == 14 ? Synth.Nclr(128, c => c * 0x421 & 0x7FFF) : new byte[4])]),
    });

    /// <summary>
    /// a/0/4/0 holds 28 files with tiles at 27 and the palette at 2. The extra bytes are the 156
    /// ushorts 494 to 649, which the DexOrder test reads as the Unova list.
    /// </summary>
    static byte[] Black() => Synth.Nds("POKEMON B", "IRBO", new Dictionary<string, byte[]>
    {
        ["data/sound/swan_sound_data.sdat"] = Synth.Sdat("SEQ_ME_LVUP"),
        ["a/0/4/0"] = Synth.Narc([.. Enumerable.Range(0, 28).Select(i =>
            i == 27 ? Synth.Ncgr(Synth.Tiles(8, 32, 64)) : i == 2 ? Synth.Nclr(128, c => c * 0x21 & 0x7FFF) : new byte[4])]),
    }, extra: [.. Enumerable.Range(494, 156).SelectMany(n => BitConverter.GetBytes((ushort)n))]);

    /// <summary>
    /// a/0/5/0 holds just two files: palette first, then tiles.
    /// </summary>
    static byte[] HeartGold() => Synth.Nds("POKEMON HG", "IPKE", new Dictionary<string, byte[]>
    {
        ["data/sound/gs_sound_data.sdat"] = Synth.Sdat("SEQ_GS_TITLE"),
        ["a/0/5/0"] = Synth.Narc(Synth.Nclr(128, c => c * 0x401 & 0x7FFF), Synth.Ncgr(Synth.Tiles(8, 64, 64))),
    });

    /// <summary>A HeartGold with one wild table (morning grass: species 16, then empty slots) used by header 0,
    /// whose place name is message 1 of msg.narc file 279; the ARM9 holds the 540-row map header table.</summary>
    static byte[] HeartGoldWild()
    {
        // 540 rows of 24 bytes take 12960 bytes, so the table fits inside the 13000-byte ARM9
        // ahead of the bytes written at 12988.
        var arm9 = new byte[13000];
        int[] tpl = [0, 0, 1, 0, 2, 3, 4, 5, 0, 6];
        for (int z = 0; z < 540; z++) arm9[24 * z] = (byte)(z == 0 ? 0 : 0xFF);
        // Writes the tpl values into byte 16 of rows 0 to 9. Row 0 gets 0.
        for (int i = 0; i < tpl.Length; i++) arm9[24 * i + 16] = (byte)tpl[i];
        // Byte 18 of row 0 is 1, and message 1 of msg.narc file 279 is "New Bark", the name the
        // test expects.
        arm9[18] = 1;
        new byte[] { 0x21, 0x06, 0xC0, 0xDE, 0xDE, 0xC0, 0x06, 0x21 }.CopyTo(arm9, 12988);
        var wild = new byte[196];
        // Species 16 sits at offset 20 of the single wild table, and the slots after it are left
        // zero.
        wild[0] = 10; wild[8] = 5; wild[20] = 16;
        var d = Synth.Nds("POKEMON HG", "IPKE", new Dictionary<string, byte[]>
        {
            ["poketool/person/wd/itor.narc"] = Synth.Narc(new byte[4]),
            ["fielddata/encountdata/wild1.narc"] = Synth.Narc([.. Enumerable.Range(0, 7).Select(_ => new byte[4])]),
            ["fielddata/encountdata/wild2.narc"] = Synth.Narc(wild),
            ["msgdata/msg.narc"] = Synth.Narc([.. Enumerable.Range(0, 280).Select(i => i == 279 ? Synth.Gen4Text("Route", "New Bark") : new byte[4])]),
        }, extra: arm9);
        // Patches the NDS header so the ARM9 is the appended block. 0x20 is its ROM offset (total
        // length minus its size), 0x28 its RAM address, and 0x2C its size.
        BitConverter.GetBytes(d.Length - arm9.Length).CopyTo(d, 0x20);
        BitConverter.GetBytes(0x02000000).CopyTo(d, 0x28);
        BitConverter.GetBytes(arm9.Length).CopyTo(d, 0x2C);
        return d;
    }

    [Fact]
    public async Task HeartGold_encounters_name_the_place_and_keep_a_group_with_empty_slots()
    {
        var dir = Synth.TempDir();
        // Runs the encounter kind directly, with no kind filter. It writes encounters/hgss.json.
        await EncountersKind.Run(new ExtractRequest("gen4", Synth.Write(dir, "hg.nds", HeartGoldWild()), dir, null, false), new Events(), default);
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "encounters", "hgss.json")));
        var map = doc.RootElement.GetProperty("maps").GetProperty("unmapped:Z0");
        Assert.Equal("New Bark", map.GetProperty("name").GetString());
        var grass = Assert.Single(map.GetProperty("sets").EnumerateArray());
        // The group is kept even though only its first slot has a species, so a 0 follows 16.
        Assert.Equal([16, 0], grass.GetProperty("slots").EnumerateArray().Take(2).Select(x => x.GetProperty("species").GetInt32()));
    }

    [Fact]
    public async Task Sdat_random_and_variable_operands_follow_the_command_and_its_leading_operands()
    {
        // A rest of random(48..48) ticks, variable 1 = 48, a rest of variable 1 ticks, end: 96 ticks at tempo 120, one second.
        var sdat = Synth.Sdat("SEQ_TOWN01");
        BitConverter.GetBytes(0x40).CopyTo(sdat, 0x110);
        new byte[] { 0xA0, 0x80, 48, 0, 48, 0, 0xB0, 1, 48, 0, 0xA1, 0x80, 1, 0xFF }.CopyTo(sdat, 0x15C);
        var dir = Synth.TempDir();
        var rom = Synth.Write(dir, "pl.nds", Synth.Nds("POKEMON PL", "CPUE", new Dictionary<string, byte[]> { ["data/sound/pl_sound_data.sdat"] = sdat }));
        // Only the music kind runs.
        Assert.Equal(0, await Extractors.Run(new ExtractRequest("gen4", rom, dir, "music", false), new Events(), default));
        using var index = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "music", "index.json")));
        // The sample count covers both rests. A misread random or variable operand would change
        // the sequence length and so this count.
        Assert.Equal(32769, index.RootElement.GetProperty("bgm").GetProperty("SEQ_TOWN01").GetProperty("Samples").GetInt32());
    }

    /// <summary>
    /// Checks that all eight badge PNGs exist, and that the index names the game and the first
    /// badge.
    /// </summary>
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
        // A null kind runs every kind for the detected game.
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
        // A gen4 request on a Black dump is refused with exit code 3 and the wrong_rom code.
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
        // Johto returns eight icons, each carrying its 64×64 size in Item1 and Item2.
        var icons = HgssBadges.Johto(rom);
        Assert.Equal(8, icons.Length);
        Assert.Equal((64, 64), (icons[0].Item1, icons[0].Item2));

        // The archive holds a palette but no tiles, so Johto throws code 6, unexpected_data.
        var broken = Synth.Write(dir, "hg-bad.nds", Synth.Nds("POKEMON HG", "IPKE", new Dictionary<string, byte[]> { ["a/0/5/0"] = Synth.Narc(Synth.Nclr(128, c => c)) }));
        var ex = Assert.Throws<ExtractException>(() => HgssBadges.Johto(broken));
        Assert.Equal((6, "unexpected_data"), (ex.Code, ex.ErrorCode));
    }

    [Fact]
    public async Task DexOrder_scans_Unova_from_a_Black_dump()
    {
        var dir = Synth.TempDir();
        var rom = Synth.Write(dir, "b.nds", Black());
        // DexOrder finds the 156 ids appended to the Black image and reports them in order,
        // starting at 494.
        await DexOrder.Run(new ExtractRequest("gen5", rom, dir, null, false), new Events(), default);
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "dexorder", "dexorder.json")));
        var unova = doc.RootElement.GetProperty("lists").GetProperty("unova");
        Assert.Equal(156, unova.GetArrayLength());
        Assert.Equal(494, unova[0].GetInt32());
    }
}
