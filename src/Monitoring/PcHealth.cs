using System.Diagnostics;

namespace WeldaDor.Monitoring;

/// <summary>
/// CPU, memory and disks at a glance, and what the game itself uses. Sampled every two
/// seconds in the background, so a look from the page costs nothing.
/// </summary>
public sealed class PcHealth : IDisposable
{
    /// <summary>The app's one sampler.</summary>
    public static PcHealth? Shared { get; set; }

    private sealed record Sample(double? Cpu, Dictionary<int, (string Name, double Cpu, long Ram)> Procs);

    private readonly System.Threading.Timer _timer;
    private readonly object _lock = new();
    private Dictionary<int, TimeSpan> _cpuBefore = [];
    private long _before;                 // Stopwatch timestamp of the previous sample
    private int _sampling;
    private Sample? _last;

    public PcHealth() => _timer = new System.Threading.Timer(_ => Take(), null, 0, 2000);

    public object View(int? gamePid)
    {
        Sample? s;
        lock (_lock) s = _last;
        var memory = GC.GetGCMemoryInfo();          // the machine's memory, as of the last collection
        long total = memory.TotalAvailableMemoryBytes, ram = memory.MemoryLoadBytes;
        var disks = new List<object>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (d.DriveType == DriveType.Fixed && d.IsReady && d.TotalSize > 0)
                    disks.Add(new { name = d.Name, free = d.AvailableFreeSpace, total = d.TotalSize,
                        usedPercent = Math.Round(100 - d.TotalFreeSpace * 100.0 / d.TotalSize) });
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        object? game = gamePid is int pid && s is not null && s.Procs.TryGetValue(pid, out var g)
            ? new { pid, name = g.Name, cpu = Math.Round(g.Cpu, 1), ram = g.Ram } : null;
        return new
        {
            cpu = s?.Cpu is double c ? Math.Round(c, 1) : (double?)null,
            ramUsed = ram, ramTotal = total, ramPercent = total > 0 ? Math.Round(ram * 100.0 / total) : 0,
            disks, game,
        };
    }

    // CPU is each process' processor time since the previous sample, over the time that passed
    // on every core.
    private void Take()
    {
        if (Interlocked.Exchange(ref _sampling, 1) == 1) return;
        try
        {
            var now = Stopwatch.GetTimestamp();
            double span = _before == 0 ? 0 : Stopwatch.GetElapsedTime(_before, now).TotalMilliseconds * Environment.ProcessorCount;
            var cpu = new Dictionary<int, TimeSpan>();
            var procs = new Dictionary<int, (string, double, long)>();
            double busy = 0;
            foreach (var proc in Process.GetProcesses())
            {
                using (proc)
                {
                    try
                    {
                        if (proc.Id == 0) continue;           // Windows' Idle process: its time is idle time
                        var used = cpu[proc.Id] = proc.TotalProcessorTime;
                        double share = span > 0 && _cpuBefore.TryGetValue(proc.Id, out var had)
                            ? Math.Max(0, (used - had).TotalMilliseconds) / span * 100 : 0;
                        busy += share;
                        procs[proc.Id] = (proc.ProcessName, share, proc.WorkingSet64);
                    }
                    catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
                }
            }
            lock (_lock) _last = new Sample(span > 0 ? Math.Min(100, busy) : null, procs);
            (_cpuBefore, _before) = (cpu, now);
        }
        finally { _sampling = 0; }
    }

    public void Dispose() => _timer.Dispose();
}
