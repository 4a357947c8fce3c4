/*
 * Declares four positional records that hold aggregate counts for daily activity, issues, keys and
 * tickets, with value equality and init-only properties.
 */
namespace MiteDex.Core;

public record DayStat(string Day, int Logins, int Reports, int Tickets, int Downloads);
public record IssueStat(string Title, string Category, string Severity, int Count, double Percent);
public record KeyStats(int Total, int Active, int Unused, int Expired, int Blocked, int ActiveUsers24h, int ActiveUsers7d, int NewKeys30d);
public record TicketStats(int Open, int Answered, int Closed, int Unassigned, double AvgFirstResponseHours);
