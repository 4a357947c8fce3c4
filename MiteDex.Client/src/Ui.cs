/*
 * UI helpers built around a host Grid. An in-window modal dialog and a timed toast are added to
 * the grid as children spanning every row and column. The class also launches shell targets,
 * schedules or aborts restarts through shutdown.exe, and checks the registry for a pending reboot.
 * Theme resources are fetched by key and cast, so a missing or wrongly typed resource throws.
 * Dialog, Confirm and Info return tasks that complete when a button is clicked.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Brush = System.Windows.Media.Brush;

namespace MiteDex.Client;

/// <summary>Dialoge, Hinweise und Systemaktionen für die Oberfläche.</summary>
public static class Ui
{
    private static T R<T>(string key) => (T)Application.Current.Resources[key];

    /// <summary>Zeigt einen modalen Dialog; liefert die Indexnummer des gedrückten Knopfes.</summary>
    public static Task<int> Dialog(Grid host, string title, string text, params (string Label, string Style)[] buttons)
    {
        // The task is completed only from a button handler, so with no buttons it never completes
        // and the overlay stays.
        var tcs = new TaskCompletionSource<int>();
        var overlay = new Grid { Background = R<Brush>("Overlay"), Opacity = 0 };
        // Spanning 99 rows and columns with z-index 1000 lets the overlay cover the whole host
        // above other content, including toasts at 900.
        Grid.SetRowSpan(overlay, 99);
        Grid.SetColumnSpan(overlay, 99);
        Panel.SetZIndex(overlay, 1000);

        var card = new Border
        {
            Style = R<Style>("Card"), MaxWidth = 480,
            Padding = new Thickness(28, 24, 28, 24),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Effect = R<System.Windows.Media.Effects.Effect>("Shadow"),
            Background = R<Brush>("Surface")
        };

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, Style = R<Style>("H2"), FontSize = 18 });
        stack.Children.Add(new TextBlock
        {
            Text = text, Style = R<Style>("Sub"), Margin = new Thickness(0, 10, 0, 24), FontSize = 13.5
        });

        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        for (int i = 0; i < buttons.Length; i++)
        {
            // Copied on each iteration so each click handler reports its own button index instead
            // of the loop's final value.
            int idx = i;
            var b = new Button
            {
                Content = buttons[i].Label,
                Style = R<Style>(buttons[i].Style),
                Margin = new Thickness(10, 0, 0, 0),
                MinWidth = 100
            };
            b.Click += (_, _) =>
            {
                // Removes the overlay first, then completes the task with this button's index;
                // TrySetResult does not throw if the task is already completed.
                host.Children.Remove(overlay);
                tcs.TrySetResult(idx);
            };
            row.Children.Add(b);
        }
        stack.Children.Add(row);
        card.Child = stack;
        overlay.Children.Add(card);
        host.Children.Add(overlay);
        overlay.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));

        return tcs.Task;
    }

    /// <summary>Bestätigungsdialog; liefert true, wenn der Ja-Knopf gedrückt wird.</summary>
    public static async Task<bool> Confirm(Grid host, string title, string text, string yes, string no)
    {
        // Buttons are ordered no, yes, so index 1 is the primary yes button and returns true.
        int r = await Dialog(host, title, text, (no, "BtnBase"), (yes, "BtnPrimary"));
        return r == 1;
    }

    public static Task Info(Grid host, string title, string text)
        => Dialog(host, title, text, (Loc.I["btn_ok"], "BtnPrimary"));

    /// <summary>Kurze Statusmeldung unten rechts.</summary>
    public static void Toast(Grid host, string text, string kind = "info")
    {
        // An unknown kind, including the default "info", uses the accent brush and the last glyph.
        string brushKey = kind switch { "ok" => "Ok", "warn" => "Warn", "error" => "Error", _ => "Accent" };
        string icon = kind switch { "ok" => "\uE73E", "warn" => "\uE7BA", "error" => "\uE711", _ => "\uE946" };
        var b = new Border
        {
            Background = R<Brush>("Surface3"), BorderBrush = R<Brush>(brushKey),
            BorderThickness = new Thickness(1), CornerRadius = new System.Windows.CornerRadius(10),
            Padding = new Thickness(14, 10, 16, 10), Margin = new Thickness(0, 0, 24, 24),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            MaxWidth = 420, Effect = R<System.Windows.Media.Effects.Effect>("Shadow"),
            Opacity = 0, IsHitTestVisible = false
        };
        // Spans every cell with z-index 900, below dialogs. IsHitTestVisible is false, so clicks
        // reach the controls underneath.
        Grid.SetRowSpan(b, 99);
        Grid.SetColumnSpan(b, 99);
        Panel.SetZIndex(b, 900);

        var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        sp.Children.Add(new TextBlock
        {
            Text = icon, Style = R<Style>("Icon"), Foreground = R<Brush>(brushKey),
            Margin = new Thickness(0, 0, 10, 0)
        });
        sp.Children.Add(new TextBlock
        {
            Text = text, Foreground = R<Brush>("Text"),
            TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 360,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        b.Child = sp;
        host.Children.Add(b);

        b.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        // After 3.5 s the timer stops itself and fades the toast out over 300 ms. The toast is
        // removed from the host only when the fade completes. Toasts shown close together occupy
        // the same corner.
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3.5) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            var ani = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300));
            ani.Completed += (_, _) => host.Children.Remove(b);
            b.BeginAnimation(UIElement.OpacityProperty, ani);
        };
        t.Start();
    }

    public static void Open(string target)
    {
        try
        {
            // A "shell:" target is passed to explorer.exe as an argument. An existing file starts
            // with its own folder as the working directory. Anything else is handed to the shell
            // unchanged, and launch failures are swallowed.
            if (target.StartsWith("shell:", StringComparison.OrdinalIgnoreCase))
            {
                Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", target) { UseShellExecute = true });
            }
            else if (File.Exists(target))
            {
                Process.Start(new System.Diagnostics.ProcessStartInfo(target)
                { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(target) ?? "" });
            }
            else Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch { /* ein Fehlstart ist nicht schlimm */ }
    }

    public static bool Restart(int seconds = 5, string? message = null)
    {
        // Seconds are clamped to 0..600, so 900 becomes "/r /t 600". Double quotes in the message
        // become single quotes, so the /c argument stays one quoted value.
        string args = $"/r /t {Math.Clamp(seconds, 0, 600)}";
        if (!string.IsNullOrWhiteSpace(message))
            args += " /c \"" + message.Replace("\"", "'") + "\"";
        return RunShutdown(args);
    }

    public static bool AbortRestart() => RunShutdown("/a");

    private static bool RunShutdown(string args)
    {
        try
        {
            using var p = Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown.exe", args)
            { CreateNoWindow = true, UseShellExecute = false });
            p?.WaitForExit(5000);
            // A null process or exit code 0 counts as success, and so does "/a" once its exit code
            // can be read. If shutdown.exe has not exited within 5 s, reading ExitCode throws and
            // the result is false.
            return p == null || p.ExitCode == 0 || args == "/a";
        }
        catch { return false; }
    }

    public static bool IsRestartPending()
    {
        try
        {
            // Uses the 64-bit registry view so both keys are found from a 32-bit process too.
            // Either key merely existing means a restart is pending; a read error gives false.
            using var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            foreach (string path in new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"
            })
            {
                using var key = view.OpenSubKey(path);
                if (key != null) return true;
            }
        }
        catch { /* Registry nicht lesbar */ }
        return false;
    }
}
