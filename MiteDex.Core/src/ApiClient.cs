/*
 * Talks to the MiteDex server under /api/v1 over HTTPS with a SHA-256 certificate pin.
 * ActivateAsync obtains a session token and remembers the credentials it was given. Authed
 * attaches that token to each request, and after a 401 it re-activates once and retries. Every
 * request runs through Send, which reads a flag set by the TLS callback to tell a pin mismatch
 * ("certificate") from other transport failures ("connection"). Update checks and downloads go
 * through Send directly and need no token.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace MiteDex.Core;

/// <summary>Server-Verbindung: URL plus Zertifikats-Pin (SHA-256 des TLS-Zertifikats).</summary>
public record ServerSettings(string Url, string Pin);

/// <summary>Fehler der Client-API. Code: Fehlercode des Servers oder rate_limited | session | certificate | connection.</summary>
public class ApiException : Exception
{
    /// <summary>
    /// Either a server error code or one of the local codes listed in the class summary.
    /// </summary>
    public string Code { get; }
    /// <summary>
    /// Without a message, the code itself becomes Message.
    /// </summary>
    public ApiException(string code, string? msg = null, Exception? inner = null) : base(msg ?? code, inner)
        => Code = code;
}

/// <summary>Client für den MiteDex-Server (/api/v1): Aktivierung, Sitzung, Module, Reports, Tickets, Updates.</summary>
public sealed class ApiClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly ServerSettings _settings;
    /// <summary>
    /// Set by the certificate callback on a rejected certificate, and reset by Send before each
    /// call.
    /// </summary>
    private bool _pinFailed;

    // letzte Anmeldedaten, um bei abgelaufener Sitzung stillschweigend neu zu aktivieren
    private string? _key, _hwid, _pcName, _version, _lang, _userName;

    /// <summary>
    /// Sent as the bearer token by Authed. It is replaced on every successful activation.
    /// </summary>
    public string? Token { get; private set; }
    /// <summary>
    /// The full response of the most recent successful activation.
    /// </summary>
    public ActivateResponse? Activation { get; private set; }

    public ApiClient(ServerSettings settings)
    {
        _settings = settings;
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            UseProxy = true,
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                {
                    // A connection without a certificate counts as a pin failure.
                    if (cert is null) { _pinFailed = true; return false; }
                    var ok = string.Equals(Convert.ToHexString(SHA256.HashData(cert.GetRawCertData())),
                                           settings.Pin, StringComparison.OrdinalIgnoreCase);
                    if (!ok) _pinFailed = true;
                    return ok;
                },
            },
        };
        // The base address gets exactly one trailing slash, so paths like "api/v1/modules" resolve
        // directly below the configured URL.
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(settings.Url.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(60),
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MiteDexITHelper");
    }

    /// <summary>Anfrage ausführen; TLS-/Verbindungsfehler in ApiException übersetzen.</summary>
    private async Task<HttpResponseMessage> Send(Func<Task<HttpResponseMessage>> call)
    {
        // The filters run in order. An HttpRequestException after a pin failure becomes
        // "certificate". Any other HttpRequestException, or a TaskCanceledException such as an
        // HttpClient timeout, becomes "connection". All other exceptions pass through unchanged.
        try
        {
            // Resetting first keeps an earlier pin failure from mislabelling a later, unrelated
            // connection error.
            _pinFailed = false;
            return await call();
        }
        catch (HttpRequestException ex) when (_pinFailed)
        { throw new ApiException("certificate", "Zertifikat des Servers stimmt nicht (Pin).", ex); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        { throw new ApiException("connection", ex.Message, ex); }
    }

    // ---- Aktivierung/Sitzung ------------------------------------------------

    public async Task<ActivateResponse> ActivateAsync(string key, string hwid, string pcName, string version,
                                                      string lang, string? userName = null)
    {
        // The credentials are stored before the request, so even a failed activation updates what
        // Authed reuses later.
        _key = key; _hwid = hwid; _pcName = pcName; _version = version; _lang = lang; _userName = userName;
        var r = await Send(() => _http.PostAsJsonAsync("api/v1/activate",
            new ActivateRequest(key, hwid, pcName, version, lang, userName), MiteDex.Core.Json.Options));
        // 429 maps to "rate_limited". Any other failure status becomes "connection", with a
        // message such as "HTTP 503".
        if (r.StatusCode == HttpStatusCode.TooManyRequests)
            throw new ApiException("rate_limited");
        if (!r.IsSuccessStatusCode)
            throw new ApiException("connection", $"HTTP {(int)r.StatusCode}");
        var resp = await r.Content.ReadFromJsonAsync<ActivateResponse>(MiteDex.Core.Json.Options)
                   ?? throw new ApiException("connection");
        // A refusal with status 200 carries the server's error code, or "invalid" when none is
        // given.
        if (!resp.Ok)
            throw new ApiException(resp.Error ?? "invalid");
        Token = resp.Token;
        Activation = resp;
        return resp;
    }

    /// <summary>Authentifizierte Anfrage. Bei 401 (Sitzung abgelaufen) einmal neu aktivieren und wiederholen.</summary>
    private async Task<HttpResponseMessage> Authed(Func<HttpRequestMessage> make)
    {
        // At most two attempts: the original request and one retry after re-activation.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // The request is rebuilt on each attempt because an HttpRequestMessage cannot be sent
            // twice.
            var req = make();
            // Token is read on each attempt, so the retry uses the token that re-activation just
            // stored.
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token);
            var r = await Send(() => _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead));
            if (r.StatusCode != HttpStatusCode.Unauthorized)
                return r;
            // Re-activation happens only after the first 401, and only if ActivateAsync ran
            // before. Its exceptions propagate to the caller.
            if (attempt == 0 && _key is not null)
                await ActivateAsync(_key, _hwid!, _pcName!, _version!, _lang!, _userName);
        }
        // Two 401 responses in a row end as a "session" error.
        throw new ApiException("session");
    }

    // ---- Module -------------------------------------------------------------

    public async Task<ModulesResponse> GetModulesAsync()
    {
        var r = await Authed(() => new HttpRequestMessage(HttpMethod.Get, "api/v1/modules"));
        // This runs outside Send, so a failure status throws HttpRequestException rather than
        // ApiException.
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<ModulesResponse>(MiteDex.Core.Json.Options)
               ?? throw new ApiException("connection");
    }

    // ---- Fehler-Report ------------------------------------------------------

    /// <summary>Sendet einen Fehler-Bericht; Antwort = Vorgangsnummer, null bei Fehler.</summary>
    public async Task<string?> SendReportAsync(ReportRequest report)
    {
        var r = await Authed(() => new HttpRequestMessage(HttpMethod.Post, "api/v1/report")
        { Content = JsonContent.Create(report, options: MiteDex.Core.Json.Options) });
        // Every failure status, including 401 after a retry, yields null instead of an exception.
        if (!r.IsSuccessStatusCode)
            return null;
        var resp = await r.Content.ReadFromJsonAsync<ReportResponse>(MiteDex.Core.Json.Options);
        return resp?.Id;
    }

    // ---- Updates ------------------------------------------------------------

    /// <summary>Neueste Programmversion auf dem Server nachfragen; null = kein Update verfügbar.</summary>
    public async Task<UpdateInfo?> GetUpdateAsync(string channel = "")
    {
        // Only "team" selects the team channel; every other value uses the default channel.
        var path = channel == "team" ? "api/v1/update/team" : "api/v1/update";
        var r = await Send(() => _http.GetAsync(path));
        // 204 and every failure status both mean no update. Transport errors from Send still
        // throw.
        if (r.StatusCode == HttpStatusCode.NoContent || !r.IsSuccessStatusCode)
            return null;
        return await r.Content.ReadFromJsonAsync<UpdateInfo>(MiteDex.Core.Json.Options);
    }

    /// <summary>Update herunterladen und gegen die erwartete SHA-256 prüfen. Gibt den lokalen Dateipfad zurück.</summary>
    public async Task<string> DownloadUpdateAsync(UpdateInfo info, string targetFile,
                                                  IProgress<double>? progress = null, string channel = "")
    {
        var dlPath = channel == "team" ? "api/v1/update/team/download" : "api/v1/update/download";
        var r = await Send(() => _http.GetAsync(dlPath, HttpCompletionOption.ResponseHeadersRead));
        r.EnsureSuccessStatusCode();
        await using (var src = await r.Content.ReadAsStreamAsync())
        await using (var dst = File.Create(targetFile))
        {
            // The file is copied in 81920-byte chunks, and progress is reported after each chunk.
            var buf = new byte[81920];
            long total = 0;
            int n;
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n));
                total += n;
                // Progress is the fraction of info.Size received, for example 40960 of 163840
                // bytes gives 0.25. With a size of 0 it always reports 0.
                progress?.Report(info.Size > 0 ? (double)total / info.Size : 0);
            }
        }
        // The hash is computed after the write stream is closed, so it covers the complete file on
        // disk.
        await using (var fs = File.OpenRead(targetFile))
        {
            var sha = Convert.ToHexString(await SHA256.HashDataAsync(fs));
            if (!string.Equals(sha, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // A mismatching file is deleted before throwing, so it is never left at
                // targetFile.
                File.Delete(targetFile);
                throw new ApiException("connection", "Prüfsumme des Updates stimmt nicht.");
            }
        }
        return targetFile;
    }

    // ---- Support-Tickets ----------------------------------------------------

    public async Task<List<Ticket>> GetTicketsAsync()
    {
        var r = await Authed(() => new HttpRequestMessage(HttpMethod.Get, "api/v1/tickets"));
        r.EnsureSuccessStatusCode();
        // A null body becomes an empty list.
        return await r.Content.ReadFromJsonAsync<List<Ticket>>(MiteDex.Core.Json.Options) ?? new();
    }

    public async Task<Ticket?> GetTicketAsync(string id)
    {
        var r = await Authed(() => new HttpRequestMessage(HttpMethod.Get, "api/v1/tickets/" + Uri.EscapeDataString(id)));
        // Any failure status, such as an unknown id, yields null.
        return r.IsSuccessStatusCode ? await r.Content.ReadFromJsonAsync<Ticket>(MiteDex.Core.Json.Options) : null;
    }

    public async Task<Ticket?> CreateTicketAsync(NewTicketRequest r)
    {
        var resp = await Authed(() => new HttpRequestMessage(HttpMethod.Post, "api/v1/tickets")
        { Content = JsonContent.Create(r, options: MiteDex.Core.Json.Options) });
        // 429 is checked before EnsureSuccessStatusCode so it surfaces as "rate_limited" and not
        // as an HttpRequestException.
        if (resp.StatusCode == HttpStatusCode.TooManyRequests)
            throw new ApiException("rate_limited");
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<Ticket>(MiteDex.Core.Json.Options);
    }

    public async Task<Ticket?> SendTicketMessageAsync(string id, string text)
    {
        var r = await Authed(() => new HttpRequestMessage(HttpMethod.Post, "api/v1/tickets/" + Uri.EscapeDataString(id) + "/messages")
        { Content = JsonContent.Create(new TicketMessageRequest(text, false), options: MiteDex.Core.Json.Options) });
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<Ticket>(MiteDex.Core.Json.Options);
    }

    public async Task<Ticket?> CloseTicketAsync(string id)
    {
        // Closing is a POST without a body; the server returns the updated ticket.
        var r = await Authed(() => new HttpRequestMessage(HttpMethod.Post, "api/v1/tickets/" + Uri.EscapeDataString(id) + "/close"));
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<Ticket>(MiteDex.Core.Json.Options);
    }

    public void Dispose() => _http.Dispose();
}
