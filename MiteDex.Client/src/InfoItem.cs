/*
 * One line of the system overview; setting Value raises change notification, so the line can show
 * a placeholder and be filled in later.
 */
namespace MiteDex.Client;

/// <summary>Eine Zeile der System-Übersicht.</summary>
public sealed class InfoItem : Observable
{
    public string Key { get; init; } = "";
    public string Glyph { get; init; } = "";
    private string _value = "…";
    public string Value
    {
        // For one key, the raw "yes" and "no" are shown translated while RawValue keeps the stored
        // text; every other key shows the value unchanged.
        get => Key == "steam" ? (_value == "yes" ? Loc.I["yes"] : _value == "no" ? Loc.I["no"] : _value) : _value;
        set { _value = value; Notify(); }
    }

    /// <summary>Rohwert zum Kopieren (ohne Übersetzung).</summary>
    public string RawValue => _value;
    public string Label => Loc.I[$"info_{Key}"];
}
