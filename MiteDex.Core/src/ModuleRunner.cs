/*
 * Runs module PowerShell code in a child process and turns its output lines into events.
 * BuildScript joins every module's content with a prologue, a trap handler and the caller's
 * command. RunAsync writes that text to a temporary .ps1 file and starts PowerShell on it. It
 * passes each stdout line through ModuleEvent.Parse, and each cleaned stderr line as a raw event,
 * to the callback. Only one process per runner is tracked, in _proc, and both Cancel and the
 * cancellation token kill it.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace MiteDex.Core;

/// <summary>A structured `@@<json>` status/log message emitted by a module.</summary>
public sealed class ModuleEvent
{
    public string Type { get; init; } = "raw";   // ui | log | result | done | raw
    public string Raw { get; init; } = "";
    public JsonElement Data { get; init; }

    /// <summary>
    /// Returns a property as text: strings are unwrapped, and other kinds come back in their JSON
    /// text form. A missing or null property, or non-object data, gives an empty string.
    /// </summary>
    public string Str(string name)
    {
        if (Data.ValueKind == JsonValueKind.Object && Data.TryGetProperty(name, out var v))
            return v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : (v.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? "" : v.ToString());
        return "";
    }

    /// <summary>
    /// True only when the property holds the JSON literal true; the string "true" or the number 1
    /// yields false.
    /// </summary>
    public bool Bool(string name) => Data.ValueKind == JsonValueKind.Object
        && Data.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    public static ModuleEvent Parse(string line)
    {
        // Strips leading byte order marks so that one at the start of the stream doesn't break the
        // @@ prefix test.
        line = line.TrimStart('\uFEFF');
        if (line.StartsWith("@@", StringComparison.Ordinal))
        {
            try
            {
                using var doc = JsonDocument.Parse(line.AsMemory(2));
                // Clone detaches the root from the document, which the using statement disposes
                // before the event is returned.
                var root = doc.RootElement.Clone();
                // A missing t yields raw; for example, @@{"t":"log","lvl":"error"} becomes a log
                // event.
                var t = root.TryGetProperty("t", out var tv) ? tv.GetString() ?? "raw" : "raw";
                return new ModuleEvent { Type = t, Raw = line, Data = root };
            }
            catch (JsonException) { }
        }
        // Lines without the prefix, and lines whose JSON fails to parse, pass through unchanged as
        // raw events.
        return new ModuleEvent { Type = "raw", Raw = line };
    }
}

/// <summary>
/// The mini engine: runs the modules' PowerShell scripts as one process, streams their
/// `@@{json}` output events back, and supports cancelling a hanging run.
/// </summary>
public sealed class ModuleRunner
{
    private readonly IReadOnlyList<ModuleDto> _modules;
    /// <summary>
    /// Current child process, null when idle or after a run completes; read by IsRunning and
    /// Cancel.
    /// </summary>
    private Process? _proc;

    public ModuleRunner(IReadOnlyList<ModuleDto> modules) => _modules = modules;

    public bool IsRunning => _proc is { HasExited: false };

    private static string RunDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiteDexITHelper", "run");

    /// <summary>
    /// Deletes leftover scripts last written more than 12 hours ago. Every exception is swallowed
    /// so that cleanup never stops a run from starting.
    /// </summary>
    private static void CleanupRunDir()
    {
        try
        {
            foreach (var f in Directory.EnumerateFiles(RunDir, "*.ps1"))
                if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddHours(-12)) File.Delete(f);
        }
        catch { }
    }

    /// <summary>PowerShell single-quote escape: ' ==> ''.</summary>
    public static string Quote(string s) => "'" + s.Replace("'", "''") + "'";

    /// <summary>Builds one script: all modules' functions first (ordered by name), then the invocation.</summary>
    public string BuildScript(string command)
    {
        var sb = new StringBuilder();
        // Ordinal name order makes the script text the same for a given module set, whatever the
        // list order, unless names repeat.
        foreach (var m in _modules.OrderBy(m => m.Name, StringComparer.Ordinal))
            sb.AppendLine(m.Content).AppendLine();
        // The prologue is inserted at the front after the modules are appended. It keeps
        // non-terminating errors flowing and switches console output to UTF-8 without a BOM, which
        // matches the UTF-8 readers in RunAsync.
        sb.Insert(0, "$ErrorActionPreference = 'Continue'\r\ntry { [Console]::OutputEncoding = New-Object Text.UTF8Encoding $false } catch { }\r\n\r\n");
        // A terminating error in a module would otherwise kill the whole run: report it and go on.
        sb.AppendLine("trap { Emit @{ t='log'; lvl='error'; de=('Skriptfehler: ' + $_.Exception.Message); en=('Script error: ' + $_.Exception.Message) }; continue }");
        // The command runs last so that every module function and the trap are defined before it
        // executes.
        sb.AppendLine(command);
        return sb.ToString();
    }

    /// <param name="command">PowerShell statement(s), e.g. `Invoke-Repair -Repair $r -Ui $ui`.</param>
    public async Task<int> RunAsync(string command, Action<ModuleEvent> onEvent, CancellationToken ct = default)
    {
        // Guards the single _proc slot: a second concurrent call throws instead of replacing the
        // running process.
        if (IsRunning) throw new InvalidOperationException("Es läuft bereits eine Aktion.");
        Directory.CreateDirectory(RunDir);
        CleanupRunDir();
        // A fresh GUID name keeps concurrent runs that share the directory from overwriting each
        // other's scripts.
        var scriptFile = Path.Combine(RunDir, $"mitedex-{Guid.NewGuid():N}.ps1");
        await File.WriteAllTextAsync(scriptFile, BuildScript(command), new UTF8Encoding(true), ct);   // BOM so PowerShell reads it as UTF-8

        // Windows PowerShell is located through the system directory rather than PATH; on other
        // systems, pwsh is resolved from PATH. The script path is quoted so that it can contain
        // spaces.
        var psi = new ProcessStartInfo
        {
            FileName = OperatingSystem.IsWindows()
                ? Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe")
                : "pwsh",
            Arguments = $"-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -OutputFormat Text -File \"{scriptFile}\"",
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        try
        {
            _proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
            _proc.Start();
            // Closing stdin means any input read in the script sees end of stream instead of
            // waiting.
            _proc.StandardInput.Close();
            // Cancellation kills the whole process tree, which closes both pipes and ends both
            // reader loops. The registration is removed when the try block exits.
            using var reg = ct.Register(() => { try { _proc.Kill(entireProcessTree: true); } catch { } });

            // Stdout and stderr are drained concurrently so that neither pipe fills up and blocks
            // the child. As a result, onEvent can be called from two threads at once.
            var outTask = Task.Run(async () =>
            {
                string? line;
                while ((line = await _proc.StandardOutput.ReadLineAsync()) != null)
                    if (line.Length > 0) onEvent(ModuleEvent.Parse(line));
            });
            var errTask = Task.Run(async () =>
            {
                string? line;
                while ((line = await _proc.StandardError.ReadLineAsync()) != null)
                {
                    var clean = CleanStdErr(line);
                    if (!string.IsNullOrWhiteSpace(clean))
                        onEvent(new ModuleEvent { Type = "raw", Raw = "[stderr] " + clean });
                }
            });
            // Both streams reach end of file before the exit wait, so every line is delivered
            // before the exit code is returned.
            await Task.WhenAll(outTask, errTask);
            await _proc.WaitForExitAsync();
            var code = _proc.ExitCode;
            _proc.Dispose();
            _proc = null;
            return code;
        }
        finally
        {
            // The script file is deleted whether the run finishes, throws or is cancelled.
            try { File.Delete(scriptFile); } catch { }
        }
    }

    /// <summary>Turns a CLIXML blob into readable text (only visible when the child prints errors as objects).</summary>
    public static string CleanStdErr(string line)
    {
        var t = line.Trim();
        // The CLIXML header line carries no message, so it is dropped along with blank lines.
        if (t.Length == 0 || t.StartsWith("#< CLIXML", StringComparison.Ordinal)) return "";
        if (!t.StartsWith("<Objs", StringComparison.Ordinal)) return line;
        // Keeps only Error and Warning string nodes. For example, <S
        // S="Error">Bad&amp;path_x000D__x000A_</S> is HTML-decoded, the escaped CR LF becomes a
        // space, and trimming leaves "Bad&path".
        var parts = System.Text.RegularExpressions.Regex.Matches(t, "<S S=\"(?:Error|Warning)\">(.*?)</S>")
            .Select(m => System.Net.WebUtility.HtmlDecode(m.Groups[1].Value).Replace("_x000D__x000A_", " ").Replace("_x000A_", " ").Replace("_x000D_", "").Trim())
            .Where(s => s.Length > 0);
        // Gives an empty string when no node matches, and RunAsync then drops the line.
        return string.Join(" ", parts);
    }

    public void Cancel()
    {
        // Does nothing when no run is active; a kill error, such as the process having already
        // exited, is swallowed.
        try { _proc?.Kill(entireProcessTree: true); } catch { }
    }
}
