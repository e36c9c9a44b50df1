using System.Text.Json;

namespace WeldaDor.Monitoring;

/// <summary>
/// Every session the app kept, oldest first, in game-history.json beside settings.json
/// (%LocalAppData%\ChromaGuard).
/// </summary>
public static class GameHistory
{
    private static readonly string File_ = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ChromaGuard", "game-history.json");
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private const int Max = 500;

    public static List<GameSession> Load()
    {
        lock (Gate)
        {
            try { return File.Exists(File_) ? JsonSerializer.Deserialize<List<GameSession>>(File.ReadAllText(File_), Json) ?? [] : []; }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return []; }
        }
    }

    public static string LoadJson() => JsonSerializer.Serialize(Load(), Json);

    /// <summary>Throws when the file can't be written; the caller logs it.</summary>
    public static void Add(GameSession session)
    {
        lock (Gate)
        {
            var all = Load();
            all.Add(session);
            if (all.Count > Max) all.RemoveRange(0, all.Count - Max);
            Directory.CreateDirectory(Path.GetDirectoryName(File_)!);
            File.WriteAllText(File_, JsonSerializer.Serialize(all, Json));
        }
    }
}
