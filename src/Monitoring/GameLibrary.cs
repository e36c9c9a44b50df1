using System.Text.Json;
using System.Text.RegularExpressions;

namespace WeldaDor.Monitoring;

/// <summary>
/// Games installed through the launchers, read from the launchers' own library files where
/// Windows keeps them: Steam's libraryfolders.vdf and appmanifest_*.acf, Epic's .item manifests.
/// </summary>
public static class GameLibrary
{
    public sealed record Game(string Name, string Launcher, string Folder);

    private static readonly object Gate = new();
    private static List<Game> _games = [];
    private static long? _readAt;

    /// <summary>Every installed game. The library files are read again at most once a minute.</summary>
    public static List<Game> All()
    {
        lock (Gate)
        {
            if (_readAt is not long at || Environment.TickCount64 - at > 60_000)
            {
                _games = [.. Steam(), .. Epic()];
                _readAt = Environment.TickCount64;
            }
            return _games;
        }
    }

    /// <summary>The game a program file belongs to, or null.</summary>
    public static Game? Owner(string path) => All().FirstOrDefault(g =>
        path.StartsWith(Path.TrimEndingDirectorySeparator(g.Folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));

    private static List<Game> Steam()
    {
        var games = new List<Game>();
        var programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        if (programs.Length == 0) return games;                       // no Program Files: not Windows
        var steam = Path.Combine(programs, "Steam");
        var libraries = new List<string> { steam };
        var folders = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        try { if (File.Exists(folders)) libraries.AddRange(Values(File.ReadAllText(folders), "path")); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        foreach (var library in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var apps = Path.Combine(library, "steamapps");
            if (!Directory.Exists(apps)) continue;
            foreach (var manifest in Directory.EnumerateFiles(apps, "appmanifest_*.acf"))
            {
                try
                {
                    var text = File.ReadAllText(manifest);
                    if (Values(text, "name").FirstOrDefault() is not { } name
                        || Values(text, "installdir").FirstOrDefault() is not { } dir
                        || Values(text, "appid").FirstOrDefault() == "228980") continue;   // Steamworks redistributables
                    games.Add(new Game(name, "Steam", Path.Combine(apps, "common", dir)));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        return games;
    }

    // "key"  "value" pairs in Valve's KeyValues text; backslashes come doubled.
    private static IEnumerable<string> Values(string text, string key) =>
        Regex.Matches(text, "\"" + key + "\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase)
            .Select(m => m.Groups[1].Value.Replace("\\\\", "\\"));

    private static List<Game> Epic()
    {
        var games = new List<Game>();
        var manifests = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests");
        if (!Directory.Exists(manifests)) return games;
        foreach (var item in Directory.EnumerateFiles(manifests, "*.item"))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(item));
                var root = doc.RootElement;
                if (root.TryGetProperty("DisplayName", out var name) && root.TryGetProperty("InstallLocation", out var folder)
                    && name.GetString() is { Length: > 0 } n && folder.GetString() is { Length: > 0 } f)
                    games.Add(new Game(n, "Epic Games", f));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { }
        }
        return games;
    }
}
