using System.IO;
using System.Text.Json;

namespace WeldaDor.Monitoring;

/// <summary>
/// %LocalAppData%\ChromaGuard\settings.json. Per-machine appearance and alert preferences.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Keys absent from an older settings file keep these initializer defaults after loading.
    /// </summary>
    public bool AlertNewPeers { get; set; } = true;
    public bool PhoneAlerts { get; set; }
    public bool GameBoost { get; set; }
    public bool GeoLookup { get; set; }
    public bool CamMicAlerts { get; set; } = true;
    public bool BeepNewPeers { get; set; }
    public bool FreeMode { get; set; }
    public bool AutoGameMode { get; set; }
    /// <summary>
    /// The plan the user pays their ISP for. Zero means unset.
    /// </summary>
    public double IspPlanDown { get; set; }
    public double IspPlanUp { get; set; }

    /// <summary>
    /// Unix seconds of the last time the background scanner ran. Zero means it never has.
    /// </summary>
    public long LastScheduledScan { get; set; }

    public bool WatchFolders { get; set; } = true;
    /// <summary>
    /// "daily" or "weekly" - how often the background scanner runs.
    /// </summary>
    public string ScanSchedule { get; set; } = "weekly";
    public List<string> AccountChecks { get; set; } = [];
    public bool ClipboardGuard { get; set; } = true;
    public bool RansomTripwire { get; set; } = true;

    public string Theme { get; set; } = "dark";
    public string Accent { get; set; } = "chroma";
    public string Language { get; set; } = "en";
    public bool AutoUpdate { get; set; } = true;
}

public sealed class SettingsStore
{
    readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChromaGuard", "settings.json");
    readonly object _lock = new();

    public AppSettings Current { get; private set; } = new();

    public SettingsStore()
    {
        try
        {
            // A missing file, a literal null, or a read or parse failure all leave the defaults in
            // place.
            if (File.Exists(_path)) Current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Json) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }

    public void Update(Action<AppSettings> change)
    {
        lock (_lock)
        {
            // The change is applied in memory first, so it stays in effect even when the save
            // below fails.
            change(Current);
            try
            {
                // Needed on the first save, before the folder exists.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(Current, Json));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Web defaults write camelCase keys and match names case-insensitively when reading.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
