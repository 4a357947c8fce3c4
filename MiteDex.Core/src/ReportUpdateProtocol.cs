/*
 * Request and reply records for submitting a report, plus a record describing an update.
 */
namespace MiteDex.Core;

public record ReportRequest(string PcName, string Lang, int Errors, int Warnings, string Text, string ItemsJson);
public record ReportResponse(bool Ok, string Id);
public record UpdateInfo(string Version, string Sha256, long Size);
