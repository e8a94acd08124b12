using Crosscurrent.Extract.Music;

namespace Crosscurrent.Extract.UltraSun;
/// <summary>Pokemon Ultra Sun: text, all-language text, species, icons, cries, sound effects, music and models.</summary>
public sealed class UltraSunExtractor : IExtractor {
    private static readonly UltraSunMusic MusicKind = new();
    private static readonly CryExtractor CryKind = new();
    private static readonly SeExtractor SfxKind = new();
    /// <summary>
    /// Dictionary order decides the order of a full run: text comes before models, which copies
    /// text/heights.json from the finished cache, and models runs last.
    /// </summary>
    private static readonly Dictionary<string, Func<ExtractRequest, IProgress<ExtractEvent>, CancellationToken, Task>> KindRuns =
        new() {
            ["text"] = UsumTextDump.Run,
            ["textall"] = TextAll.Run,
            ["species"] = Species.Run,
            ["icons"] = Icons.Run,
            ["cries"] = (r, p, c) => CryKind.Run(r, p, c),
            ["sfx"] = (r, p, c) => SfxKind.Run(r, p, c),
            ["music"] = (r, p, c) => MusicKind.Run(r, p, c),
            ["models"] = UsumModels.Run,
        };
    public string[] Kinds => KindRuns.Keys.ToArray();
    public async Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct) {
        // A known kind named in Only runs alone.
        if (!string.IsNullOrEmpty(req.Only) && KindRuns.TryGetValue(req.Only, out var one)) { await one(req, progress, ct); return; }
        // A model shard ("models:<dex>:<kinds>") goes to the model kind, which parses it.
        if (req.Only?.StartsWith("models:") == true) { await UsumModels.Run(req, progress, ct); return; }
        // An Only value that is not a listed kind still runs the music kind.
        if (!string.IsNullOrEmpty(req.Only)) { await MusicKind.Run(req, progress, ct); return; }
        foreach (var run in KindRuns.Values) await run(req, progress, ct);
    }
}
