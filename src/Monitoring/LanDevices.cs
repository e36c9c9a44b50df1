/*
 * Keeps a per-run inventory of LAN hosts keyed by IP, fed by forwarded frames and by the Windows
 * ARP table, for display. Seen filters, inserts and updates entries under one lock. Snapshot reads
 * the primary adapter, refreshes the ARP table at most every ten seconds, records the local host,
 * then projects every entry with router, self and address flags.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace WeldaDor.Monitoring;

/// Who'd connect: the consoles and phones seen during this run. We remember the
/// source MAC of frames addressed to us, then ask Windows for the ARP table so
/// neighbours we never exchanged traffic with still show.
public sealed class LanDevices
{
    readonly AlertLog alerts;
    readonly HostResolver hosts;
    readonly object _lock = new();
    readonly Dictionary<IPAddress, LanDevice> _devices = new();
    /// <summary>
    /// Construction time. Devices first seen within 60 seconds of it are stored without an alert,
    /// so hosts already present at startup stay quiet.
    /// </summary>
    readonly DateTime _started = DateTime.UtcNow;
    /// <summary>
    /// Set at the start of each ARP refresh, failed ones included, so Snapshot tries again no
    /// sooner than ten seconds later.
    /// </summary>
    DateTime _lastArp;

    public LanDevices(AlertLog alerts, HostResolver hosts)
    {
        this.alerts = alerts; this.hosts = hosts;
    }

    /// From a frame we forwarded (the router is promiscuous, so we see all of the
    /// home LAN's MACs, not just our own source).
    public void Seen(IPAddress? ip, ulong mac, DateTime utc, bool fromFrame = true)
    {
        // Drops the all-zero and broadcast MACs and any address that IpUtil does not classify as
        // LAN.
        if (mac == 0 || mac == 0xFFFFFFFFFFFF || IpUtil.Scope(ip) != "LAN") return;
        lock (_lock)
        {
            if (!_devices.TryGetValue(ip!, out var d))
            {
                _devices[ip!] = d = new(ip!, mac, utc);
                if (DateTime.UtcNow - _started > TimeSpan.FromSeconds(60))
                    alerts.Raise($"lan:{ip}:{mac}", 3600, "info", "network",
                        $"New device on your network: {ip} ({FrameParser.MacString(mac)}). Phones, consoles and smart TVs show up like this; if you don't own one, check who's on your Wi-Fi.");
            }
            d.Mac = mac;                           // seg-cast unicasts also carry the original MAC, so refresh
            if (utc > d.LastSeen) d.LastSeen = utc;
            // Frames counts only forwarded frames. ARP rows and the local host pass false and
            // leave it unchanged, though they still create entries and move LastSeen.
            if (fromFrame) d.Frames++;
        }
    }

    const int ErrorInsufficientBuffer = 122;
    const int ArpDynamic = 3;

    void RefreshArpTable(int ifIndex)
    {
        _lastArp = DateTime.UtcNow;
        var size = 0;
        // Sizing call: with a null buffer, error 122 means size now holds the needed byte count,
        // and any other result ends the refresh.
        if (GetIpNetTable(IntPtr.Zero, ref size, false) != ErrorInsufficientBuffer) return;
        size += 1024;
        var buf = Marshal.AllocHGlobal(size);
        try
        {
            if (GetIpNetTable(buf, ref size, false) != 0) return;
            // The buffer holds a row count followed by 24-byte rows: interface index at offset 0,
            // address length at 4, MAC bytes at 8, IPv4 address at 16 and entry type at 20.
            var count = Marshal.ReadInt32(buf);
            var mac = new byte[6];
            for (var i = 0; i < count; i++)
            {
                var row = buf + 4 + i * 24;
                if (ifIndex != 0 && Marshal.ReadInt32(row) != ifIndex) continue;
                // Keeps only rows of the ArpDynamic type that carry a 6-byte hardware address.
                if (Marshal.ReadInt32(row, 20) != ArpDynamic || Marshal.ReadInt32(row, 4) != 6) continue;
                Marshal.Copy(row + 8, mac, 0, 6);
                var ip = new IPAddress((uint)Marshal.ReadInt32(row, 16)); // network byte order == dotted value read LE
                Seen(ip, FrameParser.Mac(mac), DateTime.UtcNow, false);
            }
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    [DllImport("iphlpapi.dll")] static extern int GetIpNetTable(nint table, ref int size, bool sort);

    public object Snapshot(PrimaryAdapter? adapter, ulong myMac)
    {
        // These defaults stand when the adapter is null or its properties throw. An index of 0
        // keeps ARP rows from every interface, and a null self skips recording the local host.
        var ifIndex = 0; IPAddress? me = null;
        try
        {
            var p = adapter?.Interface.GetIPProperties();
            ifIndex = p?.GetIPv4Properties()?.Index ?? 0;
            me = p?.UnicastAddresses.Select(u => u.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (myMac == 0)
            {
                var b = adapter?.Interface.GetPhysicalAddress().GetAddressBytes();
                if (b is { Length: 6 }) myMac = FrameParser.Mac(b);
            }
        }
        catch (NetworkInformationException) { }

        if (DateTime.UtcNow - _lastArp > TimeSpan.FromSeconds(10)) RefreshArpTable(ifIndex);

        if (me is not null) Seen(me, myMac, DateTime.UtcNow, false);

        lock (_lock)
        {
            var router = adapter?.Gateway;
            // The gateway's MAC, or 0 when the gateway has no entry. The exposed flag below marks
            // a non-gateway IP carrying this same MAC, and 0 turns that flag off.
            var routerMac = router is not null && _devices.TryGetValue(router, out var r) ? r.Mac : 0UL;
            // Because false sorts before true, the gateway comes first, then this machine, then
            // the rest by most recent sighting.
            return _devices.Values
                .OrderBy(d => !d.Ip.Equals(adapter?.Gateway)).ThenBy(d => !d.Ip.Equals(me)).ThenByDescending(d => d.LastSeen)
                .Select(d => new {
                    ip = d.Ip.ToString(), mac = FrameParser.MacString(d.Mac), name = hosts.Get(d.Ip),
                    router = d.Ip.Equals(adapter?.Gateway),
                    self = d.Ip.Equals(me),
                    randomized = ((d.Mac >> 40) & 2) != 0,// locally administered: a phone's private Wi-Fi address
                    exposed = routerMac != 0 && d.Mac == routerMac && !d.Ip.Equals(adapter?.Gateway),
                    firstSeen = d.FirstSeen.ToLocalTime(), lastSeen = d.LastSeen.ToLocalTime(), frames = d.Frames })
                .ToList();
        }
    }
}
