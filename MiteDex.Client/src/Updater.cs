/*
 * Fetches update info from the server, compares versions reduced to major.minor.build, downloads
 * the new executable next to the running one, checks its signer, and swaps it in by renaming the
 * running exe to a ".old" name and moving the download into its place. The new process is started
 * with "--updated" and this process's id, and the running application then shuts down.
 * CleanupOldAsync later removes the ".old" copies and any leftover download once the previous
 * process has exited. JustUpdated is shared state that makes AutoUpdateAsync decline a further
 * update in the same run.
 */
using System.Diagnostics;
using System.IO;
using MiteDex.Core;

namespace MiteDex.Client;

/// <summary>Self-updater: downloads the new exe, swaps it in place, relaunches.</summary>
public static class Updater
{
    public static string ExePath => Environment.ProcessPath ?? "";

    /// <summary>Set when this process was started right after an update, so an update is not applied twice in a row.</summary>
    public static bool JustUpdated { get; set; }

    /// <summary>Checks the server and silently updates if a newer version is available. Never throws.
    /// found, if given, is told of the version before it is applied.</summary>
    public static async Task<bool> AutoUpdateAsync(IProgress<double>? progress = null, Action<UpdateInfo>? found = null)
    {
        try
        {
            var info = await App.Api.GetUpdateAsync();
            // A missing or unparseable version returns false before anything is downloaded.
            if (info == null || !IsNewer(info.Version)) return false;
            if (JustUpdated) return false; // just updated once already – don't loop
            found?.Invoke(info);
            // A missing progress reporter is replaced with an empty Progress, so ApplyAsync always
            // receives a non-null one.
            await ApplyAsync(info, progress ?? new Progress<double>());
            return true; // shuts down & relaunches – this line rarely gets reached
        }
        catch { return false; }
    }

    /// <summary>Current client version (same normalization as the update check).</summary>
    public static Version Current
    {
        get
        {
            var v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0);
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }

    public static bool IsNewer(string serverVersion)
        => Version.TryParse(serverVersion, out var sv)
           && new Version(sv.Major, sv.Minor, Math.Max(0, sv.Build)) > Current;

    /// <summary>Removes leftovers from an earlier update: the exe's ".old" copies and an orphaned
    /// download. If the pid of the previous process is given, waits up to 30s for it to exit first,
    /// then retries every 2s while files are still locked.</summary>
    public static Task CleanupOldAsync(int? oldPid = null) => Task.Run(async () =>
    {
        var dir = Path.GetDirectoryName(ExePath);
        if (string.IsNullOrEmpty(dir)) return;
        if (oldPid is int pid)
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                // If the 30s run out, the resulting cancellation exception is caught below and
                // cleanup proceeds anyway.
                await p.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
            }
            catch { /* already gone or access denied */ }
        }
        // Sixty attempts with a 2s pause between them give about two minutes of retries.
        for (int attempt = 0; attempt < 60; attempt++)
        {
            var found = new List<string>();
            try
            {
                // The wildcard covers both the plain ".old" name and the tick-stamped names that
                // ApplyAsync falls back to.
                found.AddRange(Directory.GetFiles(dir, Path.GetFileName(ExePath) + "*.old"));
                found.AddRange(Directory.GetFiles(dir, "LorvaTra.update")); // orphaned download from an aborted update
            }
            catch { break; }
            if (found.Count == 0) return;
            foreach (var f in found)
            {
                // Attributes are reset first so that read-only leftovers can be deleted too.
                try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
                catch { /* still locked → retry in 2s */ }
            }
            await Task.Delay(TimeSpan.FromSeconds(2));
        }
    });

    /// <summary>A swapped-in client must come from the same publisher as us; if this client is
    /// itself unsigned or invalid (dev build), anything is accepted. Otherwise the file is deleted
    /// before it starts.</summary>
    private static void VerifyPublisher(string file)
    {
        var current = Authenticode.Check(ExePath);
        if (!current.Signed || !current.Valid) return; // dev/local build – accept
        var incoming = Authenticode.Check(file);
        if (incoming.Valid && Authenticode.SamePublisher(current.Subject, incoming.Subject)) return;
        try { File.Delete(file); } catch { }
        throw new InvalidOperationException(Loc.Pick(
            "Das Update ist nicht vom selben Herausgeber signiert und wurde verworfen.",
            "The update is not signed by the same publisher and was rejected."));
    }

    public static async Task ApplyAsync(UpdateInfo info, IProgress<double> progress)
    {
        var exeDir = Path.GetDirectoryName(ExePath)!;
        // The download lands in the exe's own directory, so moving it to ExePath later is a rename
        // within one directory.
        var tmp = Path.Combine(exeDir, "LorvaTra.update");
        await App.Api.DownloadUpdateAsync(info, tmp, progress);
        // A rejected file throws here, before the running exe is touched.
        VerifyPublisher(tmp);

        var oldPath = ExePath + ".old";
        try { if (File.Exists(oldPath)) File.Delete(oldPath); }
        catch { oldPath = ExePath + "." + DateTime.Now.Ticks + ".old"; } // last one is stuck, move on with a fresh name
        File.Move(ExePath, oldPath);                 // running exe may be renamed, not overwritten
        try
        {
            // If this move fails, the old exe is renamed back so ExePath stays usable.
            File.Move(tmp, ExePath);
        }
        catch
        {
            File.Move(oldPath, ExePath);             // roll back
            throw;
        }
        // The argument carries this process's id, the kind of value CleanupOldAsync accepts as
        // oldPid.
        Process.Start(new ProcessStartInfo(ExePath, $"--updated {Environment.ProcessId}") { UseShellExecute = true });
        // Shutting down lets the old process exit and release the renamed ".old" file.
        System.Windows.Application.Current.Shutdown();
    }
}
