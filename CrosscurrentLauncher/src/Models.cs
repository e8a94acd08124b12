using System.Collections.Generic;
namespace Crosscurrent.Launcher;

/// <summary>Minimal account shape: id, display name and avatar address.</summary>
public sealed record AccountInfo(string Id, string Name, string AvatarUrl);

/// <summary>Minimal character row.
/// <paramref name="Starter"/> is the starter id, which may be absent.</summary>
public sealed record CharacterInfo(string Id, string Name, string? Sex, int? Starter,
                                   string Region, long Created);

/// <summary>One region: its code and the starters allowed in it.</summary>
public sealed record RegionOption(string Id, List<int> Starters);

/// <summary>What a new character may be created with: the slot count and each region's starters.</summary>
public sealed record CreationOptions(int Slots, List<RegionOption> Regions);

/// <summary>The hosted-login handshake: the id, the poll secret, the browser URL,
/// and how long that secret lives.</summary>
public sealed record LoginStart(string Id, string Secret, string LoginUrl, int ExpiresIn);
