namespace WeldaDor.Monitoring;

/// <summary>
/// Watches the folders new files arrive in (Downloads, Desktop, Temp, Startup) and judges each
/// new file the moment it lands, by the scanner's own rules. It only tells: nothing is moved
/// or deleted unless the person quarantines it.
/// </summary>
public sealed class FolderWatch : IDisposable
{
    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    private static readonly string StartupDir = Environment.GetFolderPath(Environment.SpecialFolder.Startup);

    private readonly AlertLog _alerts;
    private readonly List<FileSystemWatcher> _watchers = [];
    private readonly object _gate = new();

    public bool Running { get { lock (_gate) return _watchers.Count > 0; } }

    /// <summary>What it caught, newest first, max 20: <c>{ at, severity, title, path, why }</c>.</summary>
    public List<object> Caught { get; } = [];

    public event Action? Changed;

    public FolderWatch(AlertLog alerts) => _alerts = alerts;

    public void Start()
    {
        lock (_gate)
        {
            if (_watchers.Count > 0) return;
            foreach (var dir in new[] { Path.Combine(Home, "Downloads"), Path.Combine(Home, "Desktop"), Path.GetTempPath(), StartupDir }
                         .Where(d => d.Length > 0 && Directory.Exists(d)).Distinct())
            {
                try
                {
                    var w = new FileSystemWatcher(dir) { NotifyFilter = NotifyFilters.FileName };
                    w.Created += (_, e) => Arrived(e.FullPath);
                    // Browsers download to .crdownload / .part and rename when done.
                    w.Renamed += (_, e) => Arrived(e.FullPath);
                    w.EnableRaisingEvents = true;
                    _watchers.Add(w);
                }
                catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { }
            }
            if (_watchers.Count == 0) return;
        }
        Changed?.Invoke();
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_watchers.Count == 0) return;
            foreach (var w in _watchers) w.Dispose();
            _watchers.Clear();
        }
        Changed?.Invoke();
    }

    // A file is announced before it's written: give the writer a moment to finish.
    private void Arrived(string path) => _ = Task.Delay(1500).ContinueWith(_ => Check(path));

    private void Check(string path)
    {
        if (!Running || !File.Exists(path)) return;
        Scanner.Hit? hit;
        try
        {
            var startup = StartupDir.Length > 0 && string.Equals(Path.GetDirectoryName(path), StartupDir, StringComparison.OrdinalIgnoreCase);
            hit = Scanner.Inspect(path, startup);
        }
        catch { return; } // gone or locked mid-check
        if (hit is null) return;

        var name = Path.GetFileName(path);
        // Created and Renamed can both fire for one file: the alert's cooldown makes it one catch.
        if (!_alerts.Raise("watch:" + hit.Id, 60, hit.Severity, "security",
                $"{hit.Title}: \"{name}\" just arrived in {Path.GetDirectoryName(path)}. {hit.Why}"))
            return;
        lock (Caught)
        {
            Caught.Insert(0, new { at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), severity = hit.Severity, title = hit.Title, path, why = hit.Why });
            if (Caught.Count > 20) Caught.RemoveAt(20);
        }
        if (hit.Severity == "bad")
        {
            Scanner.Notify("Chroma Guard caught a threat", $"\"{name}\": {hit.Title.ToLowerInvariant()}. Open Chroma Guard → Protection to quarantine it.");
            Report.LogEvent("watch", name);
        }
        Changed?.Invoke();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var w in _watchers) w.Dispose();
            _watchers.Clear();
        }
    }
}
