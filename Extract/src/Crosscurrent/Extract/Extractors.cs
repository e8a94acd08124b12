using System.Text.Json;
using Crosscurrent.Extract.Music;
using Crosscurrent.Extract.UltraSun;
using Crosscurrent.Extract.X;

namespace Crosscurrent.Extract;

/// <summary>Forwards each progress event to a callback, so one kind's progress can be
/// mapped into its slice of the overall 0..100 run.</summary>
internal sealed class Relay(Action<ExtractEvent> report) : IProgress<ExtractEvent>
{
    /// <summary>
    /// Calls back synchronously on the reporting thread, unlike Progress&lt;T&gt;, which may post
    /// to a captured context.
    /// </summary>
    public void Report(ExtractEvent value) => report(value);
}

/// <summary>The engines the UI drives. A generation without an entry here
/// reports not_implemented.</summary>
public static class Extractors
{
    /// <summary>
    /// gen3 to gen5 are wrapped so badge output runs alongside the audio extractor.
    /// </summary>
    static readonly Dictionary<string, IExtractor> All = new()
    {
        ["gen3"] = new Badges.WithBadges(new M4aExtractor()),
        ["gen4"] = new Badges.WithBadges(new SdatExtractor()),
        ["gen5"] = new Badges.WithBadges(new SdatExtractor()),
        ["gen6"] = new XExtractor(),
        ["gen7"] = new UltraSunExtractor(),
    };

    /// <summary>
    /// Every accepted generation; gen1 and gen2 pass validation but have no engine and end as
    /// not_implemented.
    /// </summary>
    public static readonly string[] Gens =
        ["gen1", "gen2", "gen3", "gen4", "gen5", "gen6", "gen7"];

    public static bool Has(string gen) => All.ContainsKey(gen);

    public static string[] KindsOf(string gen)
        => All.TryGetValue(gen, out var ex) ? ex.Kinds : [];

    public static async Task<int> Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct)
    {
        try
        {
            // Null or unknown generation is bad input (code 2), checked before the ROM is opened.
            if (req.Gen is null || !Gens.Contains(req.Gen))
                throw new ExtractException(2, "bad_gen", "Unknown generation '" + req.Gen + "'.");
            SourceResult identified = RomId.Identify(req.RomPath);
            // Unidentified dumps map to code 4 when the problem mentions encryption, otherwise
            // code 3.
            if (identified.Slot is null)
                throw new ExtractException(identified.Problem?.Contains("encrypted") == true ? 4 : 3,
                    "wrong_rom", identified.Problem ?? "Not a supported dump.");
            if (identified.Slot.Gen != req.Gen)
                throw new ExtractException(3, "wrong_rom",
                    $"That file is {identified.Slot.Name}, not the game {req.Gen} needs.");
            if (!All.TryGetValue(req.Gen, out var extractor))
                throw new ExtractException(7, "not_implemented", "Not available for this generation yet.");
            Directory.CreateDirectory(req.OutDir);
            // An empty Only counts as no limit and runs every kind.
            string[]? todo = req.Only is { Length: > 0 } want
                ? (extractor.Kinds.Contains(want) ? [want] : null)   // unknown kinds go to the extractor unchanged
                : extractor.Kinds;
            // A request kind the extractor doesn't list bypasses caching and progress slicing
            // entirely.
            if (todo is null) { await extractor.Run(req, progress, ct); return 0; }
            // Per-kind skip: a kind whose marker still matches this ROM + extractor
            // version is left alone. Force bypasses the check.
            string[] pending = req.Force ? todo : [.. todo.Where(k => !Cache.UpToDate(req.OutDir, req.RomPath, k))];
            // Every kind already current: one skip event at 100 and nothing written.
            if (pending is [])
            {
                progress.Report(new ExtractEvent("skip", null, 100, "up-to-date", null, 0, null));
                return 0;
            }
            // One run per needed kind, each relayed into its own slice of the overall bar.
            for (int i = 0; i < pending.Length; i++)
            {
                var kind = pending[i];
                // With 4 pending kinds, the third gets baseline 50 and share 25, covering 50..75.
                double baseline = 100.0 * i / pending.Length, share = 100.0 / pending.Length;
                progress.Report(new ExtractEvent("kind", kind, baseline, (i + 1) + "/" + pending.Length, null, 0, kind));
                // Clamping keeps a stray child percentage from spilling into a neighbouring kind's
                // slice.
                var relay = new Relay(e => progress.Report(e with { Kind = kind, Pct = baseline + share * Math.Clamp(e.Pct, 0, 100) / 100 }));
                // Each pass is restricted to one kind so its commit stamps only that kind's
                // marker.
                await extractor.Run(req with { Only = kind }, relay, ct);
            }
            // Zero means success, matching the 0 ok category.
            return 0;
        }
        catch (OperationCanceledException) { return 130; }
        catch (ExtractException ex)
        {
            // The event's percentage is 0 and it carries the category string for display.
            progress.Report(new ExtractEvent("error", null, 0, ex.Message, ex.ErrorCode, 0, null));
            return ex.Code;
        }
        // An output directory that cannot be created/written/filled: reported as an
        // output failure with the real IO message.
        catch (IOException ex) { progress.Report(new ExtractEvent("error", null, 0, ex.Message, "output_failed", 0, null)); return 5; }
        catch (Exception ex) { progress.Report(new ExtractEvent("error", null, 0, "Unexpected error: " + ex.Message, "bug", 0, null)); return 6; }
    }
}
