using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace WeldaDor.Monitoring;

/// <summary>One row from the OS connection table — a TCP connection (with its state) or a UDP
/// binding (stateless, so <see cref="State"/> is <see cref="TcpState.Unknown"/> and
/// <see cref="RemoteAddress"/> is null).</summary>
public sealed record SocketRow(
    Proto Proto, IPAddress LocalAddress, int LocalPort,
    IPAddress? RemoteAddress, int RemotePort, TcpState State, int Pid);

/// <summary>
/// Enumerates the OS socket tables — IPv4 and IPv6, TCP and UDP — the visibility
/// <c>netstat</c> gives, with each row joined to the pid that owns it.
/// </summary>
public static class ConnectionTable
{
    /// <summary>
    /// Windows constants: the AF_INET and AF_INET6 address families, the owner-pid table classes,
    /// and ERROR_INSUFFICIENT_BUFFER.
    /// </summary>
    const int AfInet = 2, AfInet6 = 23;
    const int TcpTableOwnerPidAll = 5, UdpTableOwnerPid = 1;
    const uint ErrorInsufficientBuffer = 122;

    /// <summary>One moment's view of every socket the OS reports.</summary>
    public static List<SocketRow> Snapshot()
    {
        var all = new List<SocketRow>(512);
        // Rows are appended in this order: TCP v4, TCP v6, UDP v4, UDP v6.
        Read(all, AfInet, tcp: true);
        Read(all, AfInet6, tcp: true);
        Read(all, AfInet, tcp: false);
        Read(all, AfInet6, tcp: false);
        return all;
    }

    private static void Read(List<SocketRow> rows, int af, bool tcp)
    {
        int size = 0;
        // A call with no buffer only writes the needed size into size. Its return code is ignored.
        Call(IntPtr.Zero, ref size, tcp, af);
        for (int attempt = 0; attempt < 4; attempt++)
        {
            size += 4096;                              // headroom: the table can grow between calls
            IntPtr table = Marshal.AllocHGlobal(size);
            try
            {
                uint rc = Call(table, ref size, tcp, af);
                // The call has rewritten size to what it now needs, and the finally frees this
                // buffer before the next, larger attempt. After four misses this table adds no
                // rows.
                if (rc == ErrorInsufficientBuffer) continue;
                // Any other error code leaves this table's rows out of the snapshot rather than
                // failing the whole snapshot.
                if (rc == 0) Parse(rows, table, af, tcp);
                return;
            }
            finally { Marshal.FreeHGlobal(table); }
        }
    }

    // Row layouts (all little-endian DWORDs). Addresses: IPv4/IPv6 in network byte order.
    //   TCP v4: state,localAddr,localPort,remoteAddr,remotePort,pid       (24 bytes)
    //   TCP v6: localAddr,localScope,localPort,remoteAddr,remoteScope,remotePort,state,pid (56)
    //   UDP v4: localAddr,localPort,pid                                    (12)
    //   UDP v6: localAddr,localScope,localPort,pid                         (28)
    /// <summary>Decodes the fixed-layout rows of one table snapshot.</summary>
    private static void Parse(List<SocketRow> rows, IntPtr table, int af, bool tcp)
    {
        // The first DWORD is the row count, and the rows follow from offset 4.
        int n = Marshal.ReadInt32(table);
        // These lengths match the layouts above. The v6 scope DWORDs (offsets 16 and 40) are
        // stepped over and never read.
        int rowLen = tcp ? (af == AfInet ? 24 : 56) : (af == AfInet ? 12 : 28);
        for (int i = 0; i < n; i++)
        {
            // Rows are packed back to back, so TCP v4 row 2 starts at 4 + 2 * 24 = 52.
            IntPtr row = table + 4 + i * rowLen;
            if (af == AfInet && tcp)
                rows.Add(new SocketRow(Proto.Tcp,
                    V4(row, 4), Port(row, 8), V4(row, 12), Port(row, 16),
                    (TcpState)Marshal.ReadInt32(row, 0), Marshal.ReadInt32(row, 20)));
            else if (af == AfInet)                                   // UDP v4
                rows.Add(new SocketRow(Proto.Udp,
                    V4(row, 0), Port(row, 4), null, 0,
                    TcpState.Unknown, Marshal.ReadInt32(row, 8)));
            else if (tcp)                                            // TCP v6
                rows.Add(new SocketRow(Proto.Tcp,
                    V6(row, 0), Port(row, 20), V6(row, 24), Port(row, 44),
                    (TcpState)Marshal.ReadInt32(row, 48), Marshal.ReadInt32(row, 52)));
            else                                                     // UDP v6
                rows.Add(new SocketRow(Proto.Udp,
                    V6(row, 0), Port(row, 20), null, 0,
                    TcpState.Unknown, Marshal.ReadInt32(row, 24)));
        }
    }

    /// <summary>
    /// The mask keeps the int's low 32 bits as a non-negative long. Without it, an address whose
    /// last octet is 128 or more reads as negative, and IPAddress(long) throws.
    /// </summary>
    private static IPAddress V4(IntPtr row, int offset) =>
        new(Marshal.ReadInt32(row, offset) & 0xFFFFFFFFu);
    private static IPAddress V6(IntPtr row, int offset)
    {
        var b = new byte[16];
        Marshal.Copy(row + offset, b, 0, 16);
        return IpUtil.Normalize(new IPAddress(b));
    }
    /// <summary>Ports are stored big-endian in the low two bytes.</summary>
    private static int Port(IntPtr row, int offset)
    {
        int v = Marshal.ReadInt32(row, offset);
        // This swaps the two low bytes. Port 443 is stored as 01 BB, reads as 0xBB01, and comes
        // back as 0x01BB = 443. The upper two bytes are ignored.
        return ((v & 0xFF) << 8) | ((v >> 8) & 0xFF);
    }

    /// <summary>Calls GetExtendedTcpTable / GetExtendedUdpTable with the matching table class
    /// and protocol family; for UDP there is no state column.</summary>
    private static uint Call(IntPtr table, ref int size, bool tcp, int af)
    {
        if (!tcp)
            return Native.GetExtendedUdpTable(table, ref size, false, af, UdpTableOwnerPid, 0);
        return Native.GetExtendedTcpTable(table, ref size, false, af, TcpTableOwnerPidAll, 0);
    }
}
