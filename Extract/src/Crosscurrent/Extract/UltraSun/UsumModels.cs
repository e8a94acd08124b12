/*
 * Exports models from the ROM into the partial cache after confirming the product code, writing
 * dress.json before the export. The host's Only string can narrow the export to one dex argument
 * and a set of name prefixes. The minimum model count is enforced only for a full export.
 * Afterwards the bundled mapping and any heights table from the text output are copied in, and
 * every file in the folder is counted for the cache commit.
 */
namespace Crosscurrent.Extract.UltraSun;

/// <summary>Wrap the Ultra Sun model writer into the host's protocol.</summary>
public static class UsumModels
{
    /// <summary>
    /// Compared with the ROM header's product code before anything is exported.
    /// </summary>
    public const string Product = "CTR-P-A2AA";

    public static Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct)
        => Task.Run(() =>
        {
            progress.Report(new ExtractEvent("start", Kind: "models"));
            string tmp = Path.Combine(Cache.Partial(req.OutDir), "models");
            Directory.CreateDirectory(tmp);

            // The host may request narrower shards ("models:<dex>:<kind>,<kind>");
            // everything else is the full export.
            string? prefix = req.Only?.StartsWith("models:") == true ? req.Only[7..] : null;
            string? dexArg = null;
            if (prefix != null)
            {
                // "models:25:a,b" gives a dex argument of 25 and prefixes a and b, "models:a" sets
                // no dex argument, and a colon at index 0 leaves the prefix text unchanged.
                int colon = prefix.IndexOf(':');
                if (colon > 0) { dexArg = prefix[..colon]; prefix = prefix[(colon + 1)..]; }
            }
            var prefixes = prefix?.Split(',', StringSplitOptions.RemoveEmptyEntries);
            // A null include means a full export; otherwise a name is kept when it starts with any
            // prefix.
            Func<string, bool>? include = prefixes == null ? null : nm => prefixes.Any(nm.StartsWith);

            // last and peak are shared with the trace callback below across calls.
            int last = -1; long peak = 0;
            int made;
            using (var rom = new Ctr(req.RomPath))
            {
                if (rom.Product != Product)
                    throw new ExtractException(3, "wrong_rom", $"{rom.Product} is not Pokemon Ultra Sun.");
                Dress.Write(rom, Path.Combine(tmp, "dress.json"));
                // Progress is capped at 99 so that only the final done event reports 100.
                made = Program.Export(rom, tmp, dexArg, 1, 807, int.MaxValue,
                    (item, pct) => progress.Report(new ExtractEvent("progress", item, Math.Min(pct, 99))),
                    ct,
                    m =>
                    {
                        // Logs every 25th message, or sooner when the peak working set has grown
                        // more than 300 MB past the last logged peak.
                        if (++last % 25 == 0 || System.Diagnostics.Process.GetCurrentProcess().PeakWorkingSet64 >> 20 > peak + 300)
                        { peak = System.Diagnostics.Process.GetCurrentProcess().PeakWorkingSet64 >> 20;
                          Console.Error.WriteLine($"[models] {last} peakRSS={peak}MB {m}"); }
                    }, m =>
                    {
                        Console.Error.WriteLine("[models] " + m);
                        progress.Report(new ExtractEvent("log", null, 0, m));
                    }, include);
            }
            // Narrowed exports skip this check because they can legitimately produce few models.
            if (prefixes == null && made < 1000)
                throw new ExtractException(6, "unexpected_data", $"Only {made} models exported; this does not look like Ultra Sun.");

            // Ship the bundled mapping and, when the text step already wrote it, the heights table.
            using (var idJson = typeof(UsumModels).Assembly.GetManifestResourceStream("models/mapping.json")!)
            using (var f = File.Create(Path.Combine(tmp, "mapping.json")))
                idJson.CopyTo(f);
            // Reads the heights table from the text output already under OutDir, and does nothing
            // if that output is absent.
            string heights = Path.Combine(req.OutDir, "text", "heights.json");
            if (File.Exists(heights))
                File.Copy(heights, Path.Combine(tmp, "heights.json"), true);

            // The count runs after the copies, so mapping.json, heights.json and dress.json are
            // included in the committed totals.
            int files = 0; long bytes = 0;
            foreach (string f in Directory.EnumerateFiles(tmp, "*", SearchOption.AllDirectories))
                { files++; bytes += new FileInfo(f).Length; }
            progress.Report(new ExtractEvent("progress", "finish", 99.5));
            Console.Error.WriteLine($"[models] {made} models, {files} files, {bytes >> 20} MB, peakRSS={System.Diagnostics.Process.GetCurrentProcess().PeakWorkingSet64 >> 20}MB");
            Cache.Commit(req.OutDir, req, "models", files, bytes);
            progress.Report(new ExtractEvent("done", null, 100, Items: files));
        }, ct);
}
