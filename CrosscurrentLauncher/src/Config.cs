using System.Text.Json;
using System.Text.Json.Serialization;
using Crosscurrent.Extract;

namespace Crosscurrent.Launcher;

public sealed class Config
{
    // The old R2-direct manifest. Configs saved by an earlier build pinned to that URL even
    // after the manifest moved to the api-managed one. Drop the pin on load so deploys that
    // swap the manifest endpoint actually take effect.
    private const string RetiredManifest = "https://retired-manifest.example/manifest.json";
    public string GameDir { get; set; } = "";
    public string ApiUrl { get; set; } = "";
    // Optional override of the api root for the game's runtime calls.
    public string GameApiUrl { get; set; } = "";
    public string ManifestUrl { get; set; } = "";
    public bool CloseOnLaunch { get; set; }
    public bool AutoUpdate { get; set; } = true;
    public string Channel { get; set; } = "stable";
    // "vulkan" / "d3d12": pass the matching -force-* flag. Anything else: pass neither.
    public string Renderer { get; set; } = "auto";
    public string ExtraArgs { get; set; } = "";
    // Linux:  empty = use the patched-Proton the manifest ships and manages.
    //         set = a Proton build path (or a folder of them) to override it.
    // Windows: not used.
    public string ProtonPath { get; set; } = "";
    // Use umu-run to stage Steam/SLR runtime locally.
    public bool UseUmu { get; set; }
    // Set of launch toggles owned by the Game pane. Membership = on. Keys are stable strings.
    public List<string> Flags { get; set; } = [];
    // Game option overrides for in-game keys the launcher doesn't have a typed UI for.
    // Key = stable opt id, value = the .cfg token value.
    public Dictionary<string, string> Opts { get; set; } = [];
    // Raw env passthrough — same semantics as Steam's launch options.
    public string ExtraEnv { get; set; } = "";
    // Linux only: extra args for gamescope when gamescope is the wrapper.
    public string GamescopeArgs { get; set; } = "";
    // Empty = %LOCALAPPDATA%\Crosscurrent\prefix.
    public string PrefixDir { get; set; } = "";

    [JsonIgnore]
    public string PrefixPath => PrefixDir.Length > 0 ? PrefixDir : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Crosscurrent", "prefix");

    [JsonIgnore] public string BaseUrl => !ManifestUrl.Contains('/') ? "" : ManifestUrl[..(ManifestUrl.LastIndexOf('/') + 1)];
    [JsonIgnore] private string Api => ApiUrl.Trim().TrimEnd('/');
    /// <summary>
    /// With an api root set, the channel goes in the query string. Without one, "stable" keeps
    /// ManifestUrl as is, and other channels read a sibling file such as "manifest-beta.json".
    /// </summary>
    [JsonIgnore] public string ActiveManifest => Api != "" ? $"{Api}/v1/launcher/manifest?channel={Channel}" : (Channel == "stable" || BaseUrl == "" ? ManifestUrl : BaseUrl + $"manifest-{Channel}.json");
    [JsonIgnore] public string NewsUrl => Api != "" ? $"{Api}/v1/launcher/news" : (BaseUrl == "" ? "" : BaseUrl + "news.json");
    /// <summary>
    /// Status only exists on the api. Without an api root this is empty rather than a guessed file.
    /// </summary>
    [JsonIgnore] public string StatusUrl => Api != "" ? $"{Api}/v1/launcher/status" : "";

    public static string Dir => AppPaths.Dir;
    private static string PathOf => System.IO.Path.Combine(Dir, "launcher.json");
    public static string DefaultGameDir => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Crosscurrent", "Game");

    public static Config Load()
    {
        try
        {
            var c = JsonSerializer.Deserialize<Config>(File.ReadAllText(PathOf)) ?? new Config();
            // Blanking and saving at once means the retired address is cleared from disk the first
            // time it is read.
            if (c.ManifestUrl == RetiredManifest) { c.ManifestUrl = ""; c.Save(); }
            return c;
        }
        catch { return new Config(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(PathOf, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    public string? FindExe() => GameDir.Length > 0 && Directory.Exists(GameDir)
        ? new[] { "Crosscurrent.exe", "BDSP-Reconstruction.exe" }.Select(n => Path.Combine(GameDir, n)).FirstOrDefault(File.Exists) : null;

    public IEnumerable<string> LaunchArgs()
    {
        if (Renderer == "vulkan") yield return "-force-vulkan";
        else if (Renderer == "d3d12") yield return "-force-d3d12";
        // Splitting on single spaces means quoted arguments containing spaces are broken into
        // separate tokens.
        foreach (var a in ExtraArgs.Split(' ', StringSplitOptions.RemoveEmptyEntries)) yield return a;
    }
}
