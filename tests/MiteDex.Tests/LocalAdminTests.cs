/*
 * Runs AdminApi against a TestServer whose db.json is seeded with two keys, two reports and two
 * tickets. It checks the server folder lookup, token rejection, the key lifecycle, report listing
 * and guides, ticket handling, and the counts behind status, stats and the log. Each test starts
 * its own server, so changes made in one test never reach another. Seed builds the keys, reports
 * and tickets arrays handed to TestServer.Start. Report wraps metadata, body text and a JSON
 * findings list in a ReportFull.
 */
using System.Net;
using MiteDex.Core;

namespace MiteDex.Tests;

/// <summary>AdminApi on a local server folder (X-Admin-Token), over records the test puts into db.json.</summary>
public class LocalAdminTests
{
    /// <summary>
    /// Captured once when the class is first used, so every seeded time shares one reference point.
    /// </summary>
    private static readonly DateTime Now = DateTime.UtcNow;

    /// <summary>
    /// Each finding in the items JSON carries severity, category, German and English titles and
    /// hints, and a fix action; the guide and stats tests read these fields.
    /// </summary>
    private static ReportFull Report(string id, string lang, DateTime at, string items) =>
        new(new ReportMeta(id, "KEY-1", "", "HW", "PC-1", lang, at, 1, 1, "Anna"), "Bericht " + id, items);

    /// <summary>
    /// LIVE-1 is activated, unexpired and bound to one device, while OLD-1 expired a day ago. t1 is
    /// open with only a user message; t2 is closed, holds an admin reply and has already been read
    /// by admin.
    /// </summary>
    private static object Seed() => new
    {
        keys = new[]
        {
            new KeyRecord { Code = "LIVE-1", CreatedUtc = Now, ActivatedUtc = Now, ExpiresUtc = Now.AddDays(5), LastSeenUtc = Now,
                Devices = { new DeviceRecord { Hwid = "HW" } } },
            new KeyRecord { Code = "OLD-1", CreatedUtc = Now.AddDays(-3), ActivatedUtc = Now.AddDays(-3), ExpiresUtc = Now.AddDays(-1) },
        },
        reports = new[]
        {
            Report("r1", "de", Now.AddMinutes(-1), """
                [{"sev":"error","cat":"disk","de":"Platte voll","en":"Disk full","hde":"Temp leeren","hen":"Clear temp","fix":"temp"},
                 {"sev":"warn","cat":"crash","de":"Spiel X stürzt ab","en":"Game X crashes","hde":"","hen":"","fix":"open:https://example.org"},
                 {"sev":"ok","cat":"system","de":"Windows ok","en":"Windows ok","hde":"","hen":"","fix":""}]
                """),
            Report("r2", "en", Now, """[{"sev":"error","cat":"crash","de":"Spiel X stürzt ab","en":"Game X crashes","hde":"","hen":"","fix":"reboot"}]"""),
        },
        tickets = new[]
        {
            new Ticket { Id = "t1", Subject = "Hilfe", CreatedUtc = Now, UpdatedUtc = Now,
                Messages = { new TicketMessage { Id = "m1", Author = "Anna", CreatedUtc = Now, Text = "Geht nicht" } } },
            new Ticket { Id = "t2", Subject = "Alt", Status = "closed", CreatedUtc = Now.AddHours(-3), UpdatedUtc = Now, AdminReadUtc = Now,
                Messages =
                {
                    new TicketMessage { Id = "m2", CreatedUtc = Now.AddHours(-3), Text = "Frage" },
                    new TicketMessage { Id = "m3", Author = "Bob", FromAdmin = true, CreatedUtc = Now.AddHours(-2), Text = "Antwort" },
                } },
        },
    };

    [Fact]
    public void Server_folder_needs_its_config_and_is_found_below_the_start_folder()
    {
        // A fresh temp folder has no config, so the constructor throws and FindServerDir returns
        // null. Once Server/data/config.json exists below it, FindServerDir returns the Server
        // folder, not data.
        var start = Directory.CreateTempSubdirectory("mitedex-").FullName;
        Assert.Throws<FileNotFoundException>(() => new AdminApi(start));
        Assert.Null(AdminApi.FindServerDir(start));
        var data = Directory.CreateDirectory(Path.Combine(start, "Server", "data")).FullName;
        File.WriteAllText(Path.Combine(data, "config.json"), "{}");
        Assert.Equal(Path.Combine(start, "Server"), AdminApi.FindServerDir(start));
        Directory.Delete(start, true);
    }

    [Fact]
    public async Task Wrong_admin_token_is_401_with_its_German_text()
    {
        await using var server = await TestServer.Start();
        var cfg = Path.Combine(server.Dir, "data", "config.json");
        // Rewriting the stored token means the token sent by Admin() no longer matches, which the
        // server answers with 401 and its German session text.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace(TestServer.Token, "wrong"));
        using var admin = server.Admin();
        var ex = await Assert.ThrowsAsync<AdminApiException>(() => admin.KeysAsync());
        Assert.Equal((HttpStatusCode.Unauthorized, "Sitzung abgelaufen - bitte neu anmelden."), (ex.Status, ex.Message));
    }

    [Fact]
    public async Task Key_lifecycle()
    {
        await using var server = await TestServer.Start(Seed());
        using var admin = server.Admin();
        var created = await admin.CreateAsync(new CreateKeysRequest(2, 60, false, 1, "Charge"));
        Assert.Equal(2, created.Count);
        var k = created[0];
        // A new key starts unused, keeps the note and has an upper-case code.
        Assert.Equal(("unused", "Charge", k.Code.ToUpperInvariant()), (k.Status, k.Note, k.Code));
        // For an unexpired key the minutes are added to its current expiry. For the expired OLD-1
        // the 60 minutes count from now, and because it was activated before, it reads as active
        // again.
        Assert.Equal(k.ExpiresUtc!.Value.AddMinutes(30), (await admin.ExtendAsync(k.Code, 30)).ExpiresUtc);
        var old = await admin.ExtendAsync("OLD-1", 60);
        Assert.Equal("active", old.Status);
        Assert.InRange(old.ExpiresUtc!.Value, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
        Assert.Equal("VIP", (await admin.NoteAsync(k.Code, "VIP")).Note);
        Assert.Equal(3, (await admin.MaxDevicesAsync(k.Code, 3)).MaxDevices);
        // Blocking and unblocking flip Status between blocked and active; ResetHwid empties the
        // device list.
        Assert.Equal("blocked", (await admin.BlockAsync("LIVE-1", true)).Status);
        Assert.Equal("active", (await admin.BlockAsync("LIVE-1", false)).Status);
        Assert.Empty((await admin.ResetHwidAsync("LIVE-1")).Devices);
        await admin.DeleteKeyAsync(k.Code);
        Assert.DoesNotContain(k.Code, (await admin.KeysAsync()).Select(x => x.Code));
        // Deleting the same code a second time is 404, not a silent success.
        Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<AdminApiException>(() => admin.DeleteKeyAsync(k.Code))).Status);
    }

    [Fact]
    public async Task Reports_are_listed_guided_and_a_guide_becomes_a_ticket()
    {
        await using var server = await TestServer.Start(Seed());
        using var admin = server.Admin();
        // Reports are listed newest first: r2 is stamped now, r1 a minute earlier.
        Assert.Equal(new[] { "r2", "r1" }, (await admin.ReportsAsync()).Select(r => r.Id));
        Assert.Equal("Bericht r1", (await admin.ReportAsync("r1")).Text);

        var guide = await admin.ReportGuideAsync("r1");
        // Only r1's error and warn findings become steps, numbered from 1, and the ok finding is
        // dropped. Since r1's language is de, the title comes from de and the problem and step
        // text from hde.
        Assert.Equal(new[] { 1, 2 }, guide.Steps.Select(s => s.No));
        var first = guide.Steps[0];
        Assert.Equal(("error", "Platte voll", "Temp leeren", true), (first.Severity, first.Title, first.Problem, first.AutoFix));
        Assert.Equal(new[] { "Temp leeren" }, first.Steps);
        // AutoFix is true for the first finding's fix and false for the second's open: action.
        Assert.False(guide.Steps[1].AutoFix);
        Assert.Equal("de", guide.UserLang);
        // r2 is in English, so its single step takes the en title.
        Assert.Equal("Game X crashes", (await admin.ReportGuideAsync("r2")).Steps.Single().Title);

        // Sending the guide opens a ticket linked to the report. The ticket copies key, user and
        // PC from the report metadata, holds the guide text as its only message and has status
        // answered.
        var sent = await admin.SendGuideAsync("r1", guide.UserMessage);
        var t = await admin.TicketAsync(sent.TicketId);
        Assert.Equal(("r1", "KEY-1", "Anna", "PC-1", "answered"), (t.ReportId, t.KeyCode, t.UserName, t.PcName, t.Status));
        Assert.Equal(guide.UserMessage, Assert.Single(t.Messages).Text);

        await admin.DeleteReportAsync("r2");
        Assert.Equal("r1", Assert.Single(await admin.ReportsAsync()).Id);
    }

    [Fact]
    public async Task Ticket_reply_status_assign_and_delete()
    {
        await using var server = await TestServer.Start(Seed());
        using var admin = server.Admin();
        // A support staff member bob is created so that assigning to bob succeeds, while an
        // unknown login gives 404.
        await admin.CreateStaffAsync(new StaffCreateRequest("bob", "Bob", Roles.Support, false));

        // An internal note leaves the ticket open and nothing unread for the user. A normal reply
        // sets answered, is authored as Admin through this token and is unread for the user.
        var note = await admin.ReplyAsync("t1", "nur intern", isInternal: true);
        Assert.Equal("open", note.Status);
        Assert.False(note.UnreadForUser);
        var reply = await admin.ReplyAsync("t1", "Hallo");
        Assert.Equal(("answered", "Admin", true), (reply.Status, reply.Messages[^1].Author, reply.UnreadForUser));

        Assert.Equal("closed", (await admin.TicketStatusAsync("t1", "closed")).Status);
        // A status value outside the known set is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Assert.ThrowsAsync<AdminApiException>(() => admin.TicketStatusAsync("t1", "done"))).Status);
        Assert.Equal("bob", (await admin.AssignAsync("t1", "bob")).AssignedTo);
        Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<AdminApiException>(() => admin.AssignAsync("t1", "niemand"))).Status);

        // Deleting t1 leaves only t2.
        await admin.DeleteTicketAsync("t1");
        Assert.Equal("t2", Assert.Single(await admin.TicketsAsync()).Id);
    }

    [Fact]
    public async Task Stats_status_and_log_are_counted_from_the_records()
    {
        await using var server = await TestServer.Start(Seed());
        using var admin = server.Admin();
        // The refused activation with an unknown key exists only so the log checked at the end
        // holds its line.
        using (var api = server.Client())
            await Assert.ThrowsAsync<ApiException>(() => api.ActivateAsync("NOPE-1", "HW", "PC-1", AppInfo.Version, "de"));

        var status = await admin.StatusAsync();
        // From the seed: 2 keys, 1 of them active (LIVE-1), 2 reports, and 1 open ticket (t1). t1
        // is also the only unread ticket, since t2 has AdminReadUtc set.
        Assert.Equal((2, 1, 2, 1, 1), (status.Keys, status.ActiveKeys, status.Reports, status.OpenTickets, status.UnreadTickets));

        var stats = await admin.StatsAsync();
        Assert.Equal(new KeyStats(2, 1, 0, 1, 0, 1, 1, 2), stats.Keys);
        // StaffReplies below counts the single admin reply in t2.
        Assert.Equal(new TicketStats(1, 0, 1, 2, 1.0), stats.Tickets);
        Assert.Equal(14, stats.Days.Count);
        // Over the 14-day window the stats count one login, two reports, two tickets and no
        // downloads.
        Assert.Equal((1, 2, 2, 0), (stats.Days.Sum(d => d.Logins), stats.Days.Sum(d => d.Reports), stats.Days.Sum(d => d.Tickets), stats.Days.Sum(d => d.Downloads)));
        // The crash finding occurs in both analyzed reports, so it counts 2 of 2, which is 100;
        // its German title and r1's warn severity are kept.
        Assert.Equal(new IssueStat("Spiel X stürzt ab", "crash", "warn", 2, 100), stats.TopIssues[0]);
        // Categories count only non-ok findings (crash twice, disk once), so the system finding
        // does not appear.
        Assert.Equal(new[] { new NameCount("crash", 2), new NameCount("disk", 1) }, stats.Categories);
        Assert.Equal(new[] { new NameCount("Spiel X stürzt ab", 2) }, stats.CrashGames);
        Assert.Equal(new[] { new NameCount("Bob", 1) }, stats.StaffReplies);
        Assert.Equal(2, stats.ReportsAnalyzed);

        // The refused activation is logged with its key code.
        Assert.Contains("activate refused: key NOPE-1", await admin.LogAsync());
    }
}
