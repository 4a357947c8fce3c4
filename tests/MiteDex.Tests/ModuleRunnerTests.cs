using MiteDex.Core;

namespace MiteDex.Tests;

/// <summary>ModuleRunner with a real PowerShell (pwsh off Windows).</summary>
public class ModuleRunnerTests
{
    private const string Emit = "function Emit($o) { '@@' + ($o | ConvertTo-Json -Compress) }";

    private static async Task<(int Code, List<ModuleEvent> Events)> Run(string command, params ModuleDto[] modules)
    {
        var events = new List<ModuleEvent>();
        var code = await new ModuleRunner(modules).RunAsync(command, e => { lock (events) events.Add(e); });
        return (code, events);
    }

    [Fact]
    public async Task Run_streams_events_and_returns_the_exit_code()
    {
        var (code, events) = await Run("Get-Info; Say 'hallo'; exit 3",
            new ModuleDto("b-info", Emit + "\nfunction Get-Info { Emit @{ t='ui'; k='info'; key='os'; value='Linux' }; Emit @{ t='result'; sev='warn'; de='Warnung' } }"),
            new ModuleDto("a-say", "function Say($x) { Emit @{ t='log'; de=$x; en=$x }; 'plain line'; [Console]::Error.WriteLine('oops') }"));
        Assert.Equal(3, code);
        var stdout = events.Where(e => !e.Raw.StartsWith("[stderr]")).ToList();
        Assert.Equal(new[] { "ui", "result", "log", "raw" }, stdout.Select(e => e.Type));
        Assert.Equal(("Linux", "warn", "hallo", "plain line"), (stdout[0].Str("value"), stdout[1].Str("sev"), stdout[2].Str("de"), stdout[3].Raw));
        Assert.Contains(events, e => e.Raw == "[stderr] oops");
    }

    [Fact]
    public async Task A_terminating_error_becomes_a_log_event_and_the_run_goes_on()
    {
        var (_, events) = await Run("throw 'kaputt'\nEmit @{ t='done' }", new ModuleDto("m", Emit));
        Assert.Equal("Skriptfehler: kaputt", events.Single(e => e.Type == "log").Str("de"));
        Assert.Equal("done", events[^1].Type);
    }

    [Fact]
    public async Task A_hanging_run_blocks_a_second_start_and_ends_when_cancelled()
    {
        var runner = new ModuleRunner(Array.Empty<ModuleDto>());
        var started = new TaskCompletionSource();
        using var cts = new CancellationTokenSource();
        var run = runner.RunAsync("'started'; Start-Sleep -Seconds 120", _ => started.TrySetResult(), cts.Token);
        await started.Task.WaitAsync(TimeSpan.FromSeconds(60));
        await Assert.ThrowsAsync<InvalidOperationException>(() => runner.RunAsync("'again'", _ => { }));
        cts.Cancel();
        await run.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.False(runner.IsRunning);
    }

    [Fact]
    public void Script_puts_the_header_first_then_modules_by_name_then_trap_and_command()
    {
        var script = new ModuleRunner(new[] { new ModuleDto("b", "# b"), new ModuleDto("a", "# a"), new ModuleDto("B", "# B") })
            .BuildScript("Invoke-Diagnose");
        Assert.StartsWith("$ErrorActionPreference = 'Continue'", script);
        var order = new[] { "# B", "# a", "# b", "trap {", "Invoke-Diagnose" }.Select(s => script.IndexOf(s, StringComparison.Ordinal));
        Assert.Equal(order.Order(), order);
    }

    [Fact]
    public void CleanStdErr_keeps_the_error_and_warning_texts_of_CLIXML()
    {
        Assert.Equal("", ModuleRunner.CleanStdErr("#< CLIXML"));
        Assert.Equal("Boom at & line", ModuleRunner.CleanStdErr(
            "<Objs Version=\"1.1.0.1\"><S S=\"Error\">Boom_x000D__x000A_</S><S S=\"progress\">p</S><S S=\"Warning\">at &amp; line</S></Objs>"));
        Assert.Equal("  plain ", ModuleRunner.CleanStdErr("  plain "));
    }

    [Fact]
    public void Parse_reads_events_with_a_BOM_and_keeps_bad_JSON_raw()
    {
        var e = ModuleEvent.Parse("\uFEFF@@{\"t\":\"ui\",\"n\":5,\"b\":true,\"s\":\"x\",\"z\":null}");
        Assert.Equal(("ui", "5", "x", "", ""), (e.Type, e.Str("n"), e.Str("s"), e.Str("z"), e.Str("missing")));
        Assert.Equal((true, false, false), (e.Bool("b"), e.Bool("s"), e.Bool("missing")));

        var bad = ModuleEvent.Parse("@@{kein json");
        Assert.Equal(("raw", "@@{kein json", ""), (bad.Type, bad.Raw, bad.Str("t")));
        Assert.Equal("raw", ModuleEvent.Parse("@@{\"x\":1}").Type);
    }
}
