/*
 * Checks RomId against synthetic dumps. Identify maps one file to a game slot or to a message
 * saying why it can't be used, and SelfCheck scans a folder and returns 0 only if some file there
 * identifies as a game.
 */
using Crosscurrent.Extract;

namespace Crosscurrent.Tests;

public class RomIdTests
{
    [Fact]
    public void Identify_names_the_game_or_says_why_not()
    {
        var dir = Synth.TempDir();
        SourceResult Id(string name, byte[] data) => RomId.Identify(Synth.Write(dir, name, data));

        var fr = Id("fr.gba", Synth.Gba("BPRE"));
        // A recognised dump has a slot and no problem. Verified stays false for this synthetic
        // data.
        Assert.Equal(("firered", (string?)null, false), (fr.Slot?.Id, fr.Problem, fr.Verified));
        Assert.Equal("ultrasun", Id("us.3ds", Synth.Ctr("CTR-P-A2AA", new Dictionary<string, byte[]>())).Slot?.Id);

        Assert.Contains("from another region", Id("frj.gba", Synth.Gba("BPRJ")).Problem);
        Assert.Contains("is encrypted", Id("enc.3ds", Synth.Ctr("CTR-P-A2AA", new Dictionary<string, byte[]>(), encrypted: true)).Problem);
        // Byte 0x1E of an NDS header is the ROM version. Setting it to 1 makes Black report the
        // wrong revision.
        Assert.Contains("Wrong revision of Black", Id("b1.nds", Synth.Nds("POKEMON B", "IRBO", new Dictionary<string, byte[]>()).Select((b, i) => i == 0x1E ? (byte)1 : b).ToArray()).Problem);
        Assert.Contains("modified", Id("em.gba", Synth.Gba("BPEE")).Problem);
        // A file starting with the ZIP local-header signature is reported as a compressed archive.
        Assert.Contains("compressed archive", Id("fr.zip", [0x50, 0x4B, 0x03, 0x04, .. new byte[100]]).Problem);
        Assert.Equal("That's Pokémon LeafGreen — not one of the versions we use.", Id("lg.gba", Synth.Gba("BPGE")).Problem);
        Assert.Equal("Not a game dump we recognise.", Id("short.bin", new byte[100]).Problem);
    }

    [Fact]
    public void SelfCheck_exits_0_only_when_a_dump_is_found()
    {
        var dir = Synth.TempDir();
        // A 300-byte text file is not a dump, so the folder checks out as 1.
        Synth.Write(dir, "notes.txt", new byte[300]);
        Assert.Equal(1, RomId.SelfCheck(dir));
        Synth.Write(dir, "fr.gba", Synth.Gba("BPRE"));
        Assert.Equal(0, RomId.SelfCheck(dir));
    }
}
