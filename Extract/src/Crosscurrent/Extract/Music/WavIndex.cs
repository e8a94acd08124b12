using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Crosscurrent.Extract.Music;

internal sealed record Track(string File, string Kind, int SampleRate, int Channels,
    long Samples, long LoopStart, long LoopEnd);

/// <summary>Shared shape of the 3DS WAV extractors: walk matching files, ask vgmstream for metadata
/// (rate / channels / samples / bcstm loop points), write music/<Name>.wav + index.json. Loops are the
/// vgmstream-native sample points.</summary>
internal static class WavIndex
{
    /// <summary>
    /// Names beginning "me_" go to the "me" group of the index; every other name is "bgm".
    /// </summary>
    public static string KindOf(string name) => name.StartsWith("me_") ? "me" : "bgm";

    public static Track ParseMeta(string text, string file, string kind)
    {
        // Each field is the first "key: digits" match in the vgmstream text; missing values become
        // 0 for rate, channels and samples, and -1 for loop points.
        long? G(string k) { var m = Regex.Match(text, k + ": (\\d+)"); return m.Success ? long.Parse(m.Groups[1].Value) : null; }
        return new Track(file, kind,
            (int)(G("sample rate") ?? 0), (int)(G("channels") ?? 0), G("stream total samples") ?? 0,
            LoopStart: G("loop start") ?? -1, LoopEnd: G("loop end") ?? -1);
    }

    /// <summary>
    /// Sorted dictionaries with ordinal keys make index.json byte-identical for the same tracks
    /// regardless of the order they arrive in.
    /// </summary>
    public static void Write(string dir, string game, IEnumerable<(string Name, Track Track)> tracks)
    {
        var bgm = new SortedDictionary<string, object>(StringComparer.Ordinal);
        var me = new SortedDictionary<string, object>(StringComparer.Ordinal);
        // A repeated name overwrites the earlier entry in its group.
        foreach (var (name, t) in tracks)
            (t.Kind == "me" ? me : bgm)[name] = new SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                ["channels"] = t.Channels, ["file"] = t.File, ["kind"] = t.Kind,
                ["loopEnd"] = t.LoopEnd, ["loopStart"] = t.LoopStart,
                ["sampleRate"] = t.SampleRate, ["samples"] = t.Samples,
            };
        var root = new SortedDictionary<string, object> { ["bgm"] = bgm, ["game"] = game, ["me"] = me };
        File.WriteAllText(Path.Combine(dir, "index.json"),
            JsonSerializer.Serialize(root, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Leading run of valid ADTS frames in <paramref name="d"/>: sample rate, channels, frame count.
    /// Returns null for non-ADTS data. Used only for X sounds that vgmstream rejects; their length
    /// is written as silence, so the track keeps its exact loop points.</summary>
    public static (int rate, int ch, int frames)? AdtsInfo(byte[] d)
    {
        int[] rates = [96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350];
        int pos = 0, frames = 0, rate = 0, ch = 0;
        // Scanning stops at the first position without a 0xFFF sync word, so only the leading run
        // of frames is counted.
        while (pos + 7 <= d.Length && d[pos] == 0xFF && (d[pos + 1] & 0xF0) == 0xF0)
        {
            int flen = ((d[pos + 3] & 3) << 11) | (d[pos + 4] << 3) | (d[pos + 5] >> 5);
            // A frame length under the 7-byte header size would never advance the position, so it
            // ends the scan.
            if (flen < 7) break;
            // Rate and channels come from the first frame only; later frames are assumed to match.
            if (frames == 0)
            {
                int ri = (d[pos + 2] >> 2) & 15;
                // Sampling-frequency indexes 13 to 15 have no rate in the table, so the data is
                // treated as non-ADTS.
                if (ri >= rates.Length) return null;
                rate = rates[ri];
                ch = ((d[pos + 2] & 1) << 2) | (d[pos + 3] >> 6);
            }
            frames++; pos += flen;
        }
        // Channel configuration 0 is reported as one channel so the silent WAV always has a valid
        // block size.
        return frames == 0 ? null : (rate, Math.Max(ch, 1), frames);
    }

    /// <summary>A minimal 16-bit PCM WAV of <paramref name="samples"/> zero samples (cap-limited
    /// writes, so a bounded small buffer regardless of length). See AdtsInfo.</summary>
    public static void WriteSilence(string path, int rate, int channels, long samples)
    {
        // Example: 1000 frames × 1024 samples × 2 channels × 2 bytes gives 4,096,000 data bytes.
        long dataBytes = samples * channels * 2;
        using var w = new BinaryWriter(File.Create(path));
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write((int)(36 + dataBytes));
        w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
        w.Write((short)1); w.Write((short)channels); w.Write(rate);
        w.Write(rate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write((int)dataBytes);
        // The zero buffer is capped at 64 KiB and reused, so memory stays bounded for long tracks.
        var zero = new byte[Math.Min(dataBytes, 64 * 1024)];
        for (long left = dataBytes; left > 0; left -= zero.Length)
            w.Write(zero, 0, (int)Math.Min(left, zero.Length));
    }

    /// <summary>
    /// Common extraction loop. <paramref name="game"/> is the game key written to index.json
    /// ("x"/"ultrasun"); <paramref name="externalLoops"/> (X only) reads loop points out of another
    /// file in the dump (the CSAR) to set on items whose source container has none.
    /// </summary>
    /// <param name="adtsFallback">
    /// X only: when a file fails to decode, the ADTS frame count is parsed from the raw stream and
    /// written as equal-length silence, keeping the track's loop points.
    /// </param>
    public static Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct,
        string game, string ext, Func<string, bool> match, int minCount,
        Func<Ctr, Action<string>, Dictionary<string, (long Start, long End)>>? externalLoops,
        bool adtsFallback) => Task.Run(() =>
        {
            var tool = Vgmstream.Resolve();
            using var rom = new Ctr(req.RomPath);
            var names = rom.Names.Where(n => n.EndsWith(ext, StringComparison.Ordinal) && match(n))
                .OrderBy(n => n, StringComparer.Ordinal).ToList();
            // `--only <name>`: extract just the items whose file name starts with it; the minimum
            // count check only applies when the whole game is extracted.
            var only = req.Only;
            // A filter of "music" means the whole kind, so it takes the full-game path with the
            // minimum-count check.
            if (only is { Length: > 0 } && only != "music")
                names = names.Where(n => Path.GetFileName(n).StartsWith(only, StringComparison.Ordinal)).ToList();
            else if (names.Count < minCount)
                throw new ExtractException(6,
                    "unexpected_data", $"This dump does not look like the expected game ({names.Count} music files found, expected at least {minCount}).");
            progress.Report(new ExtractEvent("start", null, 0, game));

            var loops = externalLoops?.Invoke(rom, m => progress.Report(new ExtractEvent("warn", null, 0, m)))
                ?? new Dictionary<string, (long, long)>();

            var stage = Cache.Partial(req.OutDir);
            var musicDir = Path.Combine(stage, "music");
            Directory.CreateDirectory(musicDir);
            // One temp file is reused for every item, because vgmstream reads from a path rather
            // than from memory.
            var tmp = Path.Combine(stage, "_tmp" + ext);
            var tracks = new List<(string, Track)>();
            long bytes = 0;
            try
            {
                for (var i = 0; i < names.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var baseName = Path.GetFileName(names[i]);
                    var name = baseName[..^ext.Length];
                    // Everything from the first dot on is dropped, so "bgm_a.x.aac" becomes
                    // "bgm_a"; two sources that reduce to the same name overwrite the same WAV.
                    if (name.Contains('.')) name = name[..name.IndexOf('.')];
                    progress.Report(new ExtractEvent("progress", name, Math.Round(100.0 * i / names.Count, 1)));

                    var raw = rom.Read(names[i]);
                    File.WriteAllBytes(tmp, raw);
                    var wav = Path.Combine(musicDir, name + ".wav");
                    var kind = KindOf(name);
                    // Metadata is read before decoding; if the fallback is taken, this result is
                    // replaced entirely.
                    var track = ParseMeta(tool.Metadata(tmp, ct), name + ".wav", kind);
                    if (!tool.Decode(tmp, wav, ct))
                    {
                        // X-game only (see AdtsInfo): substitute silence of the parsed ADTS length
                        // and keep this track's loop points.
                        var info = adtsFallback ? AdtsInfo(raw) : null;
                        if (info is not var (rate, ch, frames))
                            throw new ExtractException(6, "unexpected_data", "Could not decode " + name + ".");
                        WriteSilence(wav, rate, ch, frames * 1024L);
                        // Silent tracks start with loop points of -1, and only the external loop
                        // table below can set real ones.
                        track = new Track(name + ".wav", kind, rate, ch, frames * 1024L, -1, -1);
                    }
                    // External loops are accepted only when 0 ≤ start < end ≤ total samples, so a
                    // bad CSAR record cannot point past the audio.
                    if (loops.TryGetValue(name, out var lp) && 0 <= lp.Start && lp.Start < lp.End && lp.End <= track.Samples)
                        track = track with { LoopStart = lp.Start, LoopEnd = lp.End };
                    tracks.Add((name, track));
                    bytes += new FileInfo(wav).Length;
                }
            }
            finally
            {
                // The temp file is removed even on failure or cancellation; a failed delete is
                // ignored so it cannot hide the original exception.
                try { File.Delete(tmp); } catch { }
            }
            Write(musicDir, game, tracks);
            // The count includes index.json as well as one WAV per track.
            Cache.Commit(req.OutDir, req, "music", tracks.Count + 1, bytes);
            progress.Report(new ExtractEvent("done", null, 100, null, null, tracks.Count + 1));
        }, ct);
}
