/*
 * Builds the launcher's main window: the constructor loads embedded images into named controls,
 * maps page keys to their controls, and subscribes to events raised by the settings, files and
 * characters pages. When the window opens, the session is validated and the splash runs. The
 * splash starts a refresh, fades in the logo, waits for the refresh or a timeout, then flies the
 * logo into the header while the hero blur and veil fade. Frost fades share one cancellation
 * source, and a one-minute timer reloads status.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Crosscurrent.Launcher
{
    public partial class MainWindow : Window
    {
        private const string WebsiteUrl = "https://crosscurrent.example";
        private const string SupportUrl = "https://crosscurrent.example/support";
        private readonly Api api;
        private CancellationTokenSource? loginCts;
        /// <summary>
        /// Settings and files have no nav button, so their entry carries null.
        /// </summary>
        private readonly Dictionary<string, (Control page, Button? nav)> pages;
        private Manifest? pending;
        private readonly Config cfg = Config.Load();
        private readonly Session session = Session.Load();
        private string page = "home";
        private State state;
        private int toastId;
        /// <summary>
        /// Each frost fade cancels and replaces frostCts, so an older fade stops writing
        /// Frost.Opacity.
        /// </summary>
        private CancellationTokenSource? navCts, pillCts, frostCts;

        public MainWindow()
        {
            InitializeComponent();
            api = new Api(cfg);
            pages = new Dictionary<string, (Control, Button?)>
            {
                ["home"] = (HomePage, NavHome),
                ["characters"] = (CharsPg, NavChars),
                ["news"] = (NewsPg, NavNews),
                ["settings"] = (SettingsPg, null),
                ["files"] = (FilesPg, null),
            };

            // Assets + art
            Hero.Source = HeroBlur.Source = Asset("hero.png");
            Logo.Source = SplashLogo.Source = Asset("logo.png");
            // The splash later tweens this same BlurEffect's radius to zero and casts Hero.Effect
            // back to BlurEffect, so it must be set here.
            Hero.Effect = new BlurEffect { Radius = 40 };
            RemaskFrost();
            FeatArt.Background = new ImageBrush(Asset("feature.jpg")) { Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Right, AlignmentY = AlignmentY.Center };
            SrvArt.Background = new ImageBrush(Asset("card-status.png")) { Stretch = Stretch.Uniform, AlignmentX = AlignmentX.Right, AlignmentY = AlignmentY.Bottom };
            TrvArt.Background = new ImageBrush(Asset("card-travelers.png")) { Stretch = Stretch.Uniform, AlignmentX = AlignmentX.Right, AlignmentY = AlignmentY.Top };

            // On Windows the window background becomes transparent, so Root's rounded corners show
            // through.
            if (OperatingSystem.IsWindows())
            {
                Root.CornerRadius = new CornerRadius(18);
                Background = Brushes.Transparent;
                TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            }

            // Pages
            SettingsPg.Bind(cfg);
            // True means hide the frost before the settings page relayouts; false fades it back in
            // with a fresh mask.
            SettingsPg.Relayout += async hide => { if (hide) await FrostOut(); else await FrostIn(); };
            SettingsPg.Saved += async changed => { if (changed) await Refresh(); };
            // The folder browse finishes before the refresh starts.
            FilesPg.ChangeFolder += async () => { await Browse(); await Refresh(); };
            FilesPg.Repair += Repair;
            FilesPg.Sources.Notify += Toast;
            CharsPg.Notify += Toast;
            CharsPg.SignInRequested += () => SignIn();
            CharsPg.Selected += _ => UpdateAccountUi();
            UpdateAccountUi();
            Opened += async (_, _) => { ValidateSession(); await Splash_Run(); };

            // DispatcherTimer ticks on the UI thread, so LoadStatus can touch controls directly.
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            t.Tick += async (_, _) => await LoadStatus();
            t.Start();
        }

        // The frosted overlay mirrors the actual UI layer.
        private void RemaskFrost()
        {
            // The frost shows only where UiLayer draws; Stretch.None with top-left alignment keeps
            // the mask pixel-aligned instead of scaled.
            Frost.OpacityMask = new VisualBrush(UiLayer) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top };
        }

        private Task FrostOut()
        {
            frostCts?.Cancel();
            var cts = frostCts = new();
            // Starting from the current opacity lets an interrupted fade continue: from 0.6, at p
            // = 0.5 opacity is 0.3, reaching 0 after 130 ms.
            double from = Frost.Opacity;
            return Motion.Tween(this, 130, Motion.InCubic, p => Frost.Opacity = from * (1 - p), cts.Token);
        }

        private Task FrostIn()
        {
            frostCts?.Cancel();
            var cts = frostCts = new();
            // The mask is re-captured because UiLayer may have changed while the frost was hidden.
            RemaskFrost();
            double from = Frost.Opacity;
            return Motion.Tween(this, 320, Motion.OutCubic, p => Frost.Opacity = Motion.Lerp(from, 1, p), cts.Token);
        }


        // Each panel only reads part of a tall source image — crop instead of squashing.
        private static ImageBrush Crop(Bitmap b, string rect) =>
            new(b) { Stretch = Stretch.UniformToFill, SourceRect = RelativeRect.Parse(rect) };

        private static Bitmap Asset(string name) =>
            new(AssetLoader.Open(new Uri($"avares://CrosscurrentLauncher/Assets/{name}")));

        /// <summary>
        /// Scaling is about the top-left corner; callers pass offsets that recentre it.
        /// </summary>
        private void LogoAt(double scale, double dx, double dy)
        {
            SplashLogo.RenderTransform = new MatrixTransform(
                Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(dx, dy));
        }

        private async Task Splash_Run()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Refresh is started but not awaited yet, so it runs during the intro animation.
            var refresh = Refresh();
            // If the logo has not been measured, one Render-priority yield lets layout run so
            // Bounds is valid.
            if (SplashLogo.Bounds.Width == 0) await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
            double lw = SplashLogo.Bounds.Width, lh = SplashLogo.Bounds.Height;
            _ = Motion.Tween(this, 700, Motion.OutCubic, p => SplashStatus.Opacity = p, delayMs: 350);

            await Motion.Tween(this, 1000, Motion.OutQuint, p =>
            {
                SplashLogo.Opacity = p;
                double s = Motion.Lerp(.82, 1, p);
                // At p = 0, s = 0.82, so the logo is shifted by 9% of its size to stay centred and
                // starts 18 px lower; at p = 1 there is no offset.
                LogoAt(s, lw * (1 - s) / 2, lh * (1 - s) / 2 + 18 * (1 - p));
            });

            // Waits for refresh at most 3.5 s, then pads so the splash has shown for at least 1.5
            // s; past that, the delay is 0.
            await Task.WhenAny(refresh, Task.Delay(3500));
            await Task.Delay(Math.Max(0, 1500 - (int)sw.ElapsedMilliseconds));

            Splash.IsHitTestVisible = false;
            // Both positions are in Root coordinates; the ratio maps the splash logo's width onto
            // the header logo, with Math.Max avoiding division by zero.
            var from = SplashLogo.TranslatePoint(default, Root).GetValueOrDefault();
            var to = Logo.TranslatePoint(default, Root).GetValueOrDefault();
            double scale = Logo.Bounds.Width / Math.Max(1, lw);
            var blur = (BlurEffect)Hero.Effect!;
            _ = Motion.Tween(this, 260, Motion.OutCubic, p => SplashStatus.Opacity = 1 - p);
            _ = Motion.Tween(this, 700, Motion.OutCubic, p => Ripples.Opacity = 1 - p);
            _ = Motion.Tween(this, 900, Motion.InOutSine, p => SplashVeil.Opacity = 1 - p, delayMs: 120);
            _ = Motion.Tween(this, 1100, Motion.InOutSine, p => blur.Radius = 40 * (1 - p))
                .ContinueWith(_ => Hero.Effect = null, TaskScheduler.FromCurrentSynchronizationContext());
            Intro(420);

            await Motion.Tween(this, 1000, Motion.OutQuint, p =>
            {
                LogoAt(Motion.Lerp(1, scale, p), (to.X - from.X) * p, (to.Y - from.Y) * p);
            }, delayMs: 140);
            // The header logo is shown and the splash hidden only after the flight ends, where
            // both logos coincide.
            LogoPanel.Opacity = 1;
            Splash.IsVisible = false;
            await Motion.Tween(this, 600, Motion.OutCubic, p =>
            {
                LogoTag.Opacity = p;
                Motion.EnsureTranslateTransform(LogoTag).Y = 8 * (1 - p);
            });
        }

        private async Task Intro(int delay)
        {
            await Task.Delay(delay);
            // Each control loses the "pre" class 70 ms after the previous one.
            foreach (var c in new Control[] { Sidebar, Motto, Scrawl, PlayRow, Strip, FeaturedCard, NewsCard, StatusCard, TravelersCard, FooterBar })
            { c.Classes.Remove("pre"); await Task.Delay(70); }
            await Task.Delay(800);
            RemaskFrost();  // re-capture once everything has settled
        }

        private void OnParallax(object? s, PointerEventArgs e)
        {
            var p = e.GetPosition(Stage);
            var b = TransformOperations.CreateBuilder(1);
            // Layers move opposite the pointer: at the right edge X is (1 - 0.5) * -20 = -10 px,
            // so the range is ±10 px horizontally and ±6 px vertically; Math.Max guards a
            // zero-size stage.
            b.AppendTranslate((p.X / Math.Max(1, Stage.Bounds.Width) - .5) * -20, (p.Y / Math.Max(1, Stage.Bounds.Height) - .5) * -12);
            // Hero and frost share one transform so the frost stays aligned with the hero.
            HeroHost.RenderTransform = FrostHost.RenderTransform = b.Build();
        }
    }
}
