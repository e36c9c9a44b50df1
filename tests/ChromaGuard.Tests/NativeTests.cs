using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using WeldaDor.Monitoring;

namespace ChromaGuard.Tests;

/// The system calls the monitor rests on, as this machine answers them.
public class NativeTests
{
    [Fact]
    public void SocketTablesJoinIpv6AndUdpSocketsToTheirProcess()
    {
        using var server = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
        server.Bind(new IPEndPoint(IPAddress.IPv6Loopback, 0));
        server.Listen();
        using var client = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
        client.Connect(server.LocalEndPoint!);
        using var accepted = server.Accept();
        using var udp4 = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var udp6 = new UdpClient(new IPEndPoint(IPAddress.IPv6Loopback, 0));
        static int Port(EndPoint? e) => ((IPEndPoint)e!).Port;
        var me = Environment.ProcessId;

        var rows = ConnectionTable.Snapshot();

        Assert.Contains(new SocketRow(Proto.Tcp, IPAddress.IPv6Loopback, Port(client.LocalEndPoint),
            IPAddress.IPv6Loopback, Port(server.LocalEndPoint), TcpState.Established, me), rows);
        Assert.Contains(new SocketRow(Proto.Udp, IPAddress.Loopback, Port(udp4.Client.LocalEndPoint), null, 0, TcpState.Unknown, me), rows);
        Assert.Contains(new SocketRow(Proto.Udp, IPAddress.IPv6Loopback, Port(udp6.Client.LocalEndPoint), null, 0, TcpState.Unknown, me), rows);
    }

    [Fact]
    public void CatalogNamesAProcessByItsImageAndChecksItsSignature()
    {
        using var catalog = new ProcessCatalog();
        var info = catalog.Get(Environment.ProcessId);
        Assert.Equal(Environment.ProcessPath, info.Path);
        Assert.Equal(Path.GetFileName(Environment.ProcessPath), info.Name);
        Assert.True(SpinWait.SpinUntil(() => info.SignatureStatus != SignatureStatus.Pending, 10_000));
        Assert.Equal(SignatureStatus.Unsigned, info.SignatureStatus);   // an ELF image carries no Authenticode signature
    }
}
