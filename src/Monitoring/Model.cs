using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace WeldaDor.Monitoring;

public enum Proto { Tcp, Udp }

public enum Direction { Unknown, Inbound, Outbound }

/// <summary>IP protocol numbers as they stand in the IPv4 header (and IPv6 next-header).</summary>
public static class Ipv4Types
{
    public const byte Icmp = 1, Igmp = 2, Tcp = 6, Udp = 17, IcmpV6 = 58;
}

/// <summary>TCP header flag bits (byte 13).</summary>
public static class TcpFlagBits
{
    public const byte Fin = 0x01, Syn = 0x02, Reset = 0x04, Psh = 0x08, Ack = 0x10;
}

public enum SignatureStatus { Pending, Signed, Unsigned, Invalid, Unknown }

/// <summary>An Authenticode verdict, filled in later by the catalog's signature lane.</summary>
public sealed class SignatureResult
{
    public volatile SignatureStatus Status;
    public volatile string? Publisher;
}

/// <summary>What a process is: its image, where it lives and whether it's signed.</summary>
public sealed class ProcInfo
{
    public int Pid { get; init; }
    public string Name { get; init; } = "";
    public string? Path { get; init; }
    public bool IsWindowsFile { get; init; }
    public bool IsStoreApp { get; init; }
    public bool IsGameLibrary { get; init; }
    public bool IsTemp { get; init; }
    public string? RemoteAccessTool { get; init; }
    public SignatureResult? Signature { get; init; }

    public SignatureStatus SignatureStatus => Signature?.Status ?? SignatureStatus.Unknown;

    /// <summary>One word or two for the UI.</summary>
    public string Trust =>
        IsWindowsFile ? "Windows" :
        IsStoreApp ? "Store app" :
        SignatureStatus switch
        {
            SignatureStatus.Signed => Signature?.Publisher is { } who ? "Signed: " + who : "Signed",
            SignatureStatus.Unsigned => "Unsigned",
            SignatureStatus.Invalid => "Bad signature",
            SignatureStatus.Pending => "Checking",
            _ => "Unknown",
        };
}

/// <summary>The adapter that carries the default route, with its IPv4 gateway.</summary>
public sealed record PrimaryAdapter(NetworkInterface Interface, IPAddress Gateway)
{
    public string Id => Interface.Id;
    public string Name => Interface.Name;
    public bool IsWifi => Interface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
    public long SpeedMbps => Interface.Speed > 0 ? Interface.Speed / 1_000_000 : 0;
}

/// <summary>A port open on every interface, and who holds it.</summary>
public sealed record ListenView(string Proto, string Address, int Port, int Pid, string Process, string Trust,
    string? Service, bool Windows);

/// <summary>A device seen on the home network.</summary>
public sealed class LanDevice(IPAddress ip, ulong mac, DateTime firstSeen)
{
    public IPAddress Ip { get; } = ip;
    public ulong Mac { get; set; } = mac;
    public DateTime FirstSeen { get; } = firstSeen;
    public DateTime LastSeen { get; set; } = firstSeen;
    public long Frames { get; set; }
}

/// <summary>One run of the app, as kept in the game history.</summary>
public sealed record GameSession(string Game, DateTime Started, DateTime Ended, long DurationSec,
    double? RouterAvg, double? RouterPeak, double? InternetAvg, double? InternetPeak,
    double? GameAvg, double? GamePeak, int LagMarks, int Freezes, string Verdict, string Data);

public static class IpUtil
{
    /// <summary>IPv4-mapped IPv6 addresses become plain IPv4, so one host has one key.</summary>
    public static IPAddress Normalize(IPAddress ip) => ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;

    /// <summary>"Internet", "LAN", "Multicast", "Loopback" or "Unknown".</summary>
    public static string Scope(IPAddress? ip)
    {
        if (ip is null) return "Unknown";
        ip = Normalize(ip);
        if (IPAddress.IsLoopback(ip)) return "Loopback";
        if (ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)) return "Unknown";
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            if (b[0] >= 224) return "Multicast";                                  // multicast, reserved, broadcast
            if (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] < 32) || (b[0] == 192 && b[1] == 168)
                || (b[0] == 169 && b[1] == 254)) return "LAN";
            return "Internet";
        }
        if (ip.IsIPv6Multicast) return "Multicast";
        if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal) return "LAN";
        return "Internet";
    }

    static readonly Dictionary<int, string> TcpServices = new()
    {
        [20] = "FTP data", [21] = "FTP", [22] = "SSH", [23] = "Telnet", [25] = "SMTP", [53] = "DNS", [80] = "HTTP",
        [110] = "POP3", [135] = "RPC", [139] = "NetBIOS", [143] = "IMAP", [443] = "HTTPS", [445] = "SMB (file sharing)",
        [465] = "SMTPS", [587] = "SMTP", [993] = "IMAPS", [995] = "POP3S", [1433] = "SQL Server", [1723] = "PPTP VPN",
        [3074] = "Xbox Live", [3306] = "MySQL", [3389] = "Remote Desktop", [5222] = "XMPP chat", [5900] = "VNC",
        [8080] = "HTTP", [8443] = "HTTPS", [25565] = "Minecraft", [27015] = "Steam game server", [27036] = "Steam",
    };

    static readonly Dictionary<int, string> UdpServices = new()
    {
        [53] = "DNS", [67] = "DHCP", [68] = "DHCP", [123] = "NTP", [137] = "NetBIOS", [138] = "NetBIOS",
        [443] = "QUIC", [500] = "VPN (IKE)", [1900] = "SSDP", [3074] = "Xbox Live", [3478] = "STUN", [3479] = "STUN",
        [4500] = "VPN (IPsec)", [5353] = "mDNS", [5355] = "LLMNR", [27015] = "Steam game server",
    };

    /// <summary>The well-known service on a port, or null.</summary>
    public static string? Service(Proto proto, int port) =>
        (proto == Proto.Tcp ? TcpServices : UdpServices).GetValueOrDefault(port);
}

/// <summary>Human-readable sizes and rates.</summary>
public static class Fmt
{
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>Bytes per second as bits per second.</summary>
    public static string Rate(double bytesPerSec)
    {
        var bits = bytesPerSec * 8;
        return bits >= 1e9 ? (bits / 1e9).ToString("0.0", Invariant) + " Gbps"
             : bits >= 1e6 ? (bits / 1e6).ToString("0.0", Invariant) + " Mbps"
             : bits >= 1e3 ? (bits / 1e3).ToString("0", Invariant) + " kbps"
             : bits.ToString("0", Invariant) + " bps";
    }

    public static string Size(long bytes) =>
        bytes >= 1L << 30 ? (bytes / (double)(1L << 30)).ToString("0.00", Invariant) + " GB"
        : bytes >= 1L << 20 ? (bytes / (double)(1L << 20)).ToString("0.0", Invariant) + " MB"
        : bytes >= 1L << 10 ? (bytes / (double)(1L << 10)).ToString("0", Invariant) + " KB"
        : bytes.ToString(Invariant) + " B";
}
