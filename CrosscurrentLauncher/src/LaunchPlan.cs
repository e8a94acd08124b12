namespace Crosscurrent.Launcher;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

/// <summary>
/// Env holds only the variables to add for the child process; it is empty on Windows. Notes are
/// warnings for the player, never errors.
/// </summary>
public sealed record Plan(string File, List<string> Args, Dictionary<string, string> Env, List<string> Notes)
{
    /// <summary>
    /// Arguments with spaces are wrapped in quotes for display only; embedded quotes are not
    /// escaped, so this string is for printing, not for running.
    /// </summary>
    public override string ToString() =>
        string.Join(' ', new[] { File }.Concat(Args.Select(a => a.Contains(' ') ? $"\"{a}\"" : a)));
}

public static class LaunchPlan
{
    /// <summary>
    /// Membership test against the ids in LaunchCatalog.Flags; an id missing from Config.Flags
    /// counts as off.
    /// </summary>
    static bool On(Config c, string id) => c.Flags.Contains(id);

    /// <summary>
    /// Turns settings into a command. On Windows: the game itself.
    /// Elsewhere Windows games can't launch natively, so the launcher supplies
    /// Proton, gamescope and MangoHud around it.
    /// </summary>
    public static Plan Build(Config cfg, string exe, IEnumerable<string> gameArgs, string dataDirForGame = null)
    {
        var notes = new List<string>();
        var env = new Dictionary<string, string>();
        // Windows gets no env, no notes and no wrappers: the catalog flags and gamescope options
        // are ignored entirely.
        if (OperatingSystem.IsWindows()) return new Plan(exe, gameArgs.ToList(), env, notes);

        var proton = Proton.Resolve(cfg.ProtonPath);
        // umu-run can fetch its own Proton, so a missing build is fatal only on the direct-Proton
        // path.
        if (proton == null && !cfg.UseUmu) throw new InvalidOperationException(
            "No Proton found. Install one (Steam, ProtonUp-Qt) and pick it in Game Settings.");

        env["STEAM_COMPAT_DATA_PATH"] = cfg.PrefixPath;
        env["STEAM_COMPAT_CLIENT_INSTALL_PATH"] = Proton.SteamRoot();
        // Zero app and game ids make Proton treat this as a non-Steam title.
        env["SteamAppId"] = "0";
        env["SteamGameId"] = "0";
        // The game sees this as a Windows path and finds its data next to launcher.json.
        if (dataDirForGame != null) env["CROSSCURRENT_DATA"] = "Z:" + dataDirForGame.Replace('/', '\\');

        var vkd = new List<string>();
        foreach (var f in LaunchCatalog.Flags.Where(f => On(cfg, f.Id) && f.Env != null))
            foreach (var (k, v) in f.Env!)
            {
                // VKD3D_CONFIG is a comma list, so values from several flags are merged rather
                // than overwritten; every other variable is last-writer-wins.
                if (k == "VKD3D_CONFIG") vkd.AddRange(v.Split(',')); else env[k] = v;
            }
        // Distinct drops repeats such as "dxr" supplied twice, keeping first-seen order.
        if (vkd.Count > 0) env["VKD3D_CONFIG"] = string.Join(',', vkd.Distinct());

        if (On(cfg, "log")) env["PROTON_LOG_DIR"] = Config.Dir;

        // HDR without gamescope needs Wayland; without it the game silently renders SDR.
        if (On(cfg, "hdr") && !On(cfg, "gamescope") && !On(cfg, "wayland"))
        {
            // Set for this launch only; the saved flags are left unchanged.
            env["PROTON_ENABLE_WAYLAND"] = "1";
            notes.Add("HDR without gamescope needs native Wayland; enabled it for this launch.");
        }
        if (On(cfg, "gamescope") && On(cfg, "hdr") && !On(cfg, "gs.hdr"))
            notes.Add("HDR is on for the game but gamescope's HDR output is off.");

        // The free-form box, in case a flag doesn't exist yet.
        foreach (var line in cfg.ExtraEnv.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Lines without '=' or starting with '=' are skipped. Only the first '=' splits, so
            // "A=b=c" sets A to "b=c". These run after the flags, so they override them.
            var i = line.IndexOf('=');
            if (i > 0 && !line.StartsWith('#')) env[line[..i].Trim()] = line[(i + 1)..].Trim();
        }

        // The command that actually runs the game.
        var tail = new List<string>();
        string runner;
        if (cfg.UseUmu)
        {
            runner = "umu-run";
            env["GAMEID"] = "umu-0";
            if (proton != null) env["PROTONPATH"] = proton.Path;
            tail.Add(exe);
        }
        else
        {
            // Safe to dereference: the throw above leaves proton null only when UseUmu is set.
            runner = System.IO.Path.Combine(proton!.Path, "proton");
            tail.AddRange(["run", exe]);
        }
        tail.AddRange(gameArgs);

        var cmd = new List<string>();
        // Wrapper order is gamemoderun, then mangohud, then gamescope, then the runner; each wraps
        // everything to its right.
        if (On(cfg, "gamemode")) cmd.Add("gamemoderun");
        // mangohud wraps the whole command; it is left out when gamescope's
        // mangoapp overlay is on instead.
        if (On(cfg, "mangohud") && !(On(cfg, "gamescope") && On(cfg, "gs.mangoapp"))) cmd.Add("mangohud");
        if (On(cfg, "gamescope"))
        {
            cmd.Add("gamescope");
            cmd.AddRange(GamescopeArgs(cfg));
            // "--" ends gamescope's own switches so the runner and game arguments are not read as
            // gamescope options.
            cmd.Add("--");
        }
        cmd.Add(runner);
        cmd.AddRange(tail);

        // The first word is the executable, e.g. "gamemoderun" when GameMode is on, otherwise
        // "gamescope" or the runner itself.
        return new Plan(cmd[0], [.. cmd.Skip(1)], env, notes);
    }

    static IEnumerable<string> GamescopeArgs(Config c)
    {
        var mode = c.Opts.GetValueOrDefault("gs.mode", "windowed");
        if (mode == "fullscreen") yield return "-f";
        else if (mode == "borderless") yield return "-b";

        foreach (var (key, _, arg, _) in LaunchCatalog.GsValues)
        {
            var v = c.Opts.GetValueOrDefault(key, "").Trim();
            // Non-numeric entries are dropped silently rather than passed to gamescope; invariant
            // culture means "59.94" parses but "59,94" does not.
            if (!string.IsNullOrEmpty(v) && double.TryParse(v, CultureInfo.InvariantCulture, out _))
            { yield return arg; yield return v; }
        }
        var filter = c.Opts.GetValueOrDefault("gs.filter", "default");
        if (filter != "default") { yield return "-F"; yield return filter; }
        var scaler = c.Opts.GetValueOrDefault("gs.scaler", "auto");
        if (scaler != "auto") { yield return "-S"; yield return scaler; }

        foreach (var f in LaunchCatalog.Flags.Where(f => f.GsArgs != null && On(c, f.Id)))
            foreach (var a in f.GsArgs!) yield return a;

        // Gamescope apps inside Wine that need their own Wayland socket.
        if (On(c, "wayland")) yield return "--expose-wayland";

        // Free-form switches come last. Splitting is on single spaces with no quoting, so a value
        // containing spaces cannot be passed.
        foreach (var a in c.GamescopeArgs.Split(' ', StringSplitOptions.RemoveEmptyEntries)) yield return a;
    }

    /// <summary>
    /// Lets the game's own Crosscurrent config show up in the launcher, and
    /// the launcher's settings reach the game, by making %APPDATA%/Crosscurrent
    /// a link to the data folder inside the prefix.
    /// </summary>
    public static void LinkData(Config cfg)
    {
        try
        {
            var roaming = System.IO.Path.Combine(cfg.PrefixPath, "pfx/drive_c/users/steamuser/AppData/Roaming");
            var link = System.IO.Path.Combine(roaming, "Crosscurrent");
            // No roaming folder means the prefix has not been initialised yet; linking waits for a
            // later launch.
            if (!Directory.Exists(roaming)) return;
            // An existing folder or link is left alone so data the game already wrote is never
            // replaced.
            if (Directory.Exists(link) || File.Exists(link)) return;
            Directory.CreateDirectory(Config.Dir);
            Directory.CreateSymbolicLink(link, Config.Dir);
        }
        catch { /* fine if it already exists or the platform refuses */ }
    }

    /// <summary>Prints the Proton builds found and the exact command a launch would run.</summary>
    public static int SelfCheck()
    {
        var cfg = Config.Load();
        Console.WriteLine("proton builds:");
        foreach (var p in Proton.Find()) Console.WriteLine($"  {p.Name}  ({p.Path})");
        Console.WriteLine("auto pick: " + (Proton.Resolve("")?.Name ?? "none"));
        try
        {
            // A fixed placeholder exe path is used; only the command shape is shown, and nothing
            // is launched.
            var plan = Build(cfg, "/game/Crosscurrent.exe", cfg.LaunchArgs(), Config.Dir);
            foreach (var (k, v) in plan.Env.OrderBy(e => e.Key)) Console.WriteLine($"  {k}={v}");
            Console.WriteLine(plan);
            foreach (var n in plan.Notes) Console.WriteLine("note: " + n);
            return 0;
        }
        catch (Exception e) { Console.WriteLine(e.Message); return 1; }
    }
}
