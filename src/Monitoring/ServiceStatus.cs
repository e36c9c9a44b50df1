using System.Diagnostics;

namespace WeldaDor.Monitoring;

/// <summary>
/// "Is it me or them?": whether the big game services answer right now, each one timed. One
/// down while the rest answer is their problem; all of them down is the connection.
/// </summary>
public static class ServiceStatus
{
    // Hosts each service's clients sign in through. Any HTTP answer below 500 means it's up.
    private static readonly (string Id, string Name, string Url)[] Services =
    [
        ("steam", "Steam", "https://api.steampowered.com/ISteamWebAPIUtil/GetServerInfo/v1/"),
        ("xbox", "Xbox Live", "https://user.auth.xboxlive.com/"),
        ("psn", "PlayStation Network", "https://ca.account.sony.com/"),
        ("riot", "Riot Games", "https://auth.riotgames.com/"),
        ("epic", "Epic Games", "https://account-public-service-prod.ol.epicgames.com/"),
        ("discord", "Discord", "https://discord.com/api/v10/gateway"),
    ];

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };

    public static async Task<object> CheckAsync()
    {
        var statusUrl = Environment.GetEnvironmentVariable("CHROMA_STATUS_URL");      // one host standing in for them all
        var services = await Task.WhenAll(Services.Select(async s =>
        {
            var sw = Stopwatch.StartNew();
            try
            {
                using var r = await Http.GetAsync(statusUrl is null ? s.Url : $"{statusUrl.TrimEnd('/')}/status/{s.Id}", HttpCompletionOption.ResponseHeadersRead);
                double ms = Math.Round(sw.Elapsed.TotalMilliseconds);
                int code = (int)r.StatusCode;
                return new { name = s.Name, state = code >= 500 ? "problems" : ms > 1500 ? "slow" : "up", ms = (double?)ms,
                    detail = code >= 500 ? $"Answered with an error (HTTP {code})." : null };
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                return new { name = s.Name, state = "down", ms = (double?)null, detail = (string?)"Didn't answer." };
            }
        }));
        var bad = services.Where(s => s.state is "down" or "problems").Select(s => s.name).ToList();
        var summary = bad.Count == 0 ? "Every service answered."
            : bad.Count == services.Length ? "None of them answered. That points to your internet connection, not the services."
            : string.Join(", ", bad) + (bad.Count == 1 ? " isn't" : " aren't") + " answering properly while the others are, so the problem is on their side.";
        return new { services, summary };
    }
}
