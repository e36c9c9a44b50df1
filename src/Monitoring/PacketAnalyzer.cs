/*
 * Classifies each captured frame into running tallies: every parsed frame goes to a pcap file and
 * a total counter, frames with both IP addresses become flows keyed by protocol and both
 * endpoints, flows an app owns become per-app peers, and unowned traffic is tallied by kind.
 * OnFrame is the entry point from the capture; it parses and stamps the frame, then Account calls
 * Track, TrackPeer and CheckUnsolicited in turn. Settle, run about once a second, settles
 * counters, sweeps idle flows into the session log and builds one snapshot of stats, findings,
 * live rows, peers and inbound attempts. Dispose logs every remaining flow and closes the pcap
 * writer, holding the same lock as frame handling.
 */
using System.Net;
using System.Net.Sockets;

using WeldaDor.Monitoring;

namespace WeldaDor.Monitoring;

// Reads raw frames off the wire and turns them into the same things the rest of the app already
// understands: per-app counters, per-app protocol mix, per-host peers and a "who is just talking"
// list. Frames arrive from the capture; Settle folds them up about once a second.
public sealed partial class PacketAnalyzer : IDisposable
{
    /// <summary>
    /// Slots in the _live ring; Settle reads an entry at its sequence number modulo this size, so
    /// entry 401 lands in the same slot as entry 1.
    /// </summary>
    const int LiveRingSize = 400;
    const int LivePerSecond = 40;     // a DDOS can be thousands a second; the strip only shows the recent ones
    /// <summary>
    /// Cap on _peers; once reached, TrackPeer evicts the peer with the oldest Last before adding a
    /// new one.
    /// </summary>
    const int MaxPeers = 5000;
    static readonly TimeSpan UdpIdle = TimeSpan.FromSeconds(120);   // UDP has no close, so it times out
    /// <summary>
    /// A TCP flow that has seen FIN or RST is logged after this much idle time; an open one waits
    /// for TcpIdle instead (see Sweep).
    /// </summary>
    static readonly TimeSpan TcpClosedIdle = TimeSpan.FromSeconds(10);
    static readonly TimeSpan TcpIdle = TimeSpan.FromMinutes(10);
    const int CaptureSnap = 128;      // enough to cover IPv6 + TCP + options

    readonly TrafficMonitor _monitor;
    readonly ProcessCatalog _catalog;
    readonly LanDevices _lan;
    readonly AlertLog _alerts;
    readonly SessionLog _log;
    readonly PcapWriter _pcap;
    readonly SettingsStore _settings;
    readonly GeoLookup _geo;
    /// <summary>
    /// Guards the flow, peer, inbound, scan, queue and counter state; OnFrame, Settle and Dispose
    /// each take it before touching them.
    /// </summary>
    readonly object _lock = new();

    /// <summary>
    /// Start of this analyzer; a non-TCP flow first seen within 5 seconds of it gets initiator "?"
    /// because it may have begun before capture did.
    /// </summary>
    readonly DateTime _started = DateTime.UtcNow;
    /// <summary>
    /// Open flows, removed by Sweep once idle long enough for their protocol.
    /// </summary>
    readonly Dictionary<FlowKey, Flow> _flows = new();
    /// <summary>
    /// Counts every parsed frame, while _unowned and the per-kind counters in _kinds count only
    /// frames Account gives a kind.
    /// </summary>
    readonly Counter _all = new();
    readonly Counter _unowned = new();
    readonly Dictionary<string, Counter> _kinds = new();

    readonly LiveEntry[] _live = new LiveEntry[LiveRingSize];
    /// <summary>
    /// Sequence number of the newest live entry; Settle treats numbers from 1 upward as filled.
    /// </summary>
    long _liveSeq;
    long _liveSec;
    int _liveThisSecond;

    /// <summary>
    /// Unsolicited attempts keyed by remote address, protocol name and local port, kept near 500
    /// entries by evicting the one with the oldest Last.
    /// </summary>
    readonly Dictionary<(IPAddress Remote, string Proto, int Port), InboundAttempt> _inbound = new();
    /// <summary>
    /// Per remote address, the start of a 60-second window and the distinct local ports it probed
    /// during that window.
    /// </summary>
    readonly Dictionary<IPAddress, (DateTime Since, HashSet<int> Ports)> _scans = new();
    /// <summary>
    /// Keyed by app name and remote address, so one remote talking to two apps is two peers, while
    /// several flows between the same pair merge into one.
    /// </summary>
    readonly Dictionary<(string App, IPAddress Ip), Peer> _peers = new();
    /// <summary>
    /// Contacts that peers started, newest last, trimmed to 100 entries.
    /// </summary>
    readonly Queue<IncomingContact> _incoming = new();

    long _flowsLogged;
    /// <summary>
    /// Replaced wholesale by RefreshAdapter, which runs outside _lock; volatile lets other threads
    /// see the new set.
    /// </summary>
    volatile HashSet<IPAddress> _local = NetworkInfo.LocalAddresses();
    DateTime _lastSweep;
    DateTime _lastAdapterCheck;
    /// <summary>
    /// The adapter's 6-byte MAC packed by FrameParser.Mac; it stays 0 until one is read.
    /// </summary>
    ulong _myMac;

    /// <summary>
    /// IPv4 interface index of the primary adapter, or 0 when it reports no IPv4 properties.
    /// </summary>
    public int InterfaceIndex { get; private set; }

    // The capture source, so the UI can report what the kernel dropped.
    public NdisCapture? Source { get; set; }

    public PacketAnalyzer(TrafficMonitor monitor, ProcessCatalog catalog, LanDevices lan,
                          AlertLog alerts, SessionLog log, SettingsStore settings, GeoLookup geo)
    {
        _monitor = monitor;
        _catalog = catalog;
        _lan = lan;
        _alerts = alerts;
        _log = log;
        _settings = settings;
        _geo = geo;
        // The writer belongs to this analyzer; Settle flushes it and Dispose closes it.
        _pcap = new PcapWriter(log.Folder);
        // Read once here so MyMac and InterfaceIndex are set before the first frame arrives.
        RefreshAdapter();
    }

    /// <summary>
    /// The local address set and check time are updated even when there is no primary adapter, in
    /// which case the index and MAC keep their previous values.
    /// </summary>
    void RefreshAdapter()
    {
        var ni = NetworkInfo.Primary();
        _lastAdapterCheck = DateTime.UtcNow;
        _local = NetworkInfo.LocalAddresses();
        if (ni == null)
            return;
        try
        {
            InterfaceIndex = ni.Interface.GetIPProperties().GetIPv4Properties()?.Index ?? 0;
            var mac = ni.Interface.GetPhysicalAddress().GetAddressBytes();
            // Only a 6-byte hardware address can serve as a direction key.
            if (mac.Length == 6)
                _myMac = FrameParser.Mac(mac);
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
            // Adapter vanished between the check and the read; keep what we had.
        }
    }

    public ulong MyMac => _myMac;

    /// <summary>
    /// Whole seconds since the Unix epoch by integer division, so 1.9 seconds after the epoch gives
    /// 1; this is the per-second bucket key passed to the counters.
    /// </summary>
    static long ToUnix(DateTime utc) => (utc.Ticks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerSecond;

    // One frame off the wire.
    public void OnFrame(ReadOnlySpan<byte> frame, bool wifi, bool? outbound, DateTime timestamp)
    {
        // Frames the parser rejects never reach the pcap file, the counters or the live list.
        var packet = new PacketInfo();
        if (!FrameParser.TryParse(frame, wifi, packet, out int l2Len))
            return;

        var ts = timestamp.ToUniversalTime();
        packet.Time = ts;
        // Preferred: the direction the capture reported. Fallback: whether our own MAC is the source.
        packet.Outbound = outbound ?? packet.SrcMac == _myMac;
        // Length as if the link header were 14-byte Ethernet: a 1500-byte frame with a 24-byte
        // link header counts as 1490.
        packet.WireLength = 14 + frame.Length - l2Len;

        // Pcap writing and accounting happen under the lock Settle uses to flush the writer and
        // read every table.
        lock (_lock)
        {
            // Everything after the link header; the pcap record gets this plus the MAC pair and
            // EtherType.
            var l3 = frame.Slice(l2Len);
            _pcap.Write(ts, packet.DstMac, packet.SrcMac, packet.EtherType, l3);
            Account(packet, l3);
        }
    }

    /// <summary>
    /// Only frames left with a kind (ARP, non-IP, or an IP flow with no owning app) add to _unowned
    /// and their kind's counter; owned IP traffic adds only to _all and its flow and peer.
    /// </summary>
    void Account(PacketInfo p, ReadOnlySpan<byte> l3)
    {
        long s = ToUnix(p.Time);
        bool inb = !p.Outbound;
        _all.Add(s, inb, p.WireLength);

        // Inbound frames from another MAC report their sender to LanDevices when the frame is ARP
        // or the source address has LAN scope.
        if (inb && p.SrcMac != _myMac && p.Src != null && (p.IsArp || IpUtil.Scope(p.Src) == "LAN"))
            _lan.Seen(p.Src, p.SrcMac, p.Time, fromFrame: true);

        string? kind = null;
        string? detail = null;
        Flow? flow = null;

        if (p.IsArp)
        {
            kind = "ARP";
            // ArpOp 1 is shown as a request; any other opcode is shown as a reply naming the
            // sender's MAC.
            detail = p.ArpOp == 1 ? $"who has {p.Dst}? tell {p.Src}" : $"{p.Src} is at {FrameParser.MacString(p.SrcMac)}";
        }
        else if (p.Src == null || p.Dst == null)
        {
            kind = "Other";
            detail = $"EtherType 0x{p.EtherType:X4}";
        }
        else
        {
            flow = Track(p);
            detail = Describe(p);

            // Peers are kept only for owned flows whose remote is Internet or LAN and whose
            // destination is not multicast or broadcast.
            if (flow.App != null && flow.Scope is "Internet" or "LAN" && !IsGroup(p.Dst))
                TrackPeer(flow, p, s);

            // Kind order for an unowned IP frame: IGMP and ICMP by protocol, then group
            // destinations, then flows CheckUnsolicited flagged, otherwise "No app".
            if (flow.App == null)
                kind = p.Protocol switch
                {
                    Ipv4Types.Igmp => "IGMP",
                    Ipv4Types.Icmp or Ipv4Types.IcmpV6 => "ICMP",
                    _ => IsGroup(p.Dst) ? "Broadcast/multicast"
                        : flow.Unsolicited ? "Unsolicited" : "No app",
                };
        }

        if (kind != null)
        {
            _unowned.Add(s, inb, p.WireLength);
            // A kind's counter is created the first time that kind is seen and is never removed.
            if (!_kinds.TryGetValue(kind, out var c)) _kinds[kind] = c = new Counter();
            c.Add(s, inb, p.WireLength);
        }

        AddLive(p, s, flow, kind, detail, l3);
    }

    /// <summary>
    /// Finds or creates the flow for this packet, updates its totals, retries ownership and, for a
    /// new inbound flow they started, checks whether anything was listening.
    /// </summary>
    Flow Track(PacketInfo p)
    {
        // "Remote" is whoever isn't us, and "local" is whoever the app actually owns
        (IPAddress rip, int rport, IPAddress lip, int lport) = p.Outbound
            ? (p.Dst!, p.DstPort, p.Src!, p.SrcPort)
            : (p.Src!, p.SrcPort, p.Dst!, p.DstPort);
        // Keyed from our side, so both directions of a conversation share one flow.
        var key = new FlowKey(p.Protocol, lip, lport, rip, rport);
        bool added = false;

        if (!_flows.TryGetValue(key, out var f))
        {
            // Scope comes from the remote address; for initiator, a new TCP flow whose first
            // packet is an inbound SYN without ACK gets "them", one that starts mid-stream gets
            // "?", and a UDP flow first seen 3 seconds after start also gets "?".
            _flows[key] = f = new Flow(key, p.Time, IpUtil.Scope(rip));
            added = true;
            // A bare SYN says who connected. Without one, the first packet tells, except in the
            // first seconds after start, when the flow may predate the capture.
            f.Initiator = p.Protocol == Ipv4Types.Tcp
                ? (p.TcpFlags & (TcpFlagBits.Syn | TcpFlagBits.Ack)) == TcpFlagBits.Syn
                    ? (p.Outbound ? "you" : "them") : "?"
                : (p.Time - _started).TotalSeconds >= 5 ? (p.Outbound ? "you" : "them") : "?";
            // Find the owner now; an unowned flow retries every 2 seconds below.
            ResolveOwner(f);
        }

        // Flags accumulate over the flow's life, so Sweep can tell whether FIN or RST was ever
        // seen.
        f.Last = p.Time;
        f.Flags |= p.TcpFlags;
        if (p.Outbound) { f.PktOut++; f.BytesOut += p.WireLength; }
        else { f.PktIn++; f.BytesIn += p.WireLength; }

        // OwnerChecked holds the packet time of the last lookup, so an unowned flow retries at
        // most once per 2 seconds of its own traffic.
        if (f.Pid == null && p.Time - f.OwnerChecked > TimeSpan.FromSeconds(2))
            ResolveOwner(f);

        // An inbound SYN to a closed port is something reaching your PC that nothing answered.
        // Contact from your own private LAN is routine, so it doesn't earn an inbox alert.
        if (added && !p.Outbound && f.Initiator == "them" && !IsGroup(p.Dst))
            CheckUnsolicited(f, p);

        return f;
    }

    void TrackPeer(Flow flow, PacketInfo p, long sec)
    {
        var key = (flow.App!, flow.Key.Remote);
        // When the cap is hit, eviction finds the oldest peer by scanning all of them.
        if (!_peers.TryGetValue(key, out var peer))
        {
            // Bounded; a SYN flood from thousands of spoofed addresses would otherwise grow this forever
            if (_peers.Count >= MaxPeers)
                _peers.Remove(_peers.MinBy(kv => kv.Value.Last).Key);

            // TheyStarted is fixed by the flow that first created the peer; later flows don't
            // change it.
            _peers[key] = peer = new Peer(flow.Key.Remote, flow.App, flow.Pid, p.Time,
                                          flow.Initiator == "them", flow.Scope);

            // They started a conversation with us - the P2P case
            if (peer.TheyStarted)
                OnIncomingPeer(peer, flow);
        }

        peer.Last = p.Time;
        // Ports are overwritten by whichever flow spoke last, so a peer with several flows shows
        // only the latest pair.
        peer.RemotePort = flow.Key.RemotePort;
        peer.LocalPort = flow.Key.LocalPort;
        // Bit 1 marks TCP and bit 2 any other protocol; Settle shows 1 as TCP, 2 as UDP and 3 as
        // TCP+UDP.
        peer.Protos |= flow.Key.Proto == Ipv4Types.Tcp ? (byte)1 : (byte)2;
        peer.Add(sec, inbound: !p.Outbound, p.WireLength);
    }

    /// <summary>
    /// Every peer that started contact is queued for the UI; the alert and beep follow only when
    /// the flow belongs to the game's process and the peer is on the Internet.
    /// </summary>
    void OnIncomingPeer(Peer peer, Flow flow)
    {
        bool game = _monitor.Game.Pid is { } gamePid && flow.Pid == gamePid;
        string proto = flow.Key.Proto == Ipv4Types.Tcp ? "TCP" : "UDP";
        _incoming.Enqueue(new(peer.First, peer.Ip, flow.Key.RemotePort, flow.Key.LocalPort, proto, peer.App, game));
        while (_incoming.Count > 100) _incoming.Dequeue();

        if (!game || peer.Scope != "Internet") return;
        var s = _settings.Current;
        if (s.AlertNewPeers)
            _alerts.Raise($"peer:{peer.Ip}", 600, "info", "peers",
                $"{peer.Ip}:{flow.Key.RemotePort} connected to {peer.App} ({proto}, your port {flow.Key.LocalPort}). In a P2P game that's another player reaching you.");
        if (s.BeepNewPeers)
            Sound.Beep(900, 60);
    }

    /// <summary>
    /// Checks run in order: game server match, LAN scope, geo data with a country, then hostname
    /// hints; with no geo data, a host like "cpe-1-2-3.cable.example" matches no server hint, then
    /// matches "cable" and becomes a home connection.
    /// </summary>
    string Role(Peer peer, GeoInfo? geo, string? host, IPAddress? gameServer)
    {
        if (gameServer != null && peer.Ip.Equals(gameServer)) return "game server";
        if (peer.Scope == "LAN") return "home network";
        if (geo?.Country != null) return geo.Hosting ? "server" : geo.Mobile ? "mobile connection" : "home connection";
        if (host is null) return "unknown";
        var h = host.ToLowerInvariant();
        if (ServerHints.Any(h.Contains)) return "server";
        if (HomeHints.Any(h.Contains)) return "home connection";
        return "unknown";
    }

    /// <summary>
    /// Hostname substrings matched after lowercasing; they are tried before HomeHints, so a name
    /// containing both kinds of hint is a server.
    /// </summary>
    static readonly string[] ServerHints = ["amazonaws", "googleusercontent", "1e100", "azure", "cloudapp",
        "akamai", "cloudflare", "fastly", "edgecast", "linode", "vultr", "ovh", "hetzner", "digitalocean",
        "leaseweb", "choopa", "steamserver", "valve", "riot", "roblox", "epicgames", "playstation", "xboxlive",
        "blizzard", "ubisoft", "discord", "server", "srv", "colo", "datacenter", "cdn", "edge"];
    static readonly string[] HomeHints = ["dynamic", "dyn.", "dsl", "cable", "pool", "res.", "resid", "dhcp",
        "broadband", "fiber", "fibre", "ftth", "cpe", "customer", "client", "pppoe", "mobile", "wireless",
        "lte", "home", "user"];

    // Who owns this flow, looked up by the end that is ours.
    void ResolveOwner(Flow flow)
    {
        // On a new flow Last is still default, because Track sets it only after this call, so the
        // first packet's time is used.
        flow.OwnerChecked = flow.Last == default ? flow.First : flow.Last;
        // Owners are found by local port, which only TCP and UDP carry.
        if (flow.Key.Proto is not (Ipv4Types.Tcp or Ipv4Types.Udp)) return;
        var proto = flow.Key.Proto == Ipv4Types.Tcp ? Proto.Tcp : Proto.Udp;
        if (_monitor.OwnerOf(proto, flow.Key.LocalPort) is { } pid)
        {
            flow.Pid = pid;
            flow.App = _catalog.Get(pid).Name;
        }
    }

    // Something from outside reached a port nothing answers on, or pinged us.
    void CheckUnsolicited(Flow flow, PacketInfo p)
    {
        string what;
        switch (p.Protocol)
        {
            case Ipv4Types.Tcp:
                // TCP counts only if nothing listens on the port, UDP only if no process owns it,
                // and ICMP only for echo requests; everything else returns unflagged.
                if (_monitor.IsTcpListening(flow.Key.LocalPort)) return;
                what = "connection attempt to a closed port";
                break;
            case Ipv4Types.Udp:
                if (flow.Pid != null) return;
                what = "UDP to a closed port";
                break;
            case Ipv4Types.Icmp when p.IcmpType == 8:
            case Ipv4Types.IcmpV6 when p.IcmpType == 128:
                what = "ping";
                break;
            default:
                return;
        }

        // Lets Account label this flow "Unsolicited" while it has no owner.
        flow.Unsolicited = true;
        string proto = p.Protocol switch
        {
            Ipv4Types.Tcp => "TCP",
            Ipv4Types.Udp => "UDP",
            _ => "ICMP",
        };
        var remote = flow.Key.Remote;

        var key = (remote, proto, flow.Key.LocalPort);
        if (!_inbound.TryGetValue(key, out var attempt))
            _inbound[key] = attempt = new InboundAttempt(remote, proto, flow.Key.LocalPort, what, flow.Scope, p.Time);
        attempt.Count++;
        attempt.Last = p.Time;
        // Eviction drops the attempt with the oldest Last after the newest one is recorded.
        if (_inbound.Count > 500)
            _inbound.Remove(_inbound.MinBy(kv => kv.Value.Last).Key);

        // Attempts from LAN and other scopes are recorded above but raise no alert and don't count
        // toward a port scan.
        if (flow.Scope != "Internet") return;

        var service = IpUtil.Service(Proto.Tcp, flow.Key.LocalPort);
        // Empty for ICMP; UDP builds no alert text below but still counts toward the scan window.
        var where = proto != "ICMP" ? $" port {flow.Key.LocalPort}{(service == null ? "" : " (" + service + ")")}" : "";
        if (proto == "ICMP")
            _alerts.Raise($"pinged:{remote}", 600, "info", "security",
                $"{remote} pinged your PC from the internet.");
        else if (proto == "TCP")
            _alerts.Raise($"blocked:{remote}", 300, "warn", "security",
                $"Blocked: {remote} tried to connect to{where} on your PC. Nothing is listening there, so it was refused. One-off attempts are internet background noise; repeated ones mean someone is probing your IP.");

        // The window restarts when it began more than 60 seconds ago: probes at 0 and 50 seconds
        // share one set, while one at 70 seconds starts a fresh set.
        if (!_scans.TryGetValue(remote, out var scan) || p.Time - scan.Since > TimeSpan.FromSeconds(60))
            _scans[remote] = scan = (p.Time, new HashSet<int>());
        scan.Ports.Add(flow.Key.LocalPort);
        // At 8 or more distinct ports the scan alert fires, and each later probe in the window
        // raises it again under the same key.
        if (scan.Ports.Count >= 8)
            _alerts.Raise($"scan:{remote}", 600, "bad", "security",
                $"Port scan: {remote} tried {scan.Ports.Count} different ports on your PC within a minute. They were refused, but someone is probing your IP. Restarting your router usually gets you a new one.");
    }

    static bool IsGroup(IPAddress a) =>
        IpUtil.Scope(a) == "Multicast" ||
        (a.AddressFamily == AddressFamily.InterNetwork && a.GetAddressBytes()[3] == 255);

    /// <summary>
    /// For TCP, SYN and SYN-ACK are checked first, then RST before FIN; a plain data or ACK
    /// segment, like any UDP packet, gets no description.
    /// </summary>
    static string? Describe(PacketInfo p)
    {
        return p.Protocol switch
        {
            Ipv4Types.Tcp => (p.TcpFlags & (TcpFlagBits.Syn | TcpFlagBits.Ack)) switch
            {
                TcpFlagBits.Syn => "SYN (connect)",
                (TcpFlagBits.Syn | TcpFlagBits.Ack) => "SYN-ACK",
                _ => (p.TcpFlags & TcpFlagBits.Reset) != 0 ? "RST (refused/reset)" : (p.TcpFlags & TcpFlagBits.Fin) != 0 ? "FIN (closing)" : null,
            },
            Ipv4Types.Icmp => p.IcmpType switch
            {
                0 => "echo reply", 3 => "unreachable", 8 => "echo request", 11 => "time exceeded", _ => $"type {p.IcmpType}",
            },
            Ipv4Types.IcmpV6 => p.IcmpType switch
            {
                128 => "echo request", 129 => "echo reply", 133 or 134 => "router discovery", 135 or 136 => "neighbor discovery",
                _ => $"type {p.IcmpType}",
            },
            Ipv4Types.Igmp => "group membership",
            _ => null,
        };
    }

    // Called about once a second by the capture loop.
    public CaptureSecond Settle(long s)
    {
        // Runs outside the lock at most every 10 seconds, so frames keep being accounted during
        // the adapter read.
        if (DateTime.UtcNow - _lastAdapterCheck > TimeSpan.FromSeconds(10)) RefreshAdapter();
        lock (_lock)
        {
            _all.Settle(s); _unowned.Settle(s);
            foreach (var c in _kinds.Values) c.Settle(s);

            foreach (var peer in _peers.Values)
            {
                // Drop sparkline samples from before the peer was last active, or its
                // current rate is diluted over the whole history.
                if (peer.LastActiveSec >= s - 12) peer.Settle(s);
                else peer.Clear();
            }

            // At most one sweep every 5 seconds, triggered only from here.
            if (DateTime.UtcNow - _lastSweep > TimeSpan.FromSeconds(5))
                Sweep(DateTime.UtcNow, false);

            _pcap.Flush();
            var paused = _pcap.Paused;
            // Paused holds a message from the writer; RaiseOnce is keyed "pcap-paused".
            if (paused != null) _alerts.RaiseOnce("pcap-paused", "warn", "network", $"{paused} Free up space and restart Chroma Guard to resume.");

            // Findings cover Internet attempts from the last 5 minutes; only TCP counts are
            // summed, so two TCP entries with counts 2 and 4 give "6 blocked connection attempts".
            var cutoff = DateTime.UtcNow.AddMinutes(-5);
            var inbound = _inbound.Values.Where(a => a.Scope == "Internet" && a.Last >= cutoff).ToList();
            var findings = new List<Finding>();
            var blocked = inbound.Where(a => a.Proto == "TCP").Sum(a => a.Count);
            if (blocked > 0)
                findings.Add(new("warn", $"{blocked} blocked connection attempt{(blocked == 1 ? "" : "s")} from the internet in the last 5 min"));
            // Only the first qualifying scan is reported, even if several remotes qualify.
            var scan = _scans.FirstOrDefault(kv => kv.Value.Ports.Count >= 8 && kv.Value.Since >= cutoff);
            if (scan.Key != null)
                findings.Add(new("warn", $"Port scan from {scan.Key} (refused)"));

            long seq = _liveSeq;
            var live = new List<LiveEntry>(80);
            // Copies the newest 80 entries oldest first: seq 100 reads 21 to 100, seq 30 reads 1
            // to 30.
            for (long i = Math.Max(1, seq - 79); i <= seq; i++)
                live.Add(_live[i % LiveRingSize]);

            var game = _monitor.Game;
            // Captured once so every peer's idle time and freshness use the same instant.
            var nowUtc = DateTime.UtcNow;
            // Only peers seen in the last 10 minutes are listed, at most 200, where "active now"
            // means active within the last 3 seconds.
            var hosts = _monitor.Hosts;
            // The game's peers first, then whoever is active right now, by rate.
            var peers = _peers.Values
                .Where(p => nowUtc - p.Last < TimeSpan.FromMinutes(10))
                .OrderByDescending(p => p.App == game.Name).ThenByDescending(p => p.LastActiveSec >= s - 3)
                .ThenByDescending(p => p.RxAvg + p.TxAvg).ThenByDescending(p => p.Last)
                .Take(200)
                .Select(p =>
                {
                    // Host names are looked up only for Internet peers; geo data is requested for
                    // every peer.
                    var host = p.Scope == "Internet" ? hosts.Get(p.Ip) : null;
                    var geo = _geo.Get(p.Ip);
                    return new
                    {
                        ip = p.Ip.ToString(),
                        app = p.App,
                        pid = p.Pid,
                        isGame = p.App == game.Name,
                        scope = p.Scope,
                        theyStarted = p.TheyStarted,
                        first = p.First.ToLocalTime(),
                        last = p.Last.ToLocalTime(),
                        idleSeconds = (nowUtc - p.Last).TotalSeconds,
                        fresh = p.TheyStarted && nowUtc - p.First < TimeSpan.FromSeconds(30),
                        remotePort = p.RemotePort,
                        localPort = p.LocalPort,
                        proto = p.Protos == 1 ? "TCP" : p.Protos == 2 ? "UDP" : "TCP+UDP",
                        pktIn = p.PktInTotal,
                        pktOut = p.PktOutTotal,
                        bytes = p.RxTotal + p.TxTotal,
                        rx = p.RxAvg,
                        tx = p.TxAvg,
                        host,
                        role = Role(p, geo, host, game.Server),
                        country = geo?.Country,
                        countryCode = geo?.CountryCode,
                        isp = geo?.Isp ?? geo?.Org,
                        proxy = geo?.Proxy ?? false,
                    };
                })
                .ToList();

            // Newest 40 contacts first, since the queue holds them oldest first.
            var incoming = _incoming.Reverse().Take(40).Select(c => new
            {
                time = c.Time.ToLocalTime(),
                ip = c.Ip.ToString(),
                remotePort = c.RemotePort,
                localPort = c.LocalPort,
                proto = c.Proto,
                app = c.App,
                game = c.Game,
                host = IpUtil.Scope(c.Ip) == "Internet" ? hosts.Get(c.Ip) : null,
                country = _geo.Get(c.Ip)?.Country,
            }).ToList();

            var stats = new
            {
                capturing = true,
                eventsLost = Source?.EventsLost ?? 0,
                pcapFile = _pcap.CurrentFile,
                pcapBytes = _pcap.TotalBytes,
                pcapUsed = Math.Min(_pcap.TotalBytes, PcapWriter.CapBytes),
                pcapLimit = PcapWriter.CapBytes,
                pcapPaused = _pcap.Paused,
                pcapDropped = _pcap.DroppedFiles,
                snapLength = PcapWriter.SnapLength,
                pktIn = _all.PktInTotal,
                pktOut = _all.PktOutTotal,
                rx = _all.RxTotal,
                tx = _all.TxTotal,
                now = new { pktIn = _all.Now.PktIn, pktOut = _all.Now.PktOut, rx = _all.Now.Rx, tx = _all.Now.Tx },
                unowned = new
                {
                    rx = _unowned.RxAvg,
                    tx = _unowned.TxAvg,
                    packets = _unowned.PktInTotal + _unowned.PktOutTotal,
                    bytes = _unowned.RxTotal + _unowned.TxTotal,
                    kinds = _kinds.OrderByDescending(k => k.Value.RxTotal + k.Value.TxTotal)
                        .Select(k => new
                        {
                            kind = k.Key,
                            pktIn = k.Value.PktInTotal,
                            pktOut = k.Value.PktOutTotal,
                            bytes = k.Value.RxTotal + k.Value.TxTotal,
                            rate = k.Value.RxAvg + k.Value.TxAvg,
                        })
                        .ToList(),
                },
                flows = _flows.Count,
                flowsLogged = _flowsLogged,
                live,
                game = game.Name,
                peers,
                incoming,
                inbound = _inbound.Values.OrderByDescending(a => a.Last).Take(60).Select(a => new
                {
                    remote = a.Remote.ToString(),
                    proto = a.Proto,
                    port = a.Port,
                    service = a.Proto == "ICMP" ? null : IpUtil.Service(a.Proto == "TCP" ? Proto.Tcp : Proto.Udp, a.Port),
                    what = a.What,
                    scope = a.Scope,
                    count = a.Count,
                    first = a.First.ToLocalTime(),
                    last = a.Last.ToLocalTime(),
                }).ToList(),
            };

            // The first value is this second's unowned inbound byte rate, alongside the snapshot
            // and findings.
            return new CaptureSecond(_unowned.Now.Rx, stats, findings);
        }
    }

    /// <summary>
    /// With all set every flow is logged; otherwise only flows idle past their protocol's timeout.
    /// </summary>
    void Sweep(DateTime now, bool all)
    {
        _lastSweep = now;
        // Finished flows go to the session log; on shutdown every flow does.
        List<FlowKey>? done = null;
        foreach (var (key, flow) in _flows)
        {
            var idle = now - flow.Last;
            // A TCP flow that saw FIN or RST and is idle 11 seconds is logged; one without either
            // stays until 10 idle minutes.
            var tcpClosed = (flow.Flags & (TcpFlagBits.Fin | TcpFlagBits.Reset)) != 0;
            bool finished = all || (key.Proto == Ipv4Types.Tcp
                ? (tcpClosed ? idle > TcpClosedIdle : idle > TcpIdle)
                : idle > UdpIdle);
            if (!finished) continue;

            _log.Flow(flow);
            _flowsLogged++;
            (done ??= new()).Add(key);
        }
        // Finished keys are collected during the loop and removed afterwards.
        if (done != null)
            foreach (var k in done) _flows.Remove(k);

        // Scan windows older than 10 minutes are dropped; ToList fixes the key list before
        // removal.
        foreach (var key in _scans.Where(kv => now - kv.Value.Since > TimeSpan.FromMinutes(10)).Select(kv => kv.Key).ToList())
            _scans.Remove(key);
    }

    public void Dispose()
    {
        // Holding the lock means no frame is accounted or written while the final sweep logs every
        // flow and the writer closes.
        lock (_lock)
        {
            Sweep(DateTime.UtcNow, true);
            _pcap.Dispose();
        }
    }
}
