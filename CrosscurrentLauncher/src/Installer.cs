/*
 * Installs the running executable as a per-user app on Windows or Linux, records where it went,
 * and undoes all of that on uninstall. Install copies the process's own file into the target
 * folder and unpacks the embedded audio tools. It writes an ".installed" marker, then registers
 * the app: on Windows with shortcuts and an uninstall registry key, on Linux with menu and desktop
 * entries, an icon, a ~/.local/bin symlink and a text file holding the folder. InstalledDir reads
 * back whichever record the platform uses, and Uninstall deletes a folder only when it holds both
 * the executable and the marker. Tools unpacks the embedded zip either at install time or on
 * demand into the config folder, keyed by the assembly version.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Win32;

namespace Crosscurrent.Launcher;

public static class Installer
{
    /// <summary>
    /// Lives under HKCU, so registration is per-user and needs no elevation; RegisterWindows writes
    /// it, InstalledDir reads it and Uninstall removes it.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Crosscurrent";

    public static string ExeName => OperatingSystem.IsWindows() ? "CrosscurrentLauncher.exe" : "CrosscurrentLauncher";

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    /// <summary>
    /// An unset or empty XDG_DATA_HOME falls back to ~/.local/share, per the XDG base-directory
    /// convention.
    /// </summary>
    private static string XdgData =>
        Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } v
            ? v
            : Path.Combine(Home, ".local", "share");

    /// <summary>
    /// Asks xdg-user-dir for the user's desktop folder, which may be localized; failure, empty
    /// output or a missing folder falls back to ~/Desktop.
    /// </summary>
    private static string XdgDesktop()
    {
        try
        {
            var psi = new ProcessStartInfo("xdg-user-dir", "DESKTOP") { RedirectStandardOutput = true, UseShellExecute = false };
            using var p = Process.Start(psi);
            string? line = p?.StandardOutput.ReadToEnd().Trim();
            // Output is read to the end before waiting, so the two-second wait only bounds process
            // exit.
            p?.WaitForExit(2000);
            if (!string.IsNullOrEmpty(line) && Directory.Exists(line))
                return line;
        }
        catch { }
        return Path.Combine(Home, "Desktop");
    }

    public static string DefaultDir => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Crosscurrent")
        : Path.Combine(XdgData, "Crosscurrent", "app");
    private static string StartMenuLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Crosscurrent.lnk");
    private static string DesktopLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Crosscurrent.lnk");
    private static string MenuEntry => Path.Combine(XdgData, "applications", "online.crosscurrent.Launcher.desktop");
    private static string IconFile => Path.Combine(XdgData, "icons", "hicolor", "256x256", "apps", "crosscurrent.png");
    /// <summary>
    /// Computed on every access, so each read of DesktopEntry starts xdg-user-dir again.
    /// </summary>
    private static string DesktopEntry => Path.Combine(XdgDesktop(), "crosscurrent.desktop");
    private static string BinLink => Path.Combine(Home, ".local", "bin", "crosscurrent");
    private static string LinuxRecord => Path.Combine(XdgData, "Crosscurrent", "install-location");

    public static string Version => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// True when this file is the installer, not the installed launcher.
    public static bool ShouldShowSetup(string[] args)
    {
        // --portable overrides --setup, and platforms other than Windows and Linux never get
        // setup; otherwise --setup or an executable name starting with "CrosscurrentSetup" (any
        // case) selects it.
        if (args.Contains("--portable") || (!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux())) return false;
        return args.Contains("--setup")
               || Path.GetFileName(Environment.ProcessPath ?? "").StartsWith("CrosscurrentSetup", StringComparison.OrdinalIgnoreCase);
    }

    /// Recorded install folder, if the launcher is still in it.
    public static string? InstalledDir()
    {
        string? dir = null;
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            dir = key?.GetValue("InstallLocation") as string;
        }
        else if (File.Exists(LinuxRecord))
        {
            dir = File.ReadAllText(LinuxRecord).Trim();
        }

        // A stale record whose folder no longer holds the launcher executable yields null, so
        // callers treat the app as not installed.
        return dir != null && File.Exists(Path.Combine(dir, ExeName)) ? dir : null;
    }

    public static async Task<string> Install(string dir, bool desktop, IProgress<(double, string)> progress)
    {
        // The installed launcher is a byte copy of whatever file this process runs from.
        string? self = Environment.ProcessPath
            ?? throw new InvalidOperationException("Can't locate the setup file.");
        Directory.CreateDirectory(dir);
        string exe = Path.Combine(dir, ExeName);

        progress.Report((0.1, "Copying the launcher…"));
        // Only launchers whose module path equals the target exe are killed, so copies elsewhere
        // keep running; errors reading other processes are ignored.
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)))
        {
            try
            {
                if (string.Equals(p.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase))
                {
                    p.Kill();
                    p.WaitForExit(3000);
                }
            }
            catch { }
        }

        // Copying into a sibling temp file and then moving it over the target means a failed copy
        // leaves any existing exe intact.
        string tmp = exe + ".new";
        await using (var from = File.OpenRead(self))
        await using (var to = File.Create(tmp))
            await from.CopyToAsync(to);
        File.Move(tmp, exe, overwrite: true);

        // Mode 755: owner read/write/execute, group and others read/execute.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(exe,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);

        progress.Report((0.5, "Adding audio tools…"));
        // Runs the synchronous extraction off the calling thread; nothing happens if no zip is
        // embedded.
        await Task.Run(() => Tools.ExtractTo(Path.Combine(dir, "tools", "vgmstream")));
        // Uninstall only deletes a folder holding this marker.
        await File.WriteAllTextAsync(Path.Combine(dir, ".installed"), Version);

        // Progress fractions are fixed stages; the 0.9 stage is only reported on Windows.
        progress.Report((0.72, OperatingSystem.IsWindows() ? "Creating shortcuts…" : "Adding to your app menu…"));
        if (OperatingSystem.IsWindows())
        {
            await Shortcut(StartMenuLink, exe, dir);
            if (desktop) await Shortcut(DesktopLink, exe, dir);
            progress.Report((0.9, "Registering with Windows…"));
            RegisterWindows(exe, dir);
        }
        else
        {
            await RegisterLinux(exe, dir, desktop);
        }

        progress.Report((1, "Installed."));
        return exe;
    }

    /// <summary>
    /// Without a valid record, falls back to the running executable's folder; an empty result skips
    /// folder deletion.
    /// </summary>
    public static void Uninstall()
    {
        string dir = InstalledDir() ?? Path.GetDirectoryName(Environment.ProcessPath) ?? "";

        if (OperatingSystem.IsWindows())
        {
            // Each removal is tried separately and failures are swallowed, so a missing shortcut
            // or key doesn't stop the rest.
            foreach (string link in new[] { StartMenuLink, DesktopLink })
                try { File.Delete(link); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false); } catch { }

            // The launcher can't delete itself while it is running, so a console
            // waits for it to exit, then removes the folder – only if it is ours (the .installed
            // marker, as on Linux below).
            if (dir is { Length: > 0 } && File.Exists(Path.Combine(dir, ExeName))
                && File.Exists(Path.Combine(dir, ".installed")))
            {
                // timeout gives this process two seconds to exit before rmdir runs; the path is
                // quoted for spaces, and the console is not awaited.
                Process.Start(new ProcessStartInfo("cmd.exe", $"/c timeout /t 2 /nobreak >nul & rmdir /s /q \"{dir}\"")
                {
                    CreateNoWindow = true, UseShellExecute = false,
                });
            }
        }
        else
        {
            foreach (string f in new[] { MenuEntry, DesktopEntry, IconFile, LinuxRecord })
                try { File.Delete(f); } catch { }
            try
            {
                // Deletes BinLink only when it is a symbolic link, so a regular file at that path
                // is left alone.
                if (new FileInfo(BinLink).LinkTarget is not null) File.Delete(BinLink);
            }
            catch { }
            // Runs after the entries are deleted so the menu and icon caches drop them.
            Refresh();

            // Running from the installed folder, the launcher can delete itself.
            if (dir is { Length: > 0 } && File.Exists(Path.Combine(dir, ExeName))
                && File.Exists(Path.Combine(dir, ".installed")))
            {
                try { Directory.Delete(dir, recursive: true); } catch { }
            }
        }
    }

    private static void RegisterWindows(string exe, string dir)
    {
        if (!OperatingSystem.IsWindows()) return;
        // CreateSubKey opens an existing key, so reinstalling overwrites the values in place.
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
        key.SetValue("DisplayName", "CROSSCURRENT");
        key.SetValue("DisplayVersion", Version);
        key.SetValue("Publisher", "DRAVINOR");
        key.SetValue("DisplayIcon", exe + ",0");
        key.SetValue("InstallLocation", dir);
        // The quoted exe path survives spaces; --quiet is added only for the silent variant.
        key.SetValue("UninstallString", $"\"{exe}\" --uninstall");
        key.SetValue("QuietUninstallString", $"\"{exe}\" --uninstall --quiet");
        key.SetValue("URLInfoAbout", "https://product-site.example");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // DirSize returns bytes and the value is in KB, e.g. 52,428,800 bytes gives 51200; it runs
        // after the copy and extraction, so both are counted.
        key.SetValue("EstimatedSize", (int)(DirSize(dir) / 1024), RegistryValueKind.DWord);
    }

    private static async Task RegisterLinux(string exe, string dir, bool desktop)
    {
        // The icon goes into the hicolor 256x256 theme directory so Icon=crosscurrent resolves by
        // name.
        Directory.CreateDirectory(Path.GetDirectoryName(IconFile)!);
        await using (var png = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.png")!)
        await using (var to = File.Create(IconFile))
            await png.CopyToAsync(to);

        // The closing quote's indentation is stripped from every line, and the blank line before
        // it ends the file with a newline; Exec values go through QuoteExecArg while Path is
        // written as-is.
        string entry = $"""
            [Desktop Entry]
            Type=Application
            Version=1.5
            Name=CROSSCURRENT
            GenericName=Game launcher
            Comment=Familiar places. Uncharted stories.
            Exec={QuoteExecArg(exe)}
            Path={dir}
            Icon=crosscurrent
            Terminal=false
            Categories=Game;
            StartupWMClass=CrosscurrentLauncher
            Actions=uninstall;

            [Desktop Action uninstall]
            Name=Uninstall CROSSCURRENT
            Exec={QuoteExecArg(exe)} --uninstall

            """;

        Directory.CreateDirectory(Path.GetDirectoryName(MenuEntry)!);
        await File.WriteAllTextAsync(MenuEntry, entry);
        File.SetUnixFileMode(MenuEntry,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
            UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);

        if (desktop)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DesktopEntry)!);
                await File.WriteAllTextAsync(DesktopEntry, entry);
                File.SetUnixFileMode(DesktopEntry,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                    UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
                // Marks the desktop copy trusted through GIO metadata; any failure in this block
                // leaves just the menu entry.
                Run("gio", "set", DesktopEntry, "metadata::trusted", "true");
            }
            catch { }
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(BinLink)!);
            // File.Exists is false for a dangling symlink, so the LinkTarget check also clears
            // that case before CreateSymbolicLink, which fails on an existing path.
            if (File.Exists(BinLink) || new FileInfo(BinLink).LinkTarget is not null)
                File.Delete(BinLink);
            File.CreateSymbolicLink(BinLink, exe);
        }
        catch { }

        Directory.CreateDirectory(Path.GetDirectoryName(LinuxRecord)!);
        // Written last so InstalledDir and Uninstall can find the folder.
        await File.WriteAllTextAsync(LinuxRecord, dir);
        Refresh();
    }

    private static void Refresh()
    {
        Run("update-desktop-database", Path.Combine(XdgData, "applications"));
        Run("gtk-update-icon-cache", "-q", "-t", Path.Combine(XdgData, "icons", "hicolor"));
    }

    /// <summary>
    /// Passes each argument separately with no shell parsing, waits at most five seconds, and
    /// swallows every failure, including a missing program; redirected output is never read.
    /// </summary>
    private static void Run(string file, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(file) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (string a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            p?.WaitForExit(5000);
        }
        catch { }
    }

    private static async Task Shortcut(string link, string target, string workDir)
    {
        // Creates the .lnk through the WScript.Shell COM object, embedding every path as a
        // single-quoted PowerShell literal.
        string script =
            $"$s=(New-Object -ComObject WScript.Shell).CreateShortcut({QuotePowerShellLiteral(link)});" +
            $"$s.TargetPath={QuotePowerShellLiteral(target)};$s.WorkingDirectory={QuotePowerShellLiteral(workDir)};$s.IconLocation={QuotePowerShellLiteral(target + ",0")};$s.Description='CROSSCURRENT';$s.Save()";
        var psi = new ProcessStartInfo("powershell.exe") { CreateNoWindow = true, UseShellExecute = false };
        // -NoProfile and -ExecutionPolicy Bypass keep the user's profile scripts and policy from
        // changing how the command runs.
        foreach (string a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", script })
            psi.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(psi);
            if (p is not null) await p.WaitForExitAsync();
        }
        catch
        {
            // Not fatal: the launcher works from the folder without shortcuts.
        }
    }

    /// <summary>
    /// Recursive sum of file lengths in bytes across every subfolder of d.
    /// </summary>
    private static long DirSize(string d) =>
        new DirectoryInfo(d).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);

    /// <summary>
    /// Doubles backslashes and escapes quotes, then wraps in double quotes, e.g. /opt/my "app"
    /// becomes "/opt/my \"app\"".
    /// </summary>
    internal static string QuoteExecArg(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    /// <summary>
    /// Inside single quotes PowerShell only needs ' escaped, by doubling it, e.g. it's becomes
    /// 'it''s'.
    /// </summary>
    internal static string QuotePowerShellLiteral(string s) => "'" + s.Replace("'", "''") + "'";
}

/// vgmstream (https://github.com/vgmstream/vgmstream), an audio decoder that
/// Crosscurrent can call.
public static class Tools
{
    /// The zipped binaries, when embedded.
    private static Stream? Payload() =>
        Assembly.GetExecutingAssembly().GetManifestResourceStream("vgmstream.zip");

    /// <summary>
    /// Existing files are overwritten; with no embedded zip it returns before creating dir.
    /// </summary>
    public static void ExtractTo(string dir)
    {
        using var zip = Payload();
        if (zip is null) return;
        Directory.CreateDirectory(dir);
        using var a = new ZipArchive(zip);
        a.ExtractToDirectory(dir, overwriteFiles: true);
        if (!OperatingSystem.IsWindows())
        {
            // Only top-level files get the owner execute bit; files in subfolders keep the modes
            // set by extraction.
            foreach (string f in Directory.EnumerateFiles(dir))
                File.SetUnixFileMode(f, File.GetUnixFileMode(f) | UnixFileMode.UserExecute);
        }
    }

    /// Extract the binaries into the config folder unless a copy is already set or bundled.
    public static void Ensure()
    {
        // A non-empty value, whether set by the user or by an earlier call, means nothing to do.
        if (Environment.GetEnvironmentVariable("CROSSCURRENT_VGMSTREAM") is { Length: > 0 }) return;

        string cli = OperatingSystem.IsWindows() ? "vgmstream-cli.exe" : "vgmstream-cli";
        // Tools beside the executable, the layout Install creates, take precedence over the config
        // folder.
        if (File.Exists(Path.Combine(AppContext.BaseDirectory, "tools", "vgmstream", cli))) return;

        string dir = Path.Combine(Config.Dir, "tools", "vgmstream");
        string marker = Path.Combine(dir, ".version");
        try
        {
            // Re-extracts when the binary or marker is missing or the marker differs from this
            // build's version, so an upgrade refreshes the tools.
            if (!File.Exists(Path.Combine(dir, cli)) ||
                !File.Exists(marker) || File.ReadAllText(marker) != Installer.Version)
            {
                ExtractTo(dir);
                if (Directory.Exists(dir))
                    File.WriteAllText(marker, Installer.Version);
            }
            // Publishes the path in the process environment, where later code and child processes
            // inherit it; any I/O error in this block is swallowed and leaves the variable unset.
            if (File.Exists(Path.Combine(dir, cli)))
                Environment.SetEnvironmentVariable("CROSSCURRENT_VGMSTREAM", Path.Combine(dir, cli));
        }
        catch { }
    }
}
