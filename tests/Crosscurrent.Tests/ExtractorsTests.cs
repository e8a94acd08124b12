/*
 * Tests the extraction entry points on Synth fixtures in fresh temp folders. It checks how
 * Extractors.Run turns each failure into an exit code and an error code, which kinds each
 * generation offers, and how Cache decides that one kind's output is current for a ROM.
 */
using Crosscurrent.Extract;

namespace Crosscurrent.Tests;

public class ExtractorsTests
{
    /// <summary>
    /// Runs one extraction, with output in an out folder beside the ROM. It returns the exit code
    /// together with the code of the first error event, or null when no error was reported.
    /// </summary>
    static async Task<(int Code, string? Error)> Run(string gen, string rom, CancellationToken ct = default)
    {
        var ev = new Events();
        int code = await Extractors.Run(new ExtractRequest(gen, rom, Path.Combine(Path.GetDirectoryName(rom)!, "out"), null, false), ev, ct);
        return (code, ev.All.FirstOrDefault(e => e.Event == "error")?.Code);
    }

    [Fact]
    public async Task Run_maps_each_failure_to_its_code()
    {
        var dir = Synth.TempDir();
        var fr = Synth.Write(dir, "fr.gba", Synth.FireRed());
        Assert.Equal((2, "bad_gen"), await Run("gen9", fr));
        Assert.Equal((3, "wrong_rom"), await Run("gen4", fr));
        // A 0x400-byte all-zero file is refused as wrong_rom with exit code 3, while an encrypted
        // 3DS image gives the same error code with exit code 4.
        Assert.Equal((3, "wrong_rom"), await Run("gen3", Synth.Write(dir, "junk.bin", new byte[0x400])));
        Assert.Equal((4, "wrong_rom"), await Run("gen7", Synth.Write(dir, "enc.3ds", Synth.Ctr("CTR-P-A2AA", new Dictionary<string, byte[]>(), encrypted: true))));
        // No engine for a generation: the launcher's entry point reports not_implemented.
        var none = new Events();
        Assert.Equal(7, await Crosscurrent.Launcher.Extractor.Run("red", "gen1", fr, none, default));
        Assert.Equal("not_implemented", none.All.Single().Code);
        // A token that is cancelled before the run starts gives exit code 130.
        using var cts = new CancellationTokenSource(); cts.Cancel();
        Assert.Equal(130, (await Run("gen3", fr, cts.Token)).Code);
    }

    [Fact]
    public void Kinds_are_listed_per_generation()
    {
        Assert.Equal(["music", "badges"], Extractors.KindsOf("gen3"));
        Assert.Equal(["music", "badges"], Extractors.KindsOf("gen6"));
        Assert.Empty(Extractors.KindsOf("gen1"));
        Assert.False(Extractors.Has("gen2"));
    }

    [Fact]
    public void UpToDate_after_a_commit_and_stale_when_the_rom_changes_size()
    {
        var dir = Synth.TempDir();
        var rom = Synth.Write(dir, "fr.gba", Synth.Gba("BPRE"));
        var req = new ExtractRequest("gen3", rom, dir, null, false);
        Assert.False(Cache.UpToDate(dir, rom, "music"));
        Cache.Partial(dir);
        Cache.Commit(dir, req, "music", 0, 0);
        Assert.True(Cache.UpToDate(dir, rom, "music"));
        // Markers are kept per kind, so committing music leaves badges stale for the same ROM.
        Assert.False(Cache.UpToDate(dir, rom, "badges"));
        File.WriteAllBytes(rom, Synth.Gba("BPRE", 0x800));
        Assert.False(Cache.UpToDate(dir, rom, "music"));
    }
}
