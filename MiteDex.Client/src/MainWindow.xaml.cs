using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using MiteDex.Core;

namespace MiteDex.Client;

/// <summary>
/// Hauptfenster nach der Anmeldung: eine Seite je Navigationspunkt, die Module laufen über einen
/// ModuleRunner, Texte binden über L (Binding L[key]).
/// </summary>
public partial class MainWindow : Window
{
    private readonly ModuleRunner _runner = new(App.Modules);
    /// <summary>Runs Watch-Hardware while the Hardware tab is selected, so _runner stays free for actions.</summary>
    private readonly ModuleRunner _live = new(App.Modules);
    private Task _watch = Task.CompletedTask;
    /// <summary>Reloads the tickets and checks for an update every 2 minutes while the window is open.</summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(2) };
    private bool _diagnosing;
    private bool _restart;
    private DateTime? _lastCheck;
    private string? _lastReportId;
    private Ticket? _ticket;

    public Loc L => Loc.I;
    public AppSettings Settings => App.Settings;

    /// <summary>System overview rows, filled by Get-SystemInfo's info events; a row's label is info_{Key}, e.g. info_cpucores.</summary>
    public ObservableCollection<InfoItem> Info { get; } = new(new[]
    {
        ("pc", "\uE7F4"), ("os", "\uE782"), ("cpu", "\uE7F8"), ("cpucores", "\uE7F8"), ("gpu", "\uE7F9"), ("ram", "\uE7EE"),
        ("board", "\uE7E8"), ("disk", "\uE7F1"), ("uptime", "\uE787"), ("steam", "\uE7FC"),
    }.Select(i => new InfoItem { Key = i.Item1, Glyph = i.Item2 }));

    public ObservableCollection<ToolItem> Tools { get; } = new(new[]
    {
        ("restorepoint", "\uE777"), ("temp", "\uE74D"), ("shadercache", "\uE7F9"), ("dns", "\uE774"), ("netreset", "\uE704"),
        ("nettest", "\uE701"), ("sfc", "\uE7C3"), ("dism", "\uE7B8"), ("mediapack", "\uE768"), ("runtimes", "\uE7B8"),
        ("wureset", "\uE777"), ("power", "\uE7E8"), ("gamemode", "\uE7FC"), ("audio", "\uE767"), ("defender-steam", "\uE72E"),
    }.Select(t => new ToolItem { Id = t.Item1, Glyph = t.Item2, Confirm = t.Item1 is "netreset" or "wureset" or "defender-steam" }));

    public ObservableCollection<ResultItem> Results { get; } = new();
    public ObservableCollection<GameItem> Games { get; } = new();
    public ObservableCollection<GameFixItem> GameFixes { get; } = new();
    public ObservableCollection<OverlayItem> Overlays { get; } = new();
    public ObservableCollection<AutostartItem> Autostart { get; } = new();
    public ObservableCollection<DiskItem> Disks { get; } = new();
    public ObservableCollection<KeyValueItem> HwInfo { get; } = new();
    public ObservableCollection<TicketRow> Tickets { get; } = new();
    public ObservableCollection<MsgRow> Messages { get; } = new();
    public ObservableCollection<string> ConsoleLines { get; } = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = this;
        (L.Lang == "en" ? LangEn : LangDe).IsChecked = true;
        ConsolePanel.Visibility = Vis(Settings.ConsoleOpen);
        CollectionViewSource.GetDefaultView(Results).Filter = o => OnlyProblems.IsChecked != true || ((ResultItem)o).IsProblem;
        UpdateTexts();
        ShowWhileEmpty(Results, DiagEmpty);
        ShowWhileEmpty(Games, SteamNone);
        ShowWhileEmpty(Autostart, AsNone);
        ShowWhileEmpty(Tickets, SupEmpty);
        L.Changed += OnLangChanged;
        _timer.Tick += async (_, _) => { await LoadTickets(); await AutoUpdate(); };
        _timer.Start();
        Closed += (_, _) => { L.Changed -= OnLangChanged; _timer.Stop(); _runner.Cancel(); _live.Cancel(); };
        Loaded += async (_, _) =>
        {
            if (Ui.IsRestartPending()) _ = Ui.Info(Host, L["restart_title"], L["restart_popup_pending"]);
            await Run(L["sysinfo_loading"], "Get-SystemInfo");
        };
    }

    private static string Q(string value) => ModuleRunner.Quote(value);
    private string Repair(string id) => $"Invoke-Repair -Repair {Q(id)} -Ui {Q(L.Lang)}";
    private static T Row<T>(object sender) => (T)((FrameworkElement)sender).DataContext;
    private int Count(string sev) => Results.Count(r => r.Sev == sev);
    private Task<bool> Confirm(string title, string text) => Ui.Confirm(Host, title, text, L["btn_yes"], L["btn_no"]);
    private static Visibility Vis(bool show) => show ? Visibility.Visible : Visibility.Collapsed;
    private static void ShowWhileEmpty<T>(ObservableCollection<T> list, UIElement text) =>
        list.CollectionChanged += (_, _) => text.Visibility = Vis(list.Count == 0);

    // ---- Module runs -----------------------------------------------------------

    /// <summary>
    /// Runs a module command, after start (e.g. clearing the page's list) once no other run is going;
    /// false if another run is still going or the run could not start. A module's restart event ends
    /// the run with the restart question.
    /// </summary>
    private async Task<bool> Run(string label, string command, Action? start = null)
    {
        if (_runner.IsRunning) { Ui.Toast(Host, L["run_busy"], "warn"); return false; }
        start?.Invoke();
        _restart = false;
        RunText.Text = L["running"] + ": " + label;
        RunPanel.Visibility = Visibility.Visible;
        try
        {
            await _runner.RunAsync(command, e => Dispatcher.Invoke(() => OnEvent(e)));
        }
        catch (Exception ex)
        {
            ConsoleLines.Add(ex.Message);
            return false;
        }
        finally { RunPanel.Visibility = Visibility.Collapsed; }
        if (Settings.Notifications) Ui.Toast(Host, L.F("notify_done", label), "ok");
        if (_restart) await AskRestart("restart_popup");
        return true;
    }

    private void OnEvent(ModuleEvent e)
    {
        switch (e.Type)
        {
            case "log": ConsoleLines.Add(Loc.Pick(e.Str("de"), e.Str("en"))); break;
            case "raw": ConsoleLines.Add(e.Raw); break;
            case "result":
                var item = ResultItem.From(e);
                if (_diagnosing) Results.Add(item); else ConsoleLines.Add(item.SevWord + " " + item.Title);
                break;
            case "ui": OnRow(e); break;
            case "done": RunPanel.Visibility = Visibility.Collapsed; break;
        }
    }

    /// <summary>A ui event: the row kind in k, the row's fields under the row class's property names.</summary>
    private void OnRow(ModuleEvent e)
    {
        T Read<T>() => e.Data.Deserialize<T>(Json.Options)!;
        switch (e.Str("k"))
        {
            case "info":
                if (Info.FirstOrDefault(i => i.Key == e.Str("key")) is { } info) info.Value = e.Str("value");
                break;
            case "game": Games.Add(Read<GameItem>()); break;
            case "gamefix": GameFixes.Add(Read<GameFixItem>()); break;
            case "overlay": Overlays.Add(Read<OverlayItem>()); break;
            case "autostart": Autostart.Add(Read<AutostartItem>()); break;
            case "disk": Disks.Add(Read<DiskItem>()); break;
            case "hw": HwInfo.Add(Read<KeyValueItem>()); break;
            case "steamlog": _ = Ui.Info(Host, L["steam_log"], e.Str("text")); break;
            case "restart": _restart = true; break;
        }
    }

    private void Stop_Click(object sender, RoutedEventArgs e) => _runner.Cancel();

    // ---- Texts that code sets ---------------------------------------------------

    private void OnLangChanged()
    {
        UpdateTexts();
        foreach (var o in new IEnumerable<Observable>[] { Info, Tools, Results, GameFixes, Overlays, Autostart, Tickets }.SelectMany(x => x))
            o.Refresh();
    }

    private void UpdateTexts()
    {
        var a = App.Api.Activation;
        LicenseText.Text = L["license"] + ": " + (a?.KeyExpiresUtc is { } exp
            ? L.F("license_until", exp.ToLocalTime().ToString("d")) + " · " + L.F("license_days", Math.Max(0, (int)(exp - DateTime.UtcNow).TotalDays))
            : L["license_lifetime"]);
        int errors = Count("error"), warnings = Count("warn");
        CountText.Text = $"{errors} {L["cnt_errors"]} · {warnings} {L["cnt_warnings"]} · {Count("ok")} {L["cnt_ok"]}";
        var time = _lastCheck?.ToString("g") ?? "";
        (HeroTitle.Text, HeroSub.Text) = _lastCheck is null ? (L["hero_none"], L["hero_none_sub"])
            : errors + warnings == 0 ? (L["hero_ok"], L.F("hero_ok_sub", time))
            : (L.F("hero_issues", errors, warnings), L.F("hero_issues_sub", time));
        VersionText.Text = L.F("set_version", App.VersionText);
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.Source != Tabs) return;
        if (Tabs.SelectedItem == SupportTab) _ = LoadTickets();
        if (Tabs.SelectedItem == HardwareTab) _watch = WatchHardware(_watch);
        else _live.Cancel();
    }

    /// <summary>The timer's update check: while no run is going, applies a newer version and relaunches.</summary>
    private async Task AutoUpdate()
    {
        if (!_runner.IsRunning) await Updater.AutoUpdateAsync(found: info => Ui.Toast(Host, L.F("upd_auto", info.Version)));
    }

    // ---- Diagnose ---------------------------------------------------------------

    private async void QuickCheck_Click(object sender, RoutedEventArgs e)
    {
        Tabs.SelectedItem = DiagnoseTab;
        await Diagnose();
    }

    private async void Diagnose_Click(object sender, RoutedEventArgs e) => await Diagnose();

    private async Task Diagnose()
    {
        var ok = await Run(L["diag_running"], $"Invoke-Diagnose -Ui {Q(L.Lang)}", () => { Results.Clear(); _diagnosing = true; });
        _diagnosing = false;
        if (!ok) return;
        _lastCheck = DateTime.Now;
        UpdateTexts();
        if (Settings.Notifications)
            Ui.Toast(Host, L.F("notify_issues", Count("error"), Count("warn")));
        if (Settings.AutoSend) await SendReport();
    }

    private void OnlyProblems_Click(object sender, RoutedEventArgs e) => CollectionViewSource.GetDefaultView(Results).Refresh();

    private async void Fix_Click(object sender, RoutedEventArgs e)
    {
        var item = Row<ResultItem>(sender);
        if (item.Fix.StartsWith("open:")) Ui.Open(item.Fix[5..]);
        else if (item.Fix == "reboot") await AskRestart("restart_text");
        else if (await Run($"{L["fixing"]}: {item.Title}", Repair(item.Fix))) Ui.Toast(Host, L["fix_done"], "ok");
    }

    private async Task AskRestart(string textKey)
    {
        const int seconds = 30;
        if (!await Ui.Confirm(Host, L["restart_title"], L[textKey], L["btn_restart_now"], L["btn_later"])) return;
        if (!Ui.Restart(seconds, L["restart_shutdown_msg"])) return;
        await Ui.Dialog(Host, L["restart_title"], L.F("restart_countdown", seconds), (L["btn_restart_abort"], "BtnPrimary"));
        Ui.AbortRestart();
        Ui.Toast(Host, L["restart_aborted"]);
    }

    private async void FixAll_Click(object sender, RoutedEventArgs e)
    {
        var fixes = Results.Where(r => r.IsAutoFix).ToList();
        if (fixes.Count == 0) { Ui.Toast(Host, L["fixall_none"]); return; }
        if (!await Confirm(L["fixall_title"], L.F("fixall_text", fixes.Count))) return;
        await Run(L["btn_fix_all"], string.Join("; ", fixes.Select(f => Repair(f.Fix))));
    }

    private string ReportText()
    {
        var sb = new StringBuilder($"{AppInfo.Name} {App.VersionText} · {Environment.MachineName} · {_lastCheck:g}\r\n\r\n");
        foreach (var r in Results)
        {
            sb.AppendLine($"[{r.SevWord}] {r.CatText}: {r.Title}");
            if (r.Hint.Length > 0) sb.AppendLine("    " + r.Hint);
        }
        return sb.ToString();
    }

    private async Task SendReport()
    {
        if (_lastCheck is null) { Ui.Toast(Host, L["report_none"], "warn"); return; }
        string? id = null;
        try
        {
            id = await App.Api.SendReportAsync(new ReportRequest(Environment.MachineName, L.Lang,
                Count("error"), Count("warn"), ReportText(),
                JsonSerializer.Serialize(Results.Select(r => r.ToJson()), Json.Options)));
        }
        catch (Exception ex) { ConsoleLines.Add(ex.Message); }
        if (id is not null) _lastReportId = id;
        Ui.Toast(Host, L[id is null ? "report_failed" : "report_sent"], id is null ? "error" : "ok");
    }

    private async void SendReport_Click(object sender, RoutedEventArgs e) => await SendReport();

    private void SaveReport_Click(object sender, RoutedEventArgs e)
    {
        if (_lastCheck is null) { Ui.Toast(Host, L["report_none"], "warn"); return; }
        var dlg = new Microsoft.Win32.SaveFileDialog { FileName = $"MiteDex-{_lastCheck:yyyy-MM-dd-HHmm}.txt", Filter = "Text|*.txt" };
        if (dlg.ShowDialog(this) != true) return;
        File.WriteAllText(dlg.FileName, ReportText());
        Ui.Toast(Host, L["report_saved"], "ok");
    }

    // ---- Werkzeuge, Spiele, Optimierung, Hardware ----------------------------------

    private async void Tool_Click(object sender, RoutedEventArgs e)
    {
        var tool = Row<ToolItem>(sender);
        if (tool.Confirm && !await Confirm(L["tool_confirm_title"], L[$"c_{tool.Id}"])) return;
        await Run(tool.Title, Repair(tool.Id));
    }

    private async void LoadGames_Click(object sender, RoutedEventArgs e) => await Run(L["steam_loading"], "Get-Games", Games.Clear);

    private void Play_Click(object sender, RoutedEventArgs e) => Ui.Open(Row<GameItem>(sender).Launch);
    private void Verify_Click(object sender, RoutedEventArgs e) => Ui.Open(Row<GameItem>(sender).Verify);
    private void Folder_Click(object sender, RoutedEventArgs e) => Ui.Open(Row<GameItem>(sender).Dir);

    private async void GameFixes_Click(object sender, RoutedEventArgs e)
    {
        var game = Row<GameItem>(sender);
        if (!await Run(L["gf_running"], $"Get-GameFixes -AppId {Q(game.AppId)}", () =>
        {
            GameFixes.Clear();
            FixTitle.Text = L.F("gf_title", game.Name);
            (FixNone.Visibility, FixPanel.Visibility) = (Visibility.Collapsed, Visibility.Visible);
        })) return;
        FixNone.Visibility = Vis(GameFixes.Count == 0);
    }

    private async void GameFix_Click(object sender, RoutedEventArgs e)
    {
        var fix = Row<GameFixItem>(sender);
        if (fix.Confirm && !await Confirm(L["tool_confirm_title"], fix.Title)) return;
        await Run(fix.Title, Repair(fix.Id));
    }

    private async void SteamLog_Click(object sender, RoutedEventArgs e) => await Run(L["steam_log"], "Get-SteamLog");

    private async void FlushConfig_Click(object sender, RoutedEventArgs e) => await Run(L["btn_flushconfig"], Repair("flushconfig"));

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        if (await Run(L["ov_scanning"], "Get-Overlays", () => { Overlays.Clear(); OvNone.Visibility = Visibility.Collapsed; }))
            OvNone.Visibility = Vis(Overlays.Count == 0);
    }

    private async void Overlay_Click(object sender, RoutedEventArgs e)
    {
        var overlay = Row<OverlayItem>(sender);
        await Run(overlay.Name, Repair(overlay.FixId));
    }

    private async void LoadAutostart_Click(object sender, RoutedEventArgs e) => await Run(L["as_loading"], "Get-Autostart", Autostart.Clear);

    private async void Autostart_Click(object sender, RoutedEventArgs e)
    {
        var entry = Row<AutostartItem>(sender);
        // The box has already flipped Enabled; a run that cannot start flips it back.
        if (!await Run(entry.Name, $"Invoke-Repair -Repair {Q((entry.Enabled ? "autostart-on:" : "autostart-off:") + entry.Id)}"))
            entry.Enabled = !entry.Enabled;
    }

    private async void Hardware_Click(object sender, RoutedEventArgs e) =>
        await Run(L["hw_monitor"], "Get-Hardware", () => { Disks.Clear(); HwInfo.Clear(); });

    /// <summary>Starts Watch-Hardware once the previous watch has ended, if the tab is still shown.</summary>
    private async Task WatchHardware(Task previous)
    {
        await previous;
        if (!IsVisible || Tabs.SelectedItem != HardwareTab) return;
        try
        {
            await _live.RunAsync("Watch-Hardware", e =>
            {
                if (e.Type == "ui" && e.Str("k") == "live") Dispatcher.Invoke(() => ShowLive(e));
            });
        }
        catch (Exception ex) { Dispatcher.Invoke(() => ConsoleLines.Add(ex.Message)); }
    }

    /// <summary>A live event's fields are the tiles' texts; an empty field shows hw_na (hw_cputemp_na for cputemp).</summary>
    private void ShowLive(ModuleEvent e)
    {
        string V(string field, string na = "hw_na") => e.Str(field) is { Length: > 0 } s ? s : L[na];
        (LiveCpu.Text, LiveGpu.Text, LiveRam.Text, LiveVram.Text) = (V("cpu"), V("gpu"), V("ram"), V("vram"));
        (LiveCpuTemp.Text, LiveGpuTemp.Text, LiveDisk.Text, LiveNet.Text) = (V("cputemp", "hw_cputemp_na"), V("gputemp"), V("disk"), V("net"));
        if (e.Str("gpuW").Length > 0) LiveGpu.Text += "\n" + L.F("hw_gpu_details", e.Str("gpuW"), e.Str("gpuFan"), e.Str("gpuMhz"));
    }

    private async void RamTest_Click(object sender, RoutedEventArgs e)
    {
        if (await Confirm(L["ramtest_title"], L["ramtest_text"])) Ui.Open("mdsched.exe");
    }

    // ---- Support ----------------------------------------------------------------

    private async Task LoadTickets()
    {
        try
        {
            var unread = Tickets.Where(t => t.T.UnreadForUser).Select(t => t.Id).ToHashSet();
            var list = await App.Api.GetTicketsAsync();
            Tickets.Clear();
            foreach (var t in list) Tickets.Add(new TicketRow(t));
            if (Settings.Notifications && list.Any(t => t.UnreadForUser && !unread.Contains(t.Id))) Ui.Toast(Host, L["notify_reply"]);
            NewReply.Visibility = Vis(list.Any(t => t.UnreadForUser));
        }
        catch (Exception ex) { Ui.Toast(Host, ex.Message, "error"); }
    }

    private void ShowTicket(Ticket t)
    {
        _ticket = t;
        TicketSubject.Text = t.Subject;
        Messages.Clear();
        foreach (var m in t.Messages) Messages.Add(new MsgRow(m));
        ClosedInfo.Visibility = Vis(t.Status == "closed");
        ReportAttached.Visibility = Vis(!string.IsNullOrEmpty(t.ReportId));
        (SupSelect.Visibility, NewTicketPanel.Visibility, TicketPanel.Visibility) = (Visibility.Collapsed, Visibility.Collapsed, Visibility.Visible);
    }

    private async void Ticket_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (TicketList.SelectedItem is not TicketRow row) return;
        try
        {
            if (await App.Api.GetTicketAsync(row.Id) is { } t) ShowTicket(t);
            await LoadTickets();
        }
        catch (Exception ex) { Ui.Toast(Host, ex.Message, "error"); }
    }

    private async void SendMessage_Click(object sender, RoutedEventArgs e)
    {
        var text = MessageInput.Text.Trim();
        if (_ticket is null || text.Length == 0) return;
        Ticket? t = null;
        try { t = await App.Api.SendTicketMessageAsync(_ticket.Id, text); }
        catch (Exception ex) { ConsoleLines.Add(ex.Message); }
        if (t is null) { Ui.Toast(Host, L["send_failed"], "error"); return; }
        MessageInput.Clear();
        ShowTicket(t);
    }

    /// <summary>Enter sends, Shift+Enter makes a new line.</summary>
    private void MessageInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) return;
        e.Handled = true;
        SendMessage_Click(sender, e);
    }

    private async void CloseTicket_Click(object sender, RoutedEventArgs e)
    {
        if (_ticket is null) return;
        try
        {
            if (await App.Api.CloseTicketAsync(_ticket.Id) is { } t) ShowTicket(t);
            await LoadTickets();
        }
        catch (Exception ex) { Ui.Toast(Host, ex.Message, "error"); }
    }

    private void NewTicket_Click(object sender, RoutedEventArgs e)
    {
        NtSubject.Clear();
        NtMessage.Clear();
        NtAttach.IsChecked = NtAttach.IsEnabled = _lastReportId is not null;
        (SupSelect.Visibility, TicketPanel.Visibility, NewTicketPanel.Visibility) = (Visibility.Collapsed, Visibility.Collapsed, Visibility.Visible);
    }

    private void CancelTicket_Click(object sender, RoutedEventArgs e) =>
        (NewTicketPanel.Visibility, SupSelect.Visibility) = (Visibility.Collapsed, Visibility.Visible);

    private async void CreateTicket_Click(object sender, RoutedEventArgs e)
    {
        string subject = NtSubject.Text.Trim(), text = NtMessage.Text.Trim();
        if (subject.Length == 0 || text.Length == 0) { Ui.Toast(Host, L["nt_error"], "warn"); return; }
        Ticket? t = null;
        try { t = await App.Api.CreateTicketAsync(new NewTicketRequest(subject, text, NtAttach.IsChecked == true ? _lastReportId : null)); }
        catch (Exception ex) { ConsoleLines.Add(ex.Message); }
        if (t is null) { Ui.Toast(Host, L["send_failed"], "error"); return; }
        Ui.Toast(Host, L["nt_created"], "ok");
        ShowTicket(t);
        await LoadTickets();
    }

    // ---- Einstellungen und Konsole -------------------------------------------------

    private void Lang_Click(object sender, RoutedEventArgs e)
    {
        Settings.Lang = LangEn.IsChecked == true ? "en" : "de";
        L.SetLang(Settings.Lang);
        Settings.Save();
    }

    private void Setting_Click(object sender, RoutedEventArgs e)
    {
        Settings.Save();
        ConsolePanel.Visibility = Vis(Settings.ConsoleOpen);
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var info = await App.Api.GetUpdateAsync();
            if (info is null || !Updater.IsNewer(info.Version)) { Ui.Toast(Host, L["upd_none"], "ok"); return; }
            if (!await Ui.Confirm(Host, L["upd_title"], L.F("upd_text", info.Version, App.VersionText), L["upd_now"], L["upd_later"])) return;
            UpdateBar.Visibility = Visibility.Visible;
            await Updater.ApplyAsync(info, new Progress<double>(v => UpdateBar.Value = v * 100));
        }
        catch (Exception ex)
        {
            UpdateBar.Visibility = Visibility.Collapsed;
            Ui.Toast(Host, L.F("upd_failed", ex.Message), "error");
        }
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        Settings.Key = null;
        Settings.Save();
        var login = new LoginWindow();
        Application.Current.MainWindow = login;
        login.Show();
        Close();
    }

    private void ClearConsole_Click(object sender, RoutedEventArgs e) => ConsoleLines.Clear();

    private void CopyConsole_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(string.Join(Environment.NewLine, ConsoleLines));
        Ui.Toast(Host, L["copied"], "ok");
    }
}
