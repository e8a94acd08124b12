/*
 * Walks species 1 to 807 and each form the code's cry table lists for them, splits the first word
 * after each row's leading word into a wave-archive index and a sequence index, writes one WAV per
 * decodable wave, and records every entry in a manifest. Decoded waves and sequence labels are
 * cached by index, so entries that share them read them once. A second pass hashes each wave
 * archive's first member and matches those hashes against waves reached through the sound
 * archive's PV sequences. Counts from both passes go into the manifest notes before Cache.Commit.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Crosscurrent.Extract.UltraSun;

/// <summary>Cries: every species and form listed in the code's cry table,
/// decoded from the cry archive to WAV, with a JSON manifest of the mapping
/// and its consistency checks.</summary>
public sealed class CryExtractor : IExtractor
{
    private const int SeqBase = 0x1110;
    private const int Cwars = 965;

    public string[] Kinds => ["cries"];

    public Task Run(ExtractRequest req, IProgress<ExtractEvent>? progress, CancellationToken ct) => Task.Run(() =>
    {
        using var rom = new Ctr(req.RomPath);
        if (!rom.Names.Contains("a/0/7/3")) throw new ExtractException(3, "wrong_rom", "This dump has no cry archive.");
        var g = new Garc(rom, "a/0/7/3");
        if (g.Count < 5333) throw new ExtractException(6, "unexpected_data", "This dump does not look like Ultra Sun (cry archive too small).");
        var code = new CodeBin.CryTable(ExeFsCode.Read(req.RomPath));

        progress?.Report(new(Event: "start", Kind: "cries"));
        string sub = Path.Combine(Cache.Partial(req.OutDir), "cries");
        Directory.CreateDirectory(sub);

        var entries = new List<(string, object)>();
        var bad = new List<string>();
        int labeled = 0, labelBad = 0, ambiguous = 0;
        long bytes = 0;
        var labels = new Dictionary<int, string?>();

        var wavs = new Dictionary<int, Cwav.Wav?>();
        // The upper bound 0x328 is exclusive, so species run 1..807, which matches the 807 used
        // for the percentage.
        for (int species = 1; species < 0x328; species++)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new(Event: "progress", Item: $"{species:000}", Pct: Math.Round(100.0 * species / 807, 1)));
            // Forms are tried from 0 upward until the table has no row for that species and form.
            for (int form = 0; code.Find(species, form) is { } row; form++)
            {
                var sq = code.Row(row)[1..];
                // The high half minus SeqBase is the wave-archive index; e.g. word 0x11150042
                // gives cwar 5 and seq 0x42.
                int cwar = (int)(sq[0] >>> 16) - SeqBase;
                int seq = (int)(sq[0] & 0xffff);
                // Out-of-range rows are listed in the notes and get no manifest entry.
                if (cwar is < 0 or >= Cwars) { bad.Add($"({species}, {form}, {cwar})"); continue; }
                // Caches null too, so a wave that fails to decode is not retried; only the
                // archive's first CWAV member is used.
                if (!wavs.TryGetValue(cwar, out var wav)) wavs[cwar] = wav = Cwav.Decode(Bcsar.Cwav(g[SeqBase + cwar, 0], 0));
                string file = $"cries/{species:000}_{form}.wav";
                // The manifest entry still names the file even when no WAV was written.
                if (wav is not null) { string dst = Path.Combine(sub, $"{species:000}_{form}.wav"); Cwav.WriteWav(dst, wav); bytes += new FileInfo(dst).Length; }
                // The first label of the sequence file, or null when it has none, is cached per
                // sequence index.
                string? label = labels.TryGetValue(seq, out var l) ? l : labels[seq] = Bcsar.Labels(g[seq, 0]) is { Count: > 0 } ls ? ls[0].Name : null;
                var m = Regex.Match(label ?? "", @"^PV(\d{3})(_.+)?$");
                // Only labels shaped PV plus three digits are checked; the digits must equal the
                // species.
                if (m.Success) { labeled++; if (int.Parse(m.Groups[1].Value) != species) { labelBad++; bad.Add($"({species}, {form}, 'label', '{label}')"); } }
                // Counts rows whose words point at more than one wave archive; only the first word
                // is used.
                if (sq.Select(x => x >> 16).Distinct().Count() > 1) ambiguous++;
                entries.Add(($"{species}_{form}", new SortedDictionary<string, object?>
                {
                    ["species"] = species, ["form"] = form, ["row"] = row,
                    ["cwar"] = cwar, ["seq"] = seq, ["label"] = label, ["file"] = file,
                }));
            }
        }

        // Cross-check: PV sequences of the sound archive, matched against the
        // cry archive's waves by content hash.
        var rt = new Bcsar(rom.Read("data/sound/niji_sound.bcsar"));
        var groups = new Dictionary<string, List<int>>();
        for (int i = 0; i < Cwars; i++)
        {
            // Archives that throw while being read are left out of the hash groups.
            try
            {
                string key = Convert.ToHexString(SHA1.HashData(Bcsar.Cwav(g[SeqBase + i, 0], 0)));
                // Groups collect every wave-archive index whose first member has identical
                // content.
                if (!groups.TryGetValue(key, out var x)) groups[key] = x = [];
                x.Add(i);
            }
            catch { }
        }
        var founds = new List<object>();
        foreach (var (name, _, bnk, _) in rt.Sequences())
            if (name.StartsWith("PV") && bnk is { } b)
            {
                var wav = rt.Wave(b);
                if (wav is null) continue;
                // Each identical wave archive becomes its own anchor; ok needs a table entry with
                // that cwar whose label equals this sequence name.
                foreach (var hit in groups.GetValueOrDefault(Convert.ToHexString(SHA1.HashData(wav))) ?? [])
                    founds.Add(new SortedDictionary<string, object>
                    {
                        ["name"] = name, ["bank"] = b, ["cwar"] = hit,
                        ["ok"] = entries.Any(r => ((SortedDictionary<string, object?>)r.Item2)["cwar"]?.Equals(hit) == true && ((SortedDictionary<string, object?>)r.Item2)["label"]?.Equals(name) == true),
                    });
            }
        int okKc = founds.Count(f => ((SortedDictionary<string, object>)f)["ok"] is true);

        object manifest = new
        {
            table = entries.ToDictionary(e => e.Item1, e => e.Item2),
            notes = new[]
            {
                "rule: fn 0x3be190 table [0x3be314] rows*0x14, row=species (form0) or base+form-1, word1 = seq | (cwar+0x1110)<<16; forms of a species with identical table rows share one cry (e.g. Deoxys). UNVERIFIED BY EAR.",
                $"checks {{'label': {labeled}, 'label_bad': {labelBad}, 'variant_cwar_differs': {ambiguous}}}; bad [{string.Join(", ", bad.Take(20))}]; csar hash anchors {founds.Count} ok {okKc}",
            },
            anchors = founds,
        };
        File.WriteAllText(Path.Combine(sub, "cries.json"), JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        // The count includes cries.json as well as the WAV files.
        int count = Directory.GetFiles(sub).Length;
        Cache.Commit(req.OutDir, req, "cries", count, bytes);
        progress?.Report(new(Event: "done", Pct: 100, Items: count));
    }, ct);
}
