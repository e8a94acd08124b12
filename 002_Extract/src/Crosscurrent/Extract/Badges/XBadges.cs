namespace Crosscurrent.Extract.Badges;

public static class XBadges
{
    public static Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct) => throw new NotImplementedException();
}
