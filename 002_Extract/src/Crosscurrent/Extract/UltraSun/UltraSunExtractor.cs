namespace Crosscurrent.Extract.UltraSun;

public sealed class UltraSunExtractor : IExtractor
{
    public string[] Kinds => throw new NotImplementedException();
    public Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct) => throw new NotImplementedException();
}
