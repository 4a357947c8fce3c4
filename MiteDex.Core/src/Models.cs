namespace MiteDex.Core;

public record ServerStatus(
    string Version, DateTime StartedUtc, int Port, string Pin,
    int Keys, int ActiveKeys, int Reports, int Sessions,
    string DataDir, string ModulesDir,
    int ModuleCount, string ClientVersion,
    int OpenTickets = 0, int UnreadTickets = 0, bool MailConfigured = false);

public class TicketMessage
{
    public string Id { get; set; } = "";
    public string Author { get; set; } = "";
    public bool FromAdmin { get; set; }
    public DateTime CreatedUtc { get; set; }
    public string Text { get; set; } = "";
    /// <summary>Interne Mitarbeiter-Notiz – nur im Admin sichtbar.</summary>
    public bool Internal { get; set; }
}

public class Ticket
{
    public string Id { get; set; } = "";
    public string KeyCode { get; set; } = "";
    public string? ReportId { get; set; }
    public string UserName { get; set; } = "";
    public string PcName { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Status { get; set; } = "open";
    public string AssignedTo { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public DateTime UserReadUtc { get; set; }
    public DateTime AdminReadUtc { get; set; }
    public List<TicketMessage> Messages { get; set; } = new();

    /// <summary>
    /// Internal notes never count as unread for the customer. The read stamp defaults to
    /// DateTime.MinValue, so every admin message counts as unread until the ticket is first read.
    /// </summary>
    public bool UnreadForUser => Messages.Any(m => m.FromAdmin && !m.Internal && m.CreatedUtc > UserReadUtc);
    /// <summary>
    /// Only customer messages newer than the admin read stamp count here.
    /// </summary>
    public bool UnreadForAdmin => Messages.Any(m => !m.FromAdmin && m.CreatedUtc > AdminReadUtc);
}

// ---- Request-Modelle ----
public record NewTicketRequest(string Subject, string Text, string? ReportId);
public record TicketMessageRequest(string Text, bool Internal = false);
public record TicketAssignRequest(string? Username);

// ---- Rollen & Berechtigungen ----
public static class Roles
{
    public const string Owner = "owner", Admin = "admin", Support = "support";
    /// <summary>
    /// Unknown roles are shown as their raw string.
    /// </summary>
    public static string Label(string role) => role switch
    {
        Owner => "Inhaber",
        Admin => "Admin",
        Support => "Support",
        _ => role,
    };
}

public static class Perms
{
    public const string KeysRead = "keys.read", KeysWrite = "keys.write", KeysDelete = "keys.delete";
    public const string TicketsRead = "tickets.read", TicketsWrite = "tickets.write", TicketsDelete = "tickets.delete";
    public const string ReportsRead = "reports.read", ReportsDelete = "reports.delete";
    public const string Stats = "stats", Log = "log";
    public const string StaffManage = "staff.manage", ServerManage = "server.manage";

    /// <summary>
    /// Owner and Admin permissions derive from this list, so every new permission constant must be
    /// added here.
    /// </summary>
    public static readonly string[] All =
    {
        KeysRead, KeysWrite, KeysDelete,
        TicketsRead, TicketsWrite, TicketsDelete,
        ReportsRead, ReportsDelete,
        Stats, Log, StaffManage, ServerManage,
    };

    /// <summary>
    /// Unknown roles, including null-free but unrecognised strings, get an empty array. Owner
    /// receives the All array itself rather than a copy, so callers must not modify the result.
    /// </summary>
    public static string[] For(string role) => role switch
    {
        Roles.Owner => All,
        Roles.Admin => All.Where(p => p != StaffManage && p != ServerManage).ToArray(),
        Roles.Support => new[]
        {
            KeysRead,
            TicketsRead, TicketsWrite,
            ReportsRead,
            Stats,
        },
        _ => Array.Empty<string>(),
    };
}
