/*
 * Pings three targets once a second and keeps, for each one, a rolling window of the last 60
 * results, with null standing for no reply. Start points the internet target and launches a
 * background loop. The loop re-reads the gateway every tenth tick and, while the game server has
 * never answered, pings it only every fifth tick. Each result is tagged with the address it was
 * sent to, so a retarget that happens while a ping is in flight discards that ping.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace WeldaDor.Monitoring;

/// Immutable display/alert summary for one monitored path.
public sealed record PingSummary(
    string Name, string? Target, double? Last, double? Recent, double? Avg, double? Min,
    double? Max, double? Jitter, double? Median, double? LossPct, double? RecentLossPct,
    bool NoReply, int Samples);

public sealed class PingTarget(string name)
{
    const int Window = 60;

    readonly object _lock = new();
    readonly Queue<double?> _samples = new();
    long _sent, _replies;

    public string Name { get; } = name;
    public IPAddress? Address { get; private set; }

    /// <summary>
    /// The same address is a no-op. A new one, null included, wipes the window and counters so old
    /// stats never mix with the new host.
    /// </summary>
    public void Retarget(IPAddress? address)
    {
        lock (_lock)
        {
            if (Equals(address, Address)) return;
            Address = address;
            _samples.Clear();
            _sent = _replies = 0;
        }
    }

    public void Add(IPAddress? forAddress, double? rtt)
    {
        lock (_lock)
        {
            if (!forAddress!.Equals(Address)) return;   // resolved after the retarget: stale
            _sent++;
            if (rtt is not null) _replies++;
            _samples.Enqueue(rtt);
            if (_samples.Count > Window) _samples.Dequeue();
        }
    }

    /// <summary>
    /// True after 5 or more sends since the last retarget with no reply at all. The counts run past
    /// the 60-sample window.
    /// </summary>
    public bool NoReply { get { lock (_lock) return _sent >= 5 && _replies == 0; } }

    public PingSummary Summary()
    {
        lock (_lock)
        {
            var all = _samples.ToArray();
            var ok = all.Where(x => x is not null).Select(x => x!.Value).ToArray();
            // Recent covers the last 10 results. For example, 2 nulls among them give a
            // RecentLossPct of 20.
            var recent = all.TakeLast(10).ToArray();
            var recentOk = recent.Where(x => x is not null).Select(x => x!.Value).ToArray();
            // Jitter is the mean absolute change between consecutive replies, and Median is the
            // upper middle of the sorted replies. Replies 10, 14, 12 give a jitter of (4+2)/2 = 3
            // and a median of 12.
            var sorted = ok.Order().ToArray();
            // Both loss percentages stay null until the target has answered once, so a silent host
            // shows NoReply rather than 100% loss.
            var replied = _replies > 0;
            return new(
                Name, Address?.ToString(),
                all.Length == 0 ? null : all[^1],
                recentOk.Length == 0 ? null : recentOk.Average(),
                ok.Length == 0 ? null : ok.Average(),
                ok.Length == 0 ? null : ok.Min(),
                ok.Length == 0 ? null : ok.Max(),
                ok.Length < 2 ? null : Enumerable.Range(1, ok.Length - 1)
                    .Average(i => Math.Abs(ok[i] - ok[i - 1])),
                sorted.Length == 0 ? null : sorted[sorted.Length / 2],
                !replied || all.Length == 0 ? null : 100.0 * all.Count(x => x is null) / all.Length,
                !replied || recent.Length == 0 ? null : 100.0 * recent.Count(x => x is null) / recent.Length,
                NoReply, all.Length);
        }
    }
}

/// Continuous ICMP to gateway (1s), internet (1s) and game server (1s, 5s while silent), 60-sample window.
public sealed class LatencyProbe : IDisposable
{
    readonly CancellationTokenSource _cts = new();

    public PingTarget Router { get; } = new("Router");
    public PingTarget Internet { get; } = new("Internet (1.1.1.1)");
    public PingTarget GameServer { get; } = new("Game server");

    public void Start()
    {
        Internet.Retarget(InternetTarget);
        _ = Task.Run(Loop);
    }

    public void SetGameServer(IPAddress? address) => GameServer.Retarget(address);

    async Task Loop()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        var tick = 0;
        try
        {
            do
            {
                // Gateway can move (DHCP, new network): re-resolve every 10s.
                if (tick % 10 == 0) Router.Retarget(NetworkInfo.Primary()?.Gateway);
                // Waits for all three pings, each of which can take up to one second, before the
                // next timer wait. The do-while form runs tick 0 immediately.
                await Task.WhenAll(
                    PingAsync(Router),
                    PingAsync(Internet),
                    // Server host only every 5s while it isn't answering.
                    GameServer.NoReply && tick % 5 != 0 ? Task.CompletedTask : PingAsync(GameServer));
                tick++;
            }
            while (await timer.WaitForNextTickAsync(_cts.Token));
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Can be overridden through an environment variable and is read once, when the type is first
    /// used.
    /// </summary>
    static readonly IPAddress InternetTarget = IPAddress.Parse(Environment.GetEnvironmentVariable("CHROMA_PING_TARGET") ?? "1.1.1.1");

    static async Task PingAsync(PingTarget target)
    {
        // Read before the await so the result is recorded against the address that was actually
        // pinged.
        var address = target.Address;
        if (address is null) return;
        double? rtt = null;
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(address, 1000);
            // Timeouts, other failure statuses and PingException all record null, which counts as
            // loss.
            if (reply.Status == IPStatus.Success) rtt = reply.RoundtripTime;
        }
        catch (PingException) { }
        target.Add(address, rtt);
    }

    /// <summary>
    /// Cancels the token so the loop's timer wait throws and the loop exits. Dispose does not wait
    /// for the loop to finish.
    /// </summary>
    public void Dispose() => _cts.Cancel();
}
