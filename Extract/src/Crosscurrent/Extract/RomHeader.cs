/*
 * Header fields read from a ROM; Cache stamps its Code into markers and compares it on reuse.
 */
namespace Crosscurrent.Extract;

public sealed record RomHeader(string Platform, string Code, int Version, bool Encrypted, long Size);
