/*
 * Runs X/Y extraction through the kinds registered in KindRuns. It runs the one kind named by
 * Only, or every registered kind in turn when Only is empty.
 */
using Crosscurrent.Extract.Badges;
using Crosscurrent.Extract.Music;

namespace Crosscurrent.Extract.X;
/// <summary>Pokemon X/Y: the music and badge kinds.</summary>
public sealed class XExtractor : IExtractor {
    private static readonly XMusic MusicKind = new();
    private static readonly Dictionary<string, Func<ExtractRequest, IProgress<ExtractEvent>, CancellationToken, Task>> KindRuns =
        new() {
            ["music"] = (r, p, c) => MusicKind.Run(r, p, c),
            ["badges"] = XBadges.Run,
        };
    public string[] Kinds => KindRuns.Keys.ToArray();
    public async Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct) {
        if (!string.IsNullOrEmpty(req.Only) && KindRuns.TryGetValue(req.Only, out var one)) { await one(req, progress, ct); return; }
        // A non-empty Only that is not a KindRuns key falls back to the music run.
        if (!string.IsNullOrEmpty(req.Only)) { await MusicKind.Run(req, progress, ct); return; }
        foreach (var run in KindRuns.Values) await run(req, progress, ct);
    }
}
