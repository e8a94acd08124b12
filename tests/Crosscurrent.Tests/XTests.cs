/*
 * Builds one synthetic X dump and runs the gen6 extractors on it: encounters, dex order, badges
 * and dex text. X(dir) puts each archive at the path a kind reads, namely badge images, dex text
 * for eight languages, a zone with one grass group, and three regional dex lists. It writes x.3ds
 * into dir. Each test then checks the JSON or PNG output that kind writes.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using Crosscurrent.Extract;
using Crosscurrent.Extract.Roster;
using Crosscurrent.Extract.UltraSun;
using Crosscurrent.Extract.X;
using EncountersKind = Crosscurrent.Extract.Encounters.Encounters;

namespace Crosscurrent.Tests;

public class XTests
{
    static string X(string dir)
    {
        var files = new Dictionary<string, byte[]>
        {
            ["a/1/0/4"] = Synth.Garc([.. Enumerable.Range(0, 8).Select(i => Synth.Bclim(16, 16, (byte)(30 * i), 100, 200, clim: true))]),
        };
        // Dex text per language: game slot 7 is X, slot 6 is Y (which only fills what X leaves empty).
        for (int slot = 2; slot <= 9; slot++)
            files[$"a/0/7/{slot}"] = Synth.Garc([.. Enumerable.Range(0, 8).Select(i => GfText.EncodeFile(
                i == 7 ? ["", $"Seed {slot}", " "] : i == 6 ? ["", "Y seed", $"Bud {slot}"] : ["-"]))]);
        // Encounters: zone 0's grass group has species 16 in slot 0 and empty slots after it (the last entry is no zone).
        var zone = new byte[392];
        BinaryPrimitives.WriteUInt16LittleEndian(zone.AsSpan(16), 16); zone[18] = 3; zone[19] = 5;
        // Two paks: the zone, then an empty pak that maps to no zone.
        files["a/0/1/2"] = Synth.Garc([Synth.Pak([], [], [], zone), Synth.Pak()]);
        // Dex order: entry 0 holds ten offsets; subs 1-3 (central, coastal, mountain) list their dex from 721
        // downwards, then the leftovers ascending.
        var dex = new byte[44 + 3 * 1536];
        for (int sub = 1; sub <= 3; sub++)
        {
            int at = 44 + 1536 * (sub - 1), size = new[] { 150, 153, 151 }[sub - 1];
            // Sub n's offset goes in header slot n, at byte 4 + 4n.
            BinaryPrimitives.WriteInt32LittleEndian(dex.AsSpan(4 + 4 * sub), at);
            // For sub 1 (size 150) the list is 721 down to 572, then 1 to 571 ascending: 721 ids
            // in all.
            int[] ids = [.. Enumerable.Range(0, size).Select(i => 721 - i), .. Enumerable.Range(1, 721 - size)];
            for (int i = 0; i < ids.Length; i++) BinaryPrimitives.WriteUInt16LittleEndian(dex.AsSpan(at + 2 * i), (ushort)ids[i]);
        }
        files["a/1/3/9"] = Synth.Garc([dex]);
        return Synth.Write(dir, "x.3ds", Synth.Ctr("CTR-P-EKJA", files));
    }

    [Fact]
    public async Task Encounters_keep_a_group_whose_later_slots_are_empty()
    {
        var dir = Synth.TempDir();
        await EncountersKind.Run(new ExtractRequest("gen6", X(dir), dir, null, false), new Events(), default);
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "encounters", "x.json")));
        var grass = Assert.Single(doc.RootElement.GetProperty("maps").GetProperty("unmapped:Z0").GetProperty("sets").EnumerateArray());
        Assert.Equal([16, 0], grass.GetProperty("slots").EnumerateArray().Take(2).Select(x => x.GetProperty("species").GetInt32()));
    }

    [Fact]
    public async Task DexOrder_reads_the_three_Kalos_dexes()
    {
        var dir = Synth.TempDir();
        await DexOrder.Run(new ExtractRequest("gen6", X(dir), dir, null, false), new Events(), default);
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "dexorder", "dexorder.json")));
        var lists = doc.RootElement.GetProperty("lists");
        Assert.Equal((150, 153, 151), (lists.GetProperty("kalos_central").GetArrayLength(), lists.GetProperty("kalos_coastal").GetArrayLength(), lists.GetProperty("kalos_mountain").GetArrayLength()));
        Assert.Equal(721, lists.GetProperty("kalos_central")[0].GetInt32());
    }

    [Fact]
    public async Task X_badges_through_the_engine()
    {
        var dir = Synth.TempDir();
        var outDir = Path.Combine(dir, "out");
        Assert.Equal(0, await Extractors.Run(new ExtractRequest("gen6", X(dir), outDir, "badges", false), new Events(), default));
        for (int b = 1; b <= 8; b++) Assert.True(File.Exists(Path.Combine(outDir, "badges", $"{b}.png")));
        using var index = JsonDocument.Parse(File.ReadAllText(Path.Combine(outDir, "badges", "index.json")));
        Assert.Equal(("x", "kalos"), (index.RootElement.GetProperty("game").GetString(), index.RootElement.GetProperty("region").GetString()));
        Assert.Equal("iceberg", index.RootElement.GetProperty("badges")[7].GetProperty("name").GetString());
        Assert.True(File.Exists(Cache.Marker(outDir, "badges")));
        // The CLIM images are RGBA8, so badge 3 keeps its colour.
        Assert.Equal([60, 100, 200, 255], FirstPixel(Path.Combine(outDir, "badges", "3.png")));
    }

    /// <summary>The first RGBA pixel of a PNG as Png.Write lays it out: IHDR, one IDAT, a filter byte before each row.</summary>
    static byte[] FirstPixel(string png)
    {
        var d = File.ReadAllBytes(png);
        // A PNG starts with an 8-byte signature and a 25-byte IHDR chunk. The IDAT length is the
        // big-endian int at 33, and its zlib data starts at 41.
        using var z = new ZLibStream(new MemoryStream(d, 41, BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(33))), CompressionMode.Decompress);
        var px = new byte[5];
        z.ReadExactly(px);
        // Byte 0 is the filter byte of the first row. The next four are the RGBA pixel.
        return px[1..];
    }

    [Fact]
    public async Task DexText_takes_X_first_and_Y_for_what_X_leaves_empty()
    {
        var dir = Synth.TempDir();
        await DexText.Run(new ExtractRequest("gen6", X(dir), dir, null, false), new Events(), default);
        // Text slots 2 to 9 give eight language folders.
        Assert.Equal(8, Directory.GetDirectories(Path.Combine(dir, "dextext")).Length);
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "dextext", "en", "dex_entries.json")));
        var entries = doc.RootElement.GetProperty("entries");
        // Entry 1 comes from X (source x-x). Entry 2 comes from Y (source x-y) because X's text
        // there is blank.
        Assert.Equal(("Seed 4", "x-x"), (entries.GetProperty("1").GetProperty("0").GetProperty("text").GetString(), entries.GetProperty("1").GetProperty("0").GetProperty("source").GetString()));
        Assert.Equal(("Bud 4", "x-y"), (entries.GetProperty("2").GetProperty("0").GetProperty("text").GetString(), entries.GetProperty("2").GetProperty("0").GetProperty("source").GetString()));
    }
}
