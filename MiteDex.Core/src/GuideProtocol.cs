/*
 * Positional records with value equality: a FixGuide groups GuideStep entries under a report id,
 * while GuideSendRequest and GuideSendResponse pair sent text with a returned ticket id.
 */
using System.Collections.Generic;

namespace MiteDex.Core;

public record GuideStep(
    int No,
    string Severity,
    string Title,
    string Problem,
    string AppPath,
    string[] Steps,
    string SupportNote,
    bool AutoFix);

/// <summary>
/// Steps is a List, so its entries can still be changed after the record is built.
/// </summary>
public record FixGuide(
    string ReportId,
    string Summary,
    List<GuideStep> Steps,
    string UserMessage,
    string UserLang);

public record ReportFull(ReportMeta Meta, string Text, string ItemsJson);

public record GuideSendRequest(string Text);
public record GuideSendResponse(string TicketId);
