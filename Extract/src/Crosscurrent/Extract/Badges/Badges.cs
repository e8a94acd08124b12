/*
 * Extracts the eight gym badge icons from a supported ROM and writes them as cropped, square PNGs
 * with a JSON index. Run identifies the game from the ROM header and then picks a decoder. For
 * Gen-3 cartridges it scans for a packed 4bpp sheet and paints it with fixed accent ramps. For DS
 * games it reads tiles and palettes out of NARC archives in the ROM file system. Each decoder
 * yields eight (width, height, RGBA) images in badge order, and Write crops, squares and saves
 * them into the partial cache folder, then commits the badges kind.
 */
using System.Text.Json;
using Crosscurrent.Extract.Music;
using Crosscurrent.Extract.UltraSun;
using Crosscurrent.Extract.X;

namespace Crosscurrent.Extract.Badges;
/// <summary>Badges: the eight gym badge icons of FireRed, Emerald, Platinum,
/// HeartGold and Black 2, written as square PNGs with a JSON index.</summary>
public static class Badges {
    /// <summary>
    /// Code is compared with the ROM header code, and Id and Region go into index.json. Names gives
    /// the badge name for each icon position, so it must hold at least eight entries.
    /// </summary>
    private sealed record Game(string Code, string Id, string Region, string[] Names);

    public const string Kind = "badges";

    private static readonly Game[] Games = [
        new("BPRE", "firered", "kanto",
            ["boulder", "cascade", "thunder", "rainbow", "soul", "marsh", "volcano", "earth"]),
        new("BPEE", "emerald", "hoenn",
            ["stone", "knuckle", "dynamo", "heat", "balance", "feather", "mind", "rain"]),
        new("CPUE", "platinum", "sinnoh",
            ["coal", "forest", "cobble", "fen", "relic", "mine", "icicle", "beacon"]),
        new("IPKE", "heartgold", "johto",
            ["zephyr", "hive", "plain", "fog", "storm", "mineral", "glacier", "rising"]),
        new("IRBO", "black", "unova",
            ["trio", "basic", "insect", "bolt", "quake", "jet", "freeze", "legend"]),
    ];

    /// <summary>
    /// One base colour per Kanto badge, in the same order as the FireRed names; Ramp derives every
    /// shade from it rather than from the ROM palettes.
    /// </summary>
    private static readonly (int, int, int)[] KantoAccent = [
        (156, 156, 168), (56, 136, 232), (240, 144, 24), (216, 160, 224),
        (232, 96, 160), (232, 200, 56), (224, 56, 40), (64, 168, 80),
    ];

    /// <summary>
    /// The same per-badge base colours for Hoenn, in Emerald name order.
    /// </summary>
    private static readonly (int, int, int)[] HoennAccent = [
        (160, 120, 80), (232, 136, 40), (240, 216, 40), (224, 64, 40),
        (200, 200, 216), (112, 200, 240), (176, 88, 200), (48, 96, 208),
    ];

    /// <summary>
    /// Returns null when the header cannot be read or its code matches none of the Games entries;
    /// Run treats both cases as unsupported.
    /// </summary>
    private static Game? Identify(string rom) {
        var h = RomId.ReadHeader(rom);
        return h is null ? null : Games.FirstOrDefault(g => g.Code == h.Code);
    }

    /// <summary>Whether the ROM is one of the games with badge icons.</summary>
    public static bool Applies(string rom) => Identify(rom) != null;

    public static Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct) => Task.Run(() => {
        // Anything Identify rejects ends here with error code 7, before any progress is reported.
        var game = Identify(req.RomPath) ?? throw new ExtractException(7, "not_implemented",
            "Badge icons are not available for this game yet.");
        progress.Report(new ExtractEvent("start", null, 0, $"{game.Id} badges"));
        // Identify only returns entries from Games, so only the Black 2 code reaches the default
        // arm. The Gba argument selects the first packed sheet (Emerald) or the second (FireRed).
        var images = game.Code switch {
            "BPRE" => Gba(req.RomPath, 1),
            "BPEE" => Gba(req.RomPath, 0),
            "CPUE" => Platinum(req.RomPath),
            "IPKE" => HgssBadges.Johto(req.RomPath),
            _ => Black(req.RomPath),
        };
        Write(req, game.Id, game.Region, game.Names, images, ct);
        // The final count is fixed at 8 because Write emits exactly eight icons.
        progress.Report(new ExtractEvent("done", null, 100, null, null, 8));
    }, ct);

    /// <summary>Writes the eight icons squared as 1..8.png with index.json into the staging folder, then commits the kind.</summary>
    internal static void Write(ExtractRequest req, string id, string region, string[] names, (int, int, byte[])[] images, CancellationToken ct) {
        // Output goes under the partial cache folder and only Cache.Commit publishes it, so a
        // cancellation thrown inside the loop leaves the kind uncommitted.
        var dir = Path.Combine(Cache.Partial(req.OutDir), Kind);
        Directory.CreateDirectory(dir);
        long bytes = 0; var entries = new List<object>();
        for (var b = 0; b < 8; b++) {
            ct.ThrowIfCancellationRequested();
            // Squaring is repeated here even for decoders that already squared. An already cropped
            // square crops back to itself, so its size and placement do not change.
            var (w, h, rgba) = Square(images[b]);
            var file = $"{b + 1}.png";
            UltraSun.PngOut.Write(Path.Combine(dir, file), w, h, rgba);
            // The byte total counts only the PNGs, not index.json.
            bytes += new FileInfo(Path.Combine(dir, file)).Length;
            entries.Add(new { id = b + 1, name = names[b], file });
        }
        var index = new { game = id, region,
            badges = entries };
        // index.json holds the game id, the region and one { id, name, file } entry for each of
        // badges 1 to 8.
        File.WriteAllText(Path.Combine(dir, "index.json"),
            JsonSerializer.Serialize(index, new JsonSerializerOptions { WriteIndented = true }));
        Cache.Commit(req.OutDir, req, Kind, 8, bytes);
    }

    /// <summary>
    /// The shared error for malformed ROM data, with code 6.
    /// </summary>
    internal static ExtractException Bad(string m) => new(6, "unexpected_data", m);

    /// <summary>
    /// Unpacks a 15-bit BGR555 word into 8-bit RGB by scaling each 5-bit channel by 255/31. For
    /// example, 0x001F gives (255, 0, 0) and 0x7FFF gives (255, 255, 255).
    /// </summary>
    private static (int, int, int) Bgr(int w) => (((w & 31) * 255) / 31, (((w >> 5) & 31) * 255) / 31,
        (((w >> 10) & 31) * 255) / 31);

    /// <summary>
    /// Reads a little-endian 16-bit value with no bounds check, so callers must keep o + 1 inside
    /// d.
    /// </summary>
    private static ushort U16(byte[] d, int o) => (ushort)(d[o] | d[o + 1] << 8);

    // ---- LZ77 (type 0x10) ----------------------------------------------------
    private static (byte[] Data, int End)? Lz77(byte[] d, int o) {
        // The header is the type byte followed by a 24-bit little-endian decompressed size. Only
        // declared sizes from 64 to 32768 are accepted; anything else returns null.
        if (o + 4 > d.Length || d[o] != 0x10) return null;
        var n = d[o + 1] | d[o + 2] << 8 | d[o + 3] << 16;
        if (n < 64 || n > 32768) return null;
        var data = new byte[n]; int i = 0, p = o + 4;
        try {
            while (i < n) {
                // Each flag byte governs the next eight tokens, most significant bit first. A set
                // bit marks a back-reference and a clear bit a literal byte.
                var flags = d[p++];
                for (var b = 0; b < 8 && i < n; b++) {
                    if ((flags & 0x80) != 0) {
                        var b0 = d[p]; var b1 = d[p + 1]; p += 2;
                        // The length is the high nibble plus 3 and the distance is the remaining
                        // 12 bits plus 1. For example, bytes 0x21 0x05 copy 5 bytes from 262 back.
                        // The copy runs byte by byte, so an overlapping reference repeats freshly
                        // written output.
                        int len = (b0 >> 4) + 3, back = ((b0 & 0xF) << 8 | b1) + 1;
                        // A distance that reaches before the start of the output makes the stream
                        // invalid.
                        if (back > i) return null;
                        for (var k = 0; k < len && i < n; k++, i++) data[i] = data[i - back];
                    } else data[i++] = d[p++];
                    flags <<= 1;
                }
            }
        } catch (IndexOutOfRangeException) { return null; }
        // Returns the input offset just past the last consumed byte, which Gba uses to find the
        // next stream. Reading past the end of the input returns null through the catch.
        return (data, p);
    }

    // ---- icon helpers --------------------------------------------------------
    // Paints every non-zero colour index opaque; index 0 stays transparent.
    internal static (int, int, byte[]) Icon(int w, int h, Func<int, int, int> idx, Func<int, (int, int, int)> pal,
        Func<int, int, int, (int, int, int)>? posPal = null) {
        // The array starts zeroed, so pixels with index 0 keep alpha 0.
        var rgba = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++) {
                var i = idx(x, y);
                if (i == 0) continue;
                // When posPal is given it takes precedence over pal and also receives the pixel
                // position, which lets colours vary across the image.
                var (r, g, b) = posPal != null ? posPal(i, x, y) : pal(i);
                var o = (y * w + x) * 4;
                rgba[o] = (byte)r; rgba[o + 1] = (byte)g; rgba[o + 2] = (byte)b; rgba[o + 3] = 255;
            }
        return (w, h, rgba);
    }

    // Crops to the opaque pixels and centres them on a transparent square.
    private static (int, int, byte[]) Square((int W, int H, byte[] Rgba) img) {
        // The bounds start inverted so that the first opaque pixel sets all four. If x1 stays -1
        // there is no opaque pixel, and the image is returned unchanged and unsquared.
        int x0 = img.W, y0 = img.H, x1 = -1, y1 = -1;
        for (var y = 0; y < img.H; y++)
            for (var x = 0; x < img.W; x++)
                if (img.Rgba[(y * img.W + x) * 4 + 3] != 0) {
                    x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
                    y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
                }
        if (x1 < 0) return img;
        // For example, an opaque box 10 wide and 14 tall gives s = 14, ox = 2 and oy = 0. When the
        // slack is odd it rounds down, which leaves the extra column or row on the right or
        // bottom.
        int cw = x1 - x0 + 1, ch = y1 - y0 + 1, s = Math.Max(cw, ch), ox = (s - cw) / 2, oy = (s - ch) / 2;
        var sq = new byte[s * s * 4];
        for (var r = 0; r < ch; r++)
            Array.Copy(img.Rgba, ((y0 + r) * img.W + x0) * 4, sq, ((oy + r) * s + ox) * 4, cw * 4);
        return (s, s, sq);
    }

    // ---- GBA (Gen-3 badges) ----------------------------------------------------
    private static (int, int, byte[])[] Gba(string rom, int sheet) {
        var d = File.ReadAllBytes(rom);
        // four 32-byte badge palettes, followed by the LZ77-packed sheets
        int at = -1;
        // Scans 4-byte aligned offsets that have 128 bytes left and stops at the first offset
        // where the checked words of four consecutive 32-byte palettes all match. Only that
        // position is used; the palette colours themselves are never read.
        for (var o = 0; o + 128 <= d.Length && at < 0; o += 4)
            if (d[o] == 0xDF && d[o+1] == 0x5F && d[o+2] == 0xFF && d[o+3] == 0x7F
                && U16(d, o+6) == 0x7BDD && U16(d, o+8) == 0x737B
                && Enumerable.Range(1, 3).All(k => U16(d, o + 32*k) == 0x5FDF
                    && U16(d, o + 32*k + 2) == 0x7FFF && U16(d, o + 32*k + 6) == 0x7BDD)) at = o;
        if (at < 0) throw Bad("badge palettes not found");
        // The first stream starts right after the 128 palette bytes.
        var first = Lz77(d, at + 128);
        // The second stream starts at the next 4-byte boundary after the first one ends, e.g. End
        // 0x1235 becomes 0x1238. If the first stream fails, the second is null as well.
        var second = first is { } f ? Lz77(d, (f.End + 3) & ~3) : null;
        var sheet8 = (sheet == 0 ? first : second)?.Data ?? throw Bad("badge sheet not found");
        // 1024 bytes is 32 tiles of 32 bytes: a 4bpp sheet 16 tiles (128 pixels) wide and 16
        // pixels tall, with each badge taking a 16x16 block.
        if (sheet8.Length != 1024) throw Bad("badge sheet has an unexpected size");
        var acc = sheet == 1 ? KantoAccent : HoennAccent;
        // Colours come from Ramp on the badge's accent. On the rainbow badge the hue (x + y) * 24
        // mod 360 steps 24 degrees per diagonal and repeats every 15 diagonals.
        return Enumerable.Range(0, 8).Select(b => Icon(16, 16,
            (x, y) => { int j = b*16 + x, t2 = (y/8)*16 + j/8; int bv = sheet8[t2*32 + (y&7)*4 + ((j&7)>>1)];
                return (j & 1) == 0 ? bv & 15 : bv >> 4; },
            i => Ramp(acc[b], i),
            // Kanto's rainbow badge: colours 1-2 follow a diagonal hue rainbow.
            (i, x, y) => sheet == 1 && b == 3 && i is >= 1 and <= 2
                ? Hsv((x + y) * 24 % 360, i == 1 ? 0.45 : 0.85, 1)
                : Ramp(acc[b], i))).ToArray();
    }
    /// <summary>
    /// Moves each channel k percent of the way toward t using integer division, e.g.
    /// Mix((56,136,232), 255, 75) = (205, 225, 249).
    /// </summary>
    private static (int, int, int) Mix((int, int, int) a, int t, int k) =>
        (a.Item1 + (t - a.Item1) * k / 100, a.Item2 + (t - a.Item2) * k / 100, a.Item3 + (t - a.Item3) * k / 100);
    /// <summary>
    /// Index 1 is the accent lightened 75% toward white, 2 is the accent itself, and 3 and 4 are
    /// darkened 30% and 50%. Every other index is taken 80% toward black.
    /// </summary>
    private static (int, int, int) Ramp((int, int, int) a, int i) => i switch {
        1 => Mix(a, 255, 75), 2 => a, 3 => Mix(a, 0, 30), 4 => Mix(a, 0, 50), _ => Mix(a, 0, 80) };

    /// <summary>
    /// Converts HSV to RGB, with h in degrees from 0 up to 360 and s and v from 0 to 1, truncating
    /// to bytes. For example, Hsv(0, 0.85, 1) gives c = 0.85 and m = 0.15 and returns (255, 38,
    /// 38).
    /// </summary>
    private static (int, int, int) Hsv(double h, double s, double v) {
        double c = v * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c;
        var (r, g, b) = h switch { < 60 => (c, x, 0.0), < 120 => (x, c, 0.0), < 180 => (0.0, c, x),
            < 240 => (0.0, x, c), < 300 => (x, 0.0, c), _ => (c, 0.0, x) };
        return ((int)((r + m) * 255), (int)((g + m) * 255), (int)((b + m) * 255));
    }

    // ---- Nintendo-DS formats -------------------------------------------------
    internal static byte[][] Narc(byte[] d) {
        if (d.Length < 48 || d[0] != 'N' || d[1] != 'A' || d[2] != 'R' || d[3] != 'C') throw Bad("not a NARC");
        // The first section starts after the 16-byte header and keeps its length at offset 20, and
        // adding that length gives the next section. That section's length, at its own offset 4,
        // leads to the data section, whose payload begins 8 bytes in.
        var btaf = 16 + (int)BitConverter.ToUInt32(d, 20);
        var fimg = btaf + (int)BitConverter.ToUInt32(d, btaf + 4);
        var img = fimg + 8;
        // The file count is the 16-bit value at 24, and start/end pairs relative to the payload
        // follow from 28, 8 bytes per file. Each file comes back as a copied slice.
        return Enumerable.Range(0, U16(d, 24)).Select(i => {
            int a = (int)BitConverter.ToUInt32(d, 28 + 8 * i), e = (int)BitConverter.ToUInt32(d, 32 + 8 * i);
            return d[(img + a)..(img + e)]; }).ToArray();
    }

    /// <summary>
    /// Colours are read from byte 40 onward, two bytes each, and capped at 256.
    /// </summary>
    internal static (int, int, int)[] Nclr(byte[] s) =>
        Enumerable.Range(0, Math.Min(256, (s.Length - 40) / 2)).Select(i => Bgr(U16(s, 40 + 2 * i))).ToArray();

    internal static byte[] Ncgr(byte[] s, int size) {
        // Checks the length and bytes 16–17, then returns size bytes of tile data starting at byte
        // 48.
        if (s.Length < 48 + size || s[16] != 'R' || s[17] != 'A') throw Bad("not an NCGR");
        return s[48..(48 + size)];
    }

    /// <summary>
    /// Tiles are 32-byte 8x8 4bpp blocks laid out row-major, tilesWide per row. Within a tile each
    /// row is 4 bytes and the even pixel is the low nibble. For example, x = 9, y = 3 and tilesWide
    /// = 8 give tile 1 and byte 32 + 12 = 44, high nibble.
    /// </summary>
    internal static int Nib(byte[] d, int tile, int x, int y, int tilesWide) {
        int t = (y / 8) * tilesWide + x / 8, b = d[t * 32 + (y & 7) * 4 + ((x & 7) >> 1)];
        return (x & 1) == 0 ? b & 15 : b >> 4;
    }

    // ---- Platinum Trainer-Case -------------------------------------------------
    private static (int, int, byte[])[] Platinum(string rom) {
        using var nds = new Nds(rom);
        var n = Narc(nds.Read("graphic/trainer_case.narc"));
        // Tiles come from file 33 and the palette from file 14, so at least 34 files are needed.
        if (n.Length < 34) throw Bad("trainer_case.narc has an unexpected layout");
        // The 0x8000 bytes hold eight 2048-byte 64x64 4bpp images. Badge b uses the slice at
        // b*2048 and colours 16*b onward.
        var chr = Ncgr(n[33], 0x8000); var pal = Nclr(n[14]);
        return Enumerable.Range(0, 8).Select(b =>
            Square(Icon(64, 64, (x, y) => Nib(chr[(b * 2048)..], 0, x, y, 8), i => pal[16*b + i]))).ToArray();
    }

    // ---- Black 2 (a/0/4/0: tiles in file 27, palettes in file 2) ---------------
    private static (int, int, byte[])[] Black(string rom) {
        using var nds = new Nds(rom);
        var n = Narc(nds.Read("a/0/4/0"));
        // Tiles are read from file 27, so at least 28 files are needed.
        if (n.Length < 28) throw Bad("a/0/4/0 has an unexpected layout");
        // The 8192 bytes hold eight 1024-byte 32x64 images, 4 tiles wide. Badge b takes colours
        // 16*b onward from file 2.
        var chr = Ncgr(n[27], 8192); var pal = Nclr(n[2]);
        return Enumerable.Range(0, 8).Select(b =>
            Square(Icon(32, 64, (x, y) => Nib(chr[(b * 1024)..], 0, x, y, 4), i => pal[16 * b + i]))).ToArray();
    }
}
