/*
 * Opens the ROM's sound archive, keeps the sequences whose names start with SE_ and that have a
 * bank, and decodes each bank's wave into a WAV file. Sequences whose wave is missing or fails to
 * decode are skipped. An ordinal-sorted index.json records each written file's bank, program,
 * sound and any loop pair, and the output is then committed to the cache.
 */
using System.Text.Json;

namespace Crosscurrent.Extract.UltraSun;

/// <summary>The move and battle sound effects from the game's sound banks.</summary>
public sealed class SeExtractor : IExtractor
{
    public string[] Kinds => new[] { "sfx" };

    public Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct)
        => Task.Run(() =>
        {
            using var pc = new Ctr(req.RomPath);
            if (!pc.Names.Contains("data/sound/niji_sound.bcsar"))
                throw new ExtractException(3, "wrong_rom", "This dump has no sound archive.");
            var ar = new Bcsar(pc.Read("data/sound/niji_sound.bcsar"));
            // Each tuple is name, sound, bank and program, and filtering out null banks lets
            // bank.Value below read without a check.
            var seqs = ar.Sequences().Where(s => s.Item1.StartsWith("SE_") && s.Item3 is not null).ToList();
            // Both the archive check and the count check run before any start event is reported.
            if (seqs.Count < 500)
                throw new ExtractException(6, "unexpected_data", $"This dump does not look like Ultra Sun ({seqs.Count} sound effects found).");
            progress.Report(new ExtractEvent("start", Kind: "sfx"));

            string tmp = Path.Combine(Cache.Partial(req.OutDir), "sfx");
            string seDir = Path.Combine(tmp, "se");
            Directory.CreateDirectory(seDir);
            var index = new SortedDictionary<string, object?>(StringComparer.Ordinal);
            var seen = new Dictionary<string, int>();
            long bytes = 0;
            for (int i = 0; i < seqs.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var (name, sound, bank, prog) = seqs[i];
                // Repeated names get a suffix, so the third SE_X becomes SE_X__3; the counter
                // advances even when the wave is later skipped, which can leave gaps.
                seen[name] = seen.GetValueOrDefault(name) + 1;
                string key = seen[name] == 1 ? name : $"{name}__{seen[name]}";
                progress.Report(new ExtractEvent("progress", key, Math.Round(100.0 * i / seqs.Count, 1)));
                var wave = ar.Wave(bank.Value);
                var wav = wave is null ? null : Cwav.Decode(wave);
                if (wav is null) continue;
                string path = Path.Combine(seDir, key + ".wav");
                Cwav.WriteWav(path, wav);
                bytes += new FileInfo(path).Length;
                var rec = new SortedDictionary<string, object?>(StringComparer.Ordinal)
                {
                    ["file"] = "se/" + key + ".wav", ["bank"] = bank.Value, ["program"] = prog, ["sound"] = sound,
                };
                if (wav.Loop is { } lp) rec["loop"] = new[] { lp.Item1, lp.Item2 };
                index[key] = rec;
            }
            File.WriteAllText(Path.Combine(tmp, "index.json"),
                JsonSerializer.Serialize(new SortedDictionary<string, object?> { ["se"] = index },
                new JsonSerializerOptions { WriteIndented = true }));
            // The extra item counts index.json.
            Cache.Commit(req.OutDir, req, "sfx", index.Count + 1, bytes);
            progress.Report(new ExtractEvent("done", null, 100, Items: index.Count + 1));
        }, ct);
}
