/*
 * Wraps a ticket message for display as a chat bubble. Support messages align left and user
 * messages align right, each with its own theme brushes, and the author and time texts are derived
 * from the message.
 */
using System.Windows;
using System.Windows.Media;
using MiteDex.Core;

namespace MiteDex.Client;

/// <summary>Eine Nachricht im Ticketverlauf, vorbereitet für die Anzeige als Sprechblase.</summary>
public sealed class MsgRow
{
    public TicketMessage M { get; }
    public MsgRow(TicketMessage m) => M = m;

    public string Text => M.Text;
    /// <summary>
    /// Support messages show the team label, with " · " and the author appended unless the author
    /// is blank or "Support". User messages show the author, or the localized label for the user
    /// when the author is blank.
    /// </summary>
    public string AuthorText => M.FromAdmin
        ? (string.IsNullOrWhiteSpace(M.Author) || M.Author == "Support" ? Loc.I["support_team"] : Loc.I["support_team"] + " · " + M.Author)
        : (string.IsNullOrWhiteSpace(M.Author) ? Loc.I["support_you"] : M.Author);
    public string TimeText => M.CreatedUtc.ToLocalTime().ToString("dd.MM. HH:mm");

    /// <summary>Kundennachrichten rechts, Supportnachrichten links.</summary>
    public HorizontalAlignment Align => M.FromAdmin ? HorizontalAlignment.Left : HorizontalAlignment.Right;
    public Brush Bubble => Res.B(M.FromAdmin ? "Surface2" : "AccentSoft");
    public Brush AuthorBrush => Res.B(M.FromAdmin ? "Ok" : "Accent");
}
