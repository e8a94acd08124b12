/*
 * Reads a GBA ROM, checks its four-byte game code, and selects music songs plus fanfare songs,
 * optionally narrowed to a comma-separated id list. Songs render in parallel through one shared
 * wave cache into the partial cache directory. Each kept render is passed through
 * SdatMixer.Finish, written as a WAV, and stored in a row slot matching its position in the list.
 * After all renders, the rows are grouped into bgm and me maps in index.json, and the cache is
 * then committed.
 */
using System.Text.Json;

namespace Crosscurrent.Extract.Music;

/// <summary>Renders Emerald/FireRed M4A songs to WAV files and writes an index.json beside them.</summary>
public sealed class M4aExtractor : IExtractor {
    private const int SampleRate = 32768;
    public string[] Kinds => new[] { "music" };
    public Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct) => Task.Run(() => {
        var d = File.ReadAllBytes(req.RomPath);
        // A file of 0xB0 bytes or fewer gives an empty code, which falls through to the wrong_rom
        // error.
        var version = d.Length > 0xB0 ? System.Text.Encoding.ASCII.GetString(d, 0xAC, 4) : "";
        var cfg = version switch { "BPEE" => "emerald", "BPRE" => "firered", _ => throw new ExtractException(3, "wrong_rom", "Not an Emerald or FireRed (USA) dump.") };
        var songs = M4a.SongList(d);
        // fanfare table keyed by song index
        var ff = M4a.FanfareTable(d, songs).ToDictionary(f => f.song - 1, f => f);
        // music songs plus fanfares
        var todo = songs.Where(e => M4a.IsMusic(d, e) || ff.ContainsKey(e.Index)).ToList();
        // "music", "all" and "map" mean no filter. Any other value is read as ids: "3,x,12"
        // becomes {3, -1, 12}, so songs 3 and 12 are kept.
        if (req.Only is { } only && only is not ("music" or "all" or "map")) {
            var ids = only.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => int.TryParse(x, out var i) ? i : -1).ToHashSet();
            todo = todo.Where(e => ids.Contains(e.Index)).ToList();
        }
        var partial = Cache.Partial(req.OutDir); var mdir = Path.Combine(partial, "music"); Directory.CreateDirectory(mdir);
        // Rows are indexed by k, so parallel workers write to distinct slots without locking, and
        // null slots mark skipped songs.
        var rows = new Row?[todo.Count]; int done = 0; long bytes = 0;
        var wc = new M4a.WaveCache();   // shared wave cache for all songs
        progress.Report(new("start", null, 0, $"{cfg}: {todo.Count} songs"));
        Parallel.For(0, todo.Count, new() { MaxDegreeOfParallelism = SdatExtractor.MaxWorkers, CancellationToken = ct }, k => {
            var e = todo[k];
            var t0 = DateTime.UtcNow; var name = $"mus_{e.Index:D4}";
            var rendered = M4a.RenderSong(d, e.Hdr, wc, 600, ct);
            // Renders shorter than a quarter second (8192 samples) get no WAV and no row, but they
            // still count towards progress.
            if (rendered is { } r && r.Len >= SampleRate / 4) {
                SdatMixer.Finish(r.L, r.Len, 0.08, 4.0); var (rms, peak) = SdatMixer.Stats(r.L, r.Len);
                SdatMixer.WriteWav(Path.Combine(mdir, name + ".wav"), r.L, r.Len);
                var isFanfare = ff.TryGetValue(e.Index, out var slot);
                // Fanfares are always "me" and get -1 loop points. Other songs are "bgm" only when
                // the render reports a loop start of 0 or more.
                rows[k] = new(name, e.Index, (!isFanfare && r.LoopS >= 0) ? "bgm" : "me", r.Len,
                    isFanfare ? -1 : r.LoopS, isFanfare ? -1 : r.LoopE,
                    Math.Round((DateTime.UtcNow - t0).TotalSeconds, 2), rms, peak,
                    isFanfare ? slot.Item1 : -1, isFanfare ? slot.song : 0);
                // Adds a 44-byte header plus 4 bytes per sample to the byte total passed to
                // Cache.Commit.
                Interlocked.Add(ref bytes, 44 + r.Len * 4L);
            }
            // For example, the 50th finished song out of 200 reports 25.0.
            progress.Report(new("progress", name, Math.Round(100.0 * Interlocked.Increment(ref done) / todo.Count, 1)));
        });
        var rs = rows.Where(r => r is not null).Select(r => r!).ToList();
        object Rows(string kind) {
            var map = new Dictionary<string, object>();
            foreach (var r in rs.Where(r => r.Kind == kind)) {
                var row = new Dictionary<string, object> {
                    ["file"] = r.Name + ".wav", ["kind"] = r.Kind, ["sampleRate"] = SampleRate, ["channels"] = 2,
                    ["samples"] = r.Samples, ["loopStart"] = r.LoopStart, ["loopEnd"] = r.LoopEnd, ["secs"] = r.Samples / (double)SampleRate,
                    ["renderSecs"] = r.Secs, ["rms"] = r.Rms, ["peak"] = r.Peak, ["song"] = r.Song,
                };
                // Only fanfare rows carry the player, fanfareSlot and fanfareId keys.
                if (r.Slot >= 0) { row["player"] = 2; row["fanfareSlot"] = r.Slot; row["fanfareId"] = r.FanfareId; }
                map[r.Name] = row;
            }
            return map;
        }
        var index = new { version = cfg, sampleRate = SampleRate, bgm = Rows("bgm"), me = Rows("me") };
        File.WriteAllText(Path.Combine(mdir, "index.json"), JsonSerializer.Serialize(index, new JsonSerializerOptions { WriteIndented = true }));
        // On cancellation, index.json is already written but Cache.Commit is never reached.
        ct.ThrowIfCancellationRequested();
        Cache.Commit(req.OutDir, req, "music", rs.Count, bytes);
        progress.Report(new("done", null, 100, null, null, rs.Count));
    }, ct);
    /// <summary>
    /// The defaults (Slot -1, FanfareId 0) mark a song that is not a fanfare.
    /// </summary>
    private sealed record Row(string Name, int Song, string Kind, int Samples, int LoopStart, int LoopEnd,
        double Secs, double Rms, double Peak, int Slot = -1, int FanfareId = 0);
}
