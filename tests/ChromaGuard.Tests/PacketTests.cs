using System.Buffers.Binary;
using System.Net;
using System.Reflection;
using System.Text.Json;
using WeldaDor.Monitoring;
using Xunit;

namespace ChromaGuard.Tests;

// Pro packet analysis from behind the gate: frames fed to the analyzer as NdisCapture feeds them.
public class PacketTests
{
    static IPAddress Ip(string s) => IPAddress.Parse(s);
    static readonly IPAddress Me = Ip("192.168.1.10");
    const ulong MyMac = 0x02_00_00_00_00_10, Router = 0x02_00_00_00_00_01, Phone = 0x02_AA_BB_CC_DD_EE;

    static void Be16(byte[] b, int off, int v) => BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(off), (ushort)v);

    static byte[] Eth(ulong dst, ulong src, int type, byte[] l3, params int[] vlans)
    {
        var f = new byte[14 + 4 * vlans.Length + l3.Length];
        FrameParser.WriteMac(f, dst); FrameParser.WriteMac(f.AsSpan(6), src);
        int off = 12;
        foreach (var tpid in vlans) { Be16(f, off, tpid); f[off + 3] = 5; off += 4; }
        Be16(f, off, type);
        l3.CopyTo(f, off + 2);
        return f;
    }

    static byte[] V4(IPAddress s, IPAddress d, byte proto, byte[] l4, int frag = 0)
    {
        var p = new byte[20 + l4.Length];
        p[0] = 0x45; p[8] = 64; p[9] = proto;
        Be16(p, 2, p.Length); Be16(p, 6, frag);
        s.GetAddressBytes().CopyTo(p, 12); d.GetAddressBytes().CopyTo(p, 16); l4.CopyTo(p, 20);
        return p;
    }

    // IPv6 with 8-byte extension headers (type, fragment offset) in front of the payload.
    static byte[] V6(IPAddress s, IPAddress d, byte proto, byte[] l4, params (byte Type, int FragOffset)[] ext)
    {
        var p = new byte[40 + 8 * ext.Length + l4.Length];
        p[0] = 0x60; p[7] = 64; Be16(p, 4, p.Length - 40);
        s.GetAddressBytes().CopyTo(p, 8); d.GetAddressBytes().CopyTo(p, 24);
        p[6] = ext.Length > 0 ? ext[0].Type : proto;
        for (int i = 0; i < ext.Length; i++)
        {
            p[40 + 8 * i] = i + 1 < ext.Length ? ext[i + 1].Type : proto;
            Be16(p, 40 + 8 * i + 2, ext[i].FragOffset << 3);
        }
        l4.CopyTo(p, 40 + 8 * ext.Length);
        return p;
    }

    static byte[] Tcp(int sp, int dp, byte flags)
    {
        var t = new byte[20];
        Be16(t, 0, sp); Be16(t, 2, dp); t[12] = 0x50; t[13] = flags;
        return t;
    }

    static byte[] Udp(int sp, int dp)
    {
        var u = new byte[12];
        Be16(u, 0, sp); Be16(u, 2, dp); Be16(u, 4, 12);
        return u;
    }

    static byte[] ArpRequest(ulong senderMac, IPAddress sender, IPAddress target)
    {
        var a = new byte[28];
        Be16(a, 0, 1); Be16(a, 2, 0x0800); a[4] = 6; a[5] = 4; a[7] = 1;
        FrameParser.WriteMac(a.AsSpan(8), senderMac);
        sender.GetAddressBytes().CopyTo(a, 14); target.GetAddressBytes().CopyTo(a, 24);
        return a;
    }

    // 802.11 QoS data frame from the access point (FromDS): addr1 = us, addr2 = AP, addr3 = the sender.
    static byte[] WifiFromAp(ulong dst, ulong ap, ulong src, byte[] l3)
    {
        var f = new byte[34 + l3.Length];
        f[0] = 0x88; f[1] = 2;
        FrameParser.WriteMac(f.AsSpan(4), dst); FrameParser.WriteMac(f.AsSpan(10), ap); FrameParser.WriteMac(f.AsSpan(16), src);
        new byte[] { 0xAA, 0xAA, 0x03, 0, 0, 0, 0x08, 0x00 }.CopyTo(f, 26);
        l3.CopyTo(f, 34);
        return f;
    }

    [Fact]
    public void FramesBecomePeersIncomingInboundAttemptsUnownedKindsPcapAndFlows()
    {
        var root = Directory.CreateTempSubdirectory("cg-pkt").FullName;
        try
        {
            var (log, monitor, catalog, analyzer) = Engine(root);

            // The kernel trace says this process owns TCP 27015 (a send from it), as EtwCapture reports.
            var (player, prober, now) = (Ip("192.168.1.20"), Ip("192.168.1.30"), DateTime.UtcNow);
            monitor.OnPacket(Proto.Tcp, false, Environment.ProcessId, Me, 27015, player, 40000, 60, now);

            analyzer.OnFrame(Eth(MyMac, Router, 0x0800, V4(player, Me, 6, Tcp(40000, 27015, TcpFlagBits.Syn))), false, false, now);
            analyzer.OnFrame(Eth(MyMac, Router, 0x0800, V4(prober, Me, 6, Tcp(41000, 3389, TcpFlagBits.Syn))), false, false, now);
            analyzer.OnFrame(Eth(Router, MyMac, 0x0800, V4(Me, prober, 6, Tcp(3389, 41000, TcpFlagBits.Reset | TcpFlagBits.Ack))), false, true, now);
            analyzer.OnFrame(Eth(0xFFFF_FFFF_FFFF, Phone, 0x0806, ArpRequest(Phone, Ip("192.168.1.23"), Me)), false, false, now);
            analyzer.OnFrame(Eth(MyMac, Router, 0x0800, V4(prober, Me, 1, [8, 0, 0, 0, 0, 0, 0, 0])), false, false, now);
            analyzer.OnFrame(WifiFromAp(MyMac, Router, Phone, V4(Ip("192.168.1.23"), Ip("224.0.0.251"), 17, Udp(5353, 5353))), true, false, now);

            var view = JsonSerializer.SerializeToElement(analyzer.Settle(new DateTimeOffset(now).ToUnixTimeSeconds()).View,
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            var peer = Assert.Single(view.GetProperty("peers").EnumerateArray());
            Assert.Equal(("192.168.1.20", true, "home network"),
                (peer.GetProperty("ip").GetString(), peer.GetProperty("theyStarted").GetBoolean(), peer.GetProperty("role").GetString()));
            Assert.Contains(view.GetProperty("incoming").EnumerateArray(), c => c.GetProperty("ip").GetString() == "192.168.1.20"
                && c.GetProperty("localPort").GetInt32() == 27015);
            var attempt = view.GetProperty("inbound").EnumerateArray().Single(a => a.GetProperty("port").GetInt32() == 3389);
            Assert.Equal("connection attempt to a closed port", attempt.GetProperty("what").GetString());
            Assert.Equal(new[] { "ARP", "Broadcast/multicast", "ICMP", "Unsolicited" },
                view.GetProperty("unowned").GetProperty("kinds").EnumerateArray().Select(k => k.GetProperty("kind").GetString()).Order());
            Assert.Equal(6, view.GetProperty("live").GetArrayLength());

            var pcap = view.GetProperty("pcapFile").GetString()!;
            analyzer.Dispose();                       // sweeps every flow into flows.csv
            Assert.Equal(6, Records(File.ReadAllBytes(pcap)).Count);
            log.Flush();
            var rows = File.ReadAllLines(Path.Combine(log.Folder, "flows.csv"));
            Assert.Contains(rows, r => r.Contains(",TCP,them,192.168.1.10,3389,192.168.1.30,41000,LAN,(no app),") && r.EndsWith("unsolicited"));
            Assert.Contains(rows, r => r.Contains(",27015,192.168.1.20,40000,LAN,") && r.Contains($",{Environment.ProcessId},"));
            log.Dispose();
        }
        finally { Directory.Delete(root, true); }
    }

    // The engine as Program joins it, over a temporary logs root.
    static (SessionLog, TrafficMonitor, ProcessCatalog, PacketAnalyzer) Engine(string root)
    {
        var log = new SessionLog(root);
        var alerts = new AlertLog();
        var settings = new SettingsStore();
        var catalog = new ProcessCatalog();
        var monitor = new TrafficMonitor(catalog, new LatencyProbe(), log, new Hub(), alerts) { Settings = settings };
        monitor.Lan = new LanDevices(alerts, monitor.Hosts);
        return (log, monitor, catalog, new PacketAnalyzer(monitor, catalog, monitor.Lan, alerts, log, settings, new GeoLookup(settings)));
    }

    static List<(uint Sec, uint Usec, int Incl, int Orig, byte[] Data)> Records(byte[] file)
    {
        var list = new List<(uint, uint, int, int, byte[])>();
        for (int off = 24; off < file.Length;)
        {
            var h = file.AsSpan(off);
            int incl = BinaryPrimitives.ReadInt32LittleEndian(h[8..]);
            list.Add((BinaryPrimitives.ReadUInt32LittleEndian(h), BinaryPrimitives.ReadUInt32LittleEndian(h[4..]), incl,
                BinaryPrimitives.ReadInt32LittleEndian(h[12..]), h.Slice(16, incl).ToArray()));
            off += 16 + incl;
        }
        return list;
    }

    [Fact]
    public void ParserSkipsVlanTagsAndIpv6ExtensionsAndLeavesLaterFragmentsWithoutPorts()
    {
        var (a, b, v6a, v6b) = (Ip("10.0.0.1"), Ip("10.0.0.2"), Ip("2001:db8::1"), Ip("2001:db8::2"));
        (bool Ok, int L3, PacketInfo P) Parse(byte[] f, bool wifi = false)
        {
            var p = new PacketInfo();
            return (FrameParser.TryParse(f, wifi, p, out var l3), l3, p);
        }

        var qinq = Parse(Eth(1, 2, 0x0800, V4(a, b, 17, Udp(1000, 53)), 0x88A8, 0x8100));
        Assert.Equal((true, 22, (ushort)0x0800, 1000, 53), (qinq.Ok, qinq.L3, qinq.P.EtherType, qinq.P.SrcPort, qinq.P.DstPort));
        Assert.False(Parse(Eth(1, 2, 0x0800, [], 0x8100)[..16]).Ok);   // the tag itself is cut short

        var ext = Parse(Eth(1, 2, 0x86DD, V6(v6a, v6b, 6, Tcp(5000, 443, TcpFlagBits.Syn), (0, 0), (60, 0)))).P;
        Assert.Equal(((byte)6, 5000, 443, TcpFlagBits.Syn), (ext.Protocol, ext.SrcPort, ext.DstPort, ext.TcpFlags));
        var first = Parse(Eth(1, 2, 0x86DD, V6(v6a, v6b, 17, Udp(7000, 9000), (44, 0)))).P;
        Assert.Equal(((byte)17, 7000, 9000), (first.Protocol, first.SrcPort, first.DstPort));
        var later = Parse(Eth(1, 2, 0x86DD, V6(v6a, v6b, 17, Udp(7000, 9000), (44, 185)))).P;
        Assert.Equal(((byte)17, 0, 0), (later.Protocol, later.SrcPort, later.DstPort));
        var later4 = Parse(Eth(1, 2, 0x0800, V4(a, b, 17, Udp(7000, 9000), frag: 185))).P;
        Assert.Equal((b, 0, 0), (later4.Dst, later4.SrcPort, later4.DstPort));

        var wifi = Parse(WifiFromAp(MyMac, Router, Phone, V4(a, b, 17, Udp(1, 2))), true);
        Assert.Equal((34, Phone, MyMac, 2), (wifi.L3, wifi.P.SrcMac, wifi.P.DstMac, wifi.P.DstPort));
        var locked = WifiFromAp(MyMac, Router, Phone, V4(a, b, 17, Udp(1, 2)));
        locked[1] |= 0x40;                                               // protected: ciphertext
        Assert.False(Parse(locked, true).Ok);

        // Off the wire frames come cut short: every prefix parses or is refused, never read past.
        foreach (var (f, w) in new[] { (Eth(1, 2, 0x0800, V4(a, b, 6, Tcp(1, 2, 2)), 0x8100), false),
                     (Eth(1, 2, 0x86DD, V6(v6a, v6b, 6, Tcp(1, 2, 2), (0, 0), (44, 0))), false),
                     (Eth(1, 2, 0x0806, ArpRequest(Phone, a, b)), false), (Eth(1, 2, 0x0800, V4(a, b, 1, [8, 0])), false),
                     (WifiFromAp(1, 2, 3, V4(a, b, 17, Udp(1, 2))), true) })
            for (int n = 0; n <= f.Length; n++) Parse(f[..n], w);
    }

    [Fact]
    public void PcapRecordsAreCutToTheSnapLengthAndFilesRotateKeepingSix()
    {
        var dir = Directory.CreateTempSubdirectory("cg-pcap").FullName;
        try
        {
            var pcap = new PcapWriter(dir);
            var l3 = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
            var t = new DateTime(2026, 7, 14, 20, 15, 0, DateTimeKind.Utc).AddTicks(1_234_567);
            pcap.Write(t, MyMac, Router, 0x0800, l3);
            pcap.Flush();
            var file = File.ReadAllBytes(pcap.CurrentFile!);
            uint U32(int off) => BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(off));
            Assert.Equal((0xA1B2C3D4u, 160u, 1u), (U32(0), U32(16), U32(20)));   // magic, snap length, Ethernet
            var r = Assert.Single(Records(file));
            Assert.Equal(((uint)(t - DateTime.UnixEpoch).TotalSeconds, 123_456u, 160, 214), (r.Sec, r.Usec, r.Incl, r.Orig));
            Assert.Equal((MyMac, Router), (FrameParser.Mac(r.Data), FrameParser.Mac(r.Data.AsSpan(6))));
            Assert.Equal(l3[..146], r.Data[14..]);

            // A 50 MB file rotates; the seventh file pushes the oldest out.
            var size = typeof(PcapWriter).GetField("_fileBytes", BindingFlags.NonPublic | BindingFlags.Instance)!;
            var first = pcap.CurrentFile;
            for (int i = 0; i < 6; i++)
            {
                size.SetValue(pcap, 50L * 1024 * 1024);
                pcap.Write(t, MyMac, Router, 0x0800, l3);
            }
            pcap.Dispose();
            Assert.Equal(1, pcap.DroppedFiles);
            Assert.False(File.Exists(first));
            var kept = Directory.GetFiles(dir, "*.pcap");
            Assert.Equal(6, kept.Length);
            Assert.All(kept, f => Assert.Single(Records(File.ReadAllBytes(f))));

            // Nowhere to write (the folder is a file): frames dropped, nothing thrown.
            var blocked = new PcapWriter(Path.Combine(kept[0], "sub"));
            blocked.Write(t, MyMac, Router, 0x0800, l3);
            Assert.Null(blocked.CurrentFile);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void AlertsWaitOutTheirCooldownPerKeyAndOnceMeansOnce()
    {
        var alerts = new AlertLog();
        Assert.True(alerts.Raise("blocked:1", 300, "warn", "security", "one"));
        Assert.False(alerts.Raise("blocked:1", 300, "warn", "security", "again"));
        Assert.True(alerts.Raise("blocked:2", 300, "warn", "security", "other"));
        Assert.True(alerts.Raise("mark", 0, "info", "lag", "a"));
        Assert.True(alerts.Raise("mark", 0, "info", "lag", "b"));
        Assert.True(alerts.RaiseOnce("paused", "warn", "network", "paused"));
        Assert.False(alerts.RaiseOnce("paused", "warn", "network", "paused"));
        Assert.Equal(new[] { "paused", "b", "a", "other", "one" }, alerts.Recent(10).Select(a => a.Message));
    }

    [Fact]
    public void KernelTraceAndPacketCaptureCannotStartHereAndSayWhy()
    {
        var root = Directory.CreateTempSubdirectory("cg-etw").FullName;
        try
        {
            var (log, monitor, catalog, analyzer) = Engine(root);
            using var etw = new EtwCapture(monitor, catalog, "5199");
            Assert.False(etw.Start());
            Assert.False(string.IsNullOrEmpty(etw.Error));

            using var ndis = new NdisCapture(analyzer, "5199");
            Assert.False(ndis.Start());
            Assert.False(string.IsNullOrEmpty(ndis.Error));
            analyzer.Dispose(); log.Dispose();
        }
        finally { Directory.Delete(root, true); }
    }
}
