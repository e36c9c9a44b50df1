using System.Buffers;
using System.Buffers.Binary;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;

namespace WeldaDor.Monitoring;

/// <summary>
/// Live capture from the NDIS packet capture ETW provider. Fragmented frames are reassembled
/// per processor and handed to the analyzer as whole frames.
/// </summary>
public sealed class NdisCapture : IDisposable
{
    static readonly Guid Provider = new("2ED6006E-4729-4609-B423-3EE7BCD678EF");

    // Keywords:
    const ulong kwEthernet = 1ul;
    const ulong kwWifi = 0x10000ul;
    const ulong kwStart = 0x4000_0000ul;    // first fragment
    const ulong kwEnd = 0x8000_0000ul;      // last fragment
    const ulong kwSend = 0x1_0000_0000ul;   // OS→network
    const ulong kwReceive = 0x2_0000_0000ul;
    const ulong kwPacket = 0x400_0000_0000ul;

    // Packet fragment event ID, decimal — Microsoft-Windows-NDIS-PacketCapture.
    const int PacketFragmentEvent = 1001;
    const ulong KeywordMask =
        kwEthernet | kwWifi |
        kwStart | kwEnd | kwSend | kwReceive |
        kwPacket;

    readonly PacketAnalyzer _analyzer;
    readonly string _sessionName;
    readonly Dictionary<int, ArrayBufferWriter<byte>> _partial = new();
    TraceEventSession _session;

    public NdisCapture(PacketAnalyzer analyzer, string instance)
    {
        _analyzer = analyzer;
        _sessionName = "WeldaDor-Packets-" + instance;
    }

    public string Error { get; private set; }
    public int EventsLost => _session?.EventsLost ?? 0;

    public bool Start()
    {
        try
        {
            _session = new TraceEventSession(_sessionName, TraceEventSessionOptions.Create)
            {
                StopOnDispose = true,
                BufferSizeMB = 128,   // ETW buffers absorb wake-ups while the GC or JIT pauses
            };
            var session = _session;

            // Ethernet and Wi-Fi frames with their fragment boundaries and direction.
            session.EnableProvider(Provider, TraceEventLevel.Verbose, KeywordMask);
            session.Source.AllEvents += OnEvent;

            var thread = new Thread(() =>
            {
                try { session.Source.Process(); } // blocks until Dispose stops the session
                catch (Exception e) { Error = e.Message; }
            })
            { IsBackground = true, Name = "Packets", Priority = ThreadPriority.AboveNormal };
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

    private byte[] _buffer = new byte[4096];

    private void OnEvent(TraceEvent e)
    {
        if ((int)e.ID != PacketFragmentEvent) return;

        var len = e.EventDataLength;
        if (len < 12) return;
        if (len > _buffer.Length) _buffer = new byte[Math.Max(len, _buffer.Length * 2)];
        e.EventData(_buffer, 0, 0, len);

        uint nicIndex = BinaryPrimitives.ReadUInt32LittleEndian(_buffer);
        int fragLen = (int)BinaryPrimitives.ReadUInt32LittleEndian(_buffer.AsSpan(8));
        if (fragLen <= 0 || 12 + fragLen > len) return;

        // Filter to the selected adapter's stream (0 = all).
        var want = _analyzer.InterfaceIndex;
        if (want != 0 && nicIndex != want) return;

        ulong kw = (ulong)e.Keywords;
        bool wifi = (kw & kwWifi) != 0;
        // Direction from the send/receive keywords; unknown when neither is set.
        bool? outbound = (kw & kwSend) != 0 ? true : (kw & kwReceive) != 0 ? false : null;

        var data = _buffer.AsSpan(12, fragLen);
        bool start = (kw & kwStart) != 0, end = (kw & kwEnd) != 0;
        if (start && end) { _analyzer.OnFrame(data, wifi, outbound, e.TimeStamp); return; }

        int proc = e.ProcessorNumber;      // reassembly is per-processor
        if (start) _partial[proc] = new ArrayBufferWriter<byte>(Math.Max(fragLen * 2, 2048));
        if (!_partial.TryGetValue(proc, out var buf)) return;
        buf.Write(data);
        if (buf.WrittenCount > 256 * 1024) { _partial.Remove(proc); return; } // runaway guard
        if (!end) return;
        _partial.Remove(proc);
        _analyzer.OnFrame(buf.WrittenSpan, wifi, outbound, e.TimeStamp);
    }

    public void Dispose()
    {
        _session?.Dispose(); // StopOnDispose tears the trace session down
        _session = null;
    }
}
