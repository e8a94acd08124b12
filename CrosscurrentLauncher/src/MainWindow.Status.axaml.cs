/*
 * Fetches the server status JSON from the configured URL and maps its state to a color, headline
 * and message. It then writes those and the traveler count into the status panel. An empty URL, an
 * unrecognized state or any exception during the fetch falls back to neutral gray text.
 */
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Threading;
using Crosscurrent.Extract;

namespace Crosscurrent.Launcher;

public partial class MainWindow : Window
{
    // ── Server status panel (presence only) ──────────────────────────────
    async System.Threading.Tasks.Task LoadStatus()
    {
        string hex; string label; string msg;
        int? travelers = null;
        // An empty URL skips the network request entirely.
        if (cfg.StatusUrl.Length == 0) { (hex, label, msg) = ("#8FA9CE", "Status unavailable", "No server address set."); }
        else try
        {
            var s = await Updater.GetJson<ServerStatus>(cfg.StatusUrl);
            travelers = s?.Travelers;
            (hex, label, msg) = s?.State switch
            {
                "online"      => ("#43E08B", "All Systems Online",
                                  string.IsNullOrEmpty(s.Message) ? "Ready for adventure!" : s.Message),
                "degraded"   => ("#FFB627", "Degraded Performance", s.Message ?? ""),
                "maintenance" => ("#FF7A59", "Maintenance", s.Message ?? ""),
                _            => ("#8FA9CE", "Status unknown", "")
            };
        }
        catch { (hex, label, msg) = ("#8FA9CE", "Can't reach servers", "Check your connection."); }
        // Only the big status headline is tinted — small labels / presence stay neutral.
        var b = Brush.Parse(hex);
        // One brush tints the dot, the icon and the headline alike.
        SrvDot.Fill = b; SrvIcon.Fill = b;
        ServerState.Foreground = b; ServerState.Text = label; SrvMsg.Text = msg;
        // A missing count shows a dash; otherwise "N0" adds group separators, e.g. 12345 becomes
        // "12,345" under an English culture.
        Online.Text = travelers is int t ? t.ToString("N0") : "—";
    }
}
