// A plain stand-in for the game's account API and launcher service, for trying the launcher on
// this machine. Loopback only. Sign-in is approved when its login URL is opened (this stands in
// for the hosted sign-in); accounts, sessions and characters live in memory; the game zip is built
// at start from a stand-in Crosscurrent.exe, and the manifest carries its real sha256 and size.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

// Checks that each configured URL is loopback before serving, then maps every route onto one
// shared GameState. Sign-in takes three calls. First, start hands out a login id and a secret.
// Then opening /login/{id} within 300 seconds attaches an account, found or created by its display
// name. Finally, a poll with the matching id and secret turns the approved login into a bearer
// token and removes the login, so a later poll with that id reports it as expired. The token, read
// from the Authorization header, gates /v1/me and both character routes until signout drops it.
// Characters are kept per account id, three at most, and each list is locked while it is read or
// added to. The manifest, download, news, status and creation-options routes need no token.
var builder = WebApplication.CreateBuilder(args);
var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:8765";
foreach (var u in urls.Split(';', StringSplitOptions.RemoveEmptyEntries))
{
    var host = new Uri(u.Replace("*", "0.0.0.0").Replace("+", "0.0.0.0")).Host;
    if (host != "localhost" && !(IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip)))
        throw new ArgumentException($"The stand-in server listens on loopback only, not {u}.");
}
builder.WebHost.UseUrls(urls);
var app = builder.Build();
app.MapGameServer(new GameState(DateTimeOffset.UtcNow));
app.Run();

public sealed record Account(string Id, string Name, string AvatarUrl);
public sealed record Character(string Id, string Name, string Sex, int Starter, string Region, long Created);
public sealed record PendingLogin(string Secret, DateTimeOffset Expires) { public Account? Approved { get; set; } }

/// <summary>Everything the stand-in keeps: in memory, gone when it stops.</summary>
public sealed class GameState
{
    public const int Slots = 3, LoginSeconds = 300;
    public const string Version = "1.0.0";
    public static readonly int[] Starters = [1, 4, 7, 152, 155, 158, 252, 255, 258, 387, 390, 393, 495, 498, 501, 650, 653, 656, 722, 725, 728];

    public readonly ConcurrentDictionary<string, PendingLogin> Logins = new();
    public readonly ConcurrentDictionary<string, Account> Tokens = new();
    public readonly ConcurrentDictionary<string, Account> Accounts = new();
    public readonly ConcurrentDictionary<string, List<Character>> Characters = new();
    public readonly byte[] GameZip;
    public readonly string GameSha256;
    public readonly DateTimeOffset Started;

    public GameState(DateTimeOffset started)
    {
        Started = started;
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        using (var w = new StreamWriter(zip.CreateEntry("Crosscurrent.exe").Open()))
            w.Write($"Crosscurrent {Version}: a stand-in game file served by stubs/GameServer, not a program.\n");
        GameZip = ms.ToArray();
        GameSha256 = Convert.ToHexString(SHA256.HashData(GameZip)).ToLowerInvariant();
    }

    public static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
}

public static class GameServer
{
    static string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";

    static Account? Bearer(GameState s, HttpRequest r)
    {
        var h = r.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ") && s.Tokens.TryGetValue(h[7..], out var a) ? a : null;
    }

    public static void MapGameServer(this WebApplication app, GameState s)
    {
        app.MapPost("/v1/auth/launcher/start", (HttpRequest r) =>
        {
            var id = GameState.NewId();
            s.Logins[id] = new PendingLogin(GameState.NewId(), DateTimeOffset.UtcNow.AddSeconds(GameState.LoginSeconds));
            return Results.Json(new { id, secret = s.Logins[id].Secret, loginUrl = $"{Base(r)}/login/{id}", expiresIn = GameState.LoginSeconds });
        });

        // Opening the login URL approves that login, as the player's own account (?name=, default Traveler).
        app.MapGet("/login/{id}", (string id, string? name) =>
        {
            if (!s.Logins.TryGetValue(id, out var login) || login.Expires < DateTimeOffset.UtcNow)
                return Results.Content("This sign-in link has expired.", "text/plain", statusCode: 404);
            var display = string.IsNullOrWhiteSpace(name) ? "Traveler" : name.Trim();
            login.Approved = s.Accounts.GetOrAdd(display, n => new Account("acct-" + GameState.NewId()[..8], n, ""));
            return Results.Content($"Signed in as {display}. You can go back to the launcher.", "text/plain");
        });

        app.MapPost("/v1/auth/launcher/poll", async (HttpRequest r) =>
        {
            var body = await JsonDocument.ParseAsync(r.Body);
            string? id = body.RootElement.TryGetProperty("id", out var i) ? i.GetString() : null;
            string? secret = body.RootElement.TryGetProperty("secret", out var sc) ? sc.GetString() : null;
            if (id is null || !s.Logins.TryGetValue(id, out var login) || login.Expires < DateTimeOffset.UtcNow)
                return Results.Json(new { error = "expired" }, statusCode: 404);
            if (login.Secret != secret) return Results.Json(new { error = "forbidden" }, statusCode: 403);
            if (login.Approved is not { } account) return Results.Json(new { status = "pending" }, statusCode: 202);
            s.Logins.TryRemove(id, out _);
            var token = GameState.NewId() + GameState.NewId();
            s.Tokens[token] = account;
            return Results.Json(new { status = "ok", token, account });
        });

        app.MapGet("/v1/me", (HttpRequest r) =>
            Bearer(s, r) is { } a ? Results.Json(new { account = a }) : Results.Json(new { error = "unauthorized" }, statusCode: 401));

        app.MapPost("/v1/auth/signout", (HttpRequest r) =>
        {
            var h = r.Headers.Authorization.ToString();
            if (h.StartsWith("Bearer ")) s.Tokens.TryRemove(h[7..], out _);
            return Results.NoContent();
        });

        app.MapGet("/v1/creation-options", () =>
            Results.Json(new { slots = GameState.Slots, regions = new[] { new { id = "crosscurrent", starters = GameState.Starters } } }));

        app.MapGet("/v1/characters", (HttpRequest r) =>
        {
            if (Bearer(s, r) is not { } a) return Results.Json(new { error = "unauthorized" }, statusCode: 401);
            var list = s.Characters.GetOrAdd(a.Id, _ => []);
            lock (list) return Results.Json(new { characters = list.ToArray() });
        });

        app.MapPost("/v1/characters", async (HttpRequest r) =>
        {
            if (Bearer(s, r) is not { } a) return Results.Json(new { error = "unauthorized" }, statusCode: 401);
            var b = (await JsonDocument.ParseAsync(r.Body)).RootElement;
            string Str(string k) => b.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            var name = Str("name");
            if (name.Length is < 1 or > 12 || name != name.Trim() || name.Any(char.IsControl))
                return Results.Json(new { error = "invalid_name" }, statusCode: 400);
            if (Str("sex") is not ("male" or "female")) return Results.Json(new { error = "invalid_sex" }, statusCode: 400);
            if (Str("region") != "crosscurrent") return Results.Json(new { error = "invalid_region" }, statusCode: 400);
            if (!b.TryGetProperty("starter", out var st) || !st.TryGetInt32(out var starter) || !GameState.Starters.Contains(starter))
                return Results.Json(new { error = "invalid_starter" }, statusCode: 400);
            var list = s.Characters.GetOrAdd(a.Id, _ => []);
            lock (list)
            {
                if (list.Count >= GameState.Slots) return Results.Json(new { error = "slots_full" }, statusCode: 409);
                var c = new Character("ch-" + GameState.NewId()[..8], name, Str("sex"), starter, "crosscurrent", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                list.Add(c);
                return Results.Json(c, statusCode: 201);
            }
        });

        app.MapGet("/v1/launcher/manifest", (HttpRequest r, string? channel) => Results.Json(new
        {
            version = GameState.Version, url = $"{Base(r)}/files/crosscurrent-{GameState.Version}.zip",
            sha256 = s.GameSha256, size = s.GameZip.Length,
            title = "First Light", date = s.Started.ToString("yyyy-MM-dd"),
            notes = $"Channel: {channel ?? "stable"}\nThe islands are open\nCharacters keep their starter\nServer status on the home page",
        }));

        app.MapGet($"/files/crosscurrent-{GameState.Version}.zip", () => Results.Bytes(s.GameZip, "application/zip"));

        app.MapGet("/v1/launcher/news", () => Results.Json(new[]
        {
            new { title = "Welcome aboard", date = s.Started.ToString("yyyy-MM-dd"), tag = "News", body = "The stand-in server is up; sign in and create a character." },
            new { title = $"Version {GameState.Version}", date = s.Started.ToString("yyyy-MM-dd"), tag = "Update", body = "The first release of the game files." },
        }));

        app.MapGet("/v1/launcher/status", () => Results.Json(new
        {
            state = "online", message = "", travelers = s.Tokens.Count, updated = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        }));
    }
}
