/*
 * Shows the signed-in account's characters as slot cards, lets the player choose which one the
 * launcher plays as, and runs a creation overlay for empty slots. Load takes the config, session
 * and api, fetches creation options and the character list, then Render rebuilds the dot row and
 * one card per slot. Filled cards call Pick, which stores the chosen id in the session, saves it,
 * raises Selected and renders again. Empty cards open the creator, whose generation chips, starter
 * cards, sex choice and name box feed Validate, and OnCreate sends the request, then adds and
 * picks the new character.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Crosscurrent.Launcher;

/// <summary>
/// The account overview: chosen character, the other two slots, character creation.
/// </summary>
public partial class CharactersPage : UserControl
{
    /// <summary>
    /// SignInRequested is raised only by OnSignIn, Selected only by Pick, and Notify carries short
    /// messages for the player.
    /// </summary>
    public event Action? SignInRequested;
    public event Action<CharacterInfo>? Selected;
    public event Action<string>? Notify;

    /// <summary>
    /// These starting objects are replaced on every Load call; Pick, Current and OnCreate use
    /// whatever session and api Load last received.
    /// </summary>
    private Config cfg = new();
    private Session session = new();
    private Api api = new(new Config());
    private List<CharacterInfo> characters = new();
    /// <summary>
    /// Fetched on the first successful Load and then kept; while null, Render assumes 3 slots and
    /// OpenCreator refuses to open.
    /// </summary>
    private CreationOptions? options;
    /// <summary>
    /// True only while a create request is in flight, so Validate keeps the Create button disabled
    /// even if the name or choices change meanwhile.
    /// </summary>
    private bool creating;

    // The Discord mark, traced once and shared by the welcome badge and the sign-in button.
    private const string DiscordPath = "M20.32 4.37a19.8 19.8 0 0 0-4.89-1.52.07.07 0 0 0-.08.04c-.21.38-.44.87-.61 1.25a18.27 18.27 0 0 0-5.49 0 12.64 12.64 0 0 0-.62-1.25.08.08 0 0 0-.08-.04 19.74 19.74 0 0 0-4.88 1.52.07.07 0 0 0-.03.03C.53 9.05-.32 13.58.1 18.06a.08.08 0 0 0 .03.06 19.9 19.9 0 0 0 5.99 3.03.08.08 0 0 0 .08-.03c.46-.63.87-1.3 1.23-1.99a.08.08 0 0 0-.04-.11 13.1 13.1 0 0 1-1.87-.89.08.08 0 0 1-.01-.13l.37-.29a.07.07 0 0 1 .08-.01c3.93 1.79 8.18 1.79 12.06 0a.07.07 0 0 1 .08.01l.37.29a.08.08 0 0 1-.01.13 12.3 12.3 0 0 1-1.87.89.08.08 0 0 0-.04.11c.36.7.77 1.36 1.22 1.99a.08.08 0 0 0 .09.03 19.84 19.84 0 0 0 6-3.03.08.08 0 0 0 .03-.06c.5-5.18-.84-9.67-3.55-13.66a.06.06 0 0 0-.03-.03zM8.02 15.33c-1.18 0-2.16-1.08-2.16-2.42s.96-2.42 2.16-2.42c1.21 0 2.18 1.1 2.16 2.42 0 1.34-.96 2.42-2.16 2.42zm7.97 0c-1.18 0-2.15-1.08-2.15-2.42s.95-2.42 2.15-2.42c1.21 0 2.18 1.1 2.16 2.42 0 1.34-.95 2.42-2.16 2.42z";

    /// <summary>
    /// Both Discord icons share one parsed geometry; if parsing throws, a simple fallback outline
    /// is used so the page still builds.
    /// </summary>
    public CharactersPage()
    {
        InitializeComponent();
        try { DiscordMark.Data = SignInDiscordMark.Data = StreamGeometry.Parse(DiscordPath); }
        catch { DiscordMark.Data = SignInDiscordMark.Data = StreamGeometry.Parse("M4 4h16v12H7l-3 3z"); }
    }

    /// <summary>
    /// Signed out, the welcome panel shows, the list is emptied and the method returns before
    /// Render, so the roster panel is only hidden and not rebuilt. Signed in, a failure in either
    /// request only raises Notify, and Render still runs with whatever list the page already held.
    /// </summary>
    public async Task Load(Config c, Session s, Api a)
    {
        cfg = c; session = s; api = a;
        Welcome.IsVisible = !s.SignedIn;
        Roster.IsVisible = s.SignedIn;
        if (!s.SignedIn) { characters = new(); return; }
        try
        {
            // The ??= skips the options request once any earlier Load has stored them.
            options ??= await a.Options();
            characters = await a.Characters(s.Token);
            // A character deleted elsewhere leaves the saved id pointing at nothing.
            // Fall back to the first.
            if (characters.Count > 0 && characters.All(x => x.Id != s.CharacterId)) Pick(characters[0]);
        }
        catch { Notify?.Invoke("Couldn't reach the game server."); }
        // Runs after both success and failure so the slot row always reflects the current list.
        Render();
    }

    /// <summary>The character the launcher will start the game as.</summary>
    public CharacterInfo? Current => characters.FirstOrDefault(x => x.Id == session.CharacterId);

    /// <summary>
    /// The session is saved before listeners hear of the change, and the page renders again so the
    /// highlight and the "Play as" buttons move to the new choice.
    /// </summary>
    private void Pick(CharacterInfo c)
    {
        session.CharacterId = c.Id;
        session.Save();
        Selected?.Invoke(c);
        Render();
    }

    /// <summary>
    /// Rebuilds everything from scratch on each call. Example: 2 characters and 3 slots give "2 of
    /// 3 slots used", two cyan dots and one faint one, and cards Filled, Filled, Empty(3, 3) in
    /// columns 0 to 2. Only the first slots characters get a card.
    /// </summary>
    private void Render()
    {
        Slots.Children.Clear();
        int slots = options?.Slots ?? 3;
        SlotCount.Text = $"{characters.Count} of {slots} slots used";

        SlotDots.Children.Clear();
        for (int i = 0; i < slots; i++)
            SlotDots.Children.Add(new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = Brush.Parse(i < characters.Count ? "#45D8F5" : "#33FFFFFF")
            });

        for (int i = 0; i < slots; i++)
        {
            Control card = i < characters.Count ? Filled(characters[i]) : Empty(i + 1, slots);
            Grid.SetColumn(card, i);
            Slots.Children.Add(card);
            // The returned task is discarded, so Render does not wait for the card animation; the
            // third argument grows by 60 per column.
            _ = Motion.Rise(card, 460, 60 * i, 18);
        }
    }

    // ---------- cards ----------

    private static LinearGradientBrush Grad(string a, string b, double x1 = 1, double y1 = 1) => new()
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(x1, y1, RelativeUnit.Relative),
        GradientStops = { new GradientStop(Color.Parse(a), 0), new GradientStop(Color.Parse(b), 1) }
    };

    /// <summary>
    /// With no dot colour the chip holds only its label; with one, a small coloured circle precedes
    /// the text.
    /// </summary>
    private static Border Chip(string text, string? dot = null)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (dot != null)
            row.Children.Add(new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = Brush.Parse(dot),
                VerticalAlignment = VerticalAlignment.Center
            });
        row.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush.Parse("#DCE8F7")
        });
        return new Border { Classes = { "chip" }, Child = row };
    }

    /// <summary>
    /// Builds a layered card: tinted art band, a fade over it, the round initial portrait and a
    /// footer with name, traits, creation date and the select control. Any Sex value other than
    /// "female" gets the boy label and blue palette.
    /// </summary>
    private Control Filled(CharacterInfo c)
    {
        bool on = c.Id == session.CharacterId;
        bool girl = c.Sex == "female";
        string accent = girl ? "#FFB3CF" : "#8FDCF7";
        string deep = girl ? "#D95A97" : "#2F78BC";
        // A null starter yields the neutral "Chosen in-game" look rather than a starter palette.
        var look = StarterLook(c.Starter);
        // Example: species 155 sits at index 4 in GenStarters, so gen is 4 / 3 + 1 = 2; a null or
        // unlisted species leaves gen null and the chip shows the look's name alone.
        int? gen = c.Starter is int species && Array.IndexOf(GenStarters, species) is int i && i >= 0 ? i / 3 + 1 : null;

        // Art sits across the card's top. A fixed-height layer whose own gradient runs to
        // transparent does the fading, with a colour layer laid under it - two animated
        // backgrounds on one border flicker, a single gradient layer does not.
        var artWash = new Border
        {
            Height = 110,
            VerticalAlignment = VerticalAlignment.Top,
            Background = Grad(look.top ?? "", look.bottom, 1, 1),
            Opacity = 0.55
        };
        // Runs from fully transparent at the top to the card's own background colour, so the art
        // band blends into the card below it.
        var fade = new Border
        {
            Height = 110,
            VerticalAlignment = VerticalAlignment.Top,
            Background = Grad("#000F3068", "#FF0F3068", 0, 1)
        };

        // The character's initial stands in for a portrait.
        var portrait = new Panel { Width = 104, Height = 104, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 50, 0, 0) };
        // The outer disc in the card colour leaves a 5-pixel rim around the gradient circle drawn
        // inside it.
        portrait.Children.Add(new Ellipse { Fill = Brush.Parse("#0F3068") });
        // The selected card gets a cyan, thicker outline; others get a faint 1.5-pixel one.
        portrait.Children.Add(new Ellipse
        {
            Margin = new Thickness(5),
            Fill = Grad(accent, deep),
            Stroke = Brush.Parse(on ? "#45D8F5" : "#40FFFFFF"),
            StrokeThickness = on ? 3 : 1.5
        });
        // Only the first character of the name is shown, uppercased with invariant culture rules.
        portrait.Children.Add(new TextBlock
        {
            Text = c.Name[..1].ToUpperInvariant(),
            FontSize = 42,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        // Inserted at index 0 so the glow draws behind both discs; the radius of 52 is half the
        // 104-pixel panel, making the shadow round.
        if (on) portrait.Children.Insert(0, new Border
        {
            CornerRadius = new CornerRadius(52),
            BoxShadow = BoxShadows.Parse("0 0 28 4 #7045D8F5")
        });

        var traits = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        traits.Children.Add(Chip(girl ? "Girl" : "Boy"));
        // Example: starter 4 shows "Ember · Gen 1" with an orange dot taken from that look's
        // bottom colour.
        traits.Children.Add(Chip(gen is int g ? $"{look.name} · Gen {g}" : look.name, look.bottom));

        Control state;
        if (on)
        {
            // "Selected" only reads as such if it looks unclickable - a button here suggested
            // otherwise, and double-clicking the card does the same job anyway.
            state = new Border
            {
                Height = 40,
                CornerRadius = new CornerRadius(11),
                Background = Brush.Parse("#2645D8F5"),
                BorderBrush = Brush.Parse("#6645D8F5"),
                BorderThickness = new Thickness(1),
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new PathIcon
                        {
                            Width = 15,
                            Height = 15,
                            Foreground = Brush.Parse("#45D8F5"),
                            Data = StreamGeometry.Parse("M9 16.2L4.8 12l-1.4 1.4L9 19 21 7l-1.4-1.4L9 16.2z")
                        },
                        new TextBlock { Text = "Selected", FontSize = 13.5, FontWeight = FontWeight.SemiBold, Foreground = Brush.Parse("#9FEAFB") }
                    }
                }
            };
        }
        else
        {
            // Stretches across the footer so every unselected card offers the same full-width
            // target.
            var pick = new Button
            {
                Classes = { "flat", "solid" },
                Height = 40,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Content = new TextBlock { Text = "Play as " + c.Name, FontSize = 13.5, FontWeight = FontWeight.SemiBold }
            };
            pick.Click += (_, _) => Pick(c);
            state = pick;
        }

        // Bottom-aligned inside the card grid, so the name, traits and select control sit under
        // the portrait.
        var foot = new StackPanel { Spacing = 10, Margin = new Thickness(22, 0, 22, 22), VerticalAlignment = VerticalAlignment.Bottom };
        foot.Children.Add(new TextBlock
        {
            Text = c.Name,
            FontSize = 24,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        foot.Children.Add(traits);
        // Created is read as Unix milliseconds and shown in local time as the full month name, day
        // and four-digit year.
        foot.Children.Add(new TextBlock
        {
            Text = "Since " + DateTimeOffset.FromUnixTimeMilliseconds(c.Created).ToLocalTime().ToString("MMMM d, yyyy"),
            FontSize = 11.5,
            Foreground = Brush.Parse("#8FA9CE"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        });
        foot.Children.Add(state);

        // Grid children draw in order, so the wash sits lowest, then the fade, the portrait and
        // finally the footer.
        var card = new Border
        {
            Classes = { "slot" },
            Background = Brush.Parse("#F00F3068"),
            BorderBrush = Brush.Parse(on ? "#9945D8F5" : "#4D8FCBF5"),
            Child = new Grid { Children = { artWash, fade, portrait, foot } }
        };

        // Double-click anywhere on the card selects it (a single click never acts, so the
        // card can't be switched by accident).
        if (!on)
        {
            card.Cursor = new Cursor(StandardCursorType.Hand);
            card.DoubleTapped += (_, _) => Pick(c);
        }
        return card;
    }

    /// <summary>The placeholder card for an unused slot - a call to make a character.</summary>
    private Control Empty(int number, int slots)
    {
        // A dashed rounded outline inset 8 pixels from the card edge marks the slot as open.
        var fence = new Rectangle
        {
            RadiusX = 18,
            RadiusY = 18,
            Stroke = Brush.Parse("#597FC3F0"),
            StrokeThickness = 1.5,
            StrokeDashArray = new AvaloniaList<double> { 6, 5 },
            Margin = new Thickness(8)
        };
        var plus = new Panel { Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Center };
        plus.Children.Add(new Ellipse { Fill = Brush.Parse("#262F86CC"), Stroke = Brush.Parse("#667FC3F0"), StrokeThickness = 1.5 });
        plus.Children.Add(new PathIcon { Width = 26, Height = 26, Foreground = Brush.Parse("#9FDBFF"), Data = StreamGeometry.Parse("M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z") });

        // The transparent border keeps the same border space as filled cards while showing no
        // edge.
        var card = new Border
        {
            Classes = { "slot", "empty" },
            Background = Brush.Parse("#B00D2E63"),
            BorderBrush = Brush.Parse("#00FFFFFF"),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new Grid
            {
                Children =
                {
                    fence,
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Spacing = 12,
                        Children =
                        {
                            plus,
                            new TextBlock { Text = "New character", FontSize = 17, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center },
                            new TextBlock { Text = $"Slot {number} of {slots}", FontSize = 12, Foreground = Brush.Parse("#8FA9CE"), HorizontalAlignment = HorizontalAlignment.Center }
                        }
                    }
                }
            }
        };
        // Unlike filled cards, a single press acts here, since opening the creator changes nothing
        // until Create succeeds.
        card.PointerPressed += (_, _) => OpenCreator();
        return card;
    }

    // ---------- creation ----------

    // Each starter is painted with its real palette so the picker reads as the family
    // it belongs to, rather than three near-identical green squares.
    private static readonly (string name, string top, string bottom)[] StarterLooks =
    {
        ("Leaf", "#8BE38F", "#2E9E56"),
        ("Ember", "#FFB36B", "#E8492F"),
        ("Tide", "#8FD6FF", "#2F6FD1"),
    };

    /// <summary>First three starters of each generation, in national-dex order.</summary>
    private static readonly int[] GenStarters =
    {
        1, 4, 7,
        152, 155, 158,
        252, 255, 258,
        387, 390, 393,
        495, 498, 501,
        650, 653, 656,
        722, 725, 728
    };

    // Generation chosen in the creator.
    private int gen;

    /// <summary>
    /// Known species map through their position in the generation, e.g. 390 is at index 10, and 10
    /// % 3 = 1 picks Ember; a species missing from GenStarters falls to the first look.
    /// </summary>
    private static (string name, string top, string bottom) StarterLook(int? species)
    {
        if (species is int s) return StarterLooks[Math.Max(0, StarterIndex(s))];
        return ("Chosen in-game", "#8FA9CE", "#5E86B8");
    }

    /// <summary>Position within the starter's generation, so the three names apply
    /// to every generation.</summary>
    private static int StarterIndex(int species)
    {
        // Returns 0 for unknown species, so callers always get an index from 0 to 2.
        int at = Array.IndexOf(GenStarters, species);
        return at < 0 ? 0 : at % 3;
    }

    /// <summary>
    /// An empty string means no appearance chosen yet; starterIndex of -1 means no starter,
    /// otherwise it is an index into the whole starter list of the first region (gen * 3 +
    /// position), not 0 to 2.
    /// </summary>
    private string sex = "";
    private int starterIndex = -1;

    /// <summary>
    /// Every opening clears the previous attempt's choices, name and messages and resets to the
    /// first generation before the overlay fades in. The number of generations rounds up, e.g. 21
    /// starters give 7 chips and 20 starters also give 7, the last with two cards.
    /// </summary>
    private async void OpenCreator()
    {
        if (options == null || options.Regions.Count == 0)
        {
            Notify?.Invoke("Character creation isn't open yet.");
            return;
        }
        sex = "";
        starterIndex = -1;
        NameBox.Text = "";
        NameHint.Text = CreateError.Text = "";
        SexMale.Classes.Remove("on");
        SexFemale.Classes.Remove("on");
        gen = 0;
        GenRow.Children.Clear();
        int gens = (options.Regions[0].Starters.Count + 2) / 3;
        for (int i = 0; i < gens; i++)
        {
            var chip = new Border
            {
                Classes = { "gen" },
                Tag = i,
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    FontSize = 12.5,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White
                }
            };
            // The chip's Tag holds its generation index; switching generation keeps starterIndex,
            // so a starter picked elsewhere stays chosen while its card is not on screen.
            chip.PointerPressed += (p, _) => { gen = (int)((Control)p!).Tag!; ShowStarters(); };
            GenRow.Children.Add(chip);
        }
        ShowStarters();
        Creator.IsVisible = true;
        // Focus and Validate wait until the fade-in finishes, and Validate sets the Create button
        // to disabled because nothing is chosen yet.
        await Motion.Tween(this, 260, Motion.OutCubic, p => Creator.Opacity = p);
        NameBox.Focus();
        Validate();
    }

    /// <summary>Cards reload per generation.</summary>
    private void ShowStarters()
    {
        // Only the chip whose Tag equals gen keeps the "on" class.
        foreach (Border chip in GenRow.Children) chip.Classes.Set("on", (int)chip.Tag! == gen);
        Starters.Children.Clear();
        var starters = options!.Regions[0].Starters;
        // Shows up to three cards, fewer in a partial last generation: with 20 starters and gen 6
        // only indexes 18 and 19 appear. Names and colours come from the position n, not from the
        // species.
        for (int n = 0; n < 3 && gen * 3 + n < starters.Count; n++)
        {
            var (name, top, bottom) = StarterLooks[n];
            var card = new Border
            {
                Classes = { "pick" },
                Tag = gen * 3 + n,
                Height = 96,
                Child = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 6,
                    Children =
                    {
                        new Ellipse
                        {
                            Width = 40,
                            Height = 40,
                            Fill = new LinearGradientBrush
                            {
                                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                                GradientStops = { new GradientStop(Color.Parse(top), 0), new GradientStop(Color.Parse(bottom), 1) }
                            }
                        },
                        new TextBlock { Text = name, Foreground = Brushes.White, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center }
                    }
                }
            };
            card.PointerPressed += OnStarter;
            // Keeps the highlight on a previously chosen starter when its generation is shown
            // again.
            card.Classes.Set("on", (int)card.Tag! == starterIndex);
            Grid.SetColumn(card, n);
            Starters.Children.Add(card);
        }
    }

    /// <summary>
    /// Fades the overlay out and hides it, leaving opacity at 0 for the next fade-in; the entered
    /// values stay until OpenCreator clears them.
    /// </summary>
    private async void OnCancel(object? s, RoutedEventArgs e)
    {
        await Motion.Tween(this, 180, Motion.InCubic, p => Creator.Opacity = 1 - p);
        Creator.IsVisible = false;
    }

    /// <summary>
    /// The pressed control's Tag string becomes sex, and each option is marked "on" only when it
    /// matches.
    /// </summary>
    private void OnSex(object? s, PointerPressedEventArgs e)
    {
        sex = (string)((Control)s!).Tag!;
        SexMale.Classes.Set("on", sex == "male");
        SexFemale.Classes.Set("on", sex == "female");
        Validate();
    }

    private void OnStarter(object? s, PointerPressedEventArgs e)
    {
        // The Tag holds the absolute starter index set in ShowStarters, which OnCreate uses
        // directly.
        starterIndex = (int)((Control)s!).Tag!;
        foreach (Border b in Starters.Children) b.Classes.Set("on", (int)b.Tag! == starterIndex);
        Validate();
    }

    private void OnName(object? s, TextChangedEventArgs e) => Validate();

    /// <summary>Says why a typed name can't be used before it is sent, rather than after.</summary>
    private static string? NameProblem(string n)
    {
        // An empty name shows no hint, though Validate's length check still keeps Create disabled.
        if (n.Length == 0) return null;
        // Example: " Ash" or "Ash " gets this message; spaces inside the name pass.
        if (n != n.Trim()) return "No spaces at the start or end.";
        // Tabs, line breaks and other control characters are refused.
        if (n.Any(char.IsControl)) return "Letters, numbers and punctuation only.";
        return null;
    }

    private void Validate()
    {
        // Runs after every change to name, sex or starter, and after a failed request, so hint and
        // button always match the current input.
        string n = NameBox.Text ?? "";
        NameHint.Text = NameProblem(n) ?? "";
        // Create needs an appearance, a starter and a name of 1 to 12 characters with no problem
        // found, and no create request still pending. The upper bound matches the text box's MaxLength.
        CreateBtn.IsEnabled = !creating && sex != "" && starterIndex >= 0 && n.Length is >= 1 and <= 12
                              && NameProblem(n) == null;
    }

    /// <summary>
    /// Always uses the first region and the starter at the stored absolute index. Setting creating
    /// before the await stops Validate, run by typing during the request, from enabling Create
    /// again.
    /// </summary>
    private async void OnCreate(object? s, RoutedEventArgs e)
    {
        if (options == null) return;
        creating = true;
        CreateBtn.IsEnabled = false;
        var region = options.Regions[0];
        var (c, err) = await api.Create(session.Token, NameBox.Text!, sex, region.Id, region.Starters[starterIndex]);
        creating = false;
        if (c == null)
        {
            // Known server error codes get specific messages; any other code, including a null
            // one, gets the generic retry text.
            CreateError.Text = err switch
            {
                "slots_full" => "All three slots are used.",
                "invalid_name" => "That name isn't allowed.",
                "unauthorized" => "Your session ended — sign in again.",
                _ => "Couldn't create the character. Try again."
            };
            // Re-enables Create for the unchanged input now that no request is pending.
            Validate();
            return;
        }
        // The overlay closes at once without the fade, with opacity reset so the next OpenCreator
        // fades in from zero.
        Creator.IsVisible = false;
        Creator.Opacity = 0;
        characters.Add(c);
        // Pick saves the new character as the session choice, raises Selected and renders the new
        // card.
        Pick(c);
        Notify?.Invoke($"{c.Name} is ready.");
    }

    /// <summary>
    /// The page takes no sign-in action itself; it only forwards the request to listeners.
    /// </summary>
    private void OnSignIn(object? s, RoutedEventArgs e) => SignInRequested?.Invoke();
}
