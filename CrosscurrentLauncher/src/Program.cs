/*
 * Dispatches the command line: the two self-check flags return their own exit codes, quiet
 * uninstall and quiet setup run without a window and print results to the console, and any other
 * arguments start the Avalonia desktop app in uninstall, setup or launcher mode.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Platform;

namespace Crosscurrent.Launcher;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args is { Length: 2 } && args[0] == "--check-sources")
            return Sources.SelfCheck(args[1]);
        if (args is { Length: 1 } && args[0] == "--check-launch")
            return LaunchPlan.SelfCheck();
        if (args.Contains("--uninstall") && args.Contains("--quiet"))
        {
            Installer.Uninstall();
            return 0;
        }
        if (args.Contains("--setup") && args.Contains("--quiet"))
        {
            // When --dir is absent or is the last argument, the install falls back to
            // Installer.DefaultDir.
            var di = Array.IndexOf(args, "--dir");
            Console.WriteLine(Installer.Install(di >= 0 && di + 1 < args.Length
                ? args[di + 1] : Installer.DefaultDir,
                !args.Contains("--no-desktop"),
                new Progress<(double, string)>(p => Console.WriteLine(p.Item2))).GetAwaiter().GetResult());
            return 0;
        }
        App.Mode = args.Contains("--uninstall") ? App.StartMode.Uninstall
            : Installer.ShouldShowSetup(args) ? App.StartMode.Setup
            : App.StartMode.Launcher;
        // Tools.Ensure runs only in launcher mode, before the window starts.
        if (App.Mode == App.StartMode.Launcher)
            Tools.Ensure();
        AppBuilder.Configure<App>().UsePlatformDetect()
            .StartWithClassicDesktopLifetime(args);
        return 0;
    }
}
