/*
 * Builds per-language Pokédex entry JSON from X/Y data. For each language it opens the GARC in
 * that language's a/0/7 slot and decodes the X and Y text files. For each species from 1 to 807 it
 * keeps the first non-empty entry, X before Y. One dex_entries.json is written per language folder
 * under the partial cache, then the kind is committed with the file count and total size.
 */
using System.Text.Json;
using Crosscurrent.Extract.UltraSun;
namespace Crosscurrent.Extract.X;
/// <summary>X/Y `dextext`: the Pokédex entries of each language, decoded
/// with GfText.</summary>
public static class DexText {
    // ja-kana, ja-kanji, en, fr, it, de, es, ko and their archive slots under a/0/7.
    private static readonly (string Col, int Slot)[] Langs = [("ja-kana", 2), ("ja-kanji", 3), ("en", 4),
        ("fr", 5), ("it", 6), ("de", 7), ("es", 8), ("ko", 9)];
    // X is the master; Y only fills the entries X leaves empty.
    private static readonly (int Nat, string Id, string Ver)[] Games =
        [(7, "x-x", "X"), (6, "x-y", "Y")];
    public static Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct) => Task.Run(() => {
        progress.Report(new ExtractEvent("start", null, 0, "dextext"));
        using var ctr = new Ctr(req.RomPath);
        var dir = Path.Combine(Cache.Partial(req.OutDir), "dextext");
        var count = 0; long bytes = 0;
        for (var li = 0; li < Langs.Length; li++) {
            ct.ThrowIfCancellationRequested();
            var (col, slot) = Langs[li];
            // Progress is the share of languages finished before this one, e.g. 3 of 8 gives 37.5.
            progress.Report(new ExtractEvent("progress", col, Math.Round(100.0 * li / Langs.Length, 1)));
            var per = new Garc(ctr, $"a/0/7/{slot}");
            // Files 7 and 6 are read, so fewer than 8 files cannot be used.
            if (per.Count < 8) throw new ExtractException(6, "unexpected_data",
                $"a/0/7/{slot} has {per.Count} files; this does not look like Pokemon X.");
            var lists = Games.Select(g => GfText.DecodeFile(per[g.Nat, 0])).ToArray();
            // Keys sort ordinally as strings, so "10" comes before "2" in the output.
            var entries = new SortedDictionary<string, object>(StringComparer.Ordinal);
            for (var i = 1; i <= 807; i++)
                for (var gi = 0; gi < Games.Length; gi++) {
                    // Species beyond a game's list are skipped for that game, and a species that
                    // is empty in both games is left out entirely.
                    if (i >= lists[gi].Count) continue;
                    var txt = lists[gi][i].Trim();
                    if (txt != "") {
                        entries[i.ToString()] = new Dictionary<string, object> {
                            ["0"] = new SortedDictionary<string, string>(StringComparer.Ordinal) {
                                ["text"] = txt, ["source"] = Games[gi].Id, ["version"] = Games[gi].Ver,
                            },
                        };
                        break;
                    }
                }
            var d = Path.Combine(dir, col); Directory.CreateDirectory(d);
            var p = Path.Combine(d, "dex_entries.json");
            var root = new Dictionary<string, object> { ["source"] = "x", ["entries"] = entries };
            File.WriteAllText(p, JsonSerializer.Serialize(root, TextAll.Opts) + "\n");
            // count is the number of files written, one per language.
            count++; bytes += new FileInfo(p).Length;
        }
        Cache.Commit(req.OutDir, req, "dextext", count, bytes);
        progress.Report(new ExtractEvent("done", null, 100, null, null, count));
    }, ct);
}
