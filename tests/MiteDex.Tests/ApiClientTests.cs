/*
 * Runs ApiClient against a fresh TestServer in each test. It checks three things: a refused
 * activation leaves the client with no Activation and unable to make authenticated calls; an
 * unreachable host and a certificate pin mismatch surface as distinct error codes; and an uploaded
 * client build is offered, downloaded byte for byte with progress, and rejected when its hash does
 * not match.
 */
using System.Security.Cryptography;
using MiteDex.Core;

namespace MiteDex.Tests;

public class ApiClientTests
{
    [Fact]
    public async Task Activation_is_refused_and_a_later_authed_call_fails_too()
    {
        await using var server = await TestServer.Start();
        using var api = server.Client();
        var ex = await Assert.ThrowsAsync<ApiException>(() => api.ActivateAsync("ABCD-EFGH", Hwid.Get(), "PC", AppInfo.Version, "de"));
        Assert.Equal("invalid", ex.Code);
        // Activation stays null after the refusal, so the ticket call that follows has no
        // activation to authenticate with and must throw as well.
        Assert.Null(api.Activation);
        await Assert.ThrowsAsync<ApiException>(() => api.GetTicketsAsync());
    }

    [Fact]
    public async Task No_server_is_connection_and_a_wrong_pin_is_certificate()
    {
        await using var server = await TestServer.Start();
        // FreePort gives a port with no server behind it, so the request never connects and maps
        // to "connection"; the wrong pin does reach the server and instead fails the certificate
        // check.
        using var nobody = new ApiClient(new ServerSettings($"https://127.0.0.1:{TestServer.FreePort()}", server.Pin));
        Assert.Equal("connection", (await Assert.ThrowsAsync<ApiException>(() => nobody.GetUpdateAsync())).Code);
        using var wrongPin = server.Client(new string('0', 64));
        Assert.Equal("certificate", (await Assert.ThrowsAsync<ApiException>(() => wrongPin.GetUpdateAsync())).Code);
    }

    [Fact]
    public async Task Uploaded_build_is_offered_and_downloaded_byte_for_byte()
    {
        await using var server = await TestServer.Start();
        using var api = server.Client();
        using var admin = server.Admin();
        // Before any upload the server has nothing to offer, so GetUpdateAsync returns null.
        Assert.Null(await api.GetUpdateAsync());

        var build = Path.Combine(server.Dir, "client.exe");
        var bytes = RandomNumberGenerator.GetBytes(300_000);
        File.WriteAllBytes(build, bytes);
        var uploaded = await admin.UploadClientAsync(build, "1.2.0");
        var info = await api.GetUpdateAsync();
        Assert.Equal(uploaded, info);

        var progress = new LastValue();
        var target = Path.Combine(server.Dir, "update.bin");
        await api.DownloadUpdateAsync(info!, target, progress);
        Assert.Equal(bytes, File.ReadAllBytes(target));
        // The last progress value reported must be 1 once the whole file is written.
        Assert.Equal(1, progress.Value);

        var wrong = Path.Combine(server.Dir, "wrong.bin");
        // The with-copy changes only Sha256, so the body is identical but the hash check fails,
        // and the target file must not be left behind.
        await Assert.ThrowsAsync<ApiException>(() => api.DownloadUpdateAsync(info! with { Sha256 = new string('0', 64) }, wrong));
        Assert.False(File.Exists(wrong));
    }
}
