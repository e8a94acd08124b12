namespace Crosscurrent.Extract.Music;

/// <summary>Ultra Sun music; loops live in the .bcstm headers.</summary>
public sealed class UltraSunMusic : IExtractor
{
    public string[] Kinds => ["music"];
    /// <summary>
    /// Passes no external loop reader and no ADTS fallback, so loop points come only from vgmstream
    /// and any decode failure aborts the run.
    /// </summary>
    public Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct)
        => WavIndex.Run(req, progress, ct, "ultrasun", ".bcstm", n => n.StartsWith("data/sound/"), 200, null, false);
}
