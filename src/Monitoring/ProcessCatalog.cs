using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Channels;

namespace WeldaDor.Monitoring;

/// <summary>
/// PID→image-path resolution plus cached Authenticode results.
///
/// QueryFullProcessImageName resolves the image path while the kernel still knows
/// the PID. Protected PIDs fall back to an ETW-observed / .NET name.
///
/// Signature verdicts arrive through one background lane. A caller never waits on
/// WinVerifyTrust, and WinVerifyTrust never runs on the caller's thread.
/// </summary>
public sealed class ProcessCatalog : IDisposable
{
    readonly ConcurrentDictionary<int, ProcInfo> _byPid = new();
    readonly ConcurrentDictionary<int, string> _etwNames = new();
    readonly ConcurrentDictionary<string, SignatureResult> _signatures = new(StringComparer.OrdinalIgnoreCase);
    readonly Channel<(string Path, SignatureResult Result)> _queue =
        Channel.CreateUnbounded<(string, SignatureResult)>();
    readonly CancellationTokenSource _cts = new();
    static readonly string WindowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";

    // Case-insensitive substring checks against the image path.
    static readonly string[] StoreDirs = { "\\Program Files\\WindowsApps\\", "\\Program Files\\ModifiableWindowsApps\\" };

    // Directories where game libraries are installed.
    static readonly string[] GameLibraryDirs = {
        "\\steamapps\\common\\", "\\Epic Games\\", "\\Riot Games\\",
        "\\GOG Galaxy\\Games\\", "\\Ubisoft Game Launcher\\games\\",
        "\\EA Games\\", "\\Battle.net\\",
    };

    // Remote-control / RMM tools. Prefix match against the lowercased image
    // NAME (not path), so a legitimately-installed AnyDesk under Program Files
    // matches the same as one dropped into %Temp%. Path alone wouldn't catch
    // a portable-exe install.
    static readonly (string Image, string Label)[] RemoteAccessTools = {
        ("anydesk",        "AnyDesk"),
        ("teamviewer",     "TeamViewer"),
        ("rustdesk",       "RustDesk"),
        ("screenconnect",  "ScreenConnect"),
        ("connectwise",    "ConnectWise"),
        ("splashtop",      "Splashtop"),
        ("srservice",      "Splashtop"),
        ("ammyy",          "Ammyy Admin"),
        ("winvnc",         "VNC"),
        ("vncserver",      "VNC"),
        ("tvnserver",      "TightVNC"),
        ("logmein",        "LogMeIn"),
        ("radmin",         "Radmin"),
        ("supremo",        "Supremo"),
        ("rutserv",        "Remote Utilities"),
        ("rfusclient",     "Remote Utilities"),
        ("ateraagent",     "Atera"),
        ("client32",       "NetSupport"),
        ("dwrcs",          "DameWare"),
        ("remoting_host",  "Chrome Remote Desktop"),
        ("meshagent",      "MeshCentral"),
        ("parsecd",        "Parsec"),
        ("quickassist",    "Quick Assist"),
    };

    public ProcessCatalog() => _ = Task.Run(SignatureWorker);

    /// <summary>
    /// Process info for a PID, resolved via <c>QueryFullProcessImageName</c>.
    /// Caches by PID; a recycled PID can serve a stale entry until it is evicted.
    /// </summary>
    public ProcInfo Get(int pid) => _byPid.TryGetValue(pid, out var p) ? p : _byPid.GetOrAdd(pid, Resolve(pid));

    /// <summary>
    /// ETW process start: the event carries the image name. Cache it as the
    /// fallback, then drop any previous incarnation of the PID (recycled PIDs)
    /// so the next Get re-resolves against the new process's path.
    /// </summary>
    public void OnProcessStart(int pid, string imageName)
    {
        _etwNames[pid] = imageName;
        _byPid.TryRemove(pid, out _);
    }

    /// <summary>
    /// Seed the name fallback for processes already running at session start
    /// (no PROCESS_START was ever seen for them).
    /// </summary>
    public void OnProcessSeen(int pid, string imageName) => _etwNames.TryAdd(pid, imageName);

    /// <summary>Re-check cached entries; evict any whose live image path has changed (PID recycled).</summary>
    public void Revalidate()
    {
        foreach (var (pid, info) in _byPid)
        {
            if (info.Path is null) continue;
            var live = Native.GetProcessPath(pid);
            if (live is not null && !live.Equals(info.Path, StringComparison.OrdinalIgnoreCase))
                _byPid.TryRemove(pid, out _);
        }
    }

    ProcInfo Resolve(int pid)
    {
        if (pid == 0) return new ProcInfo { Pid = 0, Name = "Unknown", IsWindowsFile = true };
        if (pid == 4) return new ProcInfo { Pid = 4, Name = "System", IsWindowsFile = true };

        // QueryFullProcessImageName first; if it refuses (System/Secure), prefer an ETW
        // -observed name over a .NET Process probe, which also won't open protected PIDs.
        var path = Native.GetProcessPath(pid);
        var name = path is not null ? Path.GetFileName(path)
                 : _etwNames.TryGetValue(pid, out var captured) ? captured
                 : NameFromProcess(pid) ?? $"PID {pid}";

        bool isWin = path is not null && path.StartsWith(WindowsDir, StringComparison.OrdinalIgnoreCase);

        // Store apps live under Program Files\WindowsApps (or ModifiableWindowsApps),
        // so the heuristic is a path match, not a signer name.
        bool isStore = path is not null && StoreDirs.Any(d => path.Contains(d, StringComparison.OrdinalIgnoreCase));
        bool isLibrary = path is not null && GameLibraryDirs.Any(d => path.Contains(d, StringComparison.OrdinalIgnoreCase));

        var lower = name.ToLowerInvariant();
        bool isTemp = path is not null && (path.Contains("\\Temp\\", StringComparison.OrdinalIgnoreCase)
                                         || path.Contains("\\Downloads\\", StringComparison.OrdinalIgnoreCase));
        var remoteTool = RemoteAccessTools.FirstOrDefault(t => lower.StartsWith(t.Image, StringComparison.Ordinal)).Label;

        SignatureResult? sig = null;
        if (path is not null && !isWin && !isStore)
        {
            // One verification per path; the result is filled in later by the worker lane.
            sig = _signatures.GetOrAdd(path, p =>
            {
                var pending = new SignatureResult();
                _queue.Writer.TryWrite((p, pending));
                return pending;
            });
        }

        return new ProcInfo
        {
            Pid = pid, Name = name, Path = path, IsWindowsFile = isWin,
            IsStoreApp = isStore,
            IsGameLibrary = isLibrary,
            IsTemp = isTemp, RemoteAccessTool = remoteTool,
            Signature = sig,
        };
    }

    static string? NameFromProcess(int pid)
    {
        // ArgumentException: PID exited between the enum scan and now. InvalidOperationException:
        // process object disposed. Silently drop and let the caller fall back.
        try
        {
            using var p = Process.GetProcessById(pid);
            return p.ProcessName + ".exe";
        }
        catch (ArgumentException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    async Task SignatureWorker()
    {
        try
        {
            await foreach (var (path, result) in _queue.Reader.ReadAllAsync(_cts.Token))
            {
                try
                {
                    (result.Status, result.Publisher) = Signature.Check(path);
                }
                catch (Exception) { result.Status = SignatureStatus.Unknown; }
            }
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose() => _cts.Cancel();
}
