namespace WeldaDor.Monitoring;

public sealed partial class PacketAnalyzer
{
    // The packet strip: a ring of the latest frames, at most LivePerSecond of them each second.
    void AddLive(PacketInfo p, long s, Flow? flow, string? kind, string? detail, ReadOnlySpan<byte> l3)
    {
        if (s != _liveSec) { _liveSec = s; _liveThisSecond = 0; }
        if (++_liveThisSecond > LivePerSecond) return;

        string proto = p.IsArp ? "ARP" : p.Protocol switch
        {
            Ipv4Types.Tcp => "TCP",
            Ipv4Types.Udp => "UDP",
            Ipv4Types.Icmp => "ICMP",
            Ipv4Types.IcmpV6 => "ICMPv6",
            Ipv4Types.Igmp => "IGMP",
            _ when p.Src == null => $"0x{p.EtherType:X4}",
            _ => $"IP {p.Protocol}",
        };
        var remote = flow?.Key.Remote ?? (p.Outbound ? p.Dst : p.Src);
        long seq = ++_liveSeq;
        _live[seq % LiveRingSize] = new LiveEntry(seq,
            (p.Time.Ticks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerMillisecond, p.Outbound, proto,
            remote?.ToString() ?? FrameParser.MacString(p.Outbound ? p.DstMac : p.SrcMac),
            flow?.Key.RemotePort ?? 0, flow?.Key.LocalPort ?? 0, p.WireLength,
            flow?.App ?? "", kind ?? "", detail ?? "", l3[..Math.Min(l3.Length, CaptureSnap)].ToArray());
    }
}
