/*
 * Extracts X music through WavIndex.Run, taking .aac files under sound/ whose names start with
 * bgm_ or me_ and enabling the silent ADTS fallback. Loop points come from sound/xy_sound.bcsar:
 * CsarLoops finds the INFO block through the header, reads its string and item tables, and maps
 * each qualifying sound's name to its loop start and end. If reading or parsing throws, the caller
 * reports a warning and continues with an empty map, so tracks keep vgmstream's loop values.
 * WavIndex.Run applies a pair only when 0 ≤ start < end ≤ samples.
 */
using System.Buffers.Binary;

namespace Crosscurrent.Extract.Music;

/// <summary>X music: AAC in a CSAR whose INFO holds the real per-sound loop points; vgmstream cannot
/// see those, so they are read from the CSAR separately.</summary>
public sealed class XMusic : IExtractor
{
    public string[] Kinds => ["music"];

    public Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct)
        => WavIndex.Run(req, progress, ct, "x", ".aac",
            n => n.StartsWith("sound/") && (Path.GetFileName(n).StartsWith("bgm_") || Path.GetFileName(n).StartsWith("me_")),
            200, (rom, warn) =>
            {
                try { return CsarLoops(rom.Read("sound/xy_sound.bcsar")); }
                catch (Exception ex) { warn("X loop points unavailable (" + ex.Message + "); loops = -1"); return new Dictionary<string, (long, long)>(); }
            }, adtsFallback: true);

    private static uint U32(byte[] d, int o) => BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o));
    private static int U16(byte[] d, int o) => BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o));

    /// <summary>Top-level SYMB item name → INFO sound loopStart/End.</summary>
    internal static Dictionary<string, (long Start, long End)> CsarLoops(byte[] d)
    {
        if (d.Length < 44 || d[0] != 'C' || d[1] != 'S' || d[2] != 'A' || d[3] != 'R') throw new InvalidDataException("not a CSAR");
        int info = 0;
        // The header has three 12-byte block references starting at 20, each with a type at +0 and
        // an offset at +4; adding 8 skips the block header to reach the INFO body.
        for (int i = 0; i < 3; i++) if (U16(d, 20 + i * 12) == 0x2001) info = (int)U32(d, 24 + i * 12) + 8;
        if (info == 0 || d[info - 8] != 'I') throw new InvalidDataException("no INFO");
        var tabs = new Dictionary<int, int>();
        // Eight 8-byte references map a table type to its absolute offset; a repeated type
        // overwrites the earlier entry.
        for (int i = 0; i < 8; i++) tabs[U16(d, info + i * 8)] = info + (int)U32(d, info + i * 8 + 4);
        // A table is a count at t followed by 8-byte entries whose offsets are relative to t; a
        // type that is missing from tabs throws, and the caller turns that into a warning.
        int[] ask(int type) { int t = tabs[type]; return [.. Enumerable.Range(0, (int)U32(d, t)).Select(i => t + (int)U32(d, t + 8 + i * 8))]; }
        var strs = ask(0x2106); var itemsT = ask(0x2100);
        var loops = new Dictionary<string, (long, long)>();
        foreach (var itemOff in itemsT)
        {
            if (U16(d, itemOff + 12) != 0x2201) continue;            // SOUND
            int s = strs[(int)U32(d, itemOff)];
            // The name is null-terminated within 60 bytes; without a terminator, 60 characters are
            // taken.
            int e = Array.IndexOf(d, (byte)0, s + 12, 60); if (e < 0) e = s + 72;
            var name = System.Text.Encoding.ASCII.GetString(d, s + 12, e - s - 12);
            int rec = itemOff + (int)U32(d, itemOff + 16);
            // The last four characters are dropped so the key matches the track name WavIndex.Run
            // builds; for example, a 12-character name gives an 8-character key.
            if (U32(d, rec + 8) == 28 && name.Length > 4)            // soundType==28 → drop the 4-char suffix
                loops[name[..^4]] = (U32(d, rec + 20), U32(d, rec + 24));
        }
        return loops;
    }
}
