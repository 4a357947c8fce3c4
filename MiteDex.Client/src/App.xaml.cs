using System.IO;
using System.Text.Json;
using System.Windows;
using MiteDex.Core;

namespace MiteDex.Client;

/// <summary>
/// Programmstart: Einstellungen, Geräte-ID und die eine Server-Verbindung (server.json neben dem Programm).
/// </summary>
public partial class App : Application
{
    public static AppSettings Settings { get; } = AppSettings.Load();
    public static string HwidValue { get; } = Hwid.Get();
    public static string VersionText => AppInfo.Version;
    public static ApiClient Api { get; private set; } = null!;
    /// <summary>Die nach der Anmeldung geladenen Module; LoginWindow setzt sie, MainWindow liest sie.</summary>
    public static List<ModuleDto> Modules { get; set; } = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var server = JsonSerializer.Deserialize<ServerSettings>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "server.json")), Json.Options)!;
        Api = new ApiClient(server);
        // Nach einem Update übergibt der alte Prozess seine PID: erst auf sein Ende warten, dann aufräumen.
        var i = Array.IndexOf(e.Args, "--updated");
        if (i >= 0 && i + 1 < e.Args.Length && int.TryParse(e.Args[i + 1], out var pid))
        {
            Updater.JustUpdated = true;
            _ = Updater.CleanupOldAsync(pid);
        }
        else _ = Updater.CleanupOldAsync();
        Loc.I.SetLang(Settings.Lang ?? "de");
        new SplashWindow().Show();
    }
}
