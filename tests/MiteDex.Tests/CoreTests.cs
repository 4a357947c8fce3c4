/*
 * Unit-checks core helpers without a server. It covers SecretBox round trips and rejection of
 * foreign, altered or malformed blobs, and the Hwid format and stability. It also covers
 * Authenticode publisher comparison, the permission set per role, and the precedence rules behind
 * KeyRecord.Status and a Ticket's unread flags.
 */
using MiteDex.Core;

namespace MiteDex.Tests;

public class CoreTests
{
    [Fact]
    public void SecretBox_opens_only_its_own_unaltered_blob_on_the_same_hwid()
    {
        var blob = SecretBox.Protect("KEY-123", "HW-1");
        Assert.Equal("KEY-123", SecretBox.Unprotect(blob, "HW-1"));
        Assert.Null(SecretBox.Unprotect(blob, "HW-2"));
        var bytes = Convert.FromBase64String(blob);
        // Flipping one bit of the last byte must make Unprotect return null rather than altered
        // text.
        bytes[^1] ^= 1;
        Assert.Null(SecretBox.Unprotect(Convert.ToBase64String(bytes), "HW-1"));
        // A 20-byte blob that Protect never produced must also yield null instead of throwing.
        Assert.Null(SecretBox.Unprotect(Convert.ToBase64String(new byte[20]), "HW-1"));
    }

    [Fact]
    public void Hwid_is_stable_64_hex()
    {
        var id = Hwid.Get();
        Assert.Matches("^[0-9A-F]{64}$", id);
        Assert.Equal(id, Hwid.Get());
    }

    [Fact]
    public void Authenticode_is_unsigned_off_Windows_and_compares_publishers_by_CN_and_O()
    {
        // Off Windows the assembly reports as unsigned. SamePublisher matches CN and O
        // case-insensitively and in any order, ignores other fields such as OU and C, and is false
        // when both names are null.
        Assert.False(Authenticode.Check(typeof(Hwid).Assembly.Location).Signed);
        Assert.True(Authenticode.SamePublisher("CN=Foo, O=Bar, C=DE", "o=bar, OU=x, cn=FOO"));
        Assert.False(Authenticode.SamePublisher("CN=Foo, O=Bar", "CN=Foo, O=Other"));
        Assert.False(Authenticode.SamePublisher(null, null));
    }

    [Fact]
    public void Permissions_and_labels_follow_the_role()
    {
        Assert.Equal(Perms.All, Perms.For(Roles.Owner));
        // Admin holds every permission except staff and server management; an unknown role gets
        // none, and its label falls back to the role string itself.
        Assert.Equal(Perms.All.Except(new[] { Perms.StaffManage, Perms.ServerManage }), Perms.For(Roles.Admin));
        Assert.Equal(new[] { Perms.KeysRead, Perms.TicketsRead, Perms.TicketsWrite, Perms.ReportsRead, Perms.Stats }, Perms.For(Roles.Support));
        Assert.Empty(Perms.For("guest"));
        Assert.Equal(("Inhaber", "guest"), (Roles.Label(Roles.Owner), Roles.Label("guest")));
    }

    [Fact]
    public void Key_status_blocked_outranks_expired_outranks_unused()
    {
        // Blocked wins even though the key has also expired; a future expiry without activation is
        // unused, and an activation stamp with no expiry reads as active.
        var past = DateTime.UtcNow.AddMinutes(-1);
        Assert.Equal("blocked", new KeyRecord { Blocked = true, ExpiresUtc = past }.Status);
        Assert.Equal("expired", new KeyRecord { ExpiresUtc = past }.Status);
        Assert.Equal("unused", new KeyRecord { ExpiresUtc = DateTime.UtcNow.AddDays(1) }.Status);
        Assert.Equal("active", new KeyRecord { ActivatedUtc = past }.Status);
    }

    [Fact]
    public void Ticket_unread_skips_internal_notes_and_follows_read_stamps()
    {
        var at = DateTime.UtcNow;
        // An internal admin note never counts as unread for the user. A normal admin message does
        // until UserReadUtc reaches its CreatedUtc; a read stamp equal to the message time already
        // counts as read. A user message works the same way against AdminReadUtc.
        var t = new Ticket { Messages = { new TicketMessage { FromAdmin = true, Internal = true, CreatedUtc = at } } };
        Assert.False(t.UnreadForUser);
        t.Messages.Add(new TicketMessage { FromAdmin = true, CreatedUtc = at });
        Assert.True(t.UnreadForUser);
        t.UserReadUtc = at;
        Assert.False(t.UnreadForUser);
        Assert.False(t.UnreadForAdmin);
        t.Messages.Add(new TicketMessage { CreatedUtc = at });
        Assert.True(t.UnreadForAdmin);
        t.AdminReadUtc = at;
        Assert.False(t.UnreadForAdmin);
    }
}
