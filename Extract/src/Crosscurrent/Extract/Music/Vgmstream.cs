/*
 * Finds a vgmstream-cli executable, checks its SHA-256 against a hash fixed per OS, and runs it as
 * a child process to read metadata or decode audio. Resolve is the only way to build an instance,
 * so Exe holds a path that passed the hash check at resolve time. Metadata returns the tool's
 * stdout; Decode judges success by the output file rather than the exit code.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace Crosscurrent.Extract.Music;

/// <summary>Thin driver around the pinned vgmstream-cli build. CROSSCURRENT_VGMSTREAM may point at
/// another location, but whichever binary is found is verified by SHA-256 before it is run.</summary>
internal sealed class Vgmstream
{
    public string Exe { get; }
    private Vgmstream(string exe) => Exe = exe;

    public static Vgmstream Resolve()
    {
        var name = OperatingSystem.IsWindows() ? "vgmstream-cli.exe" : "vgmstream-cli";
        // Search order: the bundled tools folder, then the environment override, then
        // .tools/audio/vgmstream under every ancestor of the base and current directories; the
        // first existing file wins.
        var candidates = new List<string> { Path.Combine(AppContext.BaseDirectory, "tools", "vgmstream", name) };
        var env = Environment.GetEnvironmentVariable("CROSSCURRENT_VGMSTREAM");
        // The override may name a folder, to which the platform binary name is appended, or the
        // executable itself.
        if (!string.IsNullOrEmpty(env)) candidates.Add(Directory.Exists(env) ? Path.Combine(env, name) : env);
        foreach (var root in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        {
            for (var d = new DirectoryInfo(root); d != null; d = d.Parent)
                candidates.Add(Path.Combine(d.FullName, ".tools", "audio", "vgmstream", name));
        }
        var path = candidates.FirstOrDefault(File.Exists)
            ?? throw new ExtractException(6,
                "tool_missing", "The audio decoder (vgmstream) is missing from this install. Reinstall Crosscurrent.");
        var expect = OperatingSystem.IsWindows() ? "29df08c557ada8269c92a6abfe3886ad2f65849b0b26ba78a0819b363bbc5b85"
            : "2b05458f470ac6e051848e08cbd6d31a074e1808a648e2c6007418ad4242fc58";
        if (expect != null)
        {
            using var fs = File.OpenRead(path);
            // ToHexString yields uppercase, so the comparison ignores case.
            if (!Convert.ToHexString(SHA256.HashData(fs)).Equals(expect, StringComparison.OrdinalIgnoreCase))
                throw new ExtractException(6, "tool_missing",
                    "The audio decoder (vgmstream) does not match the expected version. Reinstall Crosscurrent.");
        }
        return new Vgmstream(path);
    }

    private (int, string) Run(string[] args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(Exe)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Killing the process tree on cancellation ends the blocking stdout read; an exception
        // from Kill, such as when the process has already exited, is ignored.
        using var reg = ct.Register(() => { try { p.Kill(entireProcessTree: true); } catch { } });
        // Stderr is drained and discarded so that a full stderr pipe cannot stall the child while
        // stdout is read.
        p.ErrorDataReceived += (_, _) => { }; p.BeginErrorReadLine();
        var stdout = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Throwing here keeps output cut short by a kill from reaching the caller.
        ct.ThrowIfCancellationRequested();
        return (p.ExitCode, stdout);
    }

    public string Metadata(string file, CancellationToken ct) => Run(["-m", file], ct).Item2;
    public bool Decode(string file, string wav, CancellationToken ct)
    {
        Run(["-i", "-o", wav, file], ct);
        // 44 bytes is the size of a plain WAV header, so a file with no sample data counts as a
        // failure whatever the exit code.
        return File.Exists(wav) && new FileInfo(wav).Length > 44;
    }
}
