using System.Net;
using System.Text.RegularExpressions;
using MiteDex.Core;

namespace MiteDex.Tests;

/// <summary>AdminApi over HTTPS at /staff/v1 with staff members made through the local admin.</summary>
public class StaffTests
{
    private static async Task<string> LastMailedCode(AdminApi admin) =>
        Regex.Matches(await admin.LogAsync(), @"code (\d{6})")[^1].Groups[1].Value;

    [Fact]
    public async Task New_member_must_change_the_initial_password_first()
    {
        await using var server = await TestServer.Start();
        using var admin = server.Admin();
        var created = await admin.CreateStaffAsync(new StaffCreateRequest("anna", "Anna", Roles.Admin, false));
        using var staff = server.Staff();
        var wrong = await staff.LoginAsync("anna", "falsch", "");
        Assert.Equal((false, "invalid"), (wrong.Ok, wrong.Error));

        var login = await staff.LoginAsync("anna", created.InitialPassword, "");
        Assert.Equal((true, true), (login.Ok, login.MustChangePassword));
        var ex = await Assert.ThrowsAsync<AdminApiException>(() => staff.KeysAsync());
        Assert.Equal((HttpStatusCode.Forbidden, "Bitte zuerst Passwort ändern bzw. 2FA einrichten."), (ex.Status, ex.Message));

        await staff.ChangePasswordAsync(created.InitialPassword, "neues-passwort");
        var me = await staff.MeAsync();
        Assert.Equal(("anna", Roles.Admin, false), (me.Username, me.Role, me.MustChangePassword));
        Assert.Empty(await staff.KeysAsync());
    }

    [Fact]
    public async Task Two_factor_login_needs_the_mailed_code()
    {
        await using var server = await TestServer.Start();
        using var admin = server.Admin();
        await admin.CreateStaffAsync(new StaffCreateRequest("bea", "Bea", Roles.Support, true, null!, "start-pw"));
        using var staff = server.Staff();
        Assert.True((await staff.LoginAsync("bea", "start-pw", "")).MustSetup2fa);
        await staff.ChangePasswordAsync("start-pw", "pw-2");
        Assert.Equal("b***@example.org", (await staff.BeginEmail2faAsync("bea@example.org")).EmailHint);
        await staff.ConfirmEmail2faAsync(await LastMailedCode(admin));
        Assert.True((await staff.MeAsync()).TwoFactorActive);

        using var again = server.Staff();
        var ask = await again.LoginAsync("bea", "pw-2", "");
        Assert.Equal(("code_required", "b***@example.org"), (ask.Error, ask.EmailHint));
        Assert.Equal("invalid_code", (await again.LoginAsync("bea", "pw-2", "abc")).Error);
        Assert.True((await again.LoginAsync("bea", "pw-2", await LastMailedCode(admin))).Ok);
    }

    [Fact]
    public async Task Support_may_not_create_keys()
    {
        await using var server = await TestServer.Start();
        using (var admin = server.Admin())
            await admin.CreateStaffAsync(new StaffCreateRequest("sam", "Sam", Roles.Support, false, null!, "start-pw"));
        using var staff = server.Staff();
        await staff.LoginAsync("sam", "start-pw", "");
        await staff.ChangePasswordAsync("start-pw", "pw-2");
        var ex = await Assert.ThrowsAsync<AdminApiException>(() => staff.CreateAsync(new CreateKeysRequest(1, null, false, 1, "")));
        Assert.Equal((HttpStatusCode.Forbidden, "Dafür fehlen dir die Rechte."), (ex.Status, ex.Message));
    }
}
