using System.Text.Json.Serialization;
using Crosscurrent.Extract.Badges;
using Crosscurrent.Extract.Music;
using Crosscurrent.Extract.UltraSun;
using Crosscurrent.Extract.X;

namespace Crosscurrent.Extract;

/// <summary>One extraction run.</summary>
public sealed record ExtractRequest(string Gen, string RomPath, string OutDir, string? Only, bool Force);

/// <summary>Failure with the category the UI should show:
/// 0 ok, 2 bad-input, 3 wrong-ROM, 4 version, 5 output, 6 internal, 7 not-implemented.</summary>
public sealed class ExtractException(int code, string errorCode, string message) : Exception(message)
{
    /// <summary>
    /// Process exit status for this failure; the catch in Extractors.Run returns it as is.
    /// </summary>
    public int Code { get; } = code;
    /// <summary>
    /// Machine-readable category sent in the error event, such as "bad_gen" or "wrong_rom".
    /// </summary>
    public string ErrorCode { get; } = errorCode;
}

/// <summary>One progress report: an event name ("kind", "file", "skip", "error", ...), the item it is about,
/// the overall percentage, a message, an error category, a file count and the kind it belongs to.</summary>
public sealed record ExtractEvent(string Event, string? Item = null, double Pct = 0, string? Message = null, string? Code = null, int Items = 0, string? Kind = null);

/// <summary>An engine for one generation: the kinds it can write, and a run of one kind (Only) or all.</summary>
public interface IExtractor
{
    string[] Kinds { get; }
    Task Run(ExtractRequest req, IProgress<ExtractEvent> progress, CancellationToken ct);
}
