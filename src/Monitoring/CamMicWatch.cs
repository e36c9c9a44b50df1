using System.Diagnostics;
using Microsoft.Win32;

namespace WeldaDor.Monitoring;

/// <summary>
/// Watches Windows' own record of which app is using the camera or microphone.
///
/// Windows writes a LastUsedTimeStart / LastUsedTimeStop pair for every app, under
/// ConsentStore. A Start time with a Stop time of zero means the app is using the device.
/// </summary>
public sealed class CamMicWatch : IDisposable
{
    public sealed record Use(string Device, string App, string Path, long Since, bool Active);

    /// <summary>Apps using a camera or microphone right now.</summary>
    public List<Use> Current { get; private set; } = new();

    /// <summary>Everything we have seen this session, oldest dropped first.</summary>
    public List<Use> Recent { get; } = new();

    public bool Enabled { get; set; } = true;

    public event Action? Changed;

    private const string Store =
        @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";

    private readonly AlertLog _alerts;
    private readonly System.Threading.Timer _timer;
    private HashSet<string> _activeKeys = new();
    private bool _first = true;
    private readonly object _polling = new();

    public CamMicWatch(AlertLog alerts)
    {
        _alerts = alerts;
        // A poll still running when the next tick comes makes that tick skip, so two polls never overlap.
        _timer = new System.Threading.Timer(_ => { if (Monitor.TryEnter(_polling)) try { Poll(); } finally { Monitor.Exit(_polling); } }, null, 3000, 2000);
    }

    private void Poll()
    {
        if (!Enabled) return;

        var all = new List<Use>();
        foreach (var device in new[] { "webcam", "microphone" })
        {
            Read(Registry.CurrentUser, device, all);
            Read(Registry.LocalMachine, device, all);
        }

        var keys = all.Select(u => u.Device + "|" + u.App).ToHashSet();

        // Record anything that has just become visible.
        foreach (var u in all.Where(u => !_activeKeys.Contains(u.Device + "|" + u.App)))
        {
            lock (Recent)
            {
                Recent.Insert(0, u);
                if (Recent.Count > 40) Recent.RemoveAt(Recent.Count - 1);
            }
            // Stay silent for whatever was already on when the app started.
            if (_first) continue;

            var what = u.Device == "webcam" ? "camera" : "microphone";
            _alerts.Raise($"cam:{u.Device}:{u.App}:{u.Since}", 0, "warn", "security",
                $"{u.App} just turned on your {what}.");
            Scanner.Notify($"Your {what} is on", $"{u.App} started using your {what}. If that's not you, open Chroma Guard → Protection to stop it.");
            Report.LogEvent("cammic", $"{u.App} used the {what}");
        }

        var changed = !keys.SetEquals(_activeKeys);
        _activeKeys = keys;
        Current = all;
        _first = false;
        if (changed) Changed?.Invoke();
    }

    private static void Read(RegistryKey root, string device, List<Use> into)
    {
        try
        {
            using var store = root.OpenSubKey(Store + device);
            if (store == null) return;

            foreach (var sub in store.GetSubKeyNames())
            {
                using var app = store.OpenSubKey(sub);
                if (app == null) continue;

                if (sub == "NonPackaged")
                {
                    foreach (var name in app.GetSubKeyNames())
                    {
                        using var k = app.OpenSubKey(name);
                        var path = name.Replace('#', '\\');
                        if (k != null && Running(path)) Add(k, Path.GetFileNameWithoutExtension(path), path);
                    }
                }
                else Add(app, Friendly(sub), null);
            }
        }
        catch { }

        void Add(RegistryKey k, string app, string? path)
        {
            // A non-zero Stop time: the app has finished with the device.
            var stop  = k.GetValue("LastUsedTimeStop")  as long?;
            if (stop != 0) return;
            var start = k.GetValue("LastUsedTimeStart") as long?;
            if (start is > 0)
                into.Add(new Use(device, app, path!, new DateTimeOffset(DateTime.FromFileTimeUtc(start.Value)).ToUnixTimeMilliseconds(), true));
        }
    }

    /// <summary>A desktop program only counts as using the device when a process with
    /// that exact file path is running: a stale entry with no matching process is just history.</summary>
    private static bool Running(string path)
    {
        if (!File.Exists(path)) return false;
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path)))
        {
            try { if (string.Equals(p.MainModule?.FileName, path, StringComparison.OrdinalIgnoreCase)) return true; }
            catch { /* not ours / elevated */ }
            finally { p.Dispose(); }
        }
        return false;
    }

    /// <summary>Microsoft.Teams_8wekyb3d8bbwe → Teams.</summary>
    private static string Friendly(string package)
    {
        var name = package.Split('_')[0];
        var dot  = name.LastIndexOf('.');
        return dot < 0 ? name : name[(dot + 1)..];
    }

    /// <summary>Stop an application that is holding the camera or microphone.
    /// Only desktop programs with a known file path can be closed from here.</summary>
    public static string? Stop(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return "Only desktop programs can be closed from here. Close the app's window instead.";

        int killed = 0;
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                if (!string.Equals(p.MainModule?.FileName, path, StringComparison.OrdinalIgnoreCase)) continue;
                p.Kill(entireProcessTree: true);
                killed++;
            }
            catch { /* not ours / elevated / already gone */ }
            finally { p.Dispose(); }
        }
        return killed > 0 ? null : "It isn't running any more.";
    }

    public void Dispose() => _timer.Dispose();
}
