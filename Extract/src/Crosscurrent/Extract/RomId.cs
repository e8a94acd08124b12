/*
 * Identifies a file as one of the required source games by reading only its header. ReadHeader
 * uses fixed magic bytes to find the platform, then returns a platform, game code, version,
 * encryption flag and the file size. Identify compares that header with the slots flattened from
 * Groups. It then checks region, encryption, version and, where a slot has one, a whole-file
 * SHA-1, in that order. The result is either the matched slot or a message for the user. SelfCheck
 * runs Identify over a directory and prints a console report.
 */
namespace Crosscurrent.Extract;

/// <summary>
/// Identify reads only Slots; the other fields are not read in this file.
/// </summary>
public sealed record SourceGroup(string Id, string Label, string Region, string Accent, string Unlocks, SourceSlot[] Slots);
/// <summary>
/// Identify always sets exactly one of Slot and Problem; Verified is true only when the file's
/// SHA-1 matched the slot's hash.
/// </summary>
public sealed record SourceResult(SourceSlot? Slot, string? Problem, bool Verified);

/// <summary>Reads the game out of a dump's header without parsing or moving a single byte of the payload.</summary>
public static class RomId
{
    /// <summary>
    /// Flattened in Groups order, so if two slots could match, FirstOrDefault in Identify takes the
    /// earlier one.
    /// </summary>
    public static IEnumerable<SourceSlot> Slots => Groups.SelectMany(g => g.Slots);
    /// <summary>
    /// Fixed-width header text is padded with NULs or spaces; trimming them lets codes compare
    /// equal to the plain strings in Groups.
    /// </summary>
    private static string Ascii(byte[] b, int at, int len) => System.Text.Encoding.ASCII.GetString(b, at, len).TrimEnd('\0', ' ');

    /// <summary>What the picker reads as soon as a file is added: Switch <c>.nsp</c> (PFS0 + ticket name) and
    /// GodMode9 <c>.keys</c> carry it in text, the rest in a 512-byte header to two small reads.</summary>
    public static RomHeader? ReadHeader(string path)
    {
        var len = new FileInfo(path).Length;
        // Under 512 bytes there is no room for a header, so the file is tried only as a key file,
        // and only when its extension is .keys.
        if (len < 0x200)
            return len < 0x100000 && Path.GetExtension(path).Equals(".keys", StringComparison.OrdinalIgnoreCase) ? Keys(path, len) : null;
        using var fs = File.OpenRead(path);
        var h = new byte[0x200];
        fs.ReadExactly(h);
        if (Ascii(h, 0x100, 4) == "NCSD")
        {   // 3DS cart: the partition-0 NCCH header sits at ncsdOffset * 0x200
            // The offset field counts 0x200-byte units, so a stored 0x4000 puts the NCCH header at
            // 0x800000.
            var off = BitConverter.ToUInt32(h, 0x120) * 0x200L;
            var n = new byte[0x200];
            fs.Seek(off, SeekOrigin.Begin); fs.ReadExactly(n);
            // The product code is the 16 bytes at 0x150; Encrypted is true when bit value 4 of the
            // byte at 0x18F is clear.
            return new("3ds", Ascii(n, 0x150, 16), 0, (n[0x18F] & 4) == 0, len);
        }
        if (Ascii(h, 0, 4) == "PFS0")
        {   // NSP — the ticket is named for the title
            var count = BitConverter.ToInt32(h, 4);
            var strLen = BitConverter.ToInt32(h, 8);
            // Implausible entry counts or string-table sizes return null outright, without the
            // key-file test, and they also bound the allocation below.
            if (count is <= 0 or > 1000 || strLen is <= 0 or > 1 << 20) return null;
            var strings = new byte[strLen];
            // The string table follows the 16-byte header and count 24-byte entries; with 3
            // entries it starts at 16 + 72 = 88.
            fs.Seek(16L + 24L * count, SeekOrigin.Begin); fs.ReadExactly(strings);
            var rights = System.Text.Encoding.ASCII.GetString(strings).Split('\0').FirstOrDefault(s => s.EndsWith(".tik"));
            // The first 16 characters of the ticket name, lowercased, are compared with the nsp
            // slot codes. A missing or short name gives an empty code that matches no slot.
            return new("nsp", rights?.Length >= 16 ? rights[..16].ToLowerInvariant() : "", 0, false, len);
        }
        // Each platform test returns at once, so a file that passes an earlier test is never tried
        // against a later one.
        if (h[0xB2] == 0x96 && h[4] == 0x24 && h[5] == 0xFF)   // GBA
            return new("gba", Ascii(h, 0xAC, 4), h[0xBC], false, len);
        if (h[0x104] == 0xCE && h[0x105] == 0xED)   // Game Boy / Color
            return new("gb", Ascii(h, 0x134, 15).Trim(), h[0x14C], false, len);
        if (h[0xC0] == 0x24 && h[0xC1] == 0xFF)   // Nintendo DS
            return new("nds", Ascii(h, 0x0C, 4), h[0x1E], false, len);
        // An unrecognised file under 1 MiB is scanned as text for header_key, whatever its
        // extension.
        return len < 0x100000 ? Keys(path, len) : null;
    }

    /// <summary>
    /// Reads the whole file as text; any occurrence of header_key makes it the keys slot, whose
    /// code is that same string.
    /// </summary>
    private static RomHeader? Keys(string path, long size)
        => File.ReadAllText(path).Contains("header_key") ? new("keys", "header_key", 0, false, size) : null;

    /// <summary>Recognises a compressed wrapper by its magic bytes so "that's a .zip" isn't reported as "not a game dump".</summary>
    private static bool IsArchive(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var h = new byte[6];
            // A read of fewer than four bytes cannot hold any of the three signatures.
            if (fs.Read(h) < 4) return false;
            return (h.Length >= 4 && h[0] == 0x50 && h[1] == 0x4B && h[2] == 0x03 && h[3] == 0x04) ||
                   (h.Length >= 4 && h[0] == 0x37 && h[1] == 0x7A && h[2] == 0xBC && h[3] == 0xAF) ||
                   (h.Length >= 4 && h[0] == 0x52 && h[1] == 0x61 && h[2] == 0x72 && h[3] == 0x21);
        }
        catch { return false; }
    }

    private static string Sha1(string path)
    {
        using var fs = File.OpenRead(path);
        // The hex is lowercased so it compares equal to the lowercase Sha1 strings in Groups.
        return Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>What's needed, found, or why not. Moving the file in is the caller's business.</summary>
    public static SourceResult Identify(string path)
    {
        RomHeader? h;
        // A missing file gives a null header and ends up as "not recognised"; any exception from
        // ReadHeader becomes the problem message instead.
        try { h = File.Exists(path) ? ReadHeader(path) : null; } catch (Exception e) { return new(null, $"Couldn't read the file ({e.Message}).", false); }
        if (h is null)
            return new(null, IsArchive(path) ? "That's a compressed archive. Unzip it first, then add the game file inside." : "Not a game dump we recognise.", false);
        // GB titles match by prefix, every other platform by exact code.
        bool Matches(SourceSlot s) => h.Platform == "gb" ? h.Code.StartsWith(s.Code, StringComparison.Ordinal) : h.Code == s.Code;
        var slot = Slots.FirstOrDefault(s => s.Platform == h.Platform && Matches(s));
        if (slot is null)
        {
            // Known keys use the same prefix rule for gb; this name is used only if the region
            // test below finds no slot.
            var v = Known.FirstOrDefault(k => h.Platform == "gb" ? h.Code.StartsWith(k.Key) : h.Code == k.Key).Value;
            // Only 4-character GBA/NDS codes get a region hint: the same first three characters
            // count as the same game, so BPEJ against BPEE reports Emerald from another region and
            // asks for Emerald (USA).
            var right = Slots.FirstOrDefault(s => (s.Platform is "gba" or "nds") && h.Code.Length == 4 && s.Code[..3] == h.Code[..3]);
            if (right is not null)
                return new(null, $"That's {right.Name[..right.Name.IndexOf(' ')]} from another region. We need the {right.Name} release.", false);
            return new(null, v is not null ? "That's Pokémon " + v + " — not one of the versions we use." :
                $"Unsupported {h.Platform.ToUpperInvariant()} game ({h.Code}).", false);
        }
        // Encryption, version and hash are checked only after a slot matched, so these messages
        // can name the game.
        if (h.Encrypted)
            return new(null, slot.Name + " is encrypted. Dump it decrypted from your own console (GodMode9: “Decrypt file (…)” ).", false);
        // A null Version accepts any version; Emerald needs 0, so a header version of 1 gives
        // "Wrong revision of Emerald (v1.1)".
        if (slot.Version is int v2 && h.Version != v2)
            return new(null, $"Wrong revision of {slot.Name[..slot.Name.IndexOf(' ')]} (v1.{h.Version}). We need {slot.Name}.", false);
        // A slot without a hash is accepted on its header alone and reported as unverified.
        if (slot.Sha1 is null) return new(slot, null, false);
        return Sha1(path) == slot.Sha1 ? new(slot, null, true) : new(null, slot.Name + ", but modified — patched or hacked ROMs aren't supported.", false);
    }

    /// <summary>The app's "system check", readable from the command line without opening a window.</summary>
    public static int SelfCheck(string dir)
    {
        var found = 0;
        // Sorted so the report does not depend on the order in which the file system lists files.
        foreach (var f in Directory.EnumerateFiles(dir).Order())
        {
            var r = Identify(f);
            if (r.Slot is not null) found++;
            // Columns: the slot id left-aligned to 12 characters ("-" if unmatched), then no, ok+
            // or ok for rejected, hash-verified or header-only, then the file name and any
            // problem.
            Console.WriteLine($"{r.Slot?.Id ?? "-",-12} {(r.Slot is null ? "no " : r.Verified ? "ok+" : "ok ")} {Path.GetFileName(f)}{(r.Problem is null ? "" : "  — " + r.Problem)}");
        }
        // Exit code 0 when at least one file matched; an empty or fully rejected directory returns
        // 1.
        return found > 0 ? 0 : 1;
    }

    private static readonly string[] Gba = ["*.gba"], Nds = ["*.nds"], Ctr = ["*.3ds", "*.cci"];

    /// <summary>
    /// In each slot, the third argument is the name whose first word the messages use, the fifth
    /// the header code, the sixth the required version and the seventh the SHA-1. A null in either
    /// of the last two skips that check.
    /// </summary>
    public static readonly SourceGroup[] Groups =
    [
        new("firered", "GEN 1", "Kanto", "#E8574B", "Kanto & Sevii Islands music · Kanto badge icons",
            [new("firered", "gen3", "FireRed (USA)", "gba", "BPRE", null, null, "Game Boy Advance .gba", Gba)]),
        new("heartgold", "GEN 2", "Johto", "#D4A93C", "Johto music · Johto badge icons",
            [new("heartgold", "gen4", "HeartGold (USA)", "nds", "IPKE", null, null, "Nintendo DS .nds", Nds)]),
        new("emerald", "GEN 3", "Hoenn", "#3DBA7A", "Hoenn music · Hoenn badge icons",
            [new("emerald", "gen3", "Emerald (USA)", "gba", "BPEE", 0, "f3ae088181bf583e55daf962a92bb46f4f1d07b7", "Game Boy Advance .gba", Gba)]),
        new("platinum", "GEN 4", "Sinnoh", "#7C8CE0", "Sinnoh music · Sinnoh badge icons",
            [new("platinum", "gen4", "Platinum (USA)", "nds", "CPUE", null, null, "Nintendo DS .nds", Nds)]),
        new("black", "GEN 5", "Unova", "#8FA3C0", "Unova music · Unova badge icons",
            [new("black", "gen5", "Black (USA/Europe)", "nds", "IRBO", 0, null, "Nintendo DS .nds", Nds)]),
        new("x", "GEN 6", "Kalos", "#3D8FE0", "Kalos music · Kalos badge icons",
            [new("x", "gen6", "X (USA)", "3ds", "CTR-P-EKJA", null, null, "Decrypted 3DS .3ds / .cci", Ctr)]),
        new("ultrasun", "GEN 7", "Alola", "#F2994A", "Alola music · Pokémon models · text & icons",
            [new("ultrasun", "gen7", "Ultra Sun", "3ds", "CTR-P-A2AA", null, null, "Decrypted 3DS .3ds / .cci", Ctr)]),
        new("bdsp", "ENGINE", "Brilliant Diamond", "#6FA8DC", "Current build's field content",
            [new("bdsp-base", null, "Base game", "nsp", "0100000011d90000", null, null, "Switch .nsp", ["*.nsp"]),
             new("bdsp-update", null, "Update 1.3.0", "nsp", "0100000011d90800", null, null, "Switch .nsp", ["*.nsp"]),
             new("keys", null, "Console keys", "keys", "header_key", null, null, "prod.keys", ["*.keys"])]),
    ];

    /// <summary>
    /// Codes of related games that fill no slot, so the rejection message can name the version; gb
    /// keys are title prefixes.
    /// </summary>
    private static readonly Dictionary<string, string> Known = new()
    {
        ["POKEMON RED"] = "Red", ["POKEMON BLUE"] = "Blue", ["POKEMON YEL"] = "Yellow", ["PM_CRYSTAL"] = "Crystal",
        ["POKEMON_GLD"] = "Gold", ["POKEMON_SLV"] = "Silver", ["AXVE"] = "Ruby", ["AXPE"] = "Sapphire",
        ["BPGE"] = "LeafGreen", ["ADAE"] = "Diamond", ["APAE"] = "Pearl", ["IPGE"] = "SoulSilver", ["IRAO"] = "White", ["IREO"] = "Black 2", ["IRDO"] = "White 2",
        ["CTR-P-EK2A"] = "Y", ["CTR-P-ECRA"] = "Omega Ruby", ["CTR-P-ECLA"] = "Alpha Sapphire",
        ["CTR-P-BNDA"] = "Sun", ["CTR-P-BNEA"] = "Moon", ["CTR-P-A2BA"] = "Ultra Moon",
    };
}
