using Crosscurrent.Extract.Music;

namespace Crosscurrent.Extract.Badges;
/// <summary>HeartGold's eight Johto badge icons, read from the trainer-case NARC as Platinum's are:
/// 64x64 icons of 4bpp tiles (8 tiles wide, 2048 bytes each) in one NCGR, 16 colours a badge in one NCLR.</summary>
public static class HgssBadges {
    /// <summary>The trainer-case archive and its tile and palette members.</summary>
    private const string Archive = "a/0/5/0";
    private const int TileMember = 1, PaletteMember = 0;

    public static (int, int, byte[])[] Johto(string romPath) {
        using var nds = new Nds(romPath);
        if (!nds.Files.ContainsKey(Archive)) throw Badges.Bad(Archive + " is missing");
        var n = Badges.Narc(nds.Read(Archive));
        if (n.Length <= TileMember) throw Badges.Bad(Archive + " has an unexpected layout");
        var chr = Badges.Ncgr(n[TileMember], 8 * 2048); var pal = Badges.Nclr(n[PaletteMember]);
        if (pal.Length < 128) throw Badges.Bad(Archive + " palette has fewer than 128 colours");
        return Enumerable.Range(0, 8).Select(b =>
            Badges.Icon(64, 64, (x, y) => Badges.Nib(chr[(b * 2048)..], 0, x, y, 8), i => pal[16 * b + i])).ToArray();
    }
}
