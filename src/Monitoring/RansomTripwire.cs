/*
 * Plants a hidden decoy file in Documents, Desktop and Pictures and watches each one. Any change,
 * deletion or rename of a decoy calls Trip. Trip throttles repeated calls, kills recently started
 * unsigned processes whose paths Scanner.InRisky accepts, and records the trip. It then raises an
 * alert and notification and re-arms after 3 seconds. Disarm removes watchers and decoys, while
 * Dispose stops the watchers but leaves the decoy files on disk.
 */
using System.Diagnostics;

namespace WeldaDor.Monitoring;

/// Canary/honeypot files placed in user folders. Any change, rename or deletion is treated as a
/// signal of active ransomware. On trip it kills the likely encryptor and raises a loud alert.
public sealed class RansomTripwire : IDisposable
{
    private const string DecoyName = "~$chroma-guard-decoy.docx";   // hidden, looks like an office temp file
    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly AlertLog _alerts;
    /// <summary>
    /// Holds the Environment.TickCount64 value of the last accepted trip, used for debouncing.
    /// </summary>
    private long _lastTrip;

    /// <summary>
    /// Derived from the watcher count. If every folder fails in Arm, this stays false and a later
    /// Arm tries again.
    /// </summary>
    public bool Armed => _watchers.Count > 0;
    /// <summary>
    /// Newest trip first, capped at 10 entries, and locked in Trip because watcher events arrive on
    /// other threads.
    /// </summary>
    public List<object> Trips { get; } = new();
    public event Action? Changed;

    public RansomTripwire(AlertLog alerts) { _alerts = alerts; }

    static IEnumerable<string> Folders() {
        foreach (var d in new[] { Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.MyPictures }) {
            var p = Environment.GetFolderPath(d); if (Directory.Exists(p)) yield return p;
        }
    }

    public void Arm()
    {
        // Calling Arm again while watching does nothing.
        if (Armed) return;
        foreach (var dir in Folders()) {
            var decoy = Path.Combine(dir, DecoyName);
            try {
                // An existing decoy is kept, but its attributes are reapplied on every Arm.
                if (!File.Exists(decoy)) File.WriteAllText(decoy, "This is a Chroma Guard decoy file. It's hidden so you never see it. If ransomware touches it, Chroma Guard stops it. Please leave it alone.");
                File.SetAttributes(decoy, FileAttributes.Hidden | FileAttributes.System);
                // The filter is the exact decoy name, so only that one file in the folder raises
                // events.
                var w = new FileSystemWatcher(dir, DecoyName) { NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
                w.Changed += (_, e) => Trip(e.FullPath, "changed");
                w.Deleted += (_, e) => Trip(e.FullPath, "deleted");
                // Uses the old path because after a rename the new name no longer matches the
                // decoy.
                w.Renamed += (_, e) => Trip(e.OldFullPath, "renamed");
                w.EnableRaisingEvents = true;
                _watchers.Add(w);
            } catch { /* folder not writable / cloud-only - skip */ }
        }
    }

    public void Disarm() {
        // Watchers are disposed before the decoys are deleted, so removing a decoy here does not
        // trip the alarm.
        foreach (var w in _watchers) w.Dispose(); _watchers.Clear();
        foreach (var dir in Folders()) { var decoy = Path.Combine(dir, DecoyName); try { if (File.Exists(decoy)) { File.SetAttributes(decoy, FileAttributes.Normal); File.Delete(decoy); } } catch { } }
    }

    void Trip(string file, string what) {
        var now = Environment.TickCount64;
        var last = Interlocked.Read(ref _lastTrip);
        // Only one trip is accepted per 5000 ms. For example, after a trip at 10000 a call at
        // 12000 is dropped, and one at 16000 passes. The compare-exchange lets only one of several
        // concurrent callers through.
        if (now - last < 5000 || Interlocked.CompareExchange(ref _lastTrip, now, last) != last) return;   // debounce bursts: one trip wins

        // Kill the most plausible suspects: unsigned processes in a risky location, started in the last 30 minutes.
        var killed = new List<string>();
        foreach (var p in Process.GetProcesses()) {
            try {
                // Reading StartTime or MainModule can throw for protected processes, and the catch
                // skips those processes.
                if (DateTime.Now - p.StartTime > TimeSpan.FromMinutes(30)) continue;
                var path = p.MainModule?.FileName; if (path is null || !Scanner.InRisky(path)) continue;
                if (Signature.Check(path).Status == SignatureStatus.Signed) continue;
                // Kills the whole process tree, so any child processes stop too.
                p.Kill(entireProcessTree: true); killed.Add(Path.GetFileName(path));
            } catch { } finally { p.Dispose(); }
        }

        lock (Trips) { Trips.Insert(0, new { at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), file, what, killed }); if (Trips.Count > 10) Trips.RemoveAt(10); }
        var action = killed.Count > 0 ? $"Stopped: {string.Join(", ", killed)}." : "No suspicious program was found to stop. Shut the PC down if your files are being renamed.";
        // The key includes now, so each trip raises its own alert.
        _alerts.Raise($"ransom:{now}", 0, "bad", "security", $"Ransomware tripwire: a decoy file was {what}. {action}");
        Scanner.Notify("Possible ransomware stopped", $"Something {what} a decoy file. {action} Run a Deep Scan now.");
        Report.LogEvent("tripwire", what);
        Changed?.Invoke();
        // Re-arm after things settle, unless it was disarmed or disposed meanwhile.
        _ = Task.Run(async () => { await Task.Delay(3000); if (Armed) { Disarm(); Arm(); } });
    }

    /// <summary>
    /// Stops the watchers only, so the decoy files stay on disk.
    /// </summary>
    public void Dispose() { foreach (var w in _watchers) w.Dispose(); _watchers.Clear(); }
}
