/*
 * Starts the Avalonia application and, under a classic desktop lifetime, picks the main window
 * from Mode: Setup opens SetupWindow, Uninstall opens SetupWindow(true), and any other value opens
 * MainWindow. Mode is read only here, so it must be set before framework initialization completes.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace Crosscurrent.Launcher;

public partial class App : Application
{
    public enum StartMode { Launcher, Setup, Uninstall }

    /// Which window opens, set by Program.Main from the command line.
    public static StartMode Mode { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = Mode switch
            {
                StartMode.Setup => new SetupWindow(),
                StartMode.Uninstall => new SetupWindow(true),
                _ => new MainWindow(),
            };
        base.OnFrameworkInitializationCompleted();
    }
}
