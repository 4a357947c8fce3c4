/*
 * Stores user preferences as JSON in a folder under the roaming application-data directory. Load
 * deserializes that file with the shared Json.Options, and Save writes the current instance back
 * after creating the folder. Both methods swallow every exception. A missing or unreadable file,
 * or one that deserializes to null, gives a new instance with default values.
 */
using System;
using System.IO;
using System.Text.Json;
using MiteDex.Core;

namespace MiteDex.Client;

/// <summary>
/// Lokale Einstellungen im Benutzerprofil (AppData).
/// </summary>
public sealed class AppSettings
{
    public string? Lang { get; set; }
    public string? Key { get; set; }
    /// <summary>
    /// These three flags default to true. A property missing from the JSON keeps its default,
    /// because deserialization starts from a new instance.
    /// </summary>
    public bool AutoSend { get; set; } = true;
    public bool ConsoleOpen { get; set; } = true;
    public bool Notifications { get; set; } = true;
    public string? UserName { get; set; }

    private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "LorvaTra");
    private static string FilePath => Path.Combine(Dir, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json.Options)
                       ?? new AppSettings();
            }
        }
        catch
        {
            // Kaputte Einstellungsdatei: mit Standardwerten starten.
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Failures are swallowed, so a caller cannot tell whether the settings were written.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json.Options));
        }
        catch
        {
            // Einstellungen sind nicht lebenswichtig.
        }
    }
}
