/*
 * Builds the Settings dialog body as tabs whose panels are rebuilt from the config each time they
 * are shown, and every control writes straight back into that config and saves at once. Bind
 * stores the config, recreates the tab buttons (Linux gets three extra tabs) and shows the first
 * tab without animation. Clicking a tab calls Show, which swaps the panel in Body and slides the
 * pill under the active button. The shared builders wrap each edit so it calls Changed, which
 * saves and raises Saved.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Crosscurrent.Launcher;

/// <summary>
/// The inside of the Settings dialog: a tab strip with a sliding pill
/// above the sections. Controls here save on their own - this page
/// never has a Save button.
/// </summary>
public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Raised after every save; the argument is true only for controls built with source: true,
    /// which here are the update channel and the launcher service address.
    /// </summary>
    public event Action<bool>? Saved;       // arg: did the update source change?
    /// <summary>
    /// Raised with true when an animated panel swap starts and with false once its cards have
    /// risen; an unanimated switch raises neither, and a cancelled swap skips the false.
    /// </summary>
    public event Action<bool>? Relayout;    // arg: busy until the end of the slide?

    private Config cfg = new();
    private Control? shown;
    /// <summary>
    /// Token source of the latest Show; each new call cancels the previous one so a stale fade or
    /// rise stops touching the page.
    /// </summary>
    private CancellationTokenSource? anim;

    public SettingsPage()
    {
        InitializeComponent();
        // Resizing the strip moves the buttons, so the pill is snapped back under the current tab
        // without animation; the current >= 0 check keeps this from indexing tabs before the first
        // Bind.
        Tabs.SizeChanged += (_, _) =>
        {
            if (current >= 0) MovePill(tabs[current].Button, false);
        };
    }

    /// <summary>
    /// One entry per tab, where the list position is the tab index that the button's click handler
    /// captured; Build is called on every visit, so a panel always reflects the current config.
    /// </summary>
    private readonly List<(string Id, Button Button, Func<Control> Build)> tabs = new();
    /// <summary>
    /// -1 means no tab is shown; because Show returns early only when the index equals current, -1
    /// lets any tab be shown.
    /// </summary>
    private int current = -1;

    public void Bind(Config c)
    {
        cfg = c;
        // Both the list and the button panel are cleared so indexes in tabs keep matching the
        // order of children in Tabs.
        tabs.Clear();
        Tabs.Children.Clear();
        Add("General", General);
        Add("Graphics", Graphics);
        if (OperatingSystem.IsLinux())
        {
            Add("Proton", ProtonTab);
            Add("Gamescope", Gamescope);
            Add("Advanced", Advanced);
        }
        // Without this reset, rebinding while tab 0 is current would make Show(0) return early and
        // keep the panel built from the old config.
        current = -1;
        Show(0, false);
    }

    private void Add(string name, Func<Control> build)
    {
        // Taken before the Add below, so the third call gets index 2, the slot its entry is about
        // to fill.
        int index = tabs.Count;
        var b = new Button { Classes = { "flat", "tab" }, Content = new TextBlock { Text = name, FontSize = 13.5, FontWeight = FontWeight.SemiBold } };
        b.Click += (_, _) => Show(index, true);
        tabs.Add((name, b, build));
        Tabs.Children.Add(b);
    }

    /// <summary>
    /// The old panel fades out, the new one's cards rise in staggered,
    /// and the pill slides across; Relayout brackets the animation.
    /// </summary>
    private async void Show(int index, bool animate)
    {
        // Clicking the already active tab changes nothing.
        if (index == current)
            return;
        anim?.Cancel();
        // The local copy keeps the checks below tied to this call's token even after a later Show
        // replaces anim.
        var cts = anim = new CancellationTokenSource();
        current = index;

        for (int i = 0; i < tabs.Count; i++)
            tabs[i].Button.Classes.Set("on", i == index);
        MovePill(tabs[index].Button, animate);

        // The fade runs only when a panel is already shown; the first Show builds directly.
        if (animate && shown != null)
        {
            Relayout?.Invoke(true);
            var old = shown;
            await Motion.Tween(this, 120, Motion.InCubic, t => old.Opacity = 1 - t, cts.Token);
            // A newer Show has taken over Body, so this call must not clear or fill it.
            if (cts.IsCancellationRequested) return;
        }

        Body.Children.Clear();
        shown = tabs[index].Build();
        Body.Children.Add(shown);
        if (!animate)
            return;

        // n is shared by the Select lambda and increments as ToList enumerates, so panels get
        // delays 0, 45, 90 ms and so on; ToList starts every rise now rather than lazily inside
        // WhenAll.
        int n = 0;
        var rows = shown.GetLogicalDescendants().OfType<Border>()
            .Where(b => b.Classes.Contains("panel"))
            .Select(p => Motion.Rise(p, 420, 45 * n++, 12, cts.Token))
            .ToList();
        shown.Opacity = 1;
        await Task.WhenAll(rows);
        // Only the call that was not superseded reports the end of the animation.
        if (!cts.IsCancellationRequested)
            Relayout?.Invoke(false);
    }

    /// <summary>
    /// Queued on the UI dispatcher at Render priority instead of run inline, so button bounds are
    /// read after the current work, including buttons that Bind has just added.
    /// </summary>
    private void MovePill(Button target, bool animate) => Dispatcher.UIThread.Post(() =>
    {
        var tr = Motion.EnsureTranslateTransform(TabPill);
        double x0 = tr.X;
        // The button's left edge in Tabs coordinates; 0 if the point cannot be translated.
        double x1 = target.TranslatePoint(default, Tabs)?.X ?? 0;
        // A NaN width means the pill has never been sized, so the first animated move only slides
        // and does not grow from zero.
        double w0 = TabPill.Width is double.NaN ? target.Bounds.Width : TabPill.Width;
        double w1 = target.Bounds.Width;
        if (!animate) { tr.X = x1; TabPill.Width = w1; return; }
        // Position and width are interpolated together over 380 ms; this tween takes no token, so
        // a tab switch does not stop it.
        Motion.Tween(this, 380, Motion.OutQuint, t =>
        {
            tr.X = Motion.Lerp(x0, x1, t);
            TabPill.Width = Motion.Lerp(w0, w1, t);
        });
    }, DispatcherPriority.Render);

    // ---------- pieces ----------

    // Save, then tell the owner whether the update source changed.
    private void Changed(bool sourceChanged = false)
    {
        // Called on every edit, including each keystroke in text boxes, so the file is written
        // that often.
        cfg.Save();
        Saved?.Invoke(sourceChanged);
    }

    private static Border Card(string title, string? sub, Control body, Control? headerRight = null)
    {
        // Title and optional subtitle go in the star column; headerRight, if given, sits in the
        // Auto column on the right.
        var head = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(0, 0, 0, 12) };
        var left = new StackPanel { Spacing = 2 };
        left.Children.Add(new TextBlock { Text = title.ToUpperInvariant(), Classes = { "h2" } });
        if (sub != null) left.Children.Add(new TextBlock { Text = sub, Classes = { "sub" } });
        head.Children.Add(left);
        if (headerRight != null)
        {
            Grid.SetColumn(headerRight, 1);
            headerRight.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(headerRight);
        }

        // The header row sizes to content and the body takes the remaining height.
        var stack = new Grid { RowDefinitions = new("Auto,*") };
        stack.Children.Add(head);
        Grid.SetRow(body, 1);
        stack.Children.Add(body);

        // Show finds the "panel" class to stagger the rise of each card, so cards built here
        // animate and other borders do not.
        return new Border
        {
            Classes = { "panel" }, Padding = new(22, 18, 14, 10),
            Child = stack,
        };
    }

    /// <summary>
    /// A tile with its own rounded ground - on an accent plate, flat rows
    /// disappear into the colour, so settings read as small cards.
    /// </summary>
    private static Border Tile(string title, string hint, Control right, bool stack = false)
    {
        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Children =
        {
            new TextBlock { Text = title, Classes = { "tt" } },
            new TextBlock { Text = hint, Classes = { "th" } },
        }};
        // The full caption, for when it is too long for the row.
        ToolTip.SetTip(text, hint);

        right.VerticalAlignment = VerticalAlignment.Center;
        Grid body;
        // Stacked tiles put the control under the caption for wide inputs such as text boxes;
        // otherwise it sits in a right column sized to its content.
        if (stack)
        {
            body = new Grid { RowDefinitions = new("Auto,Auto"), RowSpacing = 8 };
            Grid.SetRow(right, 1);
        }
        else
        {
            body = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 12 };
            Grid.SetColumn(right, 1);
        }
        body.Children.Add(text);
        body.Children.Add(right);

        return new Border { Classes = { "tile" }, Child = body };
    }

    /// <summary>
    /// A group of flag tiles as a grid, ordered left to right, top to
    /// bottom.
    /// </summary>
    private static UniformGrid Tiles(int columns, IEnumerable<Control> items)
    {
        // Children fill row by row: five items in two columns give three rows, the last holding
        // one item.
        var g = new UniformGrid { Columns = columns };
        foreach (var i in items) g.Children.Add(i);
        return g;
    }

    private ToggleSwitch Switch(bool value, Action<bool> set)
    {
        // IsChecked is set before the handler is attached, so building the switch neither calls
        // set nor saves.
        var t = new ToggleSwitch { OnContent = null, OffContent = null, IsChecked = value };
        t.IsCheckedChanged += (_, _) => { set(t.IsChecked == true); Changed(); };
        return t;
    }

    private ToggleSwitch FlagSwitch(string id) => Switch(cfg.Flags.Contains(id), on =>
    {
        cfg.Flags.Remove(id);
        if (on) cfg.Flags.Add(id);
    });

    private ComboBox Choice(IReadOnlyList<(string Id, string Name)> items, string current,
        Action<string> set, double width = 170, bool source = false)
    {
        // An id that is not in the list gives FindIndex -1, which Math.Max turns into 0, so the
        // first item shows while the config keeps its value until the user picks.
        var box = new ComboBox
        {
            ItemsSource = items.Select(i => i.Name).ToList(),
            SelectedIndex = Math.Max(0, items.ToList().FindIndex(i => i.Id == current)),
            Width = width,
        };
        box.SelectionChanged += (_, _) =>
        {
            // The guard skips a cleared selection, index -1, which has no matching id.
            if (box.SelectedIndex >= 0) { set(items[box.SelectedIndex].Id); Changed(source); }
        };
        return box;
    }

    private TextBox Text(string value, Action<string> set, string watermark = "", bool source = false)
    {
        var t = new TextBox { Text = value, Watermark = watermark };
        // The trimmed value is stored while the box keeps what was typed; an empty box stores "".
        t.TextChanged += (_, _) => { set(t.Text?.Trim() ?? ""); Changed(source); };
        return t;
    }

    /// <summary>
    /// PATH is split on ':' and only the file's existence is tested; with PATH unset the single
    /// empty entry makes Path.Combine return cmd alone, checked against the working directory.
    /// </summary>
    private static bool Has(string cmd) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':')
        .Any(d => File.Exists(Path.Combine(d, cmd)));

    /// <summary>
    /// A flag as a tile with a switch, dimmed and non-interactive when
    /// its backend isn't installed.
    /// </summary>
    private Control FlagTile(Flag f)
    {
        // Flags wrapped by gamescope are not dimmed here, because the Gamescope tab disables its
        // whole body when gamescope is absent.
        bool missing = f.Wrapper is { } w && w != "gamescope" && !Has(w);
        // When the wrapper is missing, its install message replaces the usual hint.
        var t = Tile(f.Label, missing ? $"{f.Wrapper} isn't installed." : f.Hint, FlagSwitch(f.Id));
        t.IsEnabled = !missing;
        return t;
    }

    /// <summary>
    /// Each card gets its own star column, so two cards share the width evenly.
    /// </summary>
    private static Grid Columns(params Control[] cards)
    {
        var g = new Grid { ColumnSpacing = 14 };
        foreach (var c in cards)
        {
            g.ColumnDefinitions.Add(new(GridLength.Star));
            Grid.SetColumn(c, g.ColumnDefinitions.Count - 1);
            // Top alignment keeps a shorter card from stretching to its neighbour's height.
            c.VerticalAlignment = VerticalAlignment.Top;
            g.Children.Add(c);
        }
        return g;
    }

    // ---------- tabs ----------

    private Control General()
    {
        var launcherBody = new StackPanel();
        launcherBody.Children.Add(Tile("Close when the game starts", "Otherwise it stays open in the background.",
            Switch(cfg.CloseOnLaunch, v => cfg.CloseOnLaunch = v)));
        launcherBody.Children.Add(Tile("Check for updates on start", "Looks for a newer version every time it opens.",
            Switch(cfg.AutoUpdate, v => cfg.AutoUpdate = v)));
        // source: true makes a channel change report Saved(true).
        launcherBody.Children.Add(Tile("Update channel", "Beta gets changes earlier and may be less stable.",
            Choice(new[] { ("stable", "Stable"), ("beta", "Beta") }, cfg.Channel, v => cfg.Channel = v,
                140, source: true)));

        var connectionBody = new StackPanel();
        connectionBody.Children.Add(Tile("Game server", "Sign-in, characters and saves.",
            Text(cfg.GameApiUrl, v => cfg.GameApiUrl = v, "https://api.game-server.example"), stack: true));
        connectionBody.Children.Add(Tile("Launcher service", "News, versions and server status.",
            Text(cfg.ApiUrl, v => cfg.ApiUrl = v, "https://…workers.dev", source: true), stack: true));

        return Columns(
            Card("Launcher", "How the launcher behaves.", launcherBody),
            Card("Connection", "Only change these if you were given different addresses.", connectionBody));
    }

    private Control Graphics()
    {
        // Off Linux the Game card is paired with an empty Panel, so it still takes half the width
        // as in the two-column layout.
        var game = Card("Game", "Passed to the game when you press Play.", new StackPanel
        {
            Children =
            {
                Tile("Graphics API", "Auto uses the game's default (Direct3D 12, Vulkan fallback).",
                    Choice(new[] { ("auto", "Auto"), ("d3d12", "Direct3D 12"), ("vulkan", "Vulkan") },
                        cfg.Renderer, v => cfg.Renderer = v, 160)),
                Tile("Launch options", "Advanced. Passed to the game exactly as typed.",
                    Text(cfg.ExtraArgs, v => cfg.ExtraArgs = v, "-screen-fullscreen 0"), stack: true),
            }
        });

        // The upscaling and tools flags go through Proton and Gamescope,
        // so only Linux shows them.
        if (!OperatingSystem.IsLinux())
            return Columns(game, new Panel());

        var upscaling = Card("Upscaling", "Swaps in newer upscalers through Proton.",
            Tiles(1, LaunchCatalog.Flags.Where(f => f.Group == LaunchCatalog.DisplayGroup).Select(FlagTile)));

        var tools = Card("Performance & overlays", null,
            Tiles(2, LaunchCatalog.Flags.Where(f => f.Group == LaunchCatalog.ToolsGroup).Select(FlagTile)));

        // Game and tools stack in the left column, with upscaling on the right.
        var right = new StackPanel { Spacing = 14, Children = { game, tools } };

        return Columns(right, upscaling);
    }

    private Control ProtonTab()
    {
        var installs = Proton.Find();
        // Resolving the empty path shows which install Automatic would pick, for the first
        // choice's label.
        var auto = Proton.Resolve("", installs);

        // The empty id stands for Automatic and matches an empty ProtonPath; a saved path that is
        // no longer installed matches nothing, so the box falls back to Automatic.
        var choices = new List<(string, string)> { ("", $"Automatic  ·  {auto?.Name ?? "none found"}") };
        choices.AddRange(installs.Select(i => (i.Path, i.Name)));

        var version = Tile("Proton version", installs.Count == 0
                ? "None found. Install one with Steam or ProtonUp-Qt."
                : $"{installs.Count} installed. Automatic prefers the newest GE or CachyOS build.",
            Choice(choices, cfg.ProtonPath, v => cfg.ProtonPath = v, 330));
        var umu = Tile("umu-launcher", Has("umu-run")
                ? "Run inside the Steam Runtime container."
                : "umu-run isn't installed.",
            Switch(cfg.UseUmu, v => cfg.UseUmu = v));
        umu.IsEnabled = Has("umu-run");
        // The second column of the 2*,* grid; version stays in column 0.
        Grid.SetColumn(umu, 1);

        var compat = Card("Compatibility layer",
            "The game is a Windows build; on Linux it runs through Proton.",
            new Grid
            {
                ColumnDefinitions = new("2*,*"),
                Children = { version, umu }
            });
        var options = Card("Proton options", null,
            Tiles(3, LaunchCatalog.Flags.Where(f => f.Group == LaunchCatalog.ProtonGroup).Select(FlagTile)));

        return new StackPanel { Spacing = 14, Children = { compat, options } };
    }

    private Control Gamescope()
    {
        bool has = Has("gamescope");

        var master = FlagSwitch("gamescope");
        master.IsEnabled = has;
        // The options are usable only when gamescope is installed and its flag is on; the master
        // switch is disabled when it is missing, so the handler below can only fire when it is
        // installed.
        var body = new StackPanel { IsEnabled = cfg.Flags.Contains("gamescope") && has };
        master.IsCheckedChanged += (_, _) => body.IsEnabled = master.IsChecked == true;

        body.Children.Add(Tiles(3, new Control[]
        {
            Tile("Window", "", Choice(ToLabeledPairs(LaunchCatalog.Modes),
                cfg.Opts.GetValueOrDefault("gs.mode", "windowed"), v => cfg.Opts["gs.mode"] = v, 130)),
            Tile("Upscaler", "", Choice(LaunchCatalog.Filters.Select(f => (f, f is "fsr" or "nis" or "sgsr"
                    ? f.ToUpperInvariant() : char.ToUpperInvariant(f[0]) + f[1..])).ToArray(),
                cfg.Opts.GetValueOrDefault("gs.filter", "default"), v => cfg.Opts["gs.filter"] = v, 130)),
            Tile("Scaling", "", Choice(ToLabeledPairs(LaunchCatalog.Scalers),
                cfg.Opts.GetValueOrDefault("gs.scaler", "auto"), v => cfg.Opts["gs.scaler"] = v, 130)),
        }));

        // Sizes and rates as labelled boxes; empty removes the value.
        var nums = new UniformGrid { Columns = 5, Margin = new(0, 2, 8, 10) };
        foreach (var (key, label, arg, placeholder) in LaunchCatalog.GsValues)
        {
            var box = Text(cfg.Opts.GetValueOrDefault(key, ""), v =>
            {
                // An empty box removes the key, which the "Auto" watermark reflects, so a blank
                // field never saves an empty string.
                if (v.Length == 0) cfg.Opts.Remove(key); else cfg.Opts[key] = v;
            }, "Auto");
            // Trim drops the trailing spaces when placeholder is empty.
            ToolTip.SetTip(box, $"{arg}   {placeholder}".Trim());
            nums.Children.Add(new StackPanel
            {
                Spacing = 5, Margin = new(0, 0, 10, 8),
                Children = { new TextBlock { Text = label.ToUpperInvariant(), Classes = { "fl" } }, box }
            });
        }
        body.Children.Add(nums);

        // The master gamescope flag is left out because its switch sits in the card header.
        body.Children.Add(Tiles(3, LaunchCatalog.Flags.Where(f => f.Group == LaunchCatalog.GamescopeGroup && f.Id != "gamescope").Select(FlagTile)));

        var status = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = has ? "Enabled" : "Not installed", Classes = { "th" },
                    VerticalAlignment = VerticalAlignment.Center},
                master,
            }
        };

        // The status text and master switch go in as headerRight, the card's top-right corner.
        return Card("Gamescope", "Nested compositor: HDR, adaptive sync, upscaling and frame limiting.",
            body, status);
    }

    private Control Advanced()
    {
        var env = new TextBox
        {
            Text = cfg.ExtraEnv, AcceptsReturn = true, Height = 170,
            Watermark = "KEY=VALUE, one per line", TextWrapping = TextWrapping.NoWrap,
            FontFamily = new("monospace"),
        };
        // Stored untrimmed, unlike Text, so the lines are kept exactly as typed.
        env.TextChanged += (_, _) => { cfg.ExtraEnv = env.Text ?? ""; Changed(); };

        // Read-only; trimming from the start keeps the end of a long path visible, with the full
        // path in the tooltip.
        var prefix = new TextBlock { Text = cfg.PrefixPath, Classes = { "th" }, TextTrimming = TextTrimming.PrefixCharacterEllipsis };
        ToolTip.SetTip(prefix, cfg.PrefixPath);

        var leftCard = Card("Environment", "Applied last, so these override every option.", env);
        var rightCard = Card("Extras", null, new StackPanel
        {
            Children =
            {
                Tile("Extra gamescope arguments", "Added after the options above.",
                    Text(cfg.GamescopeArgs, v => cfg.GamescopeArgs = v, "--prefer-output DP-1"), stack: true),
                Tile("Wine prefix", "Created on the first launch.", prefix, stack: true),
            }
        });

        return Columns(leftCard, rightCard);
    }

    /// <summary>
    /// The id is kept and the label has its first letter uppercased, so "windowed" becomes
    /// ("windowed", "Windowed").
    /// </summary>
    internal static (string, string)[] ToLabeledPairs(string[] values) =>
        values.Select(x => (x, char.ToUpperInvariant(x[0]) + x[1..])).ToArray();
}
