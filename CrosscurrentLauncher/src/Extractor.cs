/*
 * Runs a game's extraction and reports ExtractEvent progress, returning an exit code. Run prefers
 * an in-process engine when Extractors.Has accepts the generation. Otherwise Command resolves an
 * external program, and UpToDate can skip the work unless forced. The process then starts with
 * extract arguments, each stdout line goes through Parse, and stderr is kept for the final error
 * message. On cancellation stdin is closed, SIGTERM is also sent off Windows, and the process tree
 * is killed if it is still alive after three seconds.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Crosscurrent.Extract;

namespace Crosscurrent.Launcher;

/// Runs extraction for a game: in process when the generation is supported there, otherwise by starting
/// extract.py and reading its JSON-lines stdout as progress events.
public static class Extractor
{
    public static string CacheDir(string gen) => AppPaths.CacheDir(gen);

    /// True when an in-process engine or the extract script is available.
    public static bool Available => Extractors.Gens.Any(Extractors.Has) || Command() is not null;

    /// The CROSSCURRENT_EXTRACTOR override is split on spaces into program and leading args; otherwise the
    /// first scripts/extract.py found walking up from the app folder is run with python.
    public static (string FileName, string[] PrefixArgs)? Command()
    {
        var ovr = Environment.GetEnvironmentVariable("CROSSCURRENT_EXTRACTOR");
        // For example "py -3 tools/x.py" yields ("py", ["-3", "tools/x.py"]).
        if (!string.IsNullOrWhiteSpace(ovr)) { var p = ovr.Split(' ', StringSplitOptions.RemoveEmptyEntries); return (p[0], p[1..]); }

        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            var p = Path.Combine(d.FullName, "scripts", "extract.py");
            if (File.Exists(p)) return (OperatingSystem.IsWindows() ? "python" : "python3", [p]);
        }
        return null;
    }

    public static bool UpToDate(string game, string romPath)
    {
        var gen = Sources.Slots.FirstOrDefault(s => s.Id == game)?.Gen;
        var kinds = gen == null ? [] : Extractors.KindsOf(gen);
        // An unknown game id, or a generation with no kinds, gives false, so extraction runs.
        return kinds.Length > 0 && Cache.UpToDate(CacheDir(game), romPath, kinds);
    }

    /// Exit code: 0 ok (or already extracted), 130 cancelled, 7 not yet supported for this gen,
    /// anything else an extractor error.
    public static async Task<int> Run(string game, string gen, string romPath, IProgress<ExtractEvent> progress,
                                      CancellationToken ct, bool force = false)
    {
        // The up-to-date check below is not applied on this path; force travels inside the
        // ExtractRequest.
        if (Extractors.Has(gen))
            return await Task.Run(() => Extractors.Run(new ExtractRequest(gen, romPath, CacheDir(game), null, force),
                                                        progress, ct));
        var cmd = Command();
        // Fails only when Command returned null.
        if (cmd is not var (fileName, prefixArgs))
        {
            progress.Report(new ExtractEvent("error", null, 0, "Not available for this generation yet.", "not_implemented"));
            return 7;
        }
        // This runs after the command lookup, so an unsupported generation with no script returns
        // 7 even if a cache exists.
        if (!force && UpToDate(game, romPath)) { progress.Report(new ExtractEvent("skip", null, 100, "Already extracted.")); return 0; }

        Directory.CreateDirectory(CacheDir(game));
        var psi = new ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        foreach (var a in prefixArgs) psi.ArgumentList.Add(a);
        foreach (var a in new[] { "extract", gen, "--rom", romPath, "--out", CacheDir(game) }) psi.ArgumentList.Add(a);
        if (force) psi.ArgumentList.Add("--force");

        using var p = new Process { StartInfo = psi };
        // -1 marks a launch failure, distinct from any code the extractor itself returns.
        try { p.Start(); } catch (Exception e) { progress.Report(new ExtractEvent("error", null, 0, "Couldn't start the extractor: " + e.Message, "start_failed")); return -1; }
        ExtractEvent? last = null;
        var stderr = new StringBuilder();
        // Appending stops once about 4000 characters are held; only the last kept line is used on
        // failure.
        p.ErrorDataReceived += (_, e) => { if (e.Data != null && stderr.Length < 4000) stderr.AppendLine(e.Data); };
        p.BeginErrorReadLine();
        using var reg = ct.Register(() =>
        {
            // extract.py exits on EOF of this pipe or SIGTERM — either is a cancel.
            try { p.StandardInput.Close(); if (!OperatingSystem.IsWindows()) Kill(p.Id); } catch { }
            // Fallback for a process that ignored both EOF and SIGTERM.
            Task.Delay(3000).ContinueWith(_ => { try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { } });
        });

        // The loop ends at end of stream; lines that Parse rejects are dropped, and last holds the
        // newest event.
        while (await p.StandardOutput.ReadLineAsync() is { } line)
            if (Parse(line) is { } ev) { last = ev; progress.Report(ev); }
        await p.WaitForExitAsync();
        // Cancellation takes precedence over whatever exit code the stopped process produced.
        if (ct.IsCancellationRequested) return 130;
        if (p.ExitCode == 7) { progress.Report(new ExtractEvent("error", null, 0, "Not available for this generation yet.", "not_implemented")); return 7; }
        // Skips the report if the script already sent an error. For example, stderr ending
        // "ValueError: bad rom" with exit 1 reports that line with code "exit_1".
        if (p.ExitCode != 0 && last?.Event != "error")
            progress.Report(new ExtractEvent("error", null, 0,
                stderr.Length > 0 ? stderr.ToString().Trim().Split('\n')[^1] : $"Extractor exited with code {p.ExitCode}.", "exit_" + p.ExitCode));
        return p.ExitCode;
    }

    /// <summary>
    /// Waits at most 500 ms for the kill command.
    /// </summary>
    private static void Kill(int pid) { try { Process.Start("kill", $"-TERM {pid}")?.WaitForExit(500); } catch { } }

    private static ExtractEvent? Parse(string line)
    {
        try
        {
            using var doc = JsonDocument.Parse(line);
            var r = doc.RootElement;
            // Missing or non-string properties give null; missing or non-numeric ones give 0.
            string? S(string n) => r.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            double N(string n) => r.TryGetProperty(n, out var v) && v.TryGetDouble(out var d) ? d : 0;
            // The message falls back to "reason", and files is truncated, so 12.9 becomes 12.
            // Non-JSON lines throw and yield null.
            return new ExtractEvent(S("event") ?? "", S("item"), N("pct"), S("message") ?? S("reason"), S("code"), (int)N("files"), S("kind"));
        }
        catch { return null; }
    }
}
