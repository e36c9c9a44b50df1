using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;

namespace WeldaDor.Monitoring;

/// <summary>
/// The heart of Chroma Guard: never stops watching, keeps half an hour of per-second history
/// in memory, writes a per-second record to disk, raises alerts, diagnoses problems, and
/// publishes a snapshot for the browser UI every settled second.
///
/// Crash-safety:
/// - The loop catches each tick's exceptions, so one bad tick can't stop monitoring.
/// - The session log is flushed every settled second, so a crash loses very little.
/// </summary>
public sealed class TrafficMonitor : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // Half an hour of per-second points for the browser chart.
    private const int HistorySeconds = 1800;

    // Captured sizes leave out framing and headers that the adapter counter includes; this
    // per-packet allowance covers them when the two are compared.
    private const int HeaderBytesPerPacket = 50;

    private readonly ProcessCatalog _catalog;
    private readonly LatencyProbe _latency;
    private readonly SessionLog _log;
    private readonly Hub _hub;
    public AlertLog Alerts { get; }
    public HostResolver Hosts => _hosts;
    private readonly Diagnosis _diagnosis;
    private readonly HostResolver _hosts = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly object _lock = new();

    private readonly Dictionary<int, ProcStats> _procs = [];
    private readonly Dictionary<EndpointKey, EndpointStats> _endpoints = [];
    private readonly Counter _total = new();
    private readonly SecondBuckets _adapter = new();
    private readonly SecondBuckets _sysRetrans = new();
    private readonly List<TimelinePoint> _timeline = [];
    private readonly List<long> _markers = [];
    private readonly Queue<double> _delayWindows = [];

    /// <summary>
    /// Volatile so capture threads see a swapped set without taking the lock.
    /// </summary>
    private volatile HashSet<IPAddress> _localAddresses = NetworkInfo.LocalAddresses();
    private Dictionary<(Proto Proto, int Port), int> _portOwners = [];

    // What the capture said owns each local port — live per-packet, not a polled snapshot,
    // so it catches sockets that open and close between polls. The polled connection table
    // (_portOwners) stays as the fallback.
    private readonly Dictionary<(Proto Proto, int Port), int> _etwPorts = [];
    private HashSet<int> _listeningTcpPorts = [];
    private List<SocketRow> _sockets = [];
    private int _lagSec = 2;
    public DateTime Started { get; } = DateTime.Now;
    private long _startedSec;
    private double _maxDelayMs; // actual vs expected arrival on the capture thread, since last window
    private int _tick;
    private Task? _loop;

    // Adapter byte counters, sampled every tick for the per-second chart and the session totals.
    private string? _adapterId;
    private long _adapterPrevRx = -1, _adapterPrevTx;
    private long _adapterRxTotal, _adapterTxTotal;
    private long _retransPrev = -1;
    private long _lastSettled;

    // The game, better identified than "the busiest app". Detection is conservative: an app
    // must be in the foreground, online, present for five seconds in a row, and not one of the
    // apps people leave running all day, which `LooksLikeGame` filters out. Picking wrongly
    // steers the whole diagnosis, so the Apps list also offers an explicit choice.
    private bool _gameAuto = true;
    private int? _gamePid;
    private string? _gameName;
    private int _candidatePid;
    private int _candidateSecs;
    private int _gameGap;
    private EndpointKey? _gameServer;

    private TimelinePoint? _lastPoint;
    private ProcView? _busiestOther;
    private int _worstVerdict;
    private int _freezeCount;

    public int? GamePid { get { lock (_lock) return _gamePid; } }
    public string? GameServerAddress { get { lock (_lock) return _gameServer?.Remote.ToString(); } }

    public (int? Pid, string? Name, IPAddress? Server) Game
    {
        get { lock (_lock) return (_gamePid, _gameName, _gameServer?.Remote); }
    }

    public TrafficMonitor(ProcessCatalog catalog, LatencyProbe latency, SessionLog log, Hub hub, AlertLog alerts)
    {
        _catalog = catalog;
        _latency = latency;
        _log = log;
        _hub = hub;
        Alerts = alerts;
        _diagnosis = new Diagnosis(alerts);
        NetworkChange.NetworkAddressChanged += OnAddressChanged;
    }

    /// <summary>
    /// The whole set is swapped rather than edited; readers take the reference once and need no
    /// lock.
    /// </summary>
    private void OnAddressChanged(object? sender, EventArgs e) => _localAddresses = NetworkInfo.LocalAddresses();

    public void Start(bool fullMode)
    {
        FullMode = fullMode;
        _startedSec = UnixNow();
        // Limited mode keeps a 1-second lag for the whole session, because UpdateLag returns early
        // there.
        _lagSec = fullMode ? 2 : 1;
        RefreshSockets();
        _loop = Task.Run(Loop);
    }

    public bool FullMode { get; private set; }
    public string? ModeNote { get; set; }

    /// <summary>Per-packet analysis, when it is running. Settled alongside each second.</summary>
    public PacketAnalyzer? Packets { get; set; }

    public event Action<string>? Marked;

    private string _lastVerdictLevel = "ok";
    private string _lastHeadline = "Starting up…";

    public string? CaptureNote { get; set; }

    /// <summary>Devices on the local network. Null when detection hasn't run.</summary>
    public LanDevices? Lan { get; set; }

    /// <summary>Everything people actually change. Null until Program wires it up.</summary>
    public SettingsStore? Settings { get; set; }

    /// <summary>Hotkeys can't be captured in the browser, and RegisterHotKey needs a real HWND,
    /// so the form does it. <see cref="Hotkey"/> is the combo as registered ("Ctrl+Shift+F8"),
    /// or null when registration failed — e.g. another app already owns the chord. Say that,
    /// don't swallow it.</summary>
    public string? Hotkey { get; set; }
    public string? HotkeyError { get; set; }

    public string LogFolder => _log.Folder;

    private static long UnixNow() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Integer division truncates to whole seconds, so any moment within a second maps to that
    /// second.
    /// </summary>
    private static long ToUnix(DateTime utc) => (utc.Ticks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerSecond;

    /// <summary>Mark now as lag and write down what the latest settled second said.</summary>
    public void MarkLag(string source)
    {
        TimelinePoint? point;
        ProcView? busiest;
        lock (_lock)
        {
            _markers.Add(UnixNow());
            point = _lastPoint;
            busiest = _busiestOther;
        }
        var bits = new List<string>();
        if (point is not null)
        {
            bits.Add($"download {Fmt.Rate(point.NicRx)}, upload {Fmt.Rate(point.NicTx)}");
            if (point.RouterMs is { } r) bits.Add($"router {r:0} ms");
            if (point.InternetMs is { } i) bits.Add($"internet {i:0} ms");
            if (point.GameMs is { } g) bits.Add($"game server {g:0} ms");
        }
        if (busiest is not null) bits.Add($"busiest other app: {busiest.Name} at {Fmt.Rate(busiest.RxAvg + busiest.TxAvg)}");
        var note = bits.Count > 0 ? string.Join(", ", bits) : "no data yet";
        // The tick count in the key makes every mark a separate alert.
        Alerts.Raise($"mark:{DateTime.Now.Ticks}", 0, "mark", "marker", "Lag marked (" + source + "): " + note);
        // Pushed so a marker shows in the chart right now rather than on the next second.
        _hub.Publish(JsonSerializer.Serialize(new { mark = new { source, note, time = UnixNow() } }, Json));
        Marked?.Invoke(source);
    }

    /// <summary>Point monitoring at a specific app (from the UI).</summary>
    public void SetGame(int pid)
    {
        lock (_lock)
        {
            // The protocol and port only matter when pid is 0 or less, and port 0 is not expected
            // in the polled table.
            var p = ProcFor(ref pid, Proto.Tcp, 0, UnixNow());
            SetGameLocked(p, auto: false);
        }
    }

    /// <summary>Forget any game, pinned or detected, and stop detecting until asked.</summary>
    public void ClearGame()
    {
        lock (_lock)
        {
            _gamePid = null;
            _gameName = null;
            _gameAuto = false;
            _gameServer = null;
            _latency.SetGameServer(null);
        }
    }

    public void AutoDetectGame()
    {
        lock (_lock)
        {
            // ClearGame takes the same lock again, which a Monitor lock allows on the same thread.
            // Setting auto afterwards overrides the false it leaves.
            ClearGame();
            _gameAuto = true;
        }
    }

    private void SetGameLocked(ProcStats p, bool auto)
    {
        _gamePid = p.Pid;
        _gameName = p.Info.Name;
        _gameAuto = auto;
        _gameServer = null;
        _gameGap = 0;
        // Every change of game forgets the old server and stops pinging it until TrackGameServer
        // picks a new one.
        _latency.SetGameServer(null);
        Alerts.Raise("game:" + p.Info.Name, 0, "info", "game",
            auto ? $"Detected {p.Info.Name} as your game (it's in the foreground and online). Pick another app in the Apps list if that's wrong."
                 : $"Now watching {p.Info.Name} as your game.");
    }

    public (string Level, string Headline, double? RouterMs, double? InternetMs, double? GameMs, string? Game) OverlayState()
    {
        lock (_lock)
        {
            var point = _lastPoint;
            return (_lastVerdictLevel, _lastHeadline, point?.RouterMs, point?.InternetMs, point?.GameMs, _gameName);
        }
    }

    public string HistoryJson()
    {
        lock (_lock)
            return JsonSerializer.Serialize(new { timeline = _timeline, markers = _markers }, Json);
    }

    // ---------- packet input ----------

    /// <summary>Decide which end of a packet is the remote one, given the machine's addresses.</summary>
    private bool TryPickRemote(IPAddress rawSource, int sourcePort, IPAddress rawDest, int destPort,
        out IPAddress remote, out int remotePort, out int localPort)
    {
        var source = IpUtil.Normalize(rawSource);
        var dest = IpUtil.Normalize(rawDest);

        // Compare against EVERY local address, not just the default gateway's interface: with a
        // VPN or Hyper-V installed the machine can hold several local addresses at once.
        var local = _localAddresses;
        bool sourceIsMine = local.Contains(source), destIsMine = local.Contains(dest);
        // Only when the destination alone is local is the source the remote end. In every other
        // case, including when neither end is local, the destination is treated as remote.
        if (!sourceIsMine && destIsMine) (remote, remotePort, localPort) = (source, sourcePort, destPort);
        else (remote, remotePort, localPort) = (dest, destPort, sourcePort);
        // Packets whose remote end is loopback, or whose two ends are both this machine, are
        // dropped by every caller.
        return !IPAddress.IsLoopback(remote) && !(sourceIsMine && destIsMine);
    }

    public void OnPacket(Proto proto, bool inbound, int pid, IPAddress source, int sourcePort, IPAddress dest, int destPort, int size, DateTime timestamp)
    {
        if (!TryPickRemote(source, sourcePort, dest, destPort, out var remote, out var remotePort, out var localPort)) return;

        var utc = timestamp.ToUniversalTime();
        var sec = ToUnix(utc);
        // Measured against the wall clock when the packet is handled, so a slow capture thread
        // raises the settle lag.
        var delayMs = (DateTime.UtcNow - utc).TotalMilliseconds;

        lock (_lock)
        {
            // This is the worst delay since UpdateLag last read and reset it.
            if (delayMs > _maxDelayMs) _maxDelayMs = delayMs;
            // ProcFor may rewrite pid, so the port-ownership entry and the endpoint key below use
            // the resolved pid. That can be 0, which OwnerOf ignores.
            var p = ProcFor(ref pid, proto, localPort, sec);
            p.Add(sec, inbound, size);
            _total.Add(sec, inbound, size);

            // The ownership as the packet says it — see _etwPorts above.
            _etwPorts[(proto, localPort)] = pid;

            var ep = EndpointFor(proto, pid, remote, remotePort, localPort, inbound ? Direction.Inbound : Direction.Outbound, guessed: true, p, utc);
            ep.Add(sec, inbound, size);
        }
    }

    public void OnRetransmit(int pid, IPAddress source, int sourcePort, IPAddress dest, int destPort, DateTime timestamp)
    {
        if (!TryPickRemote(source, sourcePort, dest, destPort, out var remote, out var remotePort, out var localPort)) return;

        var sec = ToUnix(timestamp.ToUniversalTime());
        lock (_lock)
        {
            // Charged to the owning process and, when it is known, to the connection.
            ProcFor(ref pid, Proto.Tcp, localPort, sec).AddRetrans(sec);
            _total.AddRetrans(sec);
            // A retransmit is charged to a connection only if that connection already exists; no
            // endpoint is created here.
            if (_endpoints.TryGetValue(new EndpointKey(Proto.Tcp, pid, remote, remotePort, localPort), out var ep))
                ep.AddRetrans(sec);
        }
    }

    public void OnTcpOpened(int pid, IPAddress source, int sourcePort, IPAddress dest, int destPort, bool inbound, DateTime timestamp)
    {
        if (!TryPickRemote(source, sourcePort, dest, destPort, out var remote, out var remotePort, out var localPort)) return;

        var utc = timestamp.ToUniversalTime();
        var direction = inbound ? Direction.Inbound : Direction.Outbound;
        ProcInfo info;
        lock (_lock)
        {
            var p = ProcFor(ref pid, Proto.Tcp, localPort, ToUnix(utc));
            var ep = EndpointFor(Proto.Tcp, pid, remote, remotePort, localPort, direction, guessed: false, p, utc);
            // An existing endpoint keeps its stats, but its guessed direction is replaced.
            ep.Dir = direction; // the handshake settles the direction
            info = p.Info;
        }

        // Called after the lock is released because the diagnosis may raise alerts.
        if (inbound) _diagnosis.OnInboundConnection(info, remote, localPort);
    }

    public int? OwnerOf(Proto proto, int localPort)
    {
        lock (_lock)
            return _etwPorts.TryGetValue((proto, localPort), out var p) && p > 0 ? p
                 : _portOwners.TryGetValue((proto, localPort), out p) && p > 0 ? p
                 : null;
    }

    public bool IsTcpListening(int port) { lock (_lock) return _listeningTcpPorts.Contains(port); }

    private ProcStats ProcFor(ref int pid, Proto proto, int localPort, long sec)
    {
        // The capture normally supplies the owning pid; when it doesn't, fall back to the last
        // polled connection table.
        if (pid <= 0 && _portOwners.TryGetValue((proto, localPort), out var owner)) pid = owner;

        // Anything still negative is pooled under pid 0 so the dictionary key is never below zero.
        if (pid < 0) pid = 0;
        var info = _catalog.Get(pid);
        // A pid whose catalog entry is no longer the same ProcInfo instance starts over with fresh
        // counters instead of inheriting the old ones.
        if (!_procs.TryGetValue(pid, out var p) || !ReferenceEquals(p.Info, info))
            _procs[pid] = p = new ProcStats(pid, info, sec);
        return p;
    }

    private EndpointStats EndpointFor(Proto proto, int pid, IPAddress remote, int remotePort, int localPort,
        Direction seen, bool guessed, ProcStats proc, DateTime utc)
    {
        var key = new EndpointKey(proto, pid, remote, remotePort, localPort);
        // An endpoint is reused only while it still points at the current ProcStats for its pid.
        // Otherwise a fresh one replaces it and is logged again.
        if (_endpoints.TryGetValue(key, out var ep) && ReferenceEquals(ep.Proc, proc))
            return ep;

        // A TCP flow with no connect behind it is almost always one a listener accepted: the
        // local port has a listener behind it. For UDP say what the capture saw, except in the
        // first seconds of the session, when a flow may already have been running and its
        // first captured packet says nothing about who started it.
        var dir = !guessed ? seen
            : proto == Proto.Tcp ? (_listeningTcpPorts.Contains(localPort) ? Direction.Inbound : Direction.Outbound)
            : ToUnix(utc) - _startedSec < 10 ? Direction.Unknown : seen;

        _endpoints[key] = ep = new EndpointStats(key, proc, dir, utc.ToLocalTime(), IpUtil.Scope(remote));
        // Each new EndpointStats is logged once, when it is created.
        _log.Connection(ep);
        return ep;
    }

    // ---------- per-second settlement ----------

    private async Task Loop()
    {
        // Ticking twice a second means each second is settled at most half a second after it
        // clears the lag. Extra ticks settle nothing new.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
        try
        {
            while (await timer.WaitForNextTickAsync(_cts.Token))
            {
                try { Tick(); }
                catch (Exception ex) { _log.Error($"[monitor] {ex}"); }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Tick()
    {
        var now = UnixNow();
        SampleSystemCounters(now);
        // Every 4 ticks is every 2 seconds at the 500 ms period. The revalidate below fires every
        // 30 ticks (15 seconds), offset to 29 so it skips the first tick.
        if (_tick % 4 == 0) RefreshSockets();
        if (_tick % 30 == 29) _catalog.Revalidate();
        _tick++;

        UpdateLag();

        // Settle every fully elapsed second we haven't done, without gaps.
        var keep = now - _lagSec;
        // A gap of more than 10 seconds, or the very first tick, skips straight to the newest
        // settleable second. With keep = 1000 and _lastSettled = 985, it jumps to 999, so only
        // 1000 is settled and 986–999 are never produced.
        if (_lastSettled == 0 || keep - _lastSettled > 10) _lastSettled = keep - 1; // first run / long stall: resume near now
        while (_lastSettled < keep) SettleSecond(++_lastSettled);
    }

    private void SampleSystemCounters(long now)
    {
        // Adapter byte counters include everything the adapter moved, which is the right figure
        // for the NIC chart. The identity check resets the baseline when the primary adapter
        // changes, so the switch isn't counted as one huge burst.
        long rx = 0, tx = 0;
        var nic = NetworkInfo.Primary();
        if (nic is not null)
        {
            try
            {
                var stats = nic.Interface.GetIPStatistics();
                rx = stats.BytesReceived;
                tx = stats.BytesSent;
                // A delta is recorded only on the same adapter, with a valid baseline, and with
                // neither counter going backwards. Otherwise this sample only sets the new
                // baseline.
                if (nic.Id == _adapterId && _adapterPrevRx >= 0 && rx >= _adapterPrevRx && tx >= _adapterPrevTx)
                {
                    lock (_lock)
                    {
                        _adapter.Add(now, rx - _adapterPrevRx, tx - _adapterPrevTx, 0, 0, 0);
                        _adapterRxTotal += rx - _adapterPrevRx;
                        _adapterTxTotal += tx - _adapterPrevTx;
                    }
                }
                _adapterId = nic.Id;
                _adapterPrevRx = rx;
                _adapterPrevTx = tx;
            }
            catch (NetworkInformationException) { _adapterPrevRx = -1; }
        }

        try
        {
            var gi = IPGlobalProperties.GetIPGlobalProperties();
            long resent = gi.GetTcpIPv4Statistics().SegmentsResent;
            try { resent += gi.GetTcpIPv6Statistics().SegmentsResent; } catch (NetworkInformationException) { /* IPv6 stack absent */ }
            // The first sample, with _retransPrev at −1, and any drop in the total only set the
            // baseline.
            if (_retransPrev >= 0 && resent >= _retransPrev)
                lock (_lock) _sysRetrans.Add(now, 0, 0, 0, 0, resent - _retransPrev);
            _retransPrev = resent;
        }
        catch (NetworkInformationException) { }
    }

    private void RefreshSockets()
    {
        var rows = ConnectionTable.Snapshot();
        var owners = new Dictionary<(Proto, int), int>();
        var listening = new HashSet<int>();
        foreach (var s in rows)
        {
            // When several rows share a protocol and port, the last row seen wins.
            owners[(s.Proto, s.LocalPort)] = s.Pid;
            if (s.Proto == Proto.Tcp && s.State == TcpState.Listen) listening.Add(s.LocalPort);
        }
        lock (_lock)
        {
            _sockets = rows;
            _portOwners = owners;
            _listeningTcpPorts = listening;
        }
    }

    private void UpdateLag()
    {
        if (!FullMode) return;
        double delay;
        lock (_lock)
        {
            delay = _maxDelayMs;
            _maxDelayMs = 0;
        }
        _delayWindows.Enqueue(delay);
        // 20 windows at two ticks a second covers about the last 10 seconds of delivery delays.
        if (_delayWindows.Count > 20) _delayWindows.Dequeue();
        // Wait for the slowest recent delivery before settling a second, within 2–5 seconds.
        _lagSec = Math.Clamp((int)Math.Ceiling(_delayWindows.Max() / 1000) + 1, 2, 5);
    }

    private void SettleSecond(long s)
    {
        var primary = NetworkInfo.Primary();
        var router = _latency.Router.Summary();
        var internet = _latency.Internet.Summary();

        // Read before taking the monitor lock: the analyzer has its own lock.
        var captured = Packets?.Settle(s);
        var lan = Lan?.Snapshot(primary, Packets?.MyMac ?? 0);

        SecondContext context;
        List<EndpointView> endpoints;
        object? gameView;
        PingSummary? gameSummary;
        lock (_lock)
        {
            _total.Settle(s);
            // EVERY proc settles, not just the recently-active: an idle process's per-second
            // ring must keep zeroing out or its stale history is wrongly counted as traffic.
            foreach (var p in _procs.Values)
                if (p.LastActiveSec >= s - 12) p.Settle(s);
                else p.Clear();

            // Per process: connections seen in the last minute, and whether any of them talked
            // to the internet recently.
            var usage = new Dictionary<int, (int Connections, bool Internet)>();
            var internetPeers = new HashSet<IPAddress>();
            foreach (var ep in _endpoints.Values)
            {
                if (ep.LastActiveSec >= s - 12) ep.Settle(s);
                else ep.Clear();
                // Connections count over the last 60 seconds, but the app only counts as on the
                // internet if an internet connection was active in the last 10.
                if (ep.LastActiveSec >= s - 60)
                {
                    var u = usage.GetValueOrDefault(ep.Key.Pid);
                    // A pid seen for the first time starts at (0, false).
                    usage[ep.Key.Pid] = (u.Connections + 1, u.Internet || (ep.Scope == "Internet" && ep.LastActiveSec >= s - 10));
                    if (ep.Now.PktIn > 0 && ep.Scope == "Internet") internetPeers.Add(ep.Key.Remote);
                }
            }
            // This runs once every 30 settled seconds, on multiples of 30. An endpoint is dropped
            // only after both 10 minutes idle and 10 minutes since first seen.
            if (s % 30 == 0) Prune(s);

            // The game went quiet: if a process with the same name is active, it was restarted.
            if (_gameName is not null
                && !(_gamePid is { } gp && _procs.TryGetValue(gp, out var current) && current.LastActiveSec >= s - 20))
            {
                // A same-named process active within the last 3 seconds takes over; the most
                // recently active wins. Name and auto flag are kept, while the server is forgotten
                // so it is chosen again.
                var relaunched = _procs.Values
                    .Where(p => p.Pid != _gamePid && p.LastActiveSec >= s - 3 && p.Info.Name.Equals(_gameName, StringComparison.OrdinalIgnoreCase))
                    .MaxBy(p => p.LastActiveSec);
                if (relaunched is not null)
                {
                    _gamePid = relaunched.Pid;
                    _gameServer = null;
                }
            }

            if (FullMode && _gameAuto && _gameName is null) DetectForegroundGame();

            // This is null when the chosen pid has no stats yet.
            var game = _gamePid is { } gamePid && _procs.TryGetValue(gamePid, out var found) ? found : null;
            var gap = 0;
            if (game is not null && FullMode)
            {
                TrackGameServer(game, s);
                gap = TrackGaps(game, s);
                // TrackGaps returns non-zero once per gap, on resume, so each freeze is counted
                // exactly once.
                if (gap > 0) _freezeCount++;
            }
            gameSummary = _gameServer is null ? null : _latency.GameServer.Summary();

            var adap = _adapter.Get(s);

            // Inbound no process kept: from the packet analysis when it ran, otherwise (full
            // mode) the adapter counter minus everything the capture attributed.
            double unownedIn = captured is not null ? captured.UnownedIn
                : FullMode ? Math.Max(0, adap.Rx - (_total.Now.Rx + _total.Now.PktIn * HeaderBytesPerPacket))
                : 0;

            var point = new TimelinePoint(s, _total.Now.Rx, _total.Now.Tx,
                game?.Now.Rx ?? 0, game?.Now.Tx ?? 0,
                adap.Rx, adap.Tx, unownedIn, _sysRetrans.Get(s).Retrans,
                router.Last, internet.Last, gameSummary?.Last);
            _timeline.Add(point);
            // The timeline holds at most 1800 points, one per settled second; the oldest is
            // dropped first.
            if (_timeline.Count > HistorySeconds) _timeline.RemoveAt(0);
            _lastPoint = point;

            var procs = FullMode ? ProcessViews(s, usage) : LimitedProcessViews();
            endpoints = FullMode ? EndpointViews(s) : LimitedEndpointViews();
            var listening = ListeningViews();
            // This excludes the game and this process itself. It is null when no other app has a
            // non-zero average.
            _busiestOther = procs.Where(p => !p.IsGame && p.Pid != Environment.ProcessId && p.RxAvg + p.TxAvg > 0).MaxBy(p => p.RxAvg + p.TxAvg);

            // History, one row per app. Only where there was traffic.
            foreach (var p in _procs.Values)
                if (p.Now.Rx + p.Now.Tx > 0)
                    _log.Traffic(s, p);

            gameView = game is null ? null : new { pid = game.Pid, name = game.Info.Name, auto = _gameAuto, server = _gameServer is { } gs ? $"{gs.Remote}:{gs.RemotePort}" : null, proto = _gameServer is { } gsp ? gsp.Proto.ToString().ToUpperInvariant() : null };

            // The game row comes from the list when it made the cut. Otherwise it is built with
            // empty usage: 0 connections and not online.
            var gameRow = procs.FirstOrDefault(p => p.IsGame) ?? (game is not null ? ToView(game, default) : null);
            context = new SecondContext(s, FullMode, point, procs, gameRow, router, internet, gameSummary, primary, gap,
                internetPeers.Count, listening, captured?.Findings ?? Array.Empty<Finding>());
        }

        // Off the lock: the diagnosis raises alerts of its own.
        var verdict = _diagnosis.Evaluate(context);
        lock (_lock)
        {
            _lastVerdictLevel = verdict.Level;
            _lastHeadline = verdict.Headline;
            // A running maximum over the session: bad = 2, warn = 1, anything else 0.
            // BuildHistoryRecord maps it back to a word.
            _worstVerdict = Math.Max(_worstVerdict, verdict.Level switch { "bad" => 2, "warn" => 1, _ => 0 });
        }

        // Write this second to disk NOW.
        var busiest = _busiestOther;
        _log.Timeline(context.Point, busiest?.Name, busiest is not null ? busiest.Rx + busiest.Tx : 0);
        _log.Flush();

        long[] markers;
        // Only markers within the chart's half hour before s are sent with the snapshot.
        lock (_lock) markers = _markers.Where(m => m >= s - HistorySeconds).ToArray();

        var snapshot = new
        {
            time = s,
            uptime = s - _startedSec,
            mode = FullMode ? "full" : "limited",
            modeNote = ModeNote,
            logFolder = _log.Folder,
            hotkey = Hotkey,
            hotkeyError = HotkeyError,
            adapter = primary is null ? null : new { name = primary.Name, wifi = primary.IsWifi, speedMbps = primary.SpeedMbps, gateway = primary.Gateway?.ToString() },
            point = context.Point,
            totals = new { rx = _adapterRxTotal, tx = _adapterTxTotal },
            game = gameView,
            gameAuto = _gameAuto,
            pings = new[] { router, internet, gameSummary },
            processes = context.Processes,
            endpoints,
            listening = context.Listening,
            alerts = Alerts.Recent(200),
            verdict,
            markers,
            capture = captured?.View ?? new { enabled = false, note = CaptureNote },
            lan,
            log = new { sizeBytes = _log.SizeBytes(), keep = _log.Keep },
            settings = Settings?.Current
        };
        _hub.Publish(JsonSerializer.Serialize(snapshot, Json));
    }

    private void Prune(long s)
    {
        var stale = _endpoints
            .Where(kv => kv.Value.LastActiveSec < s - 600 && kv.Value.FirstSeen < DateTime.Now.AddMinutes(-10))
            .Select(kv => kv.Key)
            .ToList();
        foreach (var key in stale) _endpoints.Remove(key);
    }

    // ---------- game detection ----------

    private void DetectForegroundGame()
    {
        var pid = Native.GetForegroundProcessId();
        // Pids 4 and below are never candidates. At least 5 packets in this very second are
        // required.
        if (pid > 4 && _procs.TryGetValue(pid, out var p) && p.Now.PktIn + p.Now.PktOut >= 5 && LooksLikeGame(p.Info))
        {
            // The count only grows while the same pid passes every check in consecutive settled
            // seconds; a different pid restarts it at 1. Five in a row is needed.
            _candidateSecs = _candidatePid == pid ? _candidateSecs + 1 : 1;
            _candidatePid = pid;
            if (_candidateSecs >= 5) SetGameLocked(p, auto: true);
        }
        else
        {
            // Any second that fails a check, or has a different foreground app, starts the count
            // over.
            _candidatePid = _candidateSecs = 0;
        }
    }

    private static bool LooksLikeGame(ProcInfo info) =>
        !info.IsWindowsFile && info.RemoteAccessTool is null && !NotGames.Contains(info.Name);

    private void TrackGameServer(ProcStats game, long s)
    {
        // The busiest internet connection of the game over the last five seconds; UDP counts
        // double, as game traffic usually is. Switch only when the current server has clearly
        // fallen behind.
        EndpointStats? best = null;
        double bestScore = 0, currentScore = 0;
        foreach (var ep in _endpoints.Values)
        {
            if (!ReferenceEquals(ep.Proc, game) || ep.Scope != "Internet" || ep.LastActiveSec < s - 5) continue;
            // The score is packets over s−4…s, inclusive, with UDP doubled. A TCP flow with 200
            // packets scores 200, and a UDP flow with 120 scores 240.
            double score = ep.Buckets.Packets(s - 4, s) * (ep.Key.Proto == Proto.Udp ? 2 : 1);
            if (score > bestScore) (best, bestScore) = (ep, score);
            if (_gameServer is { } server && ep.Key.Equals(server)) currentScore = score;
        }
        // The current server is kept while its score is at least half the best one: current 100
        // against best 180 stays, against 220 it switches. A current server with no traffic in the
        // window always loses.
        if (best is null || best.Key.Equals(_gameServer) || (currentScore > 0 && currentScore >= bestScore * 0.5)) return;

        var key = best.Key;
        _gameServer = key;
        _latency.SetGameServer(key.Remote);
        Alerts.Raise($"server:{key.Remote}:{key.RemotePort}", 600, "info", "game",
            $"{game.Info.Name} is talking to game server {key.Remote}:{key.RemotePort} ({key.Proto.ToString().ToUpperInvariant()}). Pinging it to measure latency.");
    }

    /// <summary>Counts seconds of silence from a game that was receiving steadily; returns the
    /// length of a gap once traffic resumes, otherwise 0.</summary>
    private int TrackGaps(ProcStats game, long s)
    {
        var inbound = game.Now.PktIn;
        if (_gameGap > 0)
        {
            if (inbound == 0)
            {
                _gameGap++;
                return 0;
            }
            var gap = _gameGap;
            _gameGap = 0;
            return gap;
        }
        // A gap only starts on a silent second that follows at least 50 inbound packets across
        // s−5…s−1. Three silent seconds followed by traffic return 3, once, on the second traffic
        // resumes.
        if (inbound == 0 && game.Buckets.PacketsIn(s - 5, s - 1) >= 50) _gameGap = 1;
        return 0;
    }

    // ---------- views ----------

    private ProcView ToView(ProcStats p, (int Connections, bool Internet) usage)
    {
        var info = p.Info;
        var isGame = p.Pid == _gamePid;
        var tags = new List<string>(3);
        if (isGame) tags.Add("game");
        if (info.RemoteAccessTool is not null) tags.Add("remote access");
        if (info.SignatureStatus == SignatureStatus.Invalid) tags.Add("bad signature");
        else if (info.SignatureStatus == SignatureStatus.Unsigned && !info.IsGameLibrary) tags.Add("unsigned");
        if (info.IsTemp) tags.Add("temp folder");
        return new ProcView(p.Pid, info.Name, info.Path, info.Trust, tags.ToArray(), p.Now.Rx, p.Now.Tx, p.RxAvg, p.TxAvg,
            p.RxTotal, p.TxTotal, usage.Connections, p.RetransTotal, isGame, usage.Internet, info);
    }

    private List<ProcView> ProcessViews(long s, Dictionary<int, (int Connections, bool Internet)> usage) =>
        _procs.Values
            .Where(p => p.LastActiveSec >= s - 60 || p.Pid == _gamePid)
            .OrderByDescending(p => p.Pid == _gamePid)
            .ThenByDescending(p => p.RxAvg + p.TxAvg)
            .ThenByDescending(p => p.RxTotal + p.TxTotal)
            .Take(40)
            .Select(p => ToView(p, usage.GetValueOrDefault(p.Pid)))
            .ToList();

    private List<EndpointView> EndpointViews(long s) =>
        _endpoints.Values
            .Where(e => e.LastActiveSec >= s - 30)
            .OrderByDescending(e => e.Key.Equals(_gameServer))
            .ThenByDescending(e => e.RxAvg + e.TxAvg)
            .ThenByDescending(e => e.LastActiveSec)
            .Take(80)
            .Select(e =>
            {
                var k = e.Key;
                // For inbound flows the local port names the service; for outbound, the remote
                // port.
                var service = IpUtil.Service(k.Proto, e.Dir == Direction.Inbound ? k.LocalPort : k.RemotePort);
                return new EndpointView(k.Proto.ToString().ToUpperInvariant(), DirLabel(e.Dir), k.Remote.ToString(), k.RemotePort, k.LocalPort,
                    e.Scope, e.Scope == "Internet" ? _hosts.Get(k.Remote) : null, service, k.Pid, e.Proc.Info.Name,
                    e.Now.Rx, e.Now.Tx, e.RxAvg, e.TxAvg, e.RxTotal, e.TxTotal, e.FirstSeen, e.LastActiveSec >= s - 2, k.Equals(_gameServer));
            })
            .ToList();

    private static string DirLabel(Direction d) => d switch
    {
        Direction.Outbound => "out",
        Direction.Inbound => "in",
        _ => "?",
    };

    /// <summary>Established TCP connections to other machines, from the polled table.</summary>
    private IEnumerable<SocketRow> OpenTcp() =>
        _sockets.Where(r => r.Proto == Proto.Tcp && r.State == TcpState.Established
            && r.RemoteAddress is { } remote && !IPAddress.IsLoopback(remote) && !_localAddresses.Contains(remote));

    /// <summary>Limited mode has no per-packet data: list apps by their open connections.</summary>
    private List<ProcView> LimitedProcessViews()
    {
        var views = new List<ProcView>();
        foreach (var group in OpenTcp().GroupBy(r => r.Pid))
        {
            var pid = group.Key;
            // Sec 0 only matters when a new ProcStats has to be created for this pid.
            var p = ProcFor(ref pid, Proto.Tcp, 0, 0);
            views.Add(ToView(p, (group.Count(), group.Any(r => IpUtil.Scope(r.RemoteAddress) == "Internet"))));
        }
        // The game sorts first, then the apps with the most open connections, capped at 40.
        return views.OrderByDescending(v => v.IsGame).ThenByDescending(v => v.Connections).Take(40).ToList();
    }

    private List<EndpointView> LimitedEndpointViews() =>
        OpenTcp().Take(120).Select(r =>
        {
            var remote = r.RemoteAddress;
            var scope = IpUtil.Scope(remote);
            // In limited mode direction comes only from whether a listener holds the local port.
            var inbound = _listeningTcpPorts.Contains(r.LocalPort);
            return new EndpointView("TCP", inbound ? "in" : "out", remote.ToString(), r.RemotePort, r.LocalPort, scope,
                scope == "Internet" ? _hosts.Get(remote) : null, IpUtil.Service(Proto.Tcp, inbound ? r.LocalPort : r.RemotePort),
                r.Pid, _catalog.Get(r.Pid).Name, 0, 0, 0, 0, 0, 0, null, true, false);
        }).ToList();

    /// <summary>Ports open on every interface: TCP listeners and UDP sockets, except UDP
    /// sockets held by Windows itself.</summary>
    private List<ListenView> ListeningViews()
    {
        var seen = new HashSet<(Proto, int, int)>();
        var views = new List<ListenView>();
        foreach (var s in _sockets)
        {
            // Only sockets bound to the wildcard address count as open on every interface.
            if (!s.LocalAddress.Equals(IPAddress.Any) && !s.LocalAddress.Equals(IPAddress.IPv6Any)) continue;
            if (s.Proto == Proto.Tcp && s.State != TcpState.Listen) continue;
            var info = _catalog.Get(s.Pid);
            if (s.Proto == Proto.Udp && info.IsWindowsFile) continue;
            // This collapses duplicates such as the same pid holding a port on both the IPv4 and
            // IPv6 wildcard.
            if (seen.Add((s.Proto, s.LocalPort, s.Pid)))
                views.Add(new ListenView(s.Proto == Proto.Tcp ? "TCP" : "UDP", s.LocalAddress.ToString(), s.LocalPort, s.Pid,
                    info.Name, info.Trust, IpUtil.Service(s.Proto, s.LocalPort), info.IsWindowsFile));
        }
        // Non-Windows entries sort first, since false orders before true.
        return views.OrderBy(l => l.Windows).ThenBy(l => l.Proto).ThenBy(l => l.Port).ToList();
    }

    // ---------- session records ----------

    public string BuildSummary()
    {
        var b = new StringBuilder();
        var c = CultureInfo.InvariantCulture;
        lock (_lock)
        {
            b.AppendLine("Chroma Guard session summary");
            b.AppendLine($"Started:  {Started:yyyy-MM-dd HH:mm:ss}");
            var took = DateTime.Now - Started;
            // Hours come from TotalHours so sessions over a day keep counting: 25 h 3 m 4 s prints
            // "25:03:04".
            b.AppendLine($"Duration: {(int)took.TotalHours:00}:{took:mm\\:ss}");
            b.AppendLine($"Mode:     {(FullMode ? "full (per-app capture)" : "limited (not admin)")}");
            if (_gameName is not null) b.AppendLine($"Game:     {_gameName}");
            b.AppendLine($"Data:     {Fmt.Size(_adapterRxTotal)} down, {Fmt.Size(_adapterTxTotal)} up");
            b.AppendLine();
            b.AppendLine("Apps by data used:");
            // The top 20 are taken before zero-usage apps are filtered, so fewer than 20 lines can
            // print.
            foreach (var p in _procs.Values.OrderByDescending(p => p.RxTotal + p.TxTotal).Take(20).Where(p => p.RxTotal + p.TxTotal > 0))
                b.AppendLine(string.Format(c, "  {0,-32} down {1,10}  up {2,10}  retransmits {3,6}  {4}",
                    p.Info.Name, Fmt.Size(p.RxTotal), Fmt.Size(p.TxTotal), p.RetransTotal, p.Info.Trust));
        }

        b.AppendLine();
        foreach (var target in new[] { _latency.Router, _latency.Internet, _latency.GameServer })
        {
            var sum = target.Summary();
            if (sum.Target is null) continue;
            b.AppendLine(string.Format(c, "{0,-20} {1,-16} last-minute avg {2,5:0} ms  max {3,5:0} ms  jitter {4,4:0} ms  loss {5,3:0}%",
                sum.Name, sum.Target, sum.Avg, sum.Max, sum.Jitter, sum.LossPct));
        }

        b.AppendLine();
        b.AppendLine("Alerts (newest first):");
        foreach (var a in Alerts.Recent(200).Where(a => a.Severity != "info"))
            b.AppendLine($"  {a.Time:HH:mm:ss} [{a.Severity}/{a.Category}] {a.Message}");
        return b.ToString();
    }

    public GameSession BuildHistoryRecord()
    {
        // Seconds without a reading are skipped. The result is null when none had one.
        static double? Avg(IEnumerable<double?> xs)
        {
            var values = xs.Where(x => x.HasValue).Select(x => x!.Value).ToList();
            return values.Count != 0 ? values.Average() : null;
        }

        static double? Peak(IEnumerable<double?> xs)
        {
            var values = xs.Where(x => x.HasValue).Select(x => x!.Value).ToList();
            return values.Count != 0 ? values.Max() : null;
        }

        lock (_lock)
        {
            var verdict = _worstVerdict switch { 1 => "warn", 2 => "bad", _ => "ok" };
            return new GameSession(_gameName ?? "No game detected", Started, DateTime.Now,
                (long)(DateTime.Now - Started).TotalSeconds,
                Avg(_timeline.Select(p => p.RouterMs)), Peak(_timeline.Select(p => p.RouterMs)),
                Avg(_timeline.Select(p => p.InternetMs)), Peak(_timeline.Select(p => p.InternetMs)),
                Avg(_timeline.Select(p => p.GameMs)), Peak(_timeline.Select(p => p.GameMs)),
                _markers.Count, _freezeCount, verdict,
                Fmt.Size(_adapterRxTotal) + " down · " + Fmt.Size(_adapterTxTotal) + " up");
        }
    }

    public void Dispose()
    {
        NetworkChange.NetworkAddressChanged -= OnAddressChanged;
        _cts.Cancel();
        // Cancelling ends the timer wait with OperationCanceledException, which the loop swallows.
        // Dispose waits up to 3 seconds for that.
        _loop?.Wait(TimeSpan.FromSeconds(3));
    }

    // Apps that are online and often in the foreground but are not games.
    private static readonly HashSet<string> NotGames = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome.exe", "msedge.exe", "firefox.exe", "opera.exe", "opera_gx.exe", "brave.exe", "vivaldi.exe",
        "discord.exe", "steam.exe", "steamwebhelper.exe", "epicgameslauncher.exe", "battle.net.exe",
        "explorer.exe", "spotify.exe", "teams.exe", "ms-teams.exe", "zoom.exe", "obs64.exe", "code.exe",
        "devenv.exe", "weldador.exe", "dotnet.exe", "windowsterminal.exe", "powershell.exe", "pwsh.exe",
        "cmd.exe", "claude.exe", "riotclientservices.exe", "eadesktop.exe", "ubisoftconnect.exe", "galaxyclient.exe",
    };
}
