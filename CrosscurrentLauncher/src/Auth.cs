using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Crosscurrent.Launcher;

public sealed record LoginPoll(string Status, string Token, AccountInfo? Account, string? Reason);

/// The saved login. Kept in the launcher's own config folder.
public sealed class Session
{
    public string Token { get; set; } = "";
    public AccountInfo? Account { get; set; }

    /// The player's chosen character (see POST /v1/characters and Api.Characters). Saved with
    /// the rest of the session - and wiped by Clear() - so a change of account starts fresh.
    public string CharacterId { get; set; } = "";

    /// <summary>
    /// Derived from Token, so it is kept out of the saved JSON.
    /// </summary>
    [JsonIgnore] public bool SignedIn => Token.Length > 0;

    static string PathOf => Path.Combine(Config.Dir, "session.json");

    public static Session Load()
    {
        // A missing, unreadable or malformed file gives an empty, signed-out session instead of an
        // error.
        try { return JsonSerializer.Deserialize<Session>(File.ReadAllText(PathOf)) ?? new Session(); }
        catch { return new Session(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Config.Dir);
        File.WriteAllText(PathOf, JsonSerializer.Serialize(this));
        // On Unix-like systems the file is limited to owner read and write, because it holds the
        // bearer token.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(PathOf, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    public void Clear()
    {
        Token = "";
        Account = null;
        CharacterId = "";
        // The fields are reset first, so the session reads as signed out even if the delete fails.
        try { File.Delete(PathOf); } catch { }
    }
}

/// Talks to the Crosscurrent account API. Errors are the API's own snake_case codes.
public sealed class Api
{
    /// <summary>
    /// One client is shared by every call. Its 15-second timeout surfaces as TaskCanceledException,
    /// an OperationCanceledException, so a slow poll makes WaitForLogin return null just as
    /// cancellation does.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    static readonly JsonSerializerOptions J = new() { PropertyNameCaseInsensitive = true };

    readonly Config cfg;
    public Api(Config cfg) => this.cfg = cfg;

    /// <summary>
    /// Trimming the trailing slash keeps a configured URL ending in '/' from producing '//v1/...'
    /// when the paths are appended.
    /// </summary>
    string Base => cfg.GameApiUrl.TrimEnd('/');

    public async Task<LoginStart> StartLogin(CancellationToken ct = default)
    {
        var r = await Http.PostAsync($"{Base}/v1/auth/launcher/start", null, ct);
        await Ensure(r);
        return await r.Content.ReadFromJsonAsync<LoginStart>(J, ct);
    }

    /// Polls until sign-in resolves or `ct` is cancelled (returns null then).
    public async Task<LoginPoll?> WaitForLogin(LoginStart s, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var resp = await Http.PostAsJsonAsync($"{Base}/v1/auth/launcher/poll", new { id = s.Id, secret = s.Secret }, ct);
                // A 404 or 410 means the login request expired, so the wait ends without a result.
                if (resp.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone) return null; // expired
                if (resp.StatusCode == HttpStatusCode.Accepted) { await Task.Delay(2000, ct); continue; } // still waiting
                // Ensure throws HttpRequestException, which the catch below treats as transient,
                // so any other error status is also retried after three seconds rather than ending
                // the wait.
                await Ensure(resp);
                return await resp.Content.ReadFromJsonAsync<LoginPoll>(J, ct);
            }
            catch (OperationCanceledException) { return null; }
            // transient - keep polling; a cancel during the wait also ends with null
            catch (HttpRequestException) { try { await Task.Delay(3000, ct); } catch (OperationCanceledException) { return null; } }
        }
        return null;
    }

    HttpRequestMessage Req(HttpMethod m, string path, string token, object? body = null)
    {
        var req = new HttpRequestMessage(m, Base + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) req.Content = JsonContent.Create(body);
        return req;
    }

    /// The current account, or null if the session is no longer valid.
    public async Task<AccountInfo?> Me(string token)
    {
        var r = await Http.SendAsync(Req(HttpMethod.Get, "/v1/me", token));
        // 401 and 403 mean the token is no longer accepted. Any other failure throws instead.
        if (r.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return null;
        await Ensure(r);
        using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
        // The account is nested under "account". A body without it throws rather than returning
        // null.
        return doc.RootElement.GetProperty("account").Deserialize<AccountInfo>(J);
    }

    public async Task SignOut(string token)
    {
        // Best effort: network failures are swallowed so the local sign-out can still go ahead.
        try { await Http.SendAsync(Req(HttpMethod.Post, "/v1/auth/signout", token)); } catch { }
    }

    public async Task<CreationOptions> Options()
    {
        var r = await Http.GetAsync($"{Base}/v1/creation-options");
        await Ensure(r);
        return await r.Content.ReadFromJsonAsync<CreationOptions>(J);
    }

    /// The signed-in account's characters (GET /v1/characters).
    public async Task<List<CharacterInfo>> Characters(string token)
    {
        var r = await Http.SendAsync(Req(HttpMethod.Get, "/v1/characters", token));
        await Ensure(r);
        using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
        return doc.RootElement.GetProperty("characters").Deserialize<List<CharacterInfo>>(J);
    }

    /// Create a character; returns the record, or a non-null error code on failure.
    public async Task<(CharacterInfo? character, string? error)> Create(
        string token, string name, string sex, string region, int starter)
    {
        HttpResponseMessage r;
        // An unreachable server or a timeout is a failure too, reported like a server error.
        try
        {
            r = await Http.SendAsync(
                Req(HttpMethod.Post, "/v1/characters", token, new { name, sex, region, starter, appearance = 0 }));
        }
        catch { return (null, "server_error"); }
        if (r.IsSuccessStatusCode)
            return (await r.Content.ReadFromJsonAsync<CharacterInfo>(J), null);
        try
        {
            using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            return (null, doc.RootElement.GetProperty("error").GetString());
        }
        catch { return (null, "server_error"); }
    }

    static async Task Ensure(HttpResponseMessage r)
    {
        if (!r.IsSuccessStatusCode)
            throw new HttpRequestException($"{(int)r.StatusCode} {await r.Content.ReadAsStringAsync()}");
    }

    public static async Task<Avalonia.Media.Imaging.Bitmap?> Avatar(string url)
    {
        // The URL is used as given, not joined to the API base. Any download or decode failure
        // yields null, so the caller shows no picture.
        if (string.IsNullOrEmpty(url)) return null;
        try { return new Avalonia.Media.Imaging.Bitmap(new MemoryStream(await Http.GetByteArrayAsync(url))); }
        catch { return null; }
    }
}
