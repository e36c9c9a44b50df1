/*
 * Turns the router, internet and game server ping summaries from the latency probe into a view
 * object. On each Tick it raises at most one packet-loss alert a minute through the alert log.
 */
using System;
using System.Text.Json;

namespace WeldaDor.Monitoring;

/// <summary>
/// Gateway/internet/game-server ping loss.
/// </summary>
public sealed class PacketLoss
{
    private readonly LatencyProbe _probe;
    private readonly AlertLog _alerts;
    private long _lastAlert;

    public PacketLoss(LatencyProbe probe, AlertLog alerts)
    {
        _probe = probe;
        _alerts = alerts;
    }

    public object View()
    {
        object Row(PingTarget t)
        {
            var s = t.Summary();
            return new { t.Name, s.Target, s.RecentLossPct, s.LossPct, s.Samples, s.Recent };
        }
        return new { targets = new[] { Row(_probe.Router), Row(_probe.Internet), Row(_probe.GameServer) } };
    }

    public void Tick()
    {
        foreach (var target in new[] { _probe.Router, _probe.Internet, _probe.GameServer })
        {
            var s = target.Summary();
            // Targets qualify only with at least 20 samples and a recent loss of 3% or more; 12%
            // raises a bad alert, 5% a warn.
            if (s.Samples < 20 || s.RecentLossPct is not double loss || loss < 3) continue;
            var now = Environment.TickCount64;
            // Returning rather than continuing means a throttled tick checks no further targets,
            // and the first qualifying target in router, internet, game server order wins.
            if (now - _lastAlert < 60_000) return; // one alert a minute at most
            _lastAlert = now;
            var where = ReferenceEquals(target, _probe.Router) ? "between this PC and your router (Wi-Fi or cable)"
                : ReferenceEquals(target, _probe.GameServer) ? "to your game server"
                : "on your internet connection";
            _alerts.Raise($"loss:{now}", 0, loss >= 10 ? "bad" : "warn", "lag",
                $"Packet loss: {loss:0}% of pings lost {where} in the last few seconds. Lost packets cause rubber-banding and hit-reg problems.");
            return;
        }
    }
}
