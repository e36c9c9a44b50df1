using System.Text.Json;

namespace WeldaDor.Monitoring;

/// <summary>
/// Lag replays: the stretch of the per-second history around each lag marker, so what the
/// connection did just before and after the lag can be looked at again.
/// </summary>
public sealed class LagReplays
{
    private const int Before = 30, After = 10;     // seconds either side of a marker
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record History(List<TimelinePoint> Timeline, List<long> Markers);

    private readonly TrafficMonitor _monitor;

    public LagReplays(TrafficMonitor monitor) => _monitor = monitor;

    /// <summary>Newest first. A marker older than the history kept has nothing left to show.</summary>
    public List<object> List()
    {
        var history = JsonSerializer.Deserialize<History>(_monitor.HistoryJson(), Json)!;
        return history.Markers.OrderByDescending(m => m)
            .Select(m => new { at = m, points = history.Timeline.Where(p => p.T >= m - Before && p.T <= m + After).ToList() })
            .Where(r => r.points.Count > 0).ToList<object>();
    }
}
