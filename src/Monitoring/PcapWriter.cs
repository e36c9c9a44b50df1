/*
 * Appends captured packets as pcap records to files in a folder. It calls Rotate when no file is
 * open or the current one has reached 50 MB, and drops the packet if Rotate fails. Each record is
 * a 16-byte header, then an Ethernet header rebuilt from the MACs and EtherType, then the layer-3
 * bytes cut so the captured part is at most 160 bytes. Nothing is written while Paused is set.
 */
using System.Buffers.Binary;

namespace WeldaDor.Monitoring;

/// <summary>
/// Circular pcap: ~50 MB files, at most 300 MB in total.
/// </summary>
public sealed partial class PcapWriter : IDisposable
{
    private readonly string _folder;
    private readonly Queue<string> _files = new();
    private FileStream? _stream;
    private int _index;
    private long _fileBytes;

    public const int SnapLength = 160;       // L2+L3+L4 headers
    private const long RotateBytes = 50L * 1024 * 1024;
    private const int MaxFiles = 6;          // 6 × 50 MB = the 300 MB total cap
    private const long MinFreeBytes = 2L * 1024 * 1024 * 1024;
    public const long CapBytes = 300L * 1024 * 1024;

    public PcapWriter(string folder) => _folder = folder;

    public long TotalBytes { get; private set; }
    public string? CurrentFile { get; private set; }
    public int DroppedFiles { get; private set; }
    public string? Paused { get; private set; }

    public void Write(DateTime utc, ulong dstMac, ulong srcMac, ushort etherType, ReadOnlySpan<byte> l3)
    {
        if (Paused != null) return;
        if (_stream == null || _fileBytes >= RotateBytes)
            if (!Rotate()) return;

        // Example: 1486 bytes of layer 3 give orig 1500 and incl 160, so 146 layer-3 bytes follow
        // the rebuilt header.
        int orig = 14 + l3.Length, incl = Math.Min(orig, SnapLength);
        long t = utc.Ticks - DateTime.UnixEpoch.Ticks;
        Span<byte> rec = stackalloc byte[16 + 14];
        BinaryPrimitives.WriteUInt32LittleEndian(rec, (uint)(t / TimeSpan.TicksPerSecond));
        // The leftover 100 ns ticks divided by 10 give microseconds.
        BinaryPrimitives.WriteUInt32LittleEndian(rec[4..], (uint)(t % TimeSpan.TicksPerSecond / 10)); // µs
        BinaryPrimitives.WriteUInt32LittleEndian(rec[8..], (uint)incl);
        BinaryPrimitives.WriteUInt32LittleEndian(rec[12..], (uint)orig);
        FrameParser.WriteMac(rec[16..], dstMac);
        FrameParser.WriteMac(rec[22..], srcMac);
        BinaryPrimitives.WriteUInt16BigEndian(rec[28..], etherType);
        _stream.Write(rec);
        _stream.Write(l3[..(incl - 14)]);
        _fileBytes += 16 + incl; TotalBytes += 16 + incl;
    }

    public void Flush() => _stream?.Flush();

    public void Dispose() => _stream?.Dispose();
}
