namespace Crosscurrent.Launcher;

/// A selectable launch option.
public sealed record Flag(
    string Id, string Group, string Label, string Hint,
    (string Key, string Value)[]? Env = null,
    string[]? GsArgs = null,
    // Put before the emulator, e.g. "mangohud" or "gamescope -- mangohud".
    string? Wrapper = null);
