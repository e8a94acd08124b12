using Crosscurrent.Extract;

namespace Crosscurrent.Tests;

public class RomIdTests
{
    [Fact]
    public void Identify_names_FireRed_and_refuses_a_short_file()
    {
        var dir = Synth.TempDir();
        var fr = RomId.Identify(Synth.Write(dir, "fr.gba", Synth.Gba("BPRE")));
        Assert.Equal("firered", fr.Slot?.Id);
        Assert.Null(fr.Problem);

        var shortFile = RomId.Identify(Synth.Write(dir, "short.bin", new byte[100]));
        Assert.Null(shortFile.Slot);
        Assert.Equal("Not a game dump we recognise.", shortFile.Problem);
    }
}
