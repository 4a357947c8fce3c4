/*
 * Startup window that runs the automatic update, shows its progress, then opens the login window
 * and closes itself. The update's progress from 0 to 1 is mapped onto 25 to 100 percent of the
 * bar. The window stays open for at least 700 ms, and for another 900 ms after a completed update.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;

namespace MiteDex.Client;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        VersionText.Text = "v" + App.VersionText;
        StatusText.Text = Loc.I["checking_update"];
        Loaded += async (_, _) => await Run();
    }

    private void SetProgress(double percent, string text)
    {
        Bar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty,
            new DoubleAnimation(percent, TimeSpan.FromMilliseconds(200)));
        StatusText.Text = text;
    }

    private async Task Run()
    {
        SetProgress(25, Loc.I["checking_update"]);
        // Started before the update check, so the minimum display time overlaps the update instead
        // of adding to it.
        Task minShown = Task.Delay(700);

        bool relaunching = await Updater.AutoUpdateAsync(new Progress<double>(v =>
                SetProgress(25 + v * 75, Loc.I.F("upd_downloading", v * 100))));
        // When the updater is relaunching the application, no login window is created.
        if (relaunching) return;

        SetProgress(100, Updater.JustUpdated ? Loc.I.F("upd_done", App.VersionText) : Loc.I["upd_none"]);
        await minShown;
        if (Updater.JustUpdated) await Task.Delay(900);

        var login = new LoginWindow(null);
        Application.Current.MainWindow = login;
        login.Show();
        Close();
    }
}
