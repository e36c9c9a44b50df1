using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace WeldaDor.Monitoring;

/// <summary>
/// Game mode: Windows' High performance power plan while you play, and the installed games
/// that are running raised to high priority. What it changes is remembered and put back when
/// it's switched off or the app exits.
/// </summary>
public sealed class GameMode
{
    // Windows' own High performance plan (SCHEME_MIN).
    private const string HighPerformance = "8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c";
    private static readonly Regex Scheme = new(@"([0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12})\s*(?:\((.*)\))?", RegexOptions.IgnoreCase);

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly List<(Process Proc, ProcessPriorityClass Was)> _raised = [];
    private (string Guid, string Name)? _previous;   // the plan to put back, when game mode switched it
    private string? _plan;              // the active plan's name, as powercfg calls it

    public bool On { get; private set; }

    /// <summary>What the page shows: on or off, the plan now active, the games raised, or what failed.</summary>
    public async Task<object> SetAsync(bool on)
    {
        await _gate.WaitAsync();
        try
        {
            var error = on == On ? null : on ? await SwitchOnAsync() : await PutBackAsync();
            return new { on = On, plan = _plan, games = _raised.Select(r => r.Proc.ProcessName).ToList(), error };
        }
        finally { _gate.Release(); }
    }

    public Task RestoreAsync() => SetAsync(false);

    private async Task<string?> SwitchOnAsync()
    {
        var (code, output) = await Cmd.RunAsync("powercfg.exe", "/getactivescheme");
        var active = Scheme.Match(output);
        if (code != 0 || !active.Success) return "Couldn't read the power plan: " + output.Trim();
        if (!active.Groups[1].Value.Equals(HighPerformance, StringComparison.OrdinalIgnoreCase))
        {
            var (set, said) = await Cmd.RunAsync("powercfg.exe", "/setactive " + HighPerformance);
            if (set != 0) return "Couldn't switch to the High performance power plan: " + said.Trim();
            _previous = (active.Groups[1].Value, active.Groups[2].Value);
        }
        _plan = "High performance";
        RaiseGames();
        On = true;
        Report.LogEvent("gamemode", "on");
        return null;
    }

    private async Task<string?> PutBackAsync()
    {
        string? error = null;
        if (_previous is (string guid, string name))
        {
            var (code, output) = await Cmd.RunAsync("powercfg.exe", "/setactive " + guid);
            if (code != 0) error = "Couldn't put the power plan back: " + output.Trim();
            else (_plan, _previous) = (name, null);
        }
        foreach (var (proc, was) in _raised)
        {
            try { if (!proc.HasExited) proc.PriorityClass = was; }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
            proc.Dispose();
        }
        _raised.Clear();
        On = false;
        return error;
    }

    // Installed games that are running go to high priority; what they had is kept to put back.
    private void RaiseGames()
    {
        if (GameLibrary.All().Count == 0) return;
        foreach (var proc in Process.GetProcesses())
        {
            try
            {
                if (proc.MainModule?.FileName is { } path && GameLibrary.Owner(path) is not null
                    && proc.PriorityClass is var was && was is not (ProcessPriorityClass.High or ProcessPriorityClass.RealTime))
                {
                    proc.PriorityClass = ProcessPriorityClass.High;
                    _raised.Add((proc, was));
                    continue;
                }
            }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }  // gone, or not ours to change
            proc.Dispose();
        }
    }
}
