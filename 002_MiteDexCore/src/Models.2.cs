using System.Text.Json.Serialization;

namespace MiteDex.Core;

// ---- Admin-Web models ------------------------------------------------------

public record NameCount(string Name, int Count);
public record IssueStat(string Title, int Count, string Category);
/// <summary>
/// Day is kept as a string label, not a date.
/// </summary>
public record DayStat(string Day, int Count);
public record KeyStats(int Total, int Active, int Blocked, int Customers, int NewLast30, int NewLast7);
public record TicketStats(int Total, int Open, int InProgress, int ResolvedLast30);
/// <summary>
/// Aggregate payload for the admin statistics page. Each NameCount list pairs a label with how
/// often it occurred.
/// </summary>
public record StatsResponse(KeyStats Keys, TicketStats Tickets, List<DayStat> Days, List<IssueStat> TopIssues,
    List<NameCount> Categories, List<NameCount> CrashGames, List<NameCount> Os, List<NameCount> Gpu,
    List<NameCount> StaffReplies, int ReportsAnalyzed);
public record TicketStatusRequest(string Status);
