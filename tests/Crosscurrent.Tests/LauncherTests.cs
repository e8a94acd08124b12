/*
 * Runs the launcher library against a game server hosted in this test process. StandIn starts that
 * server once for the class on a loopback port, and every Config is built from its Url, so the
 * status, news, manifest, install, sign-in and character calls all go over real HTTP. FreshHome
 * points HOME at a temp folder for the tests that read or write the config folder or search for
 * Proton, and puts the old value back on dispose. Test parallelization is off for the assembly
 * because FreshHome and Console.SetOut change process-wide state that tests running at the same
 * time would see.
 */
extern alias gameserver;
using System.Net.Http.Json;
using Crosscurrent.Launcher;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Crosscurrent.Tests;

/// <summary>The stand-in server, started in this process on a free loopback port.</summary>
public sealed class StandIn : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before the fixture reaches any test, so the
    /// null-forgiving initialiser is never the value a test sees.
    /// </summary>
    public WebApplication App = null!;
    /// <summary>
    /// Holds the address the server actually bound to, so tests can reach the port the OS picked.
    /// </summary>
    public string Url = "";

    public async Task InitializeAsync()
    {
        var b = WebApplication.CreateBuilder();
        // Port 0 asks the OS for any free port, and App.Urls only reports the real port after
        // StartAsync, so Url is read after the await.
        b.WebHost.UseUrls("http://127.0.0.1:0");
        App = b.Build();
        // The game routes are mapped onto this same app before it starts, backed by a GameState
        // seeded with the current time.
        gameserver::GameServer.MapGameServer(App, new gameserver::GameState(DateTimeOffset.UtcNow));
        await App.StartAsync();
        // First() is enough because only the one URL above was configured.
        Url = App.Urls.First();
    }

    /// <summary>
    /// Stops the host once every test in the class has finished.
    /// </summary>
    public async Task DisposeAsync() => await App.StopAsync();
}

/// <summary>Points HOME (and so the config folder) at a fresh folder for one test.</summary>
public sealed class FreshHome : IDisposable
{
    /// <summary>
    /// Captured when the object is created, before the constructor replaces HOME. Dispose can then
    /// restore it. If HOME was unset, setting it back to null removes the variable.
    /// </summary>
    readonly string? old = Environment.GetEnvironmentVariable("HOME");
    public readonly string Dir = Synth.TempDir();
    /// <summary>
    /// XDG_CONFIG_HOME is cleared so the config folder is derived from the new HOME alone.
    /// </summary>
    public FreshHome() { Environment.SetEnvironmentVariable("HOME", Dir); Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null); }
    public void Dispose() => Environment.SetEnvironmentVariable("HOME", old);
}

/// <summary>
/// IClassFixture shares one StandIn, and so one server state, across these tests. Logins and
/// characters persist from test to test, which is why each sign-in uses its own account name.
/// </summary>
public class LauncherTests(StandIn server) : IClassFixture<StandIn>
{
    /// <summary>
    /// Both the launcher and game API point at the same server. A new Config is made per call, so
    /// edits such as Channel in one test don't reach another.
    /// </summary>
    Config Cfg() => new() { ApiUrl = server.Url, GameApiUrl = server.Url };

    [Fact]
    public async Task Status_news_and_manifest_come_from_the_launcher_service()
    {
        var cfg = Cfg();
        var status = await Updater.GetJson<ServerStatus>(cfg.StatusUrl);
        Assert.Equal("online", status!.State);
        var news = await Updater.GetJson<List<NewsItem>>(cfg.NewsUrl);
        Assert.Equal("Welcome aboard", news![0].Title);
        // Fetch reads ActiveManifest, which follows the default "stable" channel, as the Notes
        // assertion shows.
        var m = await Updater.Fetch(cfg.ActiveManifest);
        Assert.Equal("1.0.0", m!.Version);
        Assert.Contains("Channel: stable", m.Notes);
    }

    [Fact]
    public async Task Install_unpacks_a_verified_download_and_refuses_a_checksum_mismatch()
    {
        var m = (await Updater.Fetch(Cfg().ActiveManifest))!;
        var dir = Synth.TempDir();
        // The empty Progress handler just discards the byte-count reports.
        await Updater.Install(m, dir, new Progress<(long, long)>());
        Assert.True(File.Exists(Path.Combine(dir, "Crosscurrent.exe")));
        // Installed reads the version back from the target folder after a successful install.
        Assert.Equal("1.0.0", Updater.Installed(dir));

        var other = Synth.TempDir();
        // `with` copies the manifest and changes only Sha256, to a value that doesn't match the
        // download. Install must throw InvalidDataException and leave the folder with neither the
        // exe nor a recorded version.
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater.Install(m with { Sha256 = new string('0', 64) }, other, new Progress<(long, long)>()));
        Assert.Equal("", Updater.Installed(other));
        Assert.False(File.Exists(Path.Combine(other, "Crosscurrent.exe")));
    }

    [Fact]
    public async Task Sign_in_waits_until_the_login_page_is_opened_and_expired_logins_end_empty()
    {
        var api = new Api(Cfg());
        var start = await api.StartLogin();
        // Nobody has opened the login page yet, so the one-second token cancels the wait.
        // WaitForLogin returns null rather than throwing.
        using (var waiting = new CancellationTokenSource(TimeSpan.FromSeconds(1)))
            Assert.Null(await api.WaitForLogin(start, waiting.Token));
        // A refused poll (wrong secret) is retried after three seconds; a cancel in that wait also ends empty.
        using (var retrying = new CancellationTokenSource(TimeSpan.FromSeconds(1)))
            Assert.Null(await api.WaitForLogin(start with { Secret = "wrong" }, retrying.Token));

        using var http = new HttpClient();
        // Opening the login URL with a name completes the login as that account.
        await http.GetStringAsync(start.LoginUrl + "?name=Ash");
        var poll = await api.WaitForLogin(start, new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
        Assert.Equal(("ok", "Ash"), (poll!.Status, poll.Account!.Name));
        Assert.Equal("Ash", (await api.Me(poll.Token))!.Name);

        // A login already taken (or unknown) is gone: the wait ends with nothing.
        Assert.Null(await api.WaitForLogin(start, new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token));
        // After SignOut the token no longer resolves, so Me returns null.
        await api.SignOut(poll.Token);
        Assert.Null(await api.Me(poll.Token));
    }

    [Fact]
    public async Task Characters_are_created_by_the_rules_and_listed()
    {
        var api = new Api(Cfg());
        var start = await api.StartLogin();
        using (var http = new HttpClient()) await http.GetStringAsync(start.LoginUrl + "?name=Misty");
        // Same sign-in sequence as the previous test, under a name no other test uses.
        var token = (await api.WaitForLogin(start, new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token))!.Token;

        var options = await api.Options();
        Assert.Equal(3, options.Slots);
        var region = options.Regions[0];
        // "Thirteen char" is 13 characters and " Misty" has a leading space. Both are refused with
        // invalid_name and take no slot.
        Assert.Equal((null, "invalid_name"), await api.Create(token, "Thirteen char", "female", region.Id, region.Starters[0]));
        Assert.Equal((null, "invalid_name"), await api.Create(token, " Misty", "female", region.Id, region.Starters[0]));
        // Fills all three slots with starter index 1. Each created character echoes back the
        // starter and region it was given.
        for (int i = 0; i < 3; i++)
        {
            var (c, err) = await api.Create(token, $"Misty{i}", "female", region.Id, region.Starters[1]);
            Assert.Null(err);
            Assert.Equal((region.Starters[1], region.Id), (c!.Starter, c.Region));
        }
        // Only the three successful creates used slots, so the fourth is refused with slots_full.
        Assert.Equal((null, "slots_full"), await api.Create(token, "Misty4", "female", region.Id, region.Starters[0]));
        // Characters are listed in creation order.
        Assert.Equal(["Misty0", "Misty1", "Misty2"], (await api.Characters(token)).Select(c => c.Name));
        Assert.Equal((null, "unauthorized"), await api.Create("nope", "Brock", "male", region.Id, region.Starters[0]));
        // An unreachable server is an error code too, not an exception.
        Assert.Equal((null, "server_error"), await new Api(new Config { GameApiUrl = "http://127.0.0.1:1" }).Create(token, "Brock", "male", region.Id, region.Starters[0]));
    }

    [Fact]
    public void Play_plan_wraps_the_game_in_Proton_with_the_chosen_flags()
    {
        // With a fresh HOME, the Proton search sees only the tool folders this test creates.
        using var home = new FreshHome();
        var cfg = new Config { Flags = ["dxr", "hdr", "gamescope", "mangohud", "gamemode"], ExtraEnv = "DXVK_HUD=1\n# comment\nPROTON_LOG=0", GamescopeArgs = "--foo" };
        // outW becomes "-W 2560" and fullscreen becomes "-f". The non-numeric refresh "abc"
        // produces no argument, as the expected Args show.
        cfg.Opts["gs.outW"] = "2560"; cfg.Opts["gs.refresh"] = "abc"; cfg.Opts["gs.mode"] = "fullscreen";
        Assert.Equal("No Proton found. Install one (Steam, ProtonUp-Qt) and pick it in Game Settings.",
            Assert.Throws<InvalidOperationException>(() => LaunchPlan.Build(cfg, "/g/Crosscurrent.exe", [])).Message);

        // A folder under Steam's compatibilitytools.d that holds a file named proton is enough for
        // it to be found, even when that file is empty.
        var tool = Path.Combine(home.Dir, ".local/share/Steam/compatibilitytools.d/GE-Proton9-20");
        Directory.CreateDirectory(tool);
        File.WriteAllText(Path.Combine(tool, "proton"), "");
        var plan = LaunchPlan.Build(cfg, "/g/Crosscurrent.exe", ["-force-vulkan"], "/data");
        // The wrappers nest outermost first: gamemoderun, then mangohud, then gamescope with its
        // own args and "--", then proton run, the exe and the game args.
        Assert.Equal("gamemoderun", plan.File);
        Assert.Equal(["mangohud", "gamescope", "-f", "-W", "2560", "--foo", "--", Path.Combine(tool, "proton"), "run", "/g/Crosscurrent.exe", "-force-vulkan"], plan.Args);
        Assert.Equal("dxr,dxr11", plan.Env["VKD3D_CONFIG"]);
        // ExtraEnv is parsed line by line as KEY=VALUE, and the "# comment" line is skipped.
        Assert.Equal(("1", "1", "0"), (plan.Env["PROTON_ENABLE_HDR"], plan.Env["DXVK_HUD"], plan.Env["PROTON_LOG"]));
        // The Linux data path /data is handed to the game as the Wine drive path Z:\data.
        Assert.Equal(("0", "Z:\\data"), (plan.Env["SteamAppId"], plan.Env["CROSSCURRENT_DATA"]));
        Assert.Equal("HDR is on for the game but gamescope's HDR output is off.", Assert.Single(plan.Notes));

        // This Build sees the Proton tool created above. Without gamescope, hdr turns on
        // PROTON_ENABLE_WAYLAND and adds one note about native Wayland instead.
        var noScope = LaunchPlan.Build(new Config { Flags = ["hdr"] }, "/g/Crosscurrent.exe", []);
        Assert.Equal("1", noScope.Env["PROTON_ENABLE_WAYLAND"]);
        Assert.Contains("native Wayland", Assert.Single(noScope.Notes));
    }

    [Fact]
    public void Settings_and_sources_are_saved_in_the_config_folder()
    {
        using var home = new FreshHome();
        // With no file yet in the fresh config folder, Load returns the defaults.
        var fresh = Config.Load();
        Assert.Equal(("stable", "auto", true, ""), (fresh.Channel, fresh.Renderer, fresh.AutoUpdate, fresh.ApiUrl));
        Assert.Equal(Path.Combine(home.Dir, ".local/share/Crosscurrent/Game"), Config.DefaultGameDir);

        var cfg = Cfg(); cfg.Channel = "beta"; cfg.Flags.Add("ntsync"); cfg.Opts["gs.fps"] = "60";
        // Save writes into Config.Dir under the fresh HOME, and Load reads back the channel, URLs,
        // flags and Opts.
        cfg.Save();
        var back = Config.Load();
        Assert.Equal(("beta", server.Url, "60"), (back.Channel, back.GameApiUrl, back.Opts["gs.fps"]));
        Assert.Equal(["ntsync"], back.Flags);
        // The manifest URL carries the saved channel as its query.
        Assert.EndsWith("/v1/launcher/manifest?channel=beta", back.ActiveManifest);

        // A saved ManifestUrl is dropped on Load, and the file is rewritten without it.
        File.WriteAllText(Path.Combine(Config.Dir, "launcher.json"), """{"ManifestUrl": "https://retired-manifest.example/manifest.json"}""");
        Assert.Equal("", Config.Load().ManifestUrl);
        Assert.DoesNotContain("retired", File.ReadAllText(Path.Combine(Config.Dir, "launcher.json")));

        Sources.Save(new() { ["firered"] = "/roms/fr.gba" });
        Assert.Equal("/roms/fr.gba", Sources.Load()["firered"]);
        // A sources.json that can't be parsed loads as an empty map instead of throwing.
        File.WriteAllText(Path.Combine(Config.Dir, "sources.json"), "not json");
        Assert.Empty(Sources.Load());
    }

    [Fact]
    public void Installer_quotes_paths_for_desktop_entries_and_PowerShell()
    {
        // Desktop-entry Exec quoting wraps the value in double quotes and backslash-escapes quotes
        // and backslashes: a"b\c becomes "a\"b\\c".
        Assert.Equal("\"a\\\"b\\\\c\"", Installer.QuoteExecArg("a\"b\\c"));
        // A PowerShell single-quoted literal doubles each apostrophe: It's becomes 'It''s'.
        Assert.Equal("'It''s'", Installer.QuotePowerShellLiteral("It's"));
    }

    [Fact]
    public void Command_line_checks_report_sources_and_the_launch_command()
    {
        using var home = new FreshHome();
        var dir = Synth.TempDir();
        Synth.Write(dir, "fr.gba", Synth.Gba("BPRE"));
        var stdout = Console.Out;
        // Captures everything the self-checks print. stdout is restored in finally, so a failed
        // assertion can't leave later tests writing into sw.
        var sw = new StringWriter();
        Console.SetOut(sw);
        try
        {
            // 0 means a recognised dump was found in dir.
            Assert.Equal(0, Sources.SelfCheck(dir));
            // Returns 1 while no Proton exists, and 0 once the tool folder below is created.
            Assert.Equal(1, LaunchPlan.SelfCheck());
            var tool = Path.Combine(home.Dir, ".local/share/Steam/compatibilitytools.d/proton-standin");
            Directory.CreateDirectory(tool);
            File.WriteAllText(Path.Combine(tool, "proton"), "");
            Assert.Equal(0, LaunchPlan.SelfCheck());
        }
        finally { Console.SetOut(stdout); }
        var text = sw.ToString();
        Assert.Contains("firered", text);
        Assert.Contains("No Proton found", text);
        // The printed launch command uses the found tool and the default /game/Crosscurrent.exe
        // path.
        Assert.Contains("proton-standin/proton run /game/Crosscurrent.exe", text);
    }
}
