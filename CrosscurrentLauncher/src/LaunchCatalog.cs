/*
 * Holds the fixed data that the launch builder reads: on/off flags, value-taking gamescope options
 * and the fixed choice lists for gamescope's mode, filter and scaler. For each enabled flag,
 * LaunchPlan.Build copies its environment pairs into the launch environment; values for
 * VKD3D_CONFIG are split on commas and merged without duplicates instead of overwritten.
 * GamescopeArgs emits each enabled flag's gamescope arguments. For each GsValues entry, it emits
 * the argument then the value, but only when the Opts value parses as a number in invariant
 * culture: "1920" for gs.outW gives "-W 1920", while blank or "abc" adds nothing. Flag ids must
 * match the strings stored in Config.Flags.
 */
namespace Crosscurrent.Launcher;


/// <summary>
/// Every switch the launcher offers. Adding a feature is adding a row here;
/// the settings window builds itself from this list.
/// </summary>
public static class LaunchCatalog
{
    /// <summary>
    /// Group names, passed as the second constructor argument of each flag.
    /// </summary>
    public const string ProtonGroup = "Proton";
    public const string DisplayGroup = "Display & upscaling";
    public const string GamescopeGroup = "Gamescope";
    public const string ToolsGroup = "Performance & tools";

    /// <summary>
    /// Order matters. Gamescope arguments are emitted in array order, and a later flag setting the
    /// same environment key overwrites an earlier one. The free-form extra environment is applied
    /// after all flags, so it can override any of these. LaunchPlan looks up several ids by their
    /// literal text ("hdr", "wayland", "log", "gamescope", "gs.hdr", "gs.mangoapp", "mangohud",
    /// "gamemode"), so renaming one here silently changes launch behaviour. Flags with no
    /// environment pairs are skipped by the environment loop.
    /// </summary>
    public static readonly Flag[] Flags =
    [
        new("wayland", ProtonGroup, "Native Wayland", "Skips XWayland. Needed for HDR without gamescope.",
            [("PROTON_ENABLE_WAYLAND", "1")]),
        new("hdr", ProtonGroup, "HDR", "Needs an HDR display. Uses Wayland or gamescope's HDR.",
            [("PROTON_ENABLE_HDR", "1"), ("ENABLE_HDR_WSI", "1"), ("DXVK_HDR", "1")]),
        new("ntsync", ProtonGroup, "NTSync", "Kernel synchronisation, fastest option on kernel 6.14+.",
            [("PROTON_USE_NTSYNC", "1")]),
        new("lar", ProtonGroup, "Large address aware", "Lets the game use more than 2 GB of address space.",
            [("PROTON_FORCE_LARGE_ADDRESS_AWARE", "1")]),
        new("dxr", ProtonGroup, "Ray tracing (DXR)", "Hardware ray tracing through vkd3d-proton. Radeon RDNA 2+ / GeForce RTX.",
            [("VKD3D_CONFIG", "dxr,dxr11"), ("VKD3D_FEATURE_LEVEL", "12_2")]),
        new("log", ProtonGroup, "Write Proton log", "Saves proton.log next to launcher.json. For bug reports.",
            [("PROTON_LOG", "1")]),

        new("fsr4", DisplayGroup, "FSR 4 upgrade (RDNA 4)", "Swaps the game's FSR for AMD's FSR 4 on Radeon RX 9000.",
            [("PROTON_FSR4_UPGRADE", "1")]),
        new("fsr4rdna3", DisplayGroup, "FSR 4 upgrade (RDNA 3)", "FSR 4 on Radeon RX 7000 (experimental path).",
            [("PROTON_FSR4_RDNA3_UPGRADE", "1")]),
        new("dlss", DisplayGroup, "DLSS upgrade", "Uses the newest DLSS. GeForce RTX only.",
            [("PROTON_DLSS_UPGRADE", "1"), ("PROTON_ENABLE_NVAPI", "1")]),
        new("xess", DisplayGroup, "XeSS upgrade", "Uses the newest XeSS.",
            [("PROTON_XESS_UPGRADE", "1")]),

        new("shadercache", ToolsGroup, "Large shader cache", "10 GB shader cache: fewer stutters after the first runs.",
            [("MESA_SHADER_CACHE_MAX_SIZE", "10G"), ("DXVK_STATE_CACHE", "1")]),
        new("hud", ToolsGroup, "DXVK frame counter", "Small FPS and frame-time overlay.",
            [("DXVK_HUD", "fps,frametimes")]),
        new("mangohud", ToolsGroup, "MangoHud", "Full performance overlay.", null, null, "mangohud"),
        new("gamemode", ToolsGroup, "GameMode", "Asks the system for maximum CPU performance while playing.",
            null, null, "gamemoderun"),

        // Only meaningful together with the Wine/Proton flags. Windows launches
        // natively and gets none of these.
        new("gamescope", GamescopeGroup, "Use gamescope", "Runs the game inside gamescope. Everything below needs this.",
            null, null, "gamescope"),
        new("gs.hdr", GamescopeGroup, "HDR output", "--hdr-enabled. Pair with the HDR flag above.", null, ["--hdr-enabled"]),
        new("gs.itm", GamescopeGroup, "SDR to HDR tone mapping", "--hdr-itm-enabled. Makes SDR content use your HDR display's range.", null, ["--hdr-itm-enabled"]),
        new("gs.vrr", GamescopeGroup, "Adaptive sync (VRR)", "--adaptive-sync. FreeSync / G-Sync.", null, ["--adaptive-sync"]),
        new("gs.wayland", GamescopeGroup, "Wayland backend", "--backend wayland. Run nested on a Wayland desktop.", null, ["--backend", "wayland"]),
        new("gs.tearing", GamescopeGroup, "Allow tearing", "--immediate-flips. Lowest latency, may tear.", null, ["--immediate-flips"]),
        new("gs.rt", GamescopeGroup, "Realtime scheduling", "--rt. Higher priority for gamescope.", null, ["--rt"]),
        new("gs.grab", GamescopeGroup, "Grab keyboard", "-g. Keeps shortcuts from leaving the game.", null, ["-g"]),
        new("gs.forcegrab", GamescopeGroup, "Force cursor grab", "--force-grab-cursor. Fixes mouse-look when the cursor drifts.", null, ["--force-grab-cursor"]),
        new("gs.mangoapp", GamescopeGroup, "Gamescope overlay (mangoapp)", "--mangoapp. Use this instead of MangoHud when gamescope is on.", null, ["--mangoapp"]),
        new("gs.nocolor", GamescopeGroup, "Disable colour management", "--disable-color-management. Try if colours look wrong.", null, ["--disable-color-management"]),
    ];

    // Value-taking gamescope options: (key in Config.Opts, label, gamescope arg, placeholder).
    public static readonly (string Key, string Label, string Arg, string Placeholder)[] GsValues =
    [
        ("gs.outW", "Output width", "-W", "Blank = your display"),
        ("gs.outH", "Output height", "-H", ""),
        ("gs.renderW", "Game width", "-w", "Blank = same as output"),
        ("gs.renderH", "Game height", "-h", ""),
        ("gs.refresh", "Refresh rate", "-r", "Hz, blank = display"),
        ("gs.fps", "Frame limit", "--framerate-limit", "Divides the refresh rate"),
        ("gs.unfocused", "Unfocused rate", "-o", "Hz while in the background"),
        ("gs.sharpness", "Sharpness", "--sharpness", "0 sharpest, 20 softest"),
        ("gs.sdrnits", "SDR brightness", "--hdr-sdr-content-nits", "nits, default 400"),
        ("gs.itmnits", "Tone-map target", "--hdr-itm-target-nits", "nits, default 1000"),
    ];

    /// <summary>
    /// GamescopeArgs turns "fullscreen" into -f and "borderless" into -b. Any other value,
    /// including "windowed" or a missing gs.mode, adds no argument.
    /// </summary>
    public static readonly string[] Modes = ["windowed", "borderless", "fullscreen"];
    /// <summary>
    /// A gs.filter of "default" adds nothing; any other value is passed as "-F value" without being
    /// checked against this list.
    /// </summary>
    public static readonly string[] Filters = ["default", "fsr", "nis", "linear", "nearest", "pixel", "sgsr"];
    /// <summary>
    /// A gs.scaler of "auto" adds nothing; any other value is passed as "-S value", likewise
    /// unchecked.
    /// </summary>
    public static readonly string[] Scalers = ["auto", "integer", "fit", "fill", "stretch"];
}
