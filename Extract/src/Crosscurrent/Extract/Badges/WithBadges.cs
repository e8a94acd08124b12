namespace Crosscurrent.Extract.Badges;
/// <summary>Wraps an extractor and adds the `badges` kind: run alone when
/// asked for, or after a full run when the ROM has badge icons.</summary>
public sealed class WithBadges : IExtractor {
    private readonly IExtractor Inner;
    public WithBadges(IExtractor inner) => Inner = inner;
    public string[] Kinds => [.. Inner.Kinds, "badges"];
    public async Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct) {
        // Asking for badges alone skips the inner extractor, even on a ROM Badges does not
        // recognise, which then throws.
        if (req.Only == "badges") { await Badges.Run(req, progress, ct); return; }
        await Inner.Run(req, progress, ct);
        // Badges are added only on a full run, and only for a recognised ROM, so other games do
        // not fail.
        if (string.IsNullOrEmpty(req.Only) && Badges.Applies(req.RomPath))
            await Badges.Run(req with { Only = "badges" }, progress, ct);
    }
}
