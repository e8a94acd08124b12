/*
 * Runs the launcher's setup as a small step machine, where the step field records the current
 * screen and one Primary button does whatever that step calls for. Show switches the visible
 * panels, the button states and the text, and OnPrimary acts on the step and then moves to the
 * next one through Show. An install goes from Options to Working to Done, and an uninstall goes
 * from ConfirmUninstall to Uninstalled. The folder in dir, which Browse can change, is passed to
 * Installer.Install and later used as the working directory when the game launches.
 */
using System;
using System.Diagnostics;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;

namespace Crosscurrent.Launcher;

public partial class SetupWindow : Window
{
    private readonly bool uninstall;
    /// <summary>
    /// Set only when Installer.Install succeeds; while it is null, Done closes the window without
    /// launching anything.
    /// </summary>
    private string installedExe;
    /// <summary>
    /// Starts as Options, the enum's zero value, because the install path never calls Show before
    /// the first click.
    /// </summary>
    private Step step;
    /// <summary>
    /// Uses the existing installation's folder when there is one, so an update goes to the same
    /// place.
    /// </summary>
    private string dir = Installer.InstalledDir() ?? Installer.DefaultDir;

    public SetupWindow() : this(false) { }

    public SetupWindow(bool uninstall)
    {
        this.uninstall = uninstall;
        InitializeComponent();
        Art.Source = LoadAsset("hero.png");
        Logo.Source = LoadAsset("logo.png");
        VersionText.Text = "v" + Installer.Version;
        PathText.Text = dir;
        ToolTip.SetTip(PathText, dir);

        if (!OperatingSystem.IsWindows())
        {
            Blurb.Text = "Signs you in, keeps the game up to date and sets up your own game files. Installs for your account only; no root needed.";
            DesktopLabel.Text = "Add a launcher to my desktop";
        }

        if (uninstall)
        {
            Show(Step.ConfirmUninstall);
            return;
        }
        // A non-null result means a copy is already installed; the same Install flow runs, only
        // with update wording.
        if (Installer.InstalledDir() != null)
        {
            Heading.Text = "Update the launcher";
            PrimaryText.Text = "Update";
        }
    }

    internal static Bitmap LoadAsset(string name) =>
        new Bitmap(AssetLoader.Open(new Uri("avares://CrosscurrentLauncher/Assets/" + name)));

    private void Show(Step s)
    {
        step = s;
        Options.IsVisible = s == Step.Options;
        Working.IsVisible = s == Step.Working;
        // Disabling Primary during Working stops a second Install from starting while one is
        // running.
        Primary.IsEnabled = s != Step.Working;
        Secondary.IsVisible = s is Step.Options or Step.ConfirmUninstall;
        // Options and Working have no case here, so the heading and blurb keep whatever text they
        // already had.
        switch (s)
        {
            case Step.Done:
                Heading.Text = "You're all set";
                Blurb.Text = "CROSSCURRENT is installed. Launch it from here, "
                    + (OperatingSystem.IsWindows() ? "the Start menu" : "your app menu")
                    + (Desktop.IsChecked == true ? " or your desktop." : ".");
                PrimaryText.Text = "Launch";
                break;
            case Step.ConfirmUninstall:
                Heading.Text = "Uninstall CROSSCURRENT?";
                Blurb.Text = "Removes the launcher and its shortcuts. Your settings, sign-in and extracted game data stay in your user folder in case you come back.";
                PrimaryText.Text = "Uninstall";
                SecondaryText.Text = "Keep it";
                break;
            case Step.Uninstalled:
                Heading.Text = "Uninstalled";
                Blurb.Text = "CROSSCURRENT has been removed. Thanks for sailing with us.";
                PrimaryText.Text = "Close";
                break;
        }
    }

    private async void OnPrimary(object s, RoutedEventArgs e)
    {
        switch (step)
        {
            case Step.Options:
                Show(Step.Working);
                // Progress captures the UI context, so its callback can update the controls; a
                // fraction of 0.25 makes the bar 100 wide out of 400.
                var progress = new Progress<(double frac, string text)>(p =>
                {
                    StepText.Text = p.text;
                    BarFill.Width = 400 * p.frac;
                });
                try
                {
                    installedExe = await Installer.Install(dir, Desktop.IsChecked == true, progress);
                    Show(Step.Done);
                }
                catch (Exception ex)
                {
                    // Returning to Options lets the user retry or pick another folder; the error
                    // text is set after Show because Show leaves the Options text alone.
                    Show(Step.Options);
                    Blurb.Text = "Setup couldn't finish: " + ex.Message;
                }
                break;
            case Step.Done:
                if (installedExe != null)
                    Process.Start(new ProcessStartInfo(installedExe) { WorkingDirectory = dir, UseShellExecute = false });
                Close();
                break;
            case Step.ConfirmUninstall:
                // Runs synchronously on the UI thread, so the window waits until the removal
                // finishes.
                Installer.Uninstall();
                Show(Step.Uninstalled);
                break;
            // Covers Uninstalled; Working can't get here because Primary is disabled during that
            // step.
            default:
                Close();
                break;
        }
    }

    private async void OnBrowse(object s, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Install location" });
        if (folders.Count == 0) return;
        var path = folders[0].TryGetLocalPath();
        // A folder that has no local path is ignored, and the current dir stays.
        if (path == null) return;
        // Always install into a Crosscurrent folder so nothing's scattered about.
        dir = Path.GetFileName(path).Equals("Crosscurrent", StringComparison.OrdinalIgnoreCase) ? path : Path.Combine(path, "Crosscurrent");
        PathText.Text = dir;
        ToolTip.SetTip(PathText, dir);
    }

    // Drag the window by its top bar.
    private void OnDrag(object s, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
    }

    private void OnClose(object s, RoutedEventArgs e) => Close();

    private enum Step
    {
        Options,
        Working,
        Done,
        ConfirmUninstall,
        Uninstalled
    }
}
