using Crosscurrent.Extract.UltraSun;

namespace Crosscurrent.Extract.Badges;
/// <summary>Pokemon X: the eight Kalos badge icons, BCLIM images in the first eight files of the
/// trainer-card archive, written as the other games' badges are.</summary>
public static class XBadges {
    /// <summary>The trainer-card archive in the RomFS.</summary>
    private const string Archive = "a/1/0/4";
    private static readonly string[] Names = ["bug", "cliff", "rumble", "plant", "voltage", "fairy", "psychic", "iceberg"];

    public static Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct) => Task.Run(() => {
        progress.Report(new ExtractEvent("start", null, 0, "x badges"));
        using var ctr = new Ctr(req.RomPath);
        if (!ctr.Names.Contains(Archive)) throw new ExtractException(3, "wrong_rom", "This dump has no badge archive.");
        var g = new Garc(ctr, Archive);
        if (g.Count < 8) throw Badges.Bad($"{Archive} has {g.Count} files; this does not look like Pokemon X.");
        var images = new (int, int, byte[])[8];
        for (var b = 0; b < 8; b++) {
            try { images[b] = Bclim.Decode(g[b, 0]); }
            catch (InvalidDataException e) { throw Badges.Bad($"badge {b + 1}: {e.Message}"); }
        }
        Badges.Write(req, "x", "kalos", Names, images, ct);
        progress.Report(new ExtractEvent("done", null, 100, null, null, 8));
    }, ct);
}
