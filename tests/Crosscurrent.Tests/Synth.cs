namespace Crosscurrent.Tests;

/// <summary>Small synthetic dumps, laid out as the public formats are.</summary>
static class Synth
{
    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "cc-test-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>A GBA cartridge header: logo start, game code at 0xAC, fixed 0x96, revision at 0xBC.</summary>
    public static byte[] Gba(string code, int size = 0x400, int revision = 0)
    {
        var d = new byte[size];
        d[4] = 0x24; d[5] = 0xFF; d[0xB2] = 0x96; d[0xBC] = (byte)revision;
        System.Text.Encoding.ASCII.GetBytes(code).CopyTo(d, 0xAC);
        return d;
    }

    public static string Write(string dir, string name, byte[] data)
    {
        var p = Path.Combine(dir, name);
        File.WriteAllBytes(p, data);
        return p;
    }
}
