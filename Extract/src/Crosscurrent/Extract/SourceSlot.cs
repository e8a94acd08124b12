/*
 * An identified game: Extractors.Run rejects it unless Gen matches, and Cache stamps its Id.
 */
namespace Crosscurrent.Extract;

public sealed record SourceSlot(string Id, string Gen, string Name, string Platform, string Code, int? Version, string Sha1, string Detail, string[] Patterns, bool Optional = false);
