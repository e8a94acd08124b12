/*
 * Extracts music from a DS ROM's sound archive and writes each track as a stereo WAV. Run opens
 * the ROM, names the game from its code or title, checks that it matches the requested generation,
 * and picks the archive file. It then filters sequence names through Wanted and an optional
 * pattern list, and renders the chosen sequences in parallel into a staging directory. Results go
 * into a preallocated array by slot, so the index keeps the filtered order whatever order the
 * renders finish in. An index JSON grouped into bgm and me is written last, and then the staged
 * output is committed.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using Crosscurrent.Extract;

namespace Crosscurrent.Extract.Music;

/// <summary>
/// music SDAT → SSEQ tracks → 32768 Hz WAV. Tracks are independent, so they
/// are rendered in parallel.
///
/// Output: music/*.wav, music/index.json.
/// </summary>
public sealed partial class SdatExtractor : IExtractor
{
    /// <summary>
    /// Caps parallel renders at four or the processor count, whichever is smaller; the field is
    /// public and mutable, so it can be changed before Run.
    /// </summary>
    public static int MaxWorkers = Math.Min(4, Environment.ProcessorCount);
    public string[] Kinds => ["music"];

    /// <summary>SEQ names that count as ME on Platinum and HeartGold even
    /// without the SEQ_ME_ prefix (GINGA names excepted).</summary>
    [GeneratedRegex(@"^SEQ_(FANFA|BADGE|WAZA|ACCE|WASURE|KINOMI|ASA|REPORT|KOUKAN|SHINKA|POCKETCH|PL_POINTGET|CO_FANFA|CO_KEKKA|WIN)")]
    private static partial Regex MeRx();

    public static string KindOfName(string n, string game)
    {
        string u = n.ToUpperInvariant();
        // The game string is compared case-sensitively to the lowercase values DetectGame returns;
        // e.g. SEQ_FANFA1 counts as me on platinum but as bgm on black.
        bool me = u.StartsWith("SEQ_ME_") || ((game == "platinum" || game == "heartgold")
                  && MeRx().IsMatch(u) && !u.Contains("GINGA"));
        return me ? "me" : "bgm";
    }

    /// <summary>Every named SSEQ except sound effects, DUMMY slots and *_END.</summary>
    public static bool Wanted(string n) => !string.IsNullOrEmpty(n) && !n.StartsWith("SEQ_SE")
                                           && !n.StartsWith("SEQ_DUMMY") && !n.EndsWith("_END");

    private sealed record Row(string Name, string File, string Kind, int Samples, int LoopStart, int LoopEnd,
                               double Secs, double Rms, double Peak);

    public static string FindSdat(Nds nds)
    {
        var cands = nds.Files.Keys.Where(k => k.EndsWith(".sdat", StringComparison.OrdinalIgnoreCase)).ToList();
        if (cands.Count == 0) throw new ExtractException(3, "no_sdat", "This ROM has no sound archive (SDAT).");
        // A pl_sound or gs_sound path wins; otherwise the candidate with the largest Item2 minus
        // Item1 is chosen.
        return cands.FirstOrDefault(k => k.Contains("pl_sound") || k.Contains("gs_sound"))
               ?? cands.OrderByDescending(k => nds.Files[k].Item2 - nds.Files[k].Item1).First();
    }

    /// <summary>
    /// Product codes are checked before title substrings; null makes Run fail with wrong_rom.
    /// </summary>
    public static string? DetectGame(Nds nds) => nds.Code switch
    {
        "CPUE" => "platinum",
        "IRBO" => "black",
        "IPKE" => "heartgold",
        _ when nds.Title.Contains("POKEMON PL") => "platinum",
        _ when nds.Title.Contains("POKEMON B") => "black",
        _ when nds.Title.Contains("POKEMON HG") => "heartgold",
        _ => null,
    };

    public Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct) => Task.Run(() =>
    {
        using var nds = new Nds(req.RomPath);
        var game = DetectGame(nds) ?? throw new ExtractException(3, "wrong_rom", "Not a Platinum, HeartGold or Black dump.");
        // gen4 must pair with platinum or heartgold, and any other Gen value with black; e.g. gen4
        // with black gives true != false and throws.
        if ((req.Gen == "gen4") != (game != "black"))
            throw new ExtractException(3, "wrong_rom", $"That file is {game}, not the game {req.Gen} needs.");
        var sd = new Sdat(nds.Read(FindSdat(nds)));
        var todo = Enumerable.Range(0, sd.Names.Length).Where(i => Wanted(sd.Names[i]))
                             .Select(i => (idx: i, name: sd.Names[i])).ToList();
        // Any other value is a comma list matched case-sensitively against names as upper-cased
        // substrings; e.g. "fanfa,bike" keeps names containing FANFA or BIKE.
        if (req.Only is not (null or "music" or "all" or "map"))
        {
            var pats = req.Only.ToUpperInvariant().Split(',', StringSplitOptions.RemoveEmptyEntries);
            todo = todo.Where(t => pats.Any(p => t.name.Contains(p))).ToList();
        }

        // staging: every track lands in a partial dir, committed at the end
        var mdir = Path.Combine(Cache.Partial(req.OutDir), "music"); Directory.CreateDirectory(mdir);

        // Each worker writes only its own slot k, so the array needs no lock.
        var rows = new Row[todo.Count];
        int done = 0; long bytes = 0;
        progress.Report(new ExtractEvent("start", null, 0, $"{game}: {todo.Count} tracks", null, 0, null));
        Parallel.For(0, todo.Count, new ParallelOptions { MaxDegreeOfParallelism = MaxWorkers, CancellationToken = ct }, k =>
        {
            var (argIdx, name) = todo[k];
            var t0 = DateTime.UtcNow;
            var (s, n, loopAt, end) = SdatMixer.RenderSseq(sd, argIdx, 900, ct);
            SdatMixer.Finish(s, n, 0.08, 4.0);
            var (rms, peak) = SdatMixer.Stats(s, n);
            SdatMixer.WriteWav(Path.Combine(mdir, name + ".wav"), s, n);
            rows[k] = new Row(name, name + ".wav", KindOfName(name, game), n, loopAt, end,
                              Math.Round((DateTime.UtcNow - t0).TotalSeconds, 2), rms, peak);
            // Counts a 44-byte header plus four bytes per sample frame; e.g. n = 32768 adds
            // 131116.
            Interlocked.Add(ref bytes, 44L + n * 4L);
            progress.Report(new ExtractEvent("progress", name,
                Math.Round(100.0 * Interlocked.Increment(ref done) / todo.Count, 1), null, null, 0, null));
        });

        var index = JsonSerializer.Serialize(new
        {
            game, rate = SdatMixer.SR,
            bgm = Index(rows, "bgm"), me = Index(rows, "me"),
        }, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(Path.Combine(mdir, "index.json"), index);

        // Commit happens only if the token is still uncancelled at this point.
        ct.ThrowIfCancellationRequested();
        Cache.Commit(req.OutDir, req, "music", rows.Length, bytes);
        progress.Report(new ExtractEvent("done", null, 100, null, null, rows.Length, null));

        // Keys by track name, so a repeated name overwrites the earlier row; seconds is derived as
        // Samples / SR.
        object Index(Row[] rows, string kind)
        {
            var map = new Dictionary<string, object>();
            foreach (var r in rows) if (r.Kind == kind)
                map[r.Name] = new { r.File, r.Kind, rate = SdatMixer.SR, channels = 2,
                                    r.Samples, r.LoopStart, r.LoopEnd, seconds = r.Samples / (double)SdatMixer.SR,
                                    renderSec = r.Secs, r.Rms, r.Peak };
            return map;
        }
    }, ct);
}
