/*
 * Wraps one HttpClient around the MiteDex admin endpoints. One constructor talks to a local admin
 * server on loopback, using the token from its config.json. The other talks to a remote /staff/v1
 * endpoint over HTTPS with a certificate pin and a bearer token. In remote mode LoginAsync must
 * succeed first, because it puts the bearer token into the client's default headers, which every
 * later call relies on. Each endpoint method sends its request through the shared client and
 * passes the response to Check or Read, which turn any non-success status into an
 * AdminApiException with a German user-facing message.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using MiteDex.Core;

namespace MiteDex.Core;

/// <summary>Fehler der Admin-API.</summary>
public class AdminApiException : Exception
{
    /// <summary>
    /// The HTTP status of the failed response, so callers can branch on it while Message holds the
    /// text that Check produced.
    /// </summary>
    public HttpStatusCode Status { get; }
    public AdminApiException(HttpStatusCode status, string message) : base(message) => Status = status;
}

/// <summary>
/// Client für die Admin-API: lokal (127.0.0.1, X-Admin-Token) oder entfernt über /staff/v1 (Bearer-Token).
/// </summary>
public sealed class AdminApi : IDisposable
{
    /// <summary>
    /// Configured once per instance. Its base address ends in a slash and all endpoint paths are
    /// relative without a leading slash, so the same methods resolve under /admin/ locally or
    /// /staff/v1/ remotely.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// True only when the instance was built from a server directory.
    /// </summary>
    public bool IsLocal { get; }
    /// <summary>
    /// Set only by a successful LoginAsync and stays null in local mode, where the X-Admin-Token
    /// header authenticates instead.
    /// </summary>
    public string? Token { get; private set; }
    /// <summary>
    /// Stays empty for remote connections.
    /// </summary>
    public string ServerDir { get; } = "";

    /// <summary>Lokaler Admin-Server; liest data\config.json im Server-Verzeichnis.</summary>
    public AdminApi(string serverDir)
    {
        IsLocal = true; ServerDir = serverDir;
        // The config file is checked before any client is created, so a wrong directory fails with
        // FileNotFoundException.
        var cfgFile = Path.Combine(serverDir, "data", "config.json");
        if (!File.Exists(cfgFile))
            throw new FileNotFoundException("config.json nicht gefunden", cfgFile);
        // A body that deserializes to null falls back to the defaults: port 8444 and an empty
        // token.
        var cfg = JsonSerializer.Deserialize<Cfg>(File.ReadAllText(cfgFile), MiteDex.Core.Json.Options) ?? new Cfg();
        var handler = new SocketsHttpHandler { UseProxy = false }; // Loopback nie über einen Proxy
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri($"http://127.0.0.1:{cfg.AdminPort}/admin/"),
            Timeout = TimeSpan.FromMinutes(5),
        };
        // Every local request carries the token, so no login call is needed in this mode.
        _http.DefaultRequestHeaders.Add("X-Admin-Token", cfg.AdminToken);
    }

    /// <summary>Fernverbindung: HTTPS + Zertifikats-Pin gegen den Team-Endpunkt /staff/v1.</summary>
    public AdminApi(ServerSettings server)
    {
        IsLocal = false;
        // The certificate is accepted when the hex SHA-256 of its raw bytes equals server.Pin,
        // ignoring case. A missing certificate is rejected.
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                    cert is not null && string.Equals(
                        Convert.ToHexString(SHA256.HashData(cert.GetRawCertData())),
                        server.Pin, StringComparison.OrdinalIgnoreCase),
            },
        };
        // Trailing slashes are stripped before appending, so both "x" and "x/" become
        // "x/staff/v1/".
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(server.Url.TrimEnd('/') + "/staff/v1/"),
            Timeout = TimeSpan.FromMinutes(5),
        };
        // No Authorization header is sent until LoginAsync stores one.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MiteDexTeamApp");
    }

    /// <summary>Liegt im übergebenen Verzeichnis der Server-Ordner?</summary>
    public static string? FindServerDir(string startDir)
    {
        // Candidates are tried in order: the directory itself, its Server subfolder, a sibling
        // Server folder, then a fixed folder on drive C. The first one containing data\config.json
        // wins and is returned as a full path, which resolves the "..".
        foreach (var c in new[] { startDir, Path.Combine(startDir, "Server"),
                                  Path.Combine(startDir, "..", "Server"), "C:\\MiteDexITHelper\\Server" })
            if (File.Exists(Path.Combine(c, "data", "config.json")))
                return Path.GetFullPath(c);
        // Null means no candidate holds a config file.
        return null;
    }

    /// <summary>
    /// Runs Check first, so T is only deserialized from success responses. A literal JSON null body
    /// still comes back as null despite the non-nullable T.
    /// </summary>
    private static async Task<T> Read<T>(HttpResponseMessage r)
    {
        await Check(r);
        return (await r.Content.ReadFromJsonAsync<T>(MiteDex.Core.Json.Options))!;
    }

    /// <summary>
    /// Turns a non-success response into an AdminApiException. Success statuses return without
    /// touching the body.
    /// </summary>
    private static async Task Check(HttpResponseMessage r)
    {
        if (r.IsSuccessStatusCode) return;
        string body = "";
        // A failure while reading the body is swallowed so the status-based message still appears.
        // Quotes are trimmed because the server may send the text as a JSON string.
        try { body = (await r.Content.ReadAsStringAsync()).Trim().Trim('"'); } catch { }
        // 401 and 429 get fixed texts. 403 with body "setup_required" asks for a password change
        // or 2FA setup, and any other 403 reports missing rights. Other statuses show the body, or
        // "Serverfehler (500)" for an empty 500.
        string msg = r.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Sitzung abgelaufen - bitte neu anmelden.",
            HttpStatusCode.Forbidden => body == "setup_required"
                ? "Bitte zuerst Passwort ändern bzw. 2FA einrichten." : "Dafür fehlen dir die Rechte.",
            HttpStatusCode.TooManyRequests => "Zu viele Anfragen - bitte kurz warten.",
            _ => string.IsNullOrEmpty(body) ? $"Serverfehler ({(int)r.StatusCode})" : body,
        };
        throw new AdminApiException(r.StatusCode, msg);
    }

    // ---- Sitzung / Profilpflege (/staff/v1) ---------------------------------

    public async Task<StaffLoginResponse> LoginAsync(string user, string password, string code)
    {
        var r = await _http.PostAsJsonAsync("login", new StaffLoginRequest(user, password, code), MiteDex.Core.Json.Options);
        // A 429 is turned into a failed response carrying "rate_limited" instead of an exception,
        // so the caller handles it like any other login refusal.
        if (r.StatusCode == HttpStatusCode.TooManyRequests)
            return new StaffLoginResponse(false, "rate_limited", null, null, null, null, false, false, null, null);
        var resp = await Read<StaffLoginResponse>(r);
        // Only a successful login replaces the token and Authorization header. A failed one leaves
        // any earlier header in place for later calls.
        if (resp.Ok)
        {
            Token = resp.Token;
            _http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
        }
        return resp;
    }

    /// <summary>
    /// The token and Authorization header are not cleared here, and the response status is ignored.
    /// </summary>
    public async Task LogoutAsync()
    {
        try
        {
            // Network errors are swallowed, so logout never throws.
            await _http.PostAsync("logout", null);
        }
        catch { /* Netzwerk weg — lokale Sitzung reicht */ }
    }

    public async Task<MeResponse> MeAsync() => await Read<MeResponse>(await _http.GetAsync("me"));

    public async Task ChangePasswordAsync(string oldPw, string newPw) =>
        await Check(await _http.PostAsJsonAsync("me/password", new PasswordChangeRequest(oldPw, newPw), MiteDex.Core.Json.Options));

    public async Task<EmailSetupResponse> BeginEmail2faAsync(string email) =>
        await Read<EmailSetupResponse>(await _http.PostAsJsonAsync("me/2fa/setup", new EmailSetupRequest(email), MiteDex.Core.Json.Options));

    public async Task ConfirmEmail2faAsync(string code) =>
        await Check(await _http.PostAsJsonAsync("me/2fa/confirm", new CodeRequest(code), MiteDex.Core.Json.Options));

    /// <summary>
    /// The report id is URL-escaped because it becomes a path segment.
    /// </summary>
    public async Task<FixGuide> ReportGuideAsync(string id) =>
        await Read<FixGuide>(await _http.GetAsync("reports/" + Uri.EscapeDataString(id) + "/guide"));

    public async Task<GuideSendResponse> SendGuideAsync(string id, string text) =>
        await Read<GuideSendResponse>(await _http.PostAsJsonAsync(
            "reports/" + Uri.EscapeDataString(id) + "/guide/send", new GuideSendRequest(text), MiteDex.Core.Json.Options));

    public async Task SendTestMailAsync(string email) =>
        await Check(await _http.PostAsJsonAsync("mail-test", new EmailSetupRequest(email), MiteDex.Core.Json.Options));

    public async Task<MeResponse> WhoAmIAsync() => await Read<MeResponse>(await _http.GetAsync("whoami"));
    public async Task<ServerStatus> StatusAsync() => await Read<ServerStatus>(await _http.GetAsync("status"));
    public async Task<StatsResponse> StatsAsync() => await Read<StatsResponse>(await _http.GetAsync("stats"));

    public async Task<List<KeyRecord>> KeysAsync() => await Read<List<KeyRecord>>(await _http.GetAsync("keys"));

    public async Task<List<KeyRecord>> CreateAsync(CreateKeysRequest r) =>
        await Read<List<KeyRecord>>(await _http.PostAsJsonAsync("keys", r, MiteDex.Core.Json.Options));

    /// <summary>
    /// Extends the key by the given number of minutes and returns the updated record.
    /// </summary>
    public async Task<KeyRecord> ExtendAsync(string code, long minutes) =>
        await Read<KeyRecord>(await _http.PostAsJsonAsync($"keys/{code}/extend", new ExtendRequest(minutes), MiteDex.Core.Json.Options));

    /// <summary>
    /// One method covers both directions by choosing the last path segment: "block" or "unblock".
    /// </summary>
    public async Task<KeyRecord> BlockAsync(string code, bool block) =>
        await Read<KeyRecord>(await _http.PostAsync($"keys/{code}/{(block ? "block" : "unblock")}", null));

    public async Task<KeyRecord> ResetHwidAsync(string code) =>
        await Read<KeyRecord>(await _http.PostAsync($"keys/{code}/reset-hwid", null));

    public async Task<KeyRecord> NoteAsync(string code, string note) =>
        await Read<KeyRecord>(await _http.PostAsJsonAsync($"keys/{code}/note", new NoteRequest(note), MiteDex.Core.Json.Options));

    /// <summary>Key: max. Geräte-Sitze setzen. Die übrigen Felder werden leer gesendet.</summary>
    public async Task<KeyRecord> MaxDevicesAsync(string code, int max) =>
        await Read<KeyRecord>(await _http.PostAsJsonAsync($"keys/{code}/devices",
            new CreateKeysRequest(0, null, false, max, null), MiteDex.Core.Json.Options));

    /// <summary>
    /// Returns nothing; only failure statuses surface as exceptions.
    /// </summary>
    public async Task DeleteKeyAsync(string code) => await Check(await _http.DeleteAsync("keys/" + code));

    public async Task<List<ReportMeta>> ReportsAsync() => await Read<List<ReportMeta>>(await _http.GetAsync("reports"));

    public async Task<ReportFull> ReportAsync(string id) => await Read<ReportFull>(await _http.GetAsync("reports/" + id));

    public async Task DeleteReportAsync(string id) => await Check(await _http.DeleteAsync("reports/" + id));

    /// <summary>
    /// The log arrives as raw text, so the body is returned unparsed instead of going through Read.
    /// </summary>
    public async Task<string> LogAsync()
    {
        var r = await _http.GetAsync("log");
        await Check(r);
        return await r.Content.ReadAsStringAsync();
    }

    public async Task<List<Ticket>> TicketsAsync() => await Read<List<Ticket>>(await _http.GetAsync("tickets"));

    public async Task<Ticket> TicketAsync(string id) => await Read<Ticket>(await _http.GetAsync("tickets/" + id));

    /// <summary>
    /// Replies are visible to the customer unless isInternal is set.
    /// </summary>
    public async Task<Ticket> ReplyAsync(string id, string text, bool isInternal = false) =>
        await Read<Ticket>(await _http.PostAsJsonAsync($"tickets/{id}/reply", new TicketMessageRequest(text, isInternal), MiteDex.Core.Json.Options));

    public async Task<Ticket> TicketStatusAsync(string id, string status) =>
        await Read<Ticket>(await _http.PostAsJsonAsync($"tickets/{id}/status", new TicketStatusRequest(status), MiteDex.Core.Json.Options));

    public async Task<Ticket> AssignAsync(string id, string username) =>
        await Read<Ticket>(await _http.PostAsJsonAsync($"tickets/{id}/assign", new TicketAssignRequest(username), MiteDex.Core.Json.Options));

    public async Task DeleteTicketAsync(string id) => await Check(await _http.DeleteAsync("tickets/" + id));

    // ---- Team-Verwaltung ----------------------------------------------------

    public async Task<List<StaffInfo>> TeamAsync() => await Read<List<StaffInfo>>(await _http.GetAsync("team"));

    /// <summary>
    /// Creates a team member; the response type carries what the server returns for the new
    /// account.
    /// </summary>
    public async Task<StaffCreateResponse> CreateStaffAsync(StaffCreateRequest r) =>
        await Read<StaffCreateResponse>(await _http.PostAsJsonAsync("team", r, MiteDex.Core.Json.Options));

    public async Task<StaffInfo> UpdateStaffAsync(string user, StaffUpdateRequest r) =>
        await Read<StaffInfo>(await _http.PostAsJsonAsync("team/" + user + "/update", r, MiteDex.Core.Json.Options));

    /// <summary>
    /// Returns the server's reset result for that user.
    /// </summary>
    public async Task<PasswordResetResponse> ResetStaffPasswordAsync(string user) =>
        await Read<PasswordResetResponse>(await _http.PostAsync("team/" + user + "/reset-password", null));

    public async Task ResetStaff2faAsync(string user) =>
        await Check(await _http.PostAsync("team/" + user + "/reset-2fa", null));

    public async Task DeleteStaffAsync(string user) =>
        await Check(await _http.DeleteAsync("team/" + user));

    /// <summary>
    /// Uploads a client executable as the new update, with the version escaped into the query
    /// string.
    /// </summary>
    public async Task<UpdateInfo> UploadClientAsync(string exePath, string version)
    {
        // The file is streamed rather than loaded into memory. It stays open until the request and
        // response parsing finish, because both usings end with the method.
        await using var fs = File.OpenRead(exePath);
        using var content = new StreamContent(fs);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        var r = await _http.PostAsync($"update?version={Uri.EscapeDataString(version)}", content);
        return await Read<UpdateInfo>(r);
    }

    /// <summary>
    /// Disposes the client together with the handler it owns.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Only these two settings are read from config.json; other keys in the file are ignored.
    /// </summary>
    private sealed class Cfg
    {
        public int AdminPort { get; set; } = 8444;
        public string AdminToken { get; set; } = "";
    }
}
