/*
 * Runs the login step: the typed or saved key and an optional name are sent to App.Api for
 * activation, then the name and, if Remember is checked, a hardware-bound protected key go into
 * App.Settings. After that the modules are loaded, MainWindow opens and this window closes. When
 * the window loads it signs in with a saved key on its own, but only if no error key was passed
 * in, so a window opened to show an error does not retry that key at once. The _busy flag, set
 * only through SetBusy, stops Enter, the button and auto-login from starting overlapping attempts.
 */
using System;
using System.Windows;
using System.Windows.Input;
using MiteDex.Core;

namespace MiteDex.Client;

public partial class LoginWindow : Window
{
    bool _busy;

    public LoginWindow(string? errorKey = null)
    {
        InitializeComponent();
        VersionText.Text = "v" + App.VersionText;
        NameBox.Text     = App.Settings.UserName ?? "";
        if (Loc.I.Lang == "en") LangEn.IsChecked = true; else LangDe.IsChecked = true;
        // errorKey is a localization key, not display text, and its message shows before the
        // window loads.
        if (errorKey != null) ShowError(Loc.I[errorKey]);

        Loaded += async (_, _) =>
        {
            // The update notice is skipped when an error is shown, because ShowInfo would
            // overwrite ErrorText.
            if (Updater.JustUpdated && errorKey == null)
                ShowInfo(Loc.I.F("upd_done", App.VersionText));
            // gespeicherter Key (ohne Tippen)? dann gleich anmelden
            var key = SecretBox.Unprotect(App.Settings.Key, App.HwidValue);
            // Auto-login needs a non-empty unprotected key and no error key; otherwise focus goes
            // to NameBox if it is blank, else to KeyBox.
            if (!string.IsNullOrEmpty(key) && errorKey == null)
            {
                KeyBox.Text = key;
                await DoLogin(key);
            }
            else { (string.IsNullOrWhiteSpace(NameBox.Text) ? (UIElement)NameBox : KeyBox).Focus(); }
        };
    }

    void Header_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();

    void Lang_Checked(object sender, RoutedEventArgs e)
    {
        // This reads the checked state rather than the sender, so whichever button raises Checked,
        // the language follows the current selection.
        var lang = LangEn.IsChecked == true ? "en" : "de";
        Loc.I.SetLang(lang);
        App.Settings.Lang = lang;
        App.Settings.Save();
    }

    async void KeyBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) await DoLogin(KeyBox.Text);
    }

    async void Login_Click(object sender, RoutedEventArgs e) => await DoLogin(KeyBox.Text);

    void ShowInfo(string text)
    {
        ErrorText.Text = text;
        ErrorText.Foreground = (System.Windows.Media.Brush)FindResource("Ok");
        ErrorText.Visibility = Visibility.Visible;
    }
    void ShowError(string text)
    {
        ErrorText.Foreground = (System.Windows.Media.Brush)FindResource("Error");
        ErrorText.Text = text;
        ErrorText.Visibility = Visibility.Visible;
    }
    void SetBusy(bool busy, string text = "", double progress = 15)
    {
        _busy = busy;
        LoginBtn.IsEnabled = !busy;
        KeyBox.IsEnabled = !busy;
        NameBox.IsEnabled = !busy;
        BusyPanel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        BusyText.Text = text;
        BusyBar.Value = progress;
    }

    async System.Threading.Tasks.Task DoLogin(string key)
    {
        // A second call during an activation returns here, so pressing Enter after clicking sends
        // no duplicate request.
        if (_busy) return;
        key = key.Trim();
        ErrorText.Visibility = Visibility.Collapsed;
        if (key.Length == 0) { ShowError(Loc.I["err_empty"]); return; }

        SetBusy(true, Loc.I["logging_in"], 20);
        try
        {
            var name = NameBox.Text.Trim();
            var res = await App.Api.ActivateAsync(key, App.HwidValue, Environment.MachineName, App.VersionText, Loc.I.Lang,
                name.Length > 0 ? name : null);
            // A typed name wins; with the box blank, the server's OwnerName is kept, and null is
            // sent to the API instead of "".
            App.Settings.UserName = name.Length > 0 ? name : res.OwnerName;
            // The key is uppercased before it is protected, and unchecking Remember clears any
            // saved key.
            App.Settings.Key      = Remember.IsChecked == true ? SecretBox.Protect(key.ToUpperInvariant(), App.HwidValue) : null;
            App.Settings.Save();

            SetBusy(true, Loc.I["loading_modules"], 55);
            var mods = await App.Api.GetModulesAsync();
            App.Modules = mods.Modules;
            SetBusy(true, "", 100);

            var main = new MainWindow();
            Application.Current.MainWindow = main;
            main.Show();
            // The finally block still runs after Close; its IsLoaded check leaves the closed
            // window's controls untouched.
            Close();
        }
        catch (ApiException ex)
        {
            // The message key is "err_" plus the code, for example "expired" becomes
            // "err_expired".
            ShowError(Loc.I["err_" + ex.Code]);
            if (ex.Code == "name_required") NameBox.Focus();
            // Key wurde evtl. zurückgesetzt/gesperrt -> gespeicherten wegwerfen
            if (ex.Code is "invalid" or "blocked" or "expired" or "hwid_limit")
            { App.Settings.Key = null; App.Settings.Save(); }
        }
        catch (Exception ex)
        {
            // Any other failure shows as a connection error, with the exception message on a
            // second line.
            ShowError(Loc.I["err_connection"] + "\n" + ex.Message);
        }
        finally { if (IsLoaded) SetBusy(false); }
    }
}
