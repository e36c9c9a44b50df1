using System.ComponentModel;
using System.Diagnostics;

namespace WeldaDor.Monitoring;

/// <summary>
/// Priority boost: while on, the game runs at high priority and the usual background hogs
/// (launchers, updaters, sync clients) at below normal. Each change is remembered with the
/// priority it replaced, and Restore puts them all back.
/// </summary>
public sealed class PriorityBoost
{
    // Process names (no .exe) that eat CPU or disk in the background while a game runs.
    private static readonly HashSet<string> Hogs = new(StringComparer.OrdinalIgnoreCase)
    {
        "steamwebhelper", "EpicGamesLauncher", "EpicWebHelper", "Battle.net", "EADesktop", "EABackgroundService",
        "upc", "UbisoftConnect", "GalaxyClient", "RiotClientServices", "OneDrive", "Dropbox", "GoogleDriveFS",
        "GoogleUpdate", "MicrosoftEdgeUpdate", "AdobeARM", "AdobeUpdateService", "OfficeClickToRun",
        "CompatTelRunner", "MoUsoCoreWorker", "wuauclt",
    };

    private readonly object _lock = new();
    private readonly Dictionary<int, (Process Proc, ProcessPriorityClass Was)> _changed = [];
    private int? _gamePid;

    public bool On { get; set; }

    /// <summary>On the guard loop: while on, holds the game up and the hogs down; off, puts everything back.</summary>
    public void Tick(int? gamePid)
    {
        lock (_lock)
        {
            if (!On || gamePid is not int pid) { RestoreLocked(); return; }
            if (_gamePid != pid) { RestoreLocked(); _gamePid = pid; }
            try { Hold(Process.GetProcessById(pid), ProcessPriorityClass.High); }
            catch (ArgumentException) { }                               // the game has exited
            foreach (var proc in Process.GetProcesses())
            {
                if (proc.Id != pid && Hogs.Contains(proc.ProcessName)) Hold(proc, ProcessPriorityClass.BelowNormal);
                else proc.Dispose();
            }
        }
    }

    public void Restore()
    {
        lock (_lock) RestoreLocked();
    }

    // Sets the priority (again, in case the process reset it), keeping the first one it had.
    private void Hold(Process proc, ProcessPriorityClass to)
    {
        bool held = _changed.TryGetValue(proc.Id, out var before);
        if (held) { proc.Dispose(); proc = before.Proc; }
        try
        {
            if (!held) _changed[proc.Id] = (proc, proc.PriorityClass);
            proc.PriorityClass = to;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            // gone, or not ours to change
            if (!held) { _changed.Remove(proc.Id); proc.Dispose(); }
        }
    }

    private void RestoreLocked()
    {
        foreach (var (proc, was) in _changed.Values)
        {
            try { if (!proc.HasExited) proc.PriorityClass = was; }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
            proc.Dispose();
        }
        _changed.Clear();
        _gamePid = null;
    }
}
