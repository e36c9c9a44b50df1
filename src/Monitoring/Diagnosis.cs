/*
 * Turns one second of monitoring data into a verdict with lag findings, security findings, notes
 * and a one-line headline. Evaluate is called once per second with a SecondContext and runs the
 * bandwidth, latency, game-traffic, retransmit and security checks in that order. State carries
 * over between calls: streak counters, a 120-second queue of game freezes, a decaying peak of
 * upload, and a five-minute queue of inbound internet connections filled by OnInboundConnection.
 * Headline then ranks what the checks collected.
 */
using System.Collections.Concurrent;

namespace WeldaDor.Monitoring;

/// <summary>
/// Everything Evaluate needs for one second. GapEnded is read as the length in seconds of a
/// game-traffic gap that ended now, and only 1 to 30 counts.
/// </summary>
public sealed record SecondContext(
    long Sec, bool FullMode, TimelinePoint Point, IReadOnlyList<ProcView> Processes, ProcView? Game,
    PingSummary Router, PingSummary Internet, PingSummary? GameServer,
    PrimaryAdapter? Adapter, int GapEnded, int InboundSources,
    IReadOnlyList<ListenView> Listening, IReadOnlyList<Finding> CaptureFindings);

/// <summary>
/// The decision layer. Every second it weighs the same numbers an expert would: which
/// app is moving traffic, where in the path the loss is, and whether there are unknown
/// inbound connections (the DDoS tell).
/// </summary>
public sealed class Diagnosis
{
    /// <summary>
    /// Compared against per-process RxAvg/TxAvg, so by the Mbps ratio these are bytes per second.
    /// The lower limit applies whenever a game is detected.
    /// </summary>
    private const double HogWhileGaming = 300_000;   // 2.4 Mbps sustained
    private const double HogIdle = 1_500_000;        // 12 Mbps when you're not playing

    /// <summary>
    /// Consecutive-second counts per condition key. Keys not passed to Sustained during an Evaluate
    /// are removed at its end.
    /// </summary>
    private readonly Dictionary<string, int> _streaks = new();
    /// <summary>
    /// Keys seen during the current Evaluate; cleared at its start so the pruning step only keeps
    /// keys used this second.
    /// </summary>
    private readonly HashSet<string> _touched = [];
    /// <summary>
    /// (second, gap length) for each game freeze, trimmed to the last 120 seconds.
    /// </summary>
    private readonly Queue<(long Sec, int N)> _gaps = new();
    /// <summary>
    /// Timestamped descriptions of inbound internet connections. Filled by OnInboundConnection and
    /// trimmed to five minutes in CheckSecurity.
    /// </summary>
    private readonly ConcurrentQueue<(DateTime At, string What)> _inbound = new();
    /// <summary>
    /// Decaying maximum of NicTx: each second it is multiplied by 0.9995, so an old peak halves
    /// after about 1386 seconds unless traffic renews it.
    /// </summary>
    private double _peakUpload;

    private AlertLog Alerts { get; }

    public Diagnosis(AlertLog alerts) => Alerts = alerts;

    /// <summary>Something reached *us*: nothing on a PC dials in unless it's listening for someone.</summary>
    public void OnInboundConnection(ProcInfo proc, System.Net.IPAddress remote, int localPort)
    {
        // Only the scopes "Internet" and "LAN" raise anything; any other scope is ignored.
        var scope = IpUtil.Scope(remote);
        var service = IpUtil.Service(Proto.Tcp, localPort);
        var what = $"{proc.Name} accepted an incoming connection from {remote} on port {localPort}" +
                   (service is null ? "" : $" ({service})");

        if (scope == "Internet")
        {
            _inbound.Enqueue((DateTime.Now, what));
            // Keyed per process and remote address, so different ports from the same address share
            // one alert. Port 3389 raises it as "bad" instead of "warn".
            Alerts.Raise($"in:{proc.Name}:{remote}", 300, localPort == 3389 ? "bad" : "warn", "security",
                what + ". Something on the internet connected TO your PC: normal if you're hosting a game/server, otherwise look into it.");
        }
        else if (scope == "LAN")
        {
            // The LAN key includes the port, unlike the internet key.
            Alerts.Raise($"in-lan:{proc.Name}:{remote}:{localPort}", 900, "info", "network",
                what + " (a device on your home network).");
        }
    }

    public Verdict Evaluate(SecondContext c)
    {
        var lag = new List<Finding>();
        var security = new List<Finding>();
        var notes = new List<string>();
        _touched.Clear();
        // Example: with a peak of 1,000,000 and NicTx of 500,000, the peak becomes max(999,500,
        // 500,000) = 999,500.
        _peakUpload = Math.Max(_peakUpload * 0.9995, c.Point.NicTx);

        CheckBandwidthHogs(c, lag);
        CheckLatency(c, lag);
        CheckGameTraffic(c, lag);

        // Called every second whatever the value, so the "retrans" key stays touched. The finding
        // needs 25 or more retransmits per second for 3 seconds in a row.
        if (Sustained("retrans", c.Point.Retrans >= 25, 3))
        {
            lag.Add(new Finding("warn", $"{c.Point.Retrans:0} TCP retransmits/s, so packets are getting lost"));
            Alerts.Raise("retrans", 120, "warn", "lag",
                $"High TCP retransmits ({c.Point.Retrans:0}/s): data is being lost and re-sent somewhere between you and the internet.");
        }

        CheckSecurity(c, security);
        // Capture findings go after this class's own, so Headline's first "warn" prefers a finding
        // made here.
        security.AddRange(c.CaptureFindings);

        if (!c.FullMode)
        {
            notes.Add("Limited mode: not running as administrator, so per-app traffic, game detection and freeze detection are off.");
        }
        if (c.FullMode && c.Game is null)
        {
            notes.Add("No game detected yet. Start playing, or click your game in the Apps list.");
        }
        if (c.GameServer is { NoReply: true })
        {
            notes.Add("The game server doesn't answer pings (common). Watch the freeze detector instead.");
        }

        // Drop keys we didn't see this second so the map can't grow for ever.
        foreach (var stale in _streaks.Keys.Where(k => !_touched.Contains(k)).ToList())
        {
            // Keys behind early exits are dropped here, which resets their streak. Examples are
            // the hog keys when not in full mode or when a process is gone, and "unattributed" in
            // limited mode.
            _streaks.Remove(stale);
        }

        var (sev, headline) = Headline(lag, security);
        return new Verdict(sev, headline, lag, security, notes);
    }

    /// <summary>True once this condition has held for <paramref name="seconds"/> in a row.</summary>
    private bool Sustained(string key, bool condition, int seconds)
    {
        // Marked touched even when the condition is false, so the pruning step keeps the key
        // consistent with this call.
        _touched.Add(key);
        if (!condition)
        {
            _streaks.Remove(key);
            return false;
        }
        // Example with seconds = 3: three true calls give n = 1, 2, 3 and return true on the third
        // and on every later true second. A single false removes the key and starts over.
        var n = _streaks.GetValueOrDefault(key) + 1;
        _streaks[key] = n;
        return n >= seconds;
    }

    private void CheckBandwidthHogs(SecondContext c, List<Finding> lag)
    {
        if (!c.FullMode) return;
        var threshold = c.Game is null ? HogIdle : HogWhileGaming;
        foreach (var p in c.Processes)
        {
            // The game itself and this monitoring process are never flagged as hogs.
            if (p.IsGame || p.Pid == Environment.ProcessId) continue;
            // Direction is whichever average is larger; a tie counts as downloading.
            var down = p.RxAvg >= p.TxAvg;
            var rate = down ? p.RxAvg : p.TxAvg;
            // The streak is per PID, but the alert key is per name, so several instances of one
            // app share an alert. Example: 400,000 B/s upload while gaming for 5 straight seconds
            // gives a finding on the fifth.
            if (!Sustained($"hog:{p.Pid}", rate >= threshold, 5)) continue;

            var activity = (down ? "downloading" : "uploading") + " at " + Fmt.Rate(rate);
            lag.Add(new Finding("warn", p.Name + " is " + activity));
            Alerts.Raise("hog:" + p.Name, 180, "warn", "lag",
                $"{p.Name} is {activity}{(c.Game is null ? "" : " while " + c.Game.Name + " is running")}. " +
                "Background downloads/uploads fight your game for bandwidth, so pause it while playing.");
        }
    }

    private void CheckLatency(SecondContext c, List<Finding> lag)
    {
        var r = c.Router;
        // With no adapter known, the link is treated as wired.
        var wifi = c.Adapter?.IsWifi ?? false;

        // The router is *inside* your network. Anything wrong here is on your side.
        if (r.RecentLossPct >= 20)
        {
            // Loss of 20% or more to the router takes priority; the slow/jitter branch only runs
            // below that.
            lag.Add(new Finding("bad",
                $"Losing {r.RecentLossPct:0}% of pings to your router ({(wifi ? "Wi-Fi is dropping out" : "check the cable/router")})"));
            Alerts.Raise("router-loss", 120, "bad", "lag",
                $"Packet loss between your PC and router ({r.RecentLossPct:0}%). That's inside your home network" + (wifi ? ". Wi-Fi is the usual cause: try a cable or move closer to the router." : "."));
        }
        else if (r.Recent is { } routerMs && (routerMs >= 20 || r.Jitter >= 15))
        {
            // When both are true, the 20 ms message wins over the jitter message.
            lag.Add(new Finding("warn", routerMs >= 20
                ? $"Router ping is {routerMs:0} ms (wired is about 1 ms){(wifi ? ", Wi-Fi delay" : "")}"
                : $"Router ping is jumpy (±{r.Jitter:0} ms, peaks of {r.Max:0} ms){(wifi ? ", Wi-Fi instability" : "")}"));
            Alerts.Raise("router-slow", 300, "warn", "lag",
                $"Slow/unstable link to your router: {routerMs:0} ms avg, {r.Jitter:0} ms jitter. "
                + (wifi ? "You're on Wi-Fi, and a cable usually fixes this." : "Another device downloading, or the router itself, may be struggling."));
        }

        // Past the router = modem/ISP.
        if (c.Internet.RecentLossPct >= 20 && !(r.RecentLossPct >= 10))
        {
            // ISP loss is only blamed while router loss is under 10%. Example: with router loss at
            // 15% and internet loss at 30%, neither loss finding appears and only the 150 ms ping
            // check runs.
            lag.Add(new Finding("bad", $"Losing {c.Internet.RecentLossPct:0}% of pings past your router (modem/ISP problem)"));
            Alerts.Raise("isp-loss", 120, "bad", "lag",
                $"Packet loss beyond your router ({c.Internet.RecentLossPct:0}%) while the router itself is fine. That points at your modem or ISP.");
        }
        else if (c.Internet.Recent is { } internetMs && internetMs >= 150)
        {
            lag.Add(new Finding("warn", $"Ping to the internet is high ({internetMs:0} ms)"));
        }

        // Spike checks only raise alerts; they add no finding to the lag list.
        CheckSpike("internet", c.Internet, c);

        // Servers that never answer pings are skipped entirely.
        if (c.GameServer is { NoReply: false } gs)
        {
            CheckSpike("game server", gs, c);
            if (gs.RecentLossPct >= 20)
            {
                lag.Add(new Finding("bad", $"Losing {gs.RecentLossPct:0}% of pings to the game server"));
            }
        }
    }

    private void CheckSpike(string label, PingSummary s, SecondContext c)
    {
        // Needs a last value, a median and at least 10 samples before judging a spike.
        if (s.Last is not { } last || s.Median is not { } med || s.Samples < 10) return;
        // The spike threshold is the larger of double the median and median plus 60. Example: a 20
        // ms median needs 80 ms, while a 100 ms median needs 200 ms.
        if (last < Math.Max(med * 2, med + 60)) return;

        // Did our own uploads go with it? Saturated upload is the #1 cause of spikes.
        var clog = _peakUpload >= 200_000 && c.Point.NicTx >= _peakUpload * 0.8;
        // Upload counts as maxed out when the decayed peak is at least 200,000 and the current
        // NicTx is at least 80% of it. Otherwise the spike is blamed on the home network only when
        // the router's last ping is 30 ms or more.
        var why = clog
            ? " Your upload was maxed out right then. A saturated upload causes exactly this (bufferbloat)."
            : c.Router.Last is >= 30 ? " Your router ping spiked too, so the delay is inside your home network." : "";
        Alerts.Raise("spike:" + label, 15, "warn", "lag",
            $"Ping spike to the {label}: {last:0} ms (normal is about {med:0} ms).{why}");
    }

    private void CheckGameTraffic(SecondContext c, List<Finding> lag)
    {
        if (c.Game is { } g)
        {
            // Gaps are recorded only while a game is detected, and only lengths from 1 to 30
            // seconds.
            if (c.GapEnded is > 0 and <= 30)
            {
                _gaps.Enqueue((c.Sec, c.GapEnded));
                // The key includes the second, so each gap gets its own alert.
                Alerts.Raise("gap:" + c.Sec, 0, "warn", "lag",
                    $"{g.Name} received nothing from the server for {c.GapEnded} s. That's a freeze/rubber-band moment.");
            }
        }

        // Trimming runs even with no game, so the count drains over time. Example: a gap logged at
        // second 100 is dropped once Sec reaches 221.
        while (_gaps.Count > 0 && _gaps.Peek().Sec < c.Sec - 120)
        {
            _gaps.Dequeue();
        }
        if (_gaps.Count > 0)
        {
            lag.Add(new Finding("warn", $"{_gaps.Count} game traffic freeze{(_gaps.Count == 1 ? "" : "s")} in the last 2 minutes"));
        }
    }

    private void CheckSecurity(SecondContext c, List<Finding> security)
    {
        foreach (var p in c.Processes)
        {
            var info = p.Info;
            // In limited mode there are no per-app rates, so any open connection counts as online.
            var online = p.Internet || p.RxAvg + p.TxAvg > 0 || (!c.FullMode && p.Connections > 0);

            // A remote-access tool that's actually connected is the one finding that
            // should stop you in your tracks.
            if (info.RemoteAccessTool is { } tool && online)
            {
                security.Add(new Finding("warn", $"Remote-access app running: {p.Name} ({tool})"));
                Alerts.Raise("rat:" + p.Name, 900, "warn", "security",
                    $"{tool} ({p.Name}) is online. Remote-access apps let someone see and control your PC. " +
                    "If you didn't install or start it, disconnect from the internet and uninstall it.");
            }

            // Signature checks apply only to processes flagged Internet, and never to Windows
            // files, Store apps or this product's own executables.
            if (p.Internet && !info.IsWindowsFile && !info.IsStoreApp && !OurApp.Is(info.Path))
            {
                // An invalid signature is reported before, and instead of, the unsigned case.
                // Unsigned game-library files are not flagged.
                if (info.SignatureStatus == SignatureStatus.Invalid)
                {
                    security.Add(new Finding("bad", p.Name + " has a broken/untrusted signature and is online"));
                    Alerts.Raise("badsig:" + info.Path, 3600, "bad", "security",
                        $"{p.Name} has an invalid digital signature (it may have been tampered with) " +
                        "and is talking to the internet: " + info.Path + ". Scan it with Windows Security.");
                }
                else if (info.SignatureStatus == SignatureStatus.Unsigned && !info.IsGameLibrary)
                {
                    // Plain unsigned, from a normal location: expected for mods, RPG
                    // Maker games, small tools. Worth one flag, not a red alert.
                    var sev = info.IsTemp ? "bad" : "warn";
                    security.Add(new Finding(sev, "Unsigned program online: " + p.Name));
                    Alerts.Raise("unsigned:" + info.Path, 3600, sev, "security",
                        $"Unsigned program {p.Name} is talking to the internet ({info.Path}). " +
                        "Fine if you know it (mods, small tools, indie games). Otherwise scan it from the Protection page.");
                }
            }
        }

        if (c.FullMode)
        {
            // Needs at least 1,000,000 of unattributed traffic that also exceeds Rx, held for 5
            // seconds. Evaluated only in full mode.
            if (Sustained("unattributed", c.Point.Unattributed >= 1_000_000 && c.Point.Unattributed > c.Point.Rx, 5))
            {
                security.Add(new Finding("warn", Fmt.Rate(c.Point.Unattributed) + " arriving that no app asked for"));
                Alerts.Raise("unattributed", 120, "warn", "security",
                    Fmt.Rate(c.Point.Unattributed) + " of incoming traffic isn't going to any app. If this lines up " +
                    "with your lag it could be a flood (DDoS) aimed at your IP, and restarting the router usually gets " +
                    "you a new one. WSL, Docker or VMs can also cause this. The Live view shows exactly what it is.");
            }
        }
        // Needs 150 or more distinct sources per second for 3 seconds in a row.
        if (Sustained("sources", c.InboundSources >= 150, 3))
        {
            security.Add(new Finding("warn", $"Data arriving from {c.InboundSources} different internet addresses per second"));
            Alerts.Raise("sources", 120, "warn", "security",
                $"Traffic is arriving from {c.InboundSources} different internet addresses every second. " +
                "Unless you run a torrent client, that looks like a flood.");
        }

        // Fading "who contacted us" memory: older than 5 min is no longer "latest".
        while (_inbound.TryPeek(out var old) && DateTime.Now - old.At > TimeSpan.FromMinutes(5))
        {
            // Entries are enqueued in time order, so trimming stops at the first one younger than
            // five minutes.
            _inbound.TryDequeue(out _);
        }
        if (!_inbound.IsEmpty)
        {
            security.Add(new Finding("warn",
                $"{_inbound.Count} incoming internet connection(s) in the last 5 min. Latest: {_inbound.Last().What}"));
        }

        // Only TCP on port 3389 counts. RaiseOnce is used because the state rarely changes.
        if (c.Listening.Any(l => l.Port == 3389 && l.Proto == "TCP"))
        {
            security.Add(new Finding("info", "Remote Desktop is switched on (port 3389 is open)"));
            Alerts.RaiseOnce("rdp-on", "info", "security",
                "Remote Desktop is switched on. If you don't use it, turn it off in Settings > System > Remote Desktop.");
        }
    }

    /// <summary>
    /// The ranking is: any "bad" security finding gives fixed text, then the first "warn" security
    /// finding, then the first "bad" lag finding or else the first lag finding. With none of those
    /// the result is "ok". Security "info" findings such as Remote Desktop never change the
    /// headline.
    /// </summary>
    private static (string Sev, string Line) Headline(List<Finding> lag, List<Finding> security)
    {
        if (security.Any(f => f.Sev == "bad"))
        {
            return ("bad", "Heads up — something on your PC is worth a look. See Security below.");
        }
        if (security.FirstOrDefault(f => f.Sev == "warn") is { } sw)
        {
            return ("warn", "Worth a quick check: " + sw.Text);
        }
        if ((lag.FirstOrDefault(f => f.Sev == "bad") ?? lag.FirstOrDefault()) is { } l)
        {
            return (l.Sev, "Most likely reason you're lagging: " + l.Text);
        }
        return ("ok", "All clear — no signs of hacking, and your connection looks healthy.");
    }
}
