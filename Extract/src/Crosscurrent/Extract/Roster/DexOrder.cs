/*
 * Produces each supported game's regional dex as an ordered list of national ids and writes all
 * lists, with a provenance note for each, to dexorder.json in the cache's partial area before
 * committing it. The game comes from the identified dump. FireRed's list is built in code, four
 * games are found by byte-scanning the dump for a known opening run of ids, and X and Ultra Sun
 * are decoded from a GARC entry. Every list is checked for repeats and for the 1-807 range before
 * anything is written.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Crosscurrent.Extract.Roster;

/// <summary>Regional dex as national-id lists, in dex order. Kanto (FR) is national 1-151; Johto, Hoenn, Sinnoh and Unova are found by
/// scanning the dump for each dex's opening entries; Kalos (XY) and Alola (USUM) are read from the dex GARC.</summary>
public static class DexOrder
{
    public const string Kind = "dexorder";

    public static Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct) => Task.Run(() =>
    {
        // Unrecognised dumps stop here with code 3, before any progress is reported.
        var a = RomId.Identify(req.RomPath).Slot?.Id ?? throw new ExtractException(3, "wrong_rom", "Not a supported dump.");
        progress.Report(new ExtractEvent("start", a));
        // Ordinal sorted dictionaries keep list names in a fixed order, so the same dump always
        // serializes to the same JSON.
        SortedDictionary<string, int[]> lists = new(StringComparer.Ordinal);
        SortedDictionary<string, string> prov = new(StringComparer.Ordinal);
        try
        {
        switch (a)
        {
            case "firered":
                lists["kanto"] = [.. Enumerable.Range(1, 151)];
                prov["kanto"] = "FireRed/LeafGreen Kanto dex = national 1-151 (no table)";
                break;
            case "heartgold":
                // The opening run is 152-160 then 16, 17, 18, 21, 22, 163: fifteen ids, 30 bytes
                // to match, and 256 entries are read from where it starts.
                Scan(req.RomPath, "johto", [.. Enumerable.Range(152, 9), 16, 17, 18, 21, 22, 163], 256, lists, prov);
                break;
            case "emerald":
                Scan(req.RomPath, "hoenn", [.. Enumerable.Range(252, 38), 63, 64, 65], 202, lists, prov);
                break;
            case "platinum":
                Scan(req.RomPath, "sinnoh", [.. Enumerable.Range(387, 19), 63, 64, 65, 129, 130, 406], 210, lists, prov);
                break;
            case "black":
                Scan(req.RomPath, "unova", [.. Enumerable.Range(494, 156)], 156, lists, prov);
                break;
            case "x":
                Pack(req.RomPath, "a/1/3/9", 10, 768, 721, [("kalos_central", 1, 150), ("kalos_coastal", 2, 153), ("kalos_mountain", 3, 151)], lists, prov);
                break;
            case "ultrasun":
                Pack(req.RomPath, "a/1/5/6", 12, 807, 807, [("alola", 1, 403), ("melemele", 2, 150), ("akala", 3, 160), ("ulaula", 4, 160), ("poni", 5, 130)], lists, prov);
                break;
            default: throw new ExtractException(7, "not_implemented", $"No regional dex for {a}.");
        }
        }
        catch (Exception e) when (e is not ExtractException and not OperationCanceledException and not IOException)
        { throw new ExtractException(6, "unexpected_data", $"This dump's dex order data is not the expected layout ({e.Message})."); }
        // Pack's set check ignores repeated ids, so repeats in any list are caught here; 807 is
        // the largest id range used above.
        foreach (var (k, v) in lists)
            if (v.Distinct().Count() != v.Length || v.Any(x => x is < 1 or > 807)) throw new ExtractException(6, "unexpected_data", $"dex order {k}: duplicate or out-of-range id");
        ct.ThrowIfCancellationRequested();
        var part = Path.Combine(Cache.Partial(req.OutDir), Kind);
        Directory.CreateDirectory(part);
        var path = Path.Combine(part, "dexorder.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new { lists, provenance = prov }, (JsonSerializerOptions?)null) + "\n");
        Cache.Commit(req.OutDir, req, Kind, 1, new FileInfo(path).Length);
        progress.Report(new ExtractEvent("done", null, 100, null, null, 1));
    }, ct);

    // Reads the dump in 16 MiB chunks that overlap by the table size and takes n u16 entries from the first occurrence of the
    // opening sequence that starts at an even file offset.
    private static void Scan(string rom, string name, int[] seq, int n, IDictionary<string, int[]> lists, IDictionary<string, string> prov)
    {
        // The run is matched as raw bytes, each id a little-endian u16, so 152 becomes the bytes
        // 98 00.
        var seqBytes = new byte[seq.Length * 2];
        for (int i = 0; i < seq.Length; i++) BinaryPrimitives.WriteUInt16LittleEndian(seqBytes.AsSpan(i * 2), (ushort)seq[i]);
        // The kept tail must hold a whole opening run that straddles a chunk end and a whole table
        // that starts in the tail; for Johto that is max(30, 512) = 512 bytes.
        int margin = Math.Max(seqBytes.Length, n * 2);
        var buf = new byte[(16 << 20) + margin];
        using var fs = File.OpenRead(rom);
        long abs = 0;
        int held = 0, valid = 0;
        while (true)
        {
            // New data lands after the bytes carried over from the previous chunk; r is 0 only at
            // end of file.
            int r = fs.Read(buf, valid, buf.Length - valid);
            valid += r;
            var span = buf.AsSpan(0, valid);
            for (int from = 0; ;)
            {
                int pos = span[from..].IndexOf(seqBytes);
                if (pos < 0) break;
                pos += from;
                // A u16 table cannot start at an odd offset, so the search resumes one byte
                // further on.
                if ((abs + pos) % 2 != 0) { from = pos + 1; continue; }
                // A table running past the buffered data is retried after the next read, which
                // finds it again in the kept tail; only at end of file is it treated as truncated.
                if (pos + n * 2 > valid && r > 0) break;
                if (pos + n * 2 > valid) throw new InvalidDataException(name + " dex order table truncated");
                lists[name] = [.. Enumerable.Range(0, n).Select(i => (int)BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(pos + i * 2)))];
                prov[name] = $"{Path.GetFileName(rom)} @0x{abs + pos:x}, {n} entries";
                return;
            }
            if (r == 0) throw new InvalidDataException(name + " dex order table not found");
            // Keep at most margin bytes, rounded down to even, so anything that began in the tail
            // is searched again; abs is the file offset of buf[0].
            held = Math.Min(valid, margin) & ~1;
            Array.Copy(buf, valid - held, buf, 0, held);
            abs += valid - held;
            valid = held;
        }
    }

    // GARC entry 0 starts with u32 offsets; each listed sub is n u16 national ids, cut at the first 0, and must be a permutation of 1..all.
    // The dex is the part before the boundary, the first index from which the rest is the remaining ids in ascending order.
    private static void Pack(string rom, string garc, int nOffs, int n, int all, (string name, int entry0Sub, int leftoverCount)[] subs, IDictionary<string, int[]> lists, IDictionary<string, string> prov)
    {
        using var r = new Ctr(rom);
        var g = new Garc(r, garc);
        var d = g.Raw(0, 0);
        // Sub offsets start at byte 4 of the raw entry, one u32 each, and index into that same
        // entry.
        var offs = Enumerable.Range(0, nOffs).Select(i => (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4 + 4 * i))).ToArray();
        foreach (var (name, si, exp) in subs)
        {
            var list = Enumerable.Range(0, n).Select(i => (int)BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(offs[si] + 2 * i))).ToList();
            // The first 0 ends the list and cuts off any slots read past the ids, as when X reads
            // 768 slots for 721 ids.
            int e0 = list.IndexOf(0);
            if (e0 >= 0) list = list.Take(e0).ToList();
            // SetEquals ignores repeats, so this proves only that every id 1..all appears and no
            // other value does.
            if (!list.ToHashSet().SetEquals(Enumerable.Range(1, all))) throw new InvalidDataException($"{name}: not a permutation of 1..{all}");
            int boundary = 0;
            // Finds the smallest index after which the rest is exactly the missing ids in
            // ascending order; with all = 5 and list 5,3,1,2,4, indexes 0 and 1 fail and index 2
            // leaves 1,2,4, giving dex 5,3.
            while (boundary < list.Count && !list.Skip(boundary).SequenceEqual(Enumerable.Range(1, all).Except(list.Take(boundary)).Order()))
                boundary++;
            // The third tuple value is the expected dex length, such as 150 for kalos_central; any
            // other boundary stops extraction.
            if (boundary != exp) throw new InvalidDataException($"{name}: boundary {boundary}, expected {exp}");
            lists[name] = [.. list.Take(boundary)];
            prov[name] = $"{garc} entry0 sub{si}: dex order then leftovers ascending; boundary {boundary}";
        }
    }
}
