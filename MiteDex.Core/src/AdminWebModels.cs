/*
 * Defines request and response records for the admin web side: aggregated key, ticket, issue and
 * hardware statistics, and a request that sets a ticket's status.
 */
using System.Text.Json.Serialization;

namespace MiteDex.Core;

// ---- Admin-Web models ------------------------------------------------------

public record StatsResponse(KeyStats Keys, TicketStats Tickets, List<DayStat> Days, List<IssueStat> TopIssues,
    List<NameCount> Categories, List<NameCount> CrashGames, List<NameCount> Os, List<NameCount> Gpu,
    List<NameCount> StaffReplies, int ReportsAnalyzed);
public record TicketStatusRequest(string Status);
