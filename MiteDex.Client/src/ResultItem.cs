/*
 * A diagnostic finding built from the string fields of a module event. Its title and hint are
 * chosen from German and English texts, and its category label comes from a lookup. Severity
 * decides its brushes, glyph and word, and the Fix string decides what kind of fix button it gets.
 * ToJson writes the raw fields back under the same short keys that From reads.
 */
using System.Windows;
using System.Windows.Media;
using MiteDex.Core;

namespace MiteDex.Client;

public sealed class ResultItem : Observable
{
    public string Sev { get; init; } = "info";
    public string Cat { get; init; } = "";
    public string De { get; init; } = "";
    public string En { get; init; } = "";
    public string HDe { get; init; } = "";
    public string HEn { get; init; } = "";
    public string Fix { get; init; } = "";

    public static ResultItem From(ModuleEvent e) => new()
    {
        Sev = e.Str("sev"), Cat = e.Str("cat"),
        De = e.Str("de"), En = e.Str("en"), HDe = e.Str("hde"), HEn = e.Str("hen"),
        Fix = e.Str("fix")
    };

    public string Title => Loc.Pick(De, En);
    public string Hint => Loc.Pick(HDe, HEn);
    public Visibility HintVisibility => string.IsNullOrWhiteSpace(Hint) ? Visibility.Collapsed : Visibility.Visible;
    public string CatText => Loc.I[$"cat_{Cat}"];

    /// <summary>Fehler oder Warnung.</summary>
    public bool IsProblem => Sev is "error" or "warn";

    /// <summary>Automatische Systemkorrektur (kein Link).</summary>
    public bool IsAutoFix => !string.IsNullOrEmpty(Fix) && !Fix.StartsWith("open:") && Fix != "reboot";
    public Visibility FixVisibility => string.IsNullOrEmpty(Fix) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// A Fix starting with "open:" gets the open label, "reboot" gets the restart label, and any
    /// other value gets the fix label. This is the same split IsAutoFix makes. An empty Fix also
    /// returns the fix label, but FixVisibility hides the button then.
    /// </summary>
    public string FixLabel => Fix.StartsWith("open:") ? Loc.I["btn_open"]
        : Fix == "reboot" ? Loc.I["btn_restart"] : Loc.I["btn_fix"];

    /// <summary>Farben aus den Ressourcen der Oberfläche.</summary>
    public Brush SevBrush => Res.B(Sev switch { "error" => "Error", "warn" => "Warn", "ok" => "Ok", _ => "Accent" });
    /// <summary>
    /// A severity not listed here, including the default "info", falls back to the accent brushes,
    /// the last glyph and "INFO".
    /// </summary>
    public Brush SevSoft => Res.B(Sev switch { "error" => "ErrorSoft", "warn" => "WarnSoft", "ok" => "OkSoft", _ => "AccentSoft" });
    public string SevGlyph => Sev switch { "error" => "\uE711", "warn" => "\uE7BA", "ok" => "\uE73E", _ => "\uE946" };
    /// <summary>
    /// Only the error and warning words are localized; any language other than "en" gets the German
    /// word.
    /// </summary>
    public string SevWord => Sev switch
    {
        "error" => Loc.I.Lang == "en" ? "ERROR" : "FEHLER",
        "warn" => Loc.I.Lang == "en" ? "WARNING" : "WARNUNG",
        "ok" => "OK",
        _ => "INFO"
    };

    public object ToJson() => new { sev = Sev, cat = Cat, de = De, en = En, hde = HDe, hen = HEn, fix = Fix };
}
