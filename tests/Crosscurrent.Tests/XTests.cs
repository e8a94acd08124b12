using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using Crosscurrent.Extract;
using Crosscurrent.Extract.UltraSun;
using Crosscurrent.Extract.X;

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
        return Synth.Write(dir, "x.3ds", Synth.Ctr("CTR-P-EKJA", files));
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
        using var z = new ZLibStream(new MemoryStream(d, 41, BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(33))), CompressionMode.Decompress);
        var px = new byte[5];
        z.ReadExactly(px);
        return px[1..];
    }

    [Fact]
    public async Task DexText_takes_X_first_and_Y_for_what_X_leaves_empty()
    {
        var dir = Synth.TempDir();
        await DexText.Run(new ExtractRequest("gen6", X(dir), dir, null, false), new Events(), default);
        Assert.Equal(8, Directory.GetDirectories(Path.Combine(dir, "dextext")).Length);
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "dextext", "en", "dex_entries.json")));
        var entries = doc.RootElement.GetProperty("entries");
        Assert.Equal(("Seed 4", "x-x"), (entries.GetProperty("1").GetProperty("0").GetProperty("text").GetString(), entries.GetProperty("1").GetProperty("0").GetProperty("source").GetString()));
        Assert.Equal(("Bud 4", "x-y"), (entries.GetProperty("2").GetProperty("0").GetProperty("text").GetString(), entries.GetProperty("2").GetProperty("0").GetProperty("source").GetString()));
    }
}
