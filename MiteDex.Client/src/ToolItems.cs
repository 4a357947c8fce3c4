/*
 * View rows for overlays, autostart entries, game-specific fixes, disks and key-value pairs.
 * German and English text pairs are chosen through Loc.Pick, and short code strings drive the
 * button texts, fix ids, visibility and theme brushes. All values are init-only except
 * AutostartItem.Enabled, which raises change notification.
 */
using System.Windows;

namespace MiteDex.Client;

/// <summary>Ein Overlay in der Hintergrund-Übersicht.</summary>
public sealed class OverlayItem : Observable
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string De { get; init; } = "";
    public string En { get; init; } = "";
    public bool Active { get; init; }
    /// <summary>kill | disable | enable | ""</summary>
    public string Action { get; init; } = "";
    public string HintDe { get; init; } = "";
    public string HintEn { get; init; } = "";

    public string State => Loc.Pick(De, En);
    public string Hint => Loc.Pick(HintDe, HintEn);
    public Visibility HintVisibility => string.IsNullOrWhiteSpace(Hint) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// The button appears only for disable, enable or kill; an empty or unknown action hides it.
    /// </summary>
    public Visibility ButtonVisibility =>
        Action is "disable" or "enable" or "kill" ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Any action other than disable or enable falls to the kill label. FixId likewise turns it
    /// into "kill-" plus Id, so Id "x1" gives "kill-x1".
    /// </summary>
    public string ButtonText => Action switch
    {
        "disable" => Loc.I["ov_disable"], "enable" => Loc.I["ov_enable"], _ => Loc.I["ov_kill"]
    };
    /// <summary>Kennung der auszulösenden Korrektur.</summary>
    public string FixId => Action switch
    {
        "disable" => "gamebar-off", "enable" => "gamebar-on", _ => $"kill-{Id}"
    };
    /// <summary>
    /// Active overlays get the warning brush, inactive ones the ok brush.
    /// </summary>
    public System.Windows.Media.Brush DotBrush => Res.B(Active ? "Warn" : "Ok");
}

/// <summary>Ein Autostart-Eintrag mit Disable/Enable-Schalter.</summary>
public sealed class AutostartItem : Observable
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Command { get; init; } = "";
    public string Location { get; init; } = "";
    public string Rec { get; init; } = "";   // off | keep | ""
    private bool _enabled;
    /// <summary>
    /// Notifies on every set, so a bound toggle and the row stay in step.
    /// </summary>
    public bool Enabled { get => _enabled; set { _enabled = value; Notify(); } }

    public string RecText => Rec switch { "off" => Loc.I["as_rec_off"], "keep" => Loc.I["as_rec_keep"], _ => "" };
    /// <summary>
    /// An empty Rec hides the badge. Any Rec other than "keep" uses the warning brushes, and
    /// RecText is empty for values other than off and keep.
    /// </summary>
    public Visibility RecVisibility => Rec == "" ? Visibility.Collapsed : Visibility.Visible;
    public System.Windows.Media.Brush RecBrush => Res.B(Rec == "keep" ? "Ok" : "Warn");
    public System.Windows.Media.Brush RecSoft => Res.B(Rec == "keep" ? "OkSoft" : "WarnSoft");
}

/// <summary>Ein spielspezifischer Reparaturknopf.</summary>
public sealed class GameFixItem : Observable
{
    public string Id { get; init; } = "";
    public string De { get; init; } = "";
    public string En { get; init; } = "";
    public string HDe { get; init; } = "";
    public string HEn { get; init; } = "";
    public bool Confirm { get; init; }
    public string Title => Loc.Pick(De, En);
    public string Hint => Loc.Pick(HDe, HEn);
    public Visibility HintVisibility => string.IsNullOrWhiteSpace(Hint) ? Visibility.Collapsed : Visibility.Visible;
}

/// <summary>Datenträgerzeile.</summary>
public sealed class DiskItem
{
    public string Name { get; init; } = "";
    public string Health { get; init; } = "";
    public string Media { get; init; } = "";
    public string Size { get; init; } = "";
    public string Details { get; init; } = "";
    /// <summary>
    /// Any health text other than exactly "Healthy", including an empty one, gets the error
    /// brushes.
    /// </summary>
    public System.Windows.Media.Brush HealthBrush =>
        Res.B(Health == "Healthy" ? "Ok" : "Error");
    public System.Windows.Media.Brush HealthSoft =>
        Res.B(Health == "Healthy" ? "OkSoft" : "ErrorSoft");
}

/// <summary>Schlüssel-Wert-Zeile.</summary>
public sealed class KeyValueItem
{
    public string Key { get; init; } = "";
    public string Value { get; init; } = "";
}
