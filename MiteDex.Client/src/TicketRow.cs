/*
 * List row for a ticket. It shows the update time in local time, year-first for English and
 * day-first otherwise, and a status label looked up by key. Answered, closed and any other status
 * each get their own brushes, and a marker appears when the ticket is unread for the user.
 */
using System.Windows;
using System.Windows.Media;
using MiteDex.Core;

namespace MiteDex.Client;

/// <summary>Eine Zeile der Ticketliste.</summary>
public sealed class TicketRow : Observable
{
    public Ticket T { get; }
    public TicketRow(Ticket t) => T = t;

    public string Id => T.Id;
    public string Subject => T.Subject;
    public string DateText => T.UpdatedUtc.ToLocalTime().ToString(Loc.I.Lang == "en" ? "yyyy-MM-dd HH:mm" : "dd.MM.yyyy HH:mm");

    public string StatusText => Loc.I[$"tstat_{T.Status}"];
    public Brush StatusBrush => Res.B(T.Status switch { "answered" => "Ok", "closed" => "Muted", _ => "Accent" });
    public Brush StatusSoft => Res.B(T.Status switch { "answered" => "OkSoft", "closed" => "Surface3", _ => "AccentSoft" });
    public Visibility UnreadVisibility => T.UnreadForUser ? Visibility.Visible : Visibility.Collapsed;
}
