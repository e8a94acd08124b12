/*
 * Decodes every image in the item and species icon archives, rotates each one upright, and writes
 * it as a PNG, while recording which indices decoded. It then reads the item and species tables
 * from the executable code and builds index.json, listing only icons that exist on disk. The index
 * holds per-item icon numbers, per-species form icon runs, and copied female variants. The images
 * must be written first because the present sets filter every index entry, and the cache commit
 * counts each PNG plus the index.
 */
using System.Buffers.Binary;

namespace Crosscurrent.Extract.UltraSun;

/// <summary>Item and species menu icons plus the index that maps items and species to them.</summary>
public static class Icons
{
    /// <summary>
    /// ItemTable is a direct offset into the code holding 960 u32 icon numbers, and NoIcon marks an
    /// item without an icon, which is stored as -1.
    /// </summary>
    private const int ItemTable = 4966588, ItemCount = 960, NoIcon = 768;
    /// <summary>
    /// SpeciesTable and the form-array pointers inside it are addresses that become code offsets
    /// after subtracting Base, while Egg is written unchanged into the index.
    /// </summary>
    private const int SpeciesTable = 6020432, Base = 0x100000, Egg = 1153;

    public static Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct)
        => Task.Run(() =>
        {
            progress.Report(new ExtractEvent("start", Kind: "icons"));
            using var rom = new Ctr(req.RomPath);
            var code = ExeFsCode.Read(req.RomPath);
            // The lengths are the end of the item table (4966588 + 960*4) and the end of the
            // species table (6020432 - 0x100000 + 808*16), so every read below stays in bounds.
            if (code.Length < 4970428 || code.Length < 4984784)
                throw new ExtractException(6, "unexpected_data", "This dump's game code is not the expected Ultra Sun version (1.2).");
            string dir = Path.Combine(Cache.Partial(req.OutDir), "icons");
            var present = new Dictionary<string, HashSet<int>>();
            int total = 0; long bytes = 0;
            foreach (var (sub, path, part) in new[]
                { ("items", "a/0/6/1", 0), ("species", "a/0/6/2", 1) })
            {
                Directory.CreateDirectory(Path.Combine(dir, sub));
                var g = new Garc(rom, path);
                present[sub] = [];
                for (int i = 0; i < g.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    // Items fill 0 to 47.5 percent and species fill 47.5 to 95, leaving the rest
                    // for the index step.
                    if (i % 32 == 0)
                        progress.Report(new ExtractEvent("progress", $"{sub}/{i}",
                            Math.Round(100.0 * (part * 0.5 + 0.5 * i / g.Count) * 0.95, 1)));
                    (int w, int h, byte[] p) img;
                    // An entry that fails to decode is skipped and left out of present, so no
                    // index entry points at a missing file.
                    try { img = Bclim.Decode(g[i, 0], sub == "species"); }
                    catch (InvalidDataException) { continue; }
                    img = Upright(img);
                    string f = Path.Combine(dir, sub, $"{i}.png");
                    PngOut.Write(f, img.w, img.h, img.p);
                    bytes += new FileInfo(f).Length;
                    present[sub].Add(i); total++;
                }
            }
            if (total < 500) throw new ExtractException(6, "unexpected_data", $"Only {total} icons decoded; this does not look like Ultra Sun.");

            int ReadU16(long a) => BinaryPrimitives.ReadUInt16LittleEndian(code.AsSpan((int)(a - Base)));
            uint ReadU32(long a) => BinaryPrimitives.ReadUInt32LittleEndian(code.AsSpan((int)(a - Base)));
            var itemIcon = new List<KeyValuePair<string, object?>>();
            var itemIconIdx = new List<object?>();
            for (int s = 0; s < ItemCount; s++)
            {
                int idx = (int)BinaryPrimitives.ReadUInt32LittleEndian(code.AsSpan(ItemTable + s * 4));
                itemIconIdx.Add(idx == NoIcon ? -1 : idx);
                if (idx != NoIcon && present["items"].Contains(idx))
                    itemIcon.Add(new(s.ToString(), $"items/{idx}.png"));
            }
            var recs = new List<(string, int)>();
            var start = new List<object?> { 0 };
            var iconLst = new List<object?>();
            // Each 16-byte species record holds a default icon u16 at +0, an alternate u16 at +2,
            // a form-array address at +4, and a form count at +12. With f forms the keys sp:0 to
            // sp:f-1 come from the array, and with f of 0 a single sp:0 uses the default, plus
            // sp:0:f when the alternate differs.
            for (int sp = 1; sp < 808; sp++)
            {
                long r = SpeciesTable + sp * 16;
                uint ar = ReadU32(r + 4);
                int f = ReadU16(r + 12);
                for (int fm = 0; fm < Math.Max(1, f); fm++)
                    recs.Add(($"{sp}:{fm}", fm < f ? ReadU16(ar + 2 * fm) : ReadU16(r)));
                if (ReadU16(r + 2) != ReadU16(r) && f == 0) recs.Add(($"{sp}:0:f", ReadU16(r + 2)));
            }
            var map = recs.ToDictionary(m => m.Item1, m => m.Item2);
            // The second leading 0 makes start[sp] the first icon of species sp and start[sp+1]
            // its end within iconLst.
            start.Add(0);
            for (int sp = 1; sp < 808; sp++)
            {
                int prev = 0;
                // Forms are walked from 0 until a key is missing, so sp:0:f entries never enter
                // iconLst.
                while (map.TryGetValue($"{sp}:{prev}", out int ic)) { iconLst.Add(ic); prev++; }
                start.Add(iconLst.Count);
            }
            var speciesIcon = recs.Where(m => present["species"].Contains(m.Item2))
                .Select(m => new KeyValuePair<string, object?>(m.Item1, $"species/{m.Item2}.png")).ToList();
            var female = new List<KeyValuePair<string, object?>>();
            foreach (var (key, idx) in recs.Where(m => m.Item1.EndsWith(":0:f") && present["species"].Contains(m.Item2)))
            {
                // The name gender holds the species number taken from the key before its first
                // colon.
                string gender = key[..key.IndexOf(':')];
                File.Copy(Path.Combine(dir, "species", $"{idx}.png"), Path.Combine(dir, "species", gender + "_f.png"), true);
                bytes += new FileInfo(Path.Combine(dir, "species", gender + "_f.png")).Length;
                total++;
                female.Add(new(gender, "species/" + gender + "_f.png"));
            }
            PyJson.Save(Path.Combine(dir, "index.json"), PyJson.Obj(
                ("items", itemIcon), ("species", speciesIcon), ("egg", Egg),
                ("itemIcon", itemIconIdx), ("speciesStart", start), ("speciesIcon", iconLst),
                ("female", female)), true);
            // The extra item counts index.json.
            Cache.Commit(req.OutDir, req, "icons", total + 1, bytes);
            progress.Report(new ExtractEvent("done", null, 100, Items: total + 1));
        }, ct);

    /// <summary>
    /// Rotates a 4-byte-per-pixel image 90 degrees counter-clockwise and swaps width and height:
    /// the source top-right pixel becomes the destination top-left, and the source top-left becomes
    /// the bottom-left.
    /// </summary>
    internal static (int w, int h, byte[] p) Upright((int w, int h, byte[] p) img)
    {
        var dst = new byte[img.p.Length];
        for (int x = 0; x < img.w; x++)
            for (int y = 0; y < img.h; y++)
                Buffer.BlockCopy(img.p, (y * img.w + (img.w - 1 - x)) * 4, dst, (x * img.h + y) * 4, 4);
        return (img.h, img.w, dst);
    }
}
