using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Transformation = Avalonia.Media.Transformation;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;

namespace Crosscurrent.Launcher;

public partial class MainWindow : Window
{
    private enum State { NoGame, Update, Ready, Busy }

    // A saved session's token is checked against the API in the background; a
    // stale or banned session is dropped quietly so the account pill never
    // shows a character the player can't actually play as.
    private async Task ValidateSession()
    {
        if (!session.SignedIn) return;
        try
        {
            var me = await api.Me(session.Token);
            if (me is null) { session.Clear(); Toast("Your session ended. Sign in again."); }
            else { session.Account = me; session.Save(); }
        }
        catch { /* keep the saved session when only the network is unreachable */ }
        UpdateAccountUi();
    }

    // ---- navigation --------------------------------------------------------

    // Every page shares one grid cell, so fading the outgoing page while rising the
    // incoming one cross-fades them.
    private async void Go(string name)
    {
        if (name == page) return;
        navCts?.Cancel();
        // Cancelling the previous token stops every tween and rise started by an earlier
        // navigation, since they all share that call's token.
        var nav = navCts = new CancellationTokenSource();
        var ct = nav.Token;

        var from = pages[page].page;
        var to = pages[name].page;
        // The current page is updated before any await so a second click during the exit fade
        // compares against the new target and is ignored by the early return above.
        page = name;

        foreach (var (key, entry) in pages)
            entry.nav?.Classes.Set("active", key == name);
        FilesBtn.Classes.Set("on", name == "files");
        GearBtn.Classes.Set("on", name == "settings");

        MovePill(pages[name].nav);

        // Keep only the pair in motion on the grid; every other page is hidden
        // outright so a switch never animates content the player can't see.
        foreach (var (_, entry) in pages)
            if (entry.page != from && entry.page != to) entry.page.IsVisible = false;

        // --- exit: the outgoing page fades and lifts away ------------------------
        from.IsHitTestVisible = false;
        // Starting from the current opacity rather than 1 lets an interrupted fade continue
        // smoothly from wherever it stopped.
        var from0 = from.Opacity;
        var ft = Motion.EnsureTranslateTransform(from);
        var fromY = ft.Y;
        FrostOut();
        await Motion.Tween(this, 150, Motion.InCubic, p =>
        {
            from.Opacity = from0 * (1 - p);
            ft.Y = Motion.Lerp(fromY, -10, p);
        }, ct);
        // A cancelled tween means a newer Go call owns the pages now; returning here leaves the
        // page swap and the rise animations to that call, so two navigations never fight over
        // visibility.
        if (ct.IsCancellationRequested) return;

        from.IsVisible = false;
        to.IsVisible = true;
        to.IsHitTestVisible = true;
        if (name == "files")
        {
            FilesPg.Update(cfg);
            FilesPg.Sources.Refresh();
        }
        if (name == "characters")
        {
            CharsPg.Load(cfg, session, api);
        }

        // Each panel starts 70 ms after the one before it, after a first delay of 50 ms, so the
        // third panel begins rising at 190 ms.
        var staggers = to.GetVisualDescendants().OfType<Border>()
            .Where(b => b.Classes.Contains("panel"))
            .Select((panel, i) => Motion.Rise(panel, 560,
                50 + 70 * i, 18, ct)).ToList();
        // The page itself rises alongside its panels, and the frost only comes back once all of
        // them have finished.
        staggers.Add(Motion.Rise(to, 380, 0, 12, ct));
        await Task.WhenAll(staggers);
        if (!ct.IsCancellationRequested) await FrostIn();
    }

    private void MovePill(Button? target)
    {
        pillCts?.Cancel();
        var cancel = pillCts = new CancellationTokenSource();

        if (target is null)
        {
            // No nav button for the target page, so the pill fades out from wherever its opacity
            // is now instead of moving.
            var nop0 = NavPill.Opacity;
            _ = Motion.Tween(this, 200, Motion.InCubic,
                p => NavPill.Opacity = nop0 * (1 - p), cancel.Token);
            return;
        }

        // Returning from Home, the pill is faded out; bring it back over, keeping
        // its last position and height, then spring that position over.
        if (NavPill.Opacity < 1)
        {
            var nop0 = NavPill.Opacity;
            _ = Motion.Tween(this, 200, Motion.OutCubic,
                p => NavPill.Opacity = Motion.Lerp(nop0, 1, p), cancel.Token);
        }

        var tr = Motion.EnsureTranslateTransform(NavPill);
        var y0 = tr.Y;
        var y1 = target.TranslatePoint(default, NavHost)?.Y ?? 0;
        var h0 = NavPill.Height;

        // Eased movement with a little wobble: the height stretches mid-flight
        // and settles back as the pill reaches its target.
        _ = Motion.Tween(this, 460, t => t, t =>
        {
            var s = Motion.OutQuint(t);
            // The wobble scales with distance and is capped at 22; a 60-pixel move gives 12, a
            // 200-pixel move hits the cap. Its sine peaks at t ≈ 0.36 and stays at zero after t ≈
            // 0.71, so the last part of the move carries no stretch.
            var wobble = Math.Min(22, Math.Abs(y1 - y0) * 0.2) *
                Math.Sin(Math.PI * Math.Min(1, t * 1.4));
            NavPill.Height = Motion.Lerp(h0, target.Bounds.Height, s) + wobble;
            // Shifting the pill up by part of the extra height keeps the stretch looking like it
            // trails behind the direction of travel: a quarter when moving down, three quarters
            // when moving up.
            tr.Y = Motion.Lerp(y0, y1, s) - (y1 > y0 ? wobble * 0.25 : wobble * 0.75);
        }, cancel.Token);
    }

    // ---- toast -------------------------------------------------------------

    // Replacing the text while it's showing resets the 3.2s clock and lifts
    // the box back to the top, so rapid messages never stack on top of each
    // other.
    private async void Toast(string text)
    {
        // Each call takes a new id; an older call that wakes after its delay sees a different id
        // and leaves the newer message showing.
        int id = ++toastId;
        ToastText.Text = text;
        ToastBox.Opacity = 1;
        ToastBox.RenderTransform = Transformation.TransformOperations.Identity;
        await Task.Delay(3200);
        if (id != toastId) return;
        ToastBox.Opacity = 0;
        ToastBox.RenderTransform = Transformation.TransformOperations.Parse("translateY(-14px)");
    }

    // ---- window chrome -----------------------------------------------------

    private void OnDrag(object? s, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }
    private void OnMin(object? s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnMax(object? s, RoutedEventArgs e) { }
    private async void OnClose(object? s, RoutedEventArgs e)
    {
        IsHitTestVisible = false;
        await Motion.Tween(this, 180, Motion.InCubic, p => Root.Opacity = 1 - p);
        Close();
    }

    // ---- navigation --------------------------------------------------------

    private void OnHome(object? s, RoutedEventArgs e) => Go("home");
    private void OnNews(object? s, RoutedEventArgs e) => Go("news");
    private void OnGameSettings(object? s, RoutedEventArgs e) => Go("settings");
    private void OnFiles(object? s, RoutedEventArgs e) => Go("files");
    private void OnChars(object? s, RoutedEventArgs e) => Go("characters");

    // The support link opens the support page in the system browser.
    private void OnSupport(object? s, RoutedEventArgs e) => Open(SupportUrl);

    // The site icon opens the game site in the system browser.
    private void OnWebsite(object? s, RoutedEventArgs e) => Open(WebsiteUrl);

    private static void Open(string url) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

    // ---- account -----------------------------------------------------------

    private async void UpdateAccountUi()
    {
        var acc = session.Account;
        // A non-null login token source means a browser sign-in is in progress, which takes
        // precedence over the signed-out labels.
        var busy = loginCts is not null;
        AvatarPlus.IsVisible = !session.SignedIn;
        AccChevron.IsVisible = session.SignedIn;
        UserName.Text = acc?.Name ?? (busy ? "Signing in…" : "Sign in");
        UserState.Text = busy ? "Finish in your browser" : session.SignedIn ? "Online" : "Not signed in";
        AccDot.Fill = Brush.Parse(busy ? "#FFB627" : session.SignedIn ? "#43E08B" : "#8FA9CE");

        Bitmap? portrait = null;
        // The avatar load is awaited, so account text updates at once while the portrait may
        // arrive later; a missing portrait falls back to the plain fill.
        if (session.SignedIn) portrait = await Api.Avatar(acc?.AvatarUrl);
        if (portrait is not null)
            Avatar.Fill = new ImageBrush(portrait) { Stretch = Stretch.UniformToFill };
        else
            Avatar.Fill = Brush.Parse("#2F78BC");
    }

    private void OnAccount(object? s, RoutedEventArgs e)
    {
        // While sign-in is pending, pressing the account button cancels it rather than opening a
        // menu or starting a second one.
        if (loginCts is not null)
        {
            loginCts.Cancel();
            return;
        }
        if (!session.SignedIn)
        {
            _ = SignIn();
            return;
        }
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        var chars = new MenuItem { Header = "Characters" };
        chars.Click += (_, _) => Go("characters");
        var signOut = new MenuItem { Header = "Sign out" };
        signOut.Click += async (_, _) =>
        {
            await api.SignOut(session.Token);
            session.Clear();
            UpdateAccountUi();
            Toast("Signed out.");
            if (page == "characters") CharsPg.Load(cfg, session, api);
        };
        menu.Items.Add(chars);
        menu.Items.Add(new Separator());
        menu.Items.Add(signOut);
        menu.ShowAt(AccountBtn);
    }

    private async Task SignIn()
    {
        // Guards against a second concurrent sign-in and against signing in over an existing
        // session.
        if (loginCts is not null || session.SignedIn) return;
        var cts = loginCts = new CancellationTokenSource();
        UpdateAccountUi();
        try
        {
            var start = await api.StartLogin(cts.Token);
            Open(start.LoginUrl);
            Toast("Finish signing in with Discord in your browser.");
            // The wait is bounded by the server's expiry, so an abandoned browser login ends as a
            // cancellation instead of hanging.
            cts.CancelAfter(TimeSpan.FromSeconds(start.ExpiresIn));
            var result = await api.WaitForLogin(start, cts.Token);
            if (result?.Status == "ok" && result.Token is { } token && result.Account is { } acc)
            {
                session.Token = token;
                session.Account = acc;
                session.Save();
                Toast($"Welcome, {acc.Name}.");
            }
            else if (result?.Status == "failed")
            {
                // A ban says so plainly; every other failure reads the same way.
                Toast(result.Reason == "banned"
                    ? "This account is banned."
                    : "Discord sign-in didn't complete. Try again.");
            }
            else if (cts.IsCancellationRequested)
            {
                Toast("Sign-in cancelled.");
            }
        }
        catch (Exception ex) { Toast($"Couldn't start sign-in: {ex.Message}"); }
        finally
        {
            // Cleared before the UI update so the account pill leaves the busy state whatever the
            // outcome.
            loginCts = null;
            UpdateAccountUi();
        }

        // Landing signed in with no character yet, send them to make one.
        if (session.SignedIn && (page == "characters" || session.CharacterId == ""))
            Go("characters");

        if (page == "characters") CharsPg.Load(cfg, session, api);
    }

    // ---- play area ---------------------------------------------------------

    private void Set(State s, string status)
    {
        state = s;
        Status.Text = status;
        Primary.IsEnabled = s == State.Ready;
        UpdateBtn.IsVisible = s == State.Update || (s == State.NoGame && pending is not null);
        BarTrack.IsVisible = s == State.Busy && pending is not null;
        if (s != State.Busy)
        {
            BarFill.Width = 0;
            Sizes.Text = "";
            Speed.Text = "";
            Eta.Text = "";
        }
    }

    private async Task Refresh()
    {
        // News and status load in the background and are not awaited, so the update check below is
        // never held up by them.
        _ = LoadStatus();
        // Cleared first so a failed or skipped fetch leaves no stale release offered.
        pending = null;
        Set(State.Busy, cfg.AutoUpdate ? "Checking for updates…" : "");
        if (cfg.ActiveManifest.Length > 0)
        {
            try
            {
                Manifest? latest = cfg.AutoUpdate ? await Updater.Fetch(cfg.ActiveManifest) : null;
                if (latest is not null)
                {
                    ShowNotes(latest);
                    NewsPg.SetRelease(latest);
                    // Any version differing from the installed one counts as pending, older ones
                    // included, so the manifest decides what gets installed.
                    if (latest.Version != Updater.Installed(cfg.GameDir)) pending = latest;
                }
                if (cfg.NewsUrl.Length > 0)
                {
                    var posts = await Updater.GetJson<List<NewsItem>>(cfg.NewsUrl);
                    if (posts is not null) NewsPg.SetPosts(posts);
                }
            }
            catch { /* offline is fine; play what's installed */ }
        }

        var installed = Updater.Installed(cfg.GameDir);
        Footer.Text = "Crosscurrent  " + (installed == "" ? "" : $"v{installed}  ") + "|  A World in Motion.";

        // With a release pending this offers the install or update; otherwise
        // the game is either missing or ready to play.
        if (pending is not null)
        {
            // With no executable found the pending release is offered as a fresh install rather
            // than an update.
            UpdateTitle.Text = cfg.FindExe() is null ? "Install Game" : "Update Available";
            UpdateVer.Text = $"Version {pending.Version}";
            Set(cfg.FindExe() is null ? State.NoGame : State.Update, "");
        }
        else if (cfg.FindExe() is null)
        {
            Set(State.NoGame, "Nothing to install yet — no release is published.");
        }
        else
        {
            Set(State.Ready, "Ready to play");
        }

        if (page == "files") await FilesPg.Update(cfg);
    }

    private void ShowNotes(Manifest m)
    {
        // Animate only when the title actually changes.
        var fresh = NewsTitle.Text != (string.IsNullOrWhiteSpace(m.Title) ? $"v{m.Version}" : $"v{m.Version} — {m.Title}");
        NewsDate.Text = m.Date ?? "";
        NewsTitle.Text = string.IsNullOrWhiteSpace(m.Title) ? $"v{m.Version}" : $"v{m.Version} — {m.Title}";
        NewsList.Children.Clear();
        // At most four notes are shown; blank lines are dropped.
        foreach (var note in (m.Notes ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(4))
        {
            var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 9 };
            row.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = Brush.Parse("#3FC8F5"),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = note, Classes = { "bullet" } });
            NewsList.Children.Add(row);
        }
        if (fresh) // each bullet rises in order
        {
            int i = 0;
            foreach (var bullet in NewsList.Children)
                Motion.Rise(bullet, 480, 80 * i++, 8, default);
        }
    }

    private void OnPrimary(object? s, RoutedEventArgs e)
    {
        // The button is also disabled outside the ready state; this check covers clicks that
        // arrive while the state changes.
        if (state != State.Ready) return;
        if (!session.SignedIn) { Toast("Sign in with Discord to play."); _ = SignIn(); return; }
        if (session.CharacterId == "") { Toast("Create a character first."); Go("characters"); return; }
        Plan plan;
        try
        {
            // Off Windows the config directory is passed so the plan can run the game under a
            // Windows compatibility prefix.
            plan = LaunchPlan.Build(cfg, cfg.FindExe()!, cfg.LaunchArgs(),
                OperatingSystem.IsWindows() ? null : Config.Dir);
        }
        catch (InvalidOperationException ex)
        {
            Toast(ex.Message);
            return;
        }

        var psi = new System.Diagnostics.ProcessStartInfo(plan.File) { WorkingDirectory = cfg.GameDir, UseShellExecute = false };
        foreach (var arg in plan.Args) psi.ArgumentList.Add(arg);
        foreach (var (key, value) in plan.Env) psi.Environment[key] = value;

        // The game-API session is handed over in the environment so the token
        // never lands on the command line.
        psi.Environment["CROSSCURRENT_API"] = cfg.GameApiUrl;
        psi.Environment["CROSSCURRENT_TOKEN"] = session.Token;
        psi.Environment["CROSSCURRENT_CHARACTER"] = session.CharacterId;

        // Off Windows, create the prefix directory and link the game data before
        // the first start.
        if (!OperatingSystem.IsWindows())
        {
            // The prefix counts as new until its pfx folder exists; this is read before the
            // directory is created so the first-launch notice still shows.
            bool first = !Directory.Exists(System.IO.Path.Combine(cfg.PrefixPath, "pfx"));
            Directory.CreateDirectory(cfg.PrefixPath);
            LaunchPlan.LinkData(cfg);
            if (first) Toast("First launch sets up the Windows environment. This takes a minute.");
        }

        if (plan.Notes.Count > 0) Toast(plan.Notes[0]);

        try
        {
            System.Diagnostics.Process.Start(psi);
        }
        catch (Exception ex)
        {
            Toast($"Couldn't start the game: {ex.Message}");
            return;
        }
        // Closing or minimizing happens only once the process has started, so a failed start
        // leaves the launcher up with its message.
        if (cfg.CloseOnLaunch) Close();
        else WindowState = WindowState.Minimized;
    }

    // The pill's UPDATE control installs the pending release, as does the No-game
    // screen's install once something is published.
    private void OnUpdate(object? s, RoutedEventArgs e) => _ = Install(pending);

    // Re-fetch the release and install it, for when files no longer match what the
    // manifest promises and the game won't recover on its own.
    private async void Repair()
    {
        Manifest? m = null;
        try { m = await Updater.Fetch(cfg.ActiveManifest); } catch { }
        if (m is null) { Toast("Can't reach the update server."); return; }
        Go("home");
        await Install(m);
    }

    private async Task Install(Manifest? m)
    {
        if (m is null) return;
        // An empty game folder gets the default one and is saved before downloading, so the
        // installed files can be found again after restart.
        if (cfg.GameDir.Length == 0) { cfg.GameDir = Config.DefaultGameDir; cfg.Save(); }
        // Setting pending before Set keeps the progress bar visible, since Set shows it only while
        // a release is pending.
        pending = m;
        Set(State.Busy, "Downloading update…");
        UpdateBtn.IsVisible = false;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var progress = new Progress<(long Done, long Total)>(p =>
        {
            // A zero or unknown total would divide by zero, so such reports are skipped.
            if (p.Total <= 0) return;
            var frac = (double)p.Done / p.Total;
            BarFill.Width = BarTrack.Bounds.Width * frac;
            Sizes.Text = $"{p.Done / 1e9:0.0} GB / {p.Total / 1e9:0.0} GB ({frac:P0})";
            // Speed is the average since the start, not the current rate; 1.5 GB after 60 s shows
            // 25.0 MB/s, and 3 GB left at that rate shows "~ 2 minutes left".
            var bps = p.Done / Math.Max(sw.Elapsed.TotalSeconds, 0.001);
            Speed.Text = $"{bps / 1e6:0.0} MB/s";
            var left = TimeSpan.FromSeconds((p.Total - p.Done) / Math.Max(bps, 1));
            Eta.Text = left.TotalMinutes >= 1 ? $"~ {Math.Ceiling(left.TotalMinutes):0} minutes left" : "< 1 minute left";
        });
        try
        {
            await Updater.Install(m, cfg.GameDir, progress);
            Toast($"Crosscurrent {m.Version} is ready.");
        }
        catch (Exception ex) { Toast($"Install failed: {ex.Message}"); }
        // Refresh runs after success or failure alike, so the play area always returns to a state
        // matching what is on disk.
        await Refresh();
    }

    private async Task Browse()
    {
        var dir = await StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "Game folder" });
        // An empty result means the picker was dismissed; the saved folder is left as it was.
        if (dir.Count == 0) return;
        cfg.GameDir = dir[0].Path.LocalPath;
        cfg.Save();
    }
}
