/*
 * Fills the files page from a Config on each Update call. Install state, folder label, version and
 * the Repair button are set at once; folder size and drive space are computed on a worker task and
 * written after the await. The kept Config serves the open-folder handler, while the other buttons
 * only raise events.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Crosscurrent.Launcher;

/// <summary>Installation location / repair / data sources. The folder size is measured off the UI thread.</summary>
public partial class FilesPage : UserControl
{
    private Config cfg = new();
    public SourcesPage Sources => Src;

    public FilesPage()
    {
        InitializeComponent();
    }

    public async System.Threading.Tasks.Task Update(Config c)
    {
        cfg = c;
        string dir = c.GameDir;
        bool installed = c.FindExe() != null;
        StateText.Text = installed ? "Installed" : "Not installed";
        Path.Text = dir.Length == 0 ? "Default folder" : dir;
        ToolTip.SetTip(Path, dir.Length == 0 ? Config.DefaultGameDir : dir);
        // The version is shown only when installed and Updater.Installed returns a non-empty
        // string; otherwise a dash.
        Version.Text = installed ? (Updater.Installed(dir) is { Length: > 0 } v ? v : "—") : "—";
        RepairBtn.IsEnabled = installed;
        // An empty GameDir means the default folder, which is not measured here, so Size and Free
        // become dashes.
        if (dir.Length == 0 || !Directory.Exists(dir)) { Size.Text = Free.Text = "—"; return; }
        var (total, free, avail) = await System.Threading.Tasks.Task.Run(() =>
        {
            long total = 0;
            // Unreadable or vanished subfolders are skipped, so Size and Free are still set.
            foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })) total += f.Length;
            try { var d = new DriveInfo(System.IO.Path.GetFullPath(dir)); return (total, d.TotalSize, d.AvailableFreeSpace); }
            catch { return (total, 0L, 0L); }
        });
        Size.Text = Gb(total);
        // A failed drive lookup returns zero total size, so Free shows a dash instead of 0 MB.
        Free.Text = free > 0 ? Gb(avail) : "—";
    }

    /// <summary>
    /// For example, 1,500,000,000 bytes gives 1.5 GB and 250,000,000 gives 250 MB.
    /// </summary>
    private static string Gb(long b) => b >= 1_000_000_000 ? $"{b / 1e9:0.0} GB" : $"{b / 1e6:0} MB";

    public event System.Action? ChangeFolder;
    public event System.Action? Repair;
    void OnChange(object s, RoutedEventArgs e) => ChangeFolder?.Invoke();
    void OnRepair(object s, RoutedEventArgs e) => Repair?.Invoke();
    void OnOpen(object s, RoutedEventArgs e)
    {
        // Uses the folder from the last Update; before any Update, cfg is a fresh Config.
        if (!Directory.Exists(cfg.GameDir)) return;
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(cfg.GameDir) { UseShellExecute = true });
    }
}
