/*
 * Installs game updates from a JSON manifest. The zip is streamed to a temporary file in the game
 * folder, with byte progress reported along the way. Its SHA-256 is then checked against the
 * manifest, and the zip is extracted over existing files. Finally the manifest's version is
 * written to a one-line marker, which Installed reads back.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Crosscurrent.Launcher;

// The server status.
public sealed record ServerStatus(string State, string Message, int? Travelers, long Updated);

// The launcher manifest: the {version, url, sha256} of the game zip, plus the
// "what's new" announcement (Notes/Title/Date).
public sealed record Manifest(string Version, string Url, string Sha256,
    string Notes, string? Title = null, string? Date = null);

// Game updater: fetches the manifest, downloads and verifies the game zip,
// extracts it over the game folder and records the installed version.
public static class Updater
{
    /// <summary>
    /// One client is shared by all calls. Its 30-minute timeout leaves room for large downloads,
    /// while GetJson cuts JSON requests off much sooner.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    // Where the installed version is recorded (one line).
    static string VersionFile(string dir) => Path.Combine(dir, ".crosscurrent-version");

    /// <summary>
    /// Returns an empty string when no marker exists, such as in a fresh folder. Trimming ignores a
    /// trailing newline.
    /// </summary>
    public static string Installed(string dir) =>
        File.Exists(VersionFile(dir)) ? File.ReadAllText(VersionFile(dir)).Trim() : "";

    // small JSON GET (the launcher manifest) with a hard timeout
    public static Task<Manifest?> Fetch(string url) => GetJson<Manifest>(url)!;

    // bounded JSON GET
    public static async Task<T?> GetJson<T>(string url)
    {
        // Cancels the request after 8 seconds, well before the client's own timeout.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        return await Http.GetFromJsonAsync<T>(url,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, cts.Token);
    }

    // Download + verify the game zip, extract it INTO the game folder, write the
    // version marker. Throws on any failure.
    public static async Task Install(Manifest m, string dir, IProgress<(long done, long total)> progress, CancellationToken ct = default)
    {
        Directory.CreateDirectory(dir);
        var tmp = Path.Combine(dir, ".download.zip");
        using (var r = await Http.GetAsync(m.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            r.EnsureSuccessStatusCode();
            // Becomes 0 when the server sends no Content-Length, so progress receivers may see a
            // total of 0.
            var total = r.Content.Headers.ContentLength ?? 0;
            await using var src = await r.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(tmp);
            var buf = new byte[81920];
            long done = 0; int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                // Reports after every chunk, each up to 81920 bytes.
                done += n; progress.Report((done, total));
            }
        }
        string hash;
        // Reopens the file after the write stream has been disposed, so the hash covers the
        // complete file.
        await using (var fs = File.OpenRead(tmp))
        {
            hash = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct));
        }
        // ToHexString returns uppercase hex, so a lowercase manifest hash still matches.
        if (!hash.Equals(m.Sha256, StringComparison.OrdinalIgnoreCase))
            { File.Delete(tmp); throw new InvalidDataException("Download checksum mismatch."); }
        ZipFile.ExtractToDirectory(tmp, dir, overwriteFiles: true);
        File.Delete(tmp);
        // Written last, so any earlier failure leaves the previously recorded version unchanged.
        File.WriteAllText(VersionFile(dir), m.Version);
    }
}
