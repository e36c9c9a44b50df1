/*
 * Decodes the link, network and transport headers of one captured frame into a PacketInfo.
 * TryParse reads either an 802.11 data frame with an RFC 1042 LLC/SNAP header or an Ethernet
 * header with VLAN tags skipped, and sets the MACs and EtherType. ParseL3 then reads IPv4, IPv6 or
 * ARP addresses, and ParseL4 reads TCP or UDP ports, TCP flags or the ICMP type. Fields the parse
 * never reaches keep whatever they held, so each frame needs a fresh PacketInfo. The Mac helpers
 * pack six bytes into a ulong and back.
 */
using System.Buffers.Binary;
using System.Net;

namespace WeldaDor.Monitoring;

public sealed class PacketInfo
{
    public DateTime Time;
    public bool Outbound;          // direction
    public int WireLength;
    public ulong SrcMac, DstMac;   // 48-bit as a ulong — no per-packet allocation
    public ushort EtherType;
    public IPAddress? Src, Dst;
    public byte Protocol;
    public int SrcPort, DstPort;
    public byte TcpFlags;
    public ushort ArpOp;
    public bool IsArp => EtherType == 0x0806;
    public int IcmpType = -1;      // ICMP/ICMPv6 type when Protocol is 1/58, else -1

    public const byte Fin = 0x01, Syn = 0x02, Rst = 0x04, Psh = 0x08, Ack = 0x10;
}

/// <summary>
/// Layer 2/3/4 dissection. Skips VLAN tags (0x8100/0x88A8) in front of the payload.
/// The wire is untrusted, so every length is checked before it is read.
/// </summary>
public static class FrameParser
{
    /// <summary>
    /// Parses a captured frame: a Wi-Fi frame arrives as 802.11 MAC header + LLC/SNAP, an
    /// Ethernet frame with its Ethernet header. Returns the offset of the layer-3 header.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> frame, bool wifi, PacketInfo p, out int l3Offset)
    {
        l3Offset = 0;
        if (wifi)
        {
            if (frame.Length < 24) return false;
            ushort fc = (ushort)(frame[0] | frame[1] << 8);
            // The frame control field is little-endian: bits 2-3 are the type and bits 4-7 the
            // subtype, so a QoS data frame has type 2, subtype 8.
            int type = (fc >> 2) & 3, subtype = fc >> 4 & 15;
            if (type != 2 || (subtype & 4) != 0) return false; // data frames only (drop null/QoS-null)
            if ((fc & 0x4000) != 0) return false;              // WEP — inner header encrypted
            bool toDs = (fc & 0x100) != 0, fromDs = (fc & 0x200) != 0;
            bool qos = (subtype & 8) != 0, htc = (fc & 0x8000) != 0;
            // Header length is 24 bytes, plus 6 for the fourth address, 2 for QoS and 4 for HT
            // control; a four-address QoS frame with HT control starts its LLC at 36.
            int off = 24 + (toDs & fromDs ? 6 : 0) + (qos ? 2 : 0) + (qos & htc ? 4 : 0);
            if (frame.Length < off + 8) return false;
            // Address layout decides where DstMac/SrcMac come from.
            p.DstMac = (toDs, fromDs) switch { (true, false) => Mac(frame[16..]), (false, true) => Mac(frame[4..]), (false, false) => Mac(frame[4..]), _ => Mac(frame[16..]) };
            p.SrcMac = (toDs, fromDs) switch { (true, false) => Mac(frame[10..]), (false, true) => Mac(frame[16..]), (false, false) => Mac(frame[10..]), _ => Mac(frame[24..]) };
            var llc = frame[off..];
            if (llc[0] != 0xAA || llc[1] != 0xAA || llc[2] != 0x03) return false; // RFC 1042 only
            p.EtherType = BinaryPrimitives.ReadUInt16BigEndian(llc[6..]);
            l3Offset = off + 8;
        }
        else
        {
            if (frame.Length < 14) return false;
            p.DstMac = Mac(frame); p.SrcMac = Mac(frame[6..]);
            p.EtherType = BinaryPrimitives.ReadUInt16BigEndian(frame[12..]);
            l3Offset = 14;
            // Each tag adds 4 bytes and carries the next EtherType in its last two, so stacked
            // tags are walked until a non-tag type appears.
            while (p.EtherType is 0x8100 or 0x88A8) // 802.1ad S-tag direct, or stacked C-tag
            {
                if (frame.Length < l3Offset + 4) return false;
                p.EtherType = BinaryPrimitives.ReadUInt16BigEndian(frame[(l3Offset + 2)..]);
                l3Offset += 4;
            }
        }
        // Returns true even when the layer-3 parse stops early or the EtherType is unknown; only
        // the link layer has to be valid.
        ParseL3(frame[l3Offset..], p);
        return true;
    }

    private static void ParseL3(ReadOnlySpan<byte> l3, PacketInfo p)
    {
        switch (p.EtherType)
        {
            case 0x0800: // IPv4
                if (l3.Length < 20) break;
                int ihl = (l3[0] & 0x0F) * 4;
                if (ihl < 20 || l3.Length < ihl) return;
                p.Protocol = l3[9];
                p.Src = new IPAddress(l3.Slice(12, 4));
                p.Dst = new IPAddress(l3.Slice(16, 4));
                // The low 13 bits are the fragment offset; later fragments hold no transport
                // header, so only the addresses and protocol are kept.
                if ((BinaryPrimitives.ReadUInt16BigEndian(l3[6..]) & 0x1FFF) != 0) break; // non-first fragment
                ParseL4(l3[ihl..], p);
                break;
            case 0x86DD: // IPv6
                if (l3.Length < 40) break;
                p.Src = new IPAddress(l3.Slice(8, 16));
                p.Dst = new IPAddress(l3.Slice(24, 16));
                byte nh = l3[6];
                int off = 40;
                // Hop-by-Hop, Routing, Destination Options — all 8-byte-unit extension headers.
                while (nh is 0 or 43 or 60 && l3.Length >= off + 8)
                {
                    nh = l3[off];
                    // The extension length counts 8-byte units beyond the first: a length byte of
                    // 0 means 8 bytes, and 2 means 24.
                    off += (l3[off + 1] + 1) * 8;
                }
                if (nh == 44 && l3.Length >= off + 8) // Fragment header
                {
                    bool firstFrag = (BinaryPrimitives.ReadUInt16BigEndian(l3[(off + 2)..]) & 0xFFF8) == 0;
                    nh = l3[off]; off += 8;
                    if (!firstFrag) { p.Protocol = nh; return; }
                }
                p.Protocol = nh;
                // Extension lengths can push the offset past the end of the buffer, and slicing
                // there would throw.
                if (off > l3.Length) break;
                ParseL4(l3[off..], p);
                break;
            case 0x0806: // ARP — 28-byte header for Ethernet/IPv4
                if (l3.Length < 28) break;
                p.ArpOp = BinaryPrimitives.ReadUInt16BigEndian(l3[6..]);
                p.Src = new IPAddress(l3.Slice(14, 4));
                p.Dst = new IPAddress(l3.Slice(24, 4));
                break;
        }
    }

    private static void ParseL4(ReadOnlySpan<byte> l4, PacketInfo p)
    {
        switch (p.Protocol)
        {
            case Ipv4Types.Tcp:
                // 14 bytes are needed to reach the flags byte at offset 13.
                if (l4.Length < 14) break;
                p.SrcPort = BinaryPrimitives.ReadUInt16BigEndian(l4);
                p.DstPort = BinaryPrimitives.ReadUInt16BigEndian(l4[2..]);
                p.TcpFlags = l4[13];
                break;
            case Ipv4Types.Udp:
                if (l4.Length < 4) break;
                p.SrcPort = BinaryPrimitives.ReadUInt16BigEndian(l4);
                p.DstPort = BinaryPrimitives.ReadUInt16BigEndian(l4[2..]);
                break;
            case Ipv4Types.Icmp or Ipv4Types.IcmpV6: // no ports
                if (l4.Length >= 1) p.IcmpType = l4[0];
                break;
        }
    }

    /// <summary>
    /// Big-endian packing: bytes 00 11 22 33 44 55 become 0x001122334455; the span must hold at
    /// least six bytes.
    /// </summary>
    public static ulong Mac(ReadOnlySpan<byte> b) =>
        (ulong)b[0] << 40 | (ulong)b[1] << 32 | (ulong)b[2] << 24 | (ulong)b[3] << 16 | (ulong)b[4] << 8 | b[5];

    public static void WriteMac(Span<byte> target, ulong mac)
    {
        for (int i = 0; i < 6; i++) target[i] = (byte)(mac >> (40 - 8 * i));
    }
    public static string MacString(ulong mac) => string.Join(':', Enumerable.Range(0, 6).Select(i => ((byte)(mac >> (40 - 8 * i))).ToString("X2")));
}
