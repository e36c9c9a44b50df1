using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;

namespace WeldaDor.Monitoring;

/// <summary>
/// The driver-free per-app engine: Windows' own kernel network trace. Every TCP/UDP send and
/// receive arrives with its owning process, plus retransmits, connects/accepts and process starts.
/// </summary>
public sealed class EtwCapture : IDisposable
{
    readonly TrafficMonitor _monitor;
    readonly ProcessCatalog _catalog;
    readonly string _sessionName;
    TraceEventSession? _session;

    public EtwCapture(TrafficMonitor monitor, ProcessCatalog catalog, string instance)
    {
        _monitor = monitor;
        _catalog = catalog;
        _sessionName = "WeldaDor-Kernel-" + instance;   // per port, so two copies don't clash
    }

    public string? Error { get; private set; }

    public bool Start()
    {
        try
        {
            _session = new TraceEventSession(_sessionName, TraceEventSessionOptions.Create)
            {
                StopOnDispose = true,
                BufferSizeMB = 64,
            };
            var session = _session;
            session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP | KernelTraceEventParser.Keywords.Process);

            var k = session.Source.Kernel;
            k.TcpIpSend += e => _monitor.OnPacket(Proto.Tcp, false, e.ProcessID, e.saddr, e.sport, e.daddr, e.dport, e.size, e.TimeStamp);
            k.TcpIpRecv += e => _monitor.OnPacket(Proto.Tcp, true, e.ProcessID, e.saddr, e.sport, e.daddr, e.dport, e.size, e.TimeStamp);
            k.TcpIpSendIPV6 += e => _monitor.OnPacket(Proto.Tcp, false, e.ProcessID, e.saddr, e.sport, e.daddr, e.dport, e.size, e.TimeStamp);
            k.TcpIpRecvIPV6 += e => _monitor.OnPacket(Proto.Tcp, true, e.ProcessID, e.saddr, e.sport, e.daddr, e.dport, e.size, e.TimeStamp);
            k.UdpIpSend += e => _monitor.OnPacket(Proto.Udp, false, e.ProcessID, e.saddr, e.sport, e.daddr, e.dport, e.size, e.TimeStamp);
            k.UdpIpRecv += e => _monitor.OnPacket(Proto.Udp, true, e.ProcessID, e.saddr, e.sport, e.daddr, e.dport, e.size, e.TimeStamp);
            k.UdpIpSendIPV6 += e => _monitor.OnPacket(Proto.Udp, false, e.ProcessID, e.saddr, e.sport, e.daddr, e.dport, e.size, e.TimeStamp);
            k.UdpIpRecvIPV6 += e => _monitor.OnPacket(Proto.Udp, true, e.ProcessID, e.saddr, e.sport, e.daddr, e.dport, e.size, e.TimeStamp);

            k.TcpIpRetransmit += e => _monitor.OnRetransmit(e.ProcessID, e.saddr, e.sport, e.daddr, e.dport, e.TimeStamp);
            k.TcpIpRetransmitIPV6 += e => _monitor.OnRetransmit(e.ProcessID, e.saddr, e.sport, e.daddr, e.dport, e.TimeStamp);
            k.TcpIpConnect += e => _monitor.OnTcpOpened(e.ProcessID, e.saddr, e.sport, e.daddr, e.dport, inbound: false, e.TimeStamp);
            k.TcpIpConnectIPV6 += e => _monitor.OnTcpOpened(e.ProcessID, e.saddr, e.sport, e.daddr, e.dport, inbound: false, e.TimeStamp);
            k.TcpIpAccept += e => _monitor.OnTcpOpened(e.ProcessID, e.saddr, e.sport, e.daddr, e.dport, inbound: true, e.TimeStamp);
            k.TcpIpAcceptIPV6 += e => _monitor.OnTcpOpened(e.ProcessID, e.saddr, e.sport, e.daddr, e.dport, inbound: true, e.TimeStamp);

            // Start: a new process; DCStart: the rundown of those already running.
            k.ProcessStart += e => _catalog.OnProcessStart(e.ProcessID, e.ImageFileName);
            k.ProcessDCStart += e => _catalog.OnProcessSeen(e.ProcessID, e.ImageFileName);

            var thread = new Thread(() =>
            {
                try { session.Source.Process(); } // blocks until Dispose stops the session
                catch (Exception e) { Error = e.Message; }
            })
            { IsBackground = true, Name = "Kernel trace", Priority = ThreadPriority.AboveNormal };
            thread.Start();
            return true;
        }
        catch (Exception e)
        {
            Error = e.Message;
            try { _session?.Dispose(); } catch (DllNotFoundException) { } // no ETW on this OS: stopping throws too
            _session = null;
            return false;
        }
    }

    public void Dispose()
    {
        _session?.Dispose(); // StopOnDispose tears the trace session down
        _session = null;
    }
}
