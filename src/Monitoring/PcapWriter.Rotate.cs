using System.Buffers.Binary;

namespace WeldaDor.Monitoring;

public sealed partial class PcapWriter
{
    /// <summary>
    /// Closes the current file and opens the next one with the pcap global header; the oldest
    /// file goes once MaxFiles are kept. False when nothing can be written (low disk: Paused says why).
    /// </summary>
    bool Rotate()
    {
        _stream?.Dispose();
        _stream = null;
        try
        {
            var free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_folder))!).AvailableFreeSpace;
            if (free < MinFreeBytes)
            {
                Paused = $"Packet capture paused: only {Fmt.Size(free)} free on the disk.";
                return false;
            }

            Directory.CreateDirectory(_folder);
            var path = Path.Combine(_folder, $"capture-{_index + 1:D3}.pcap");
            var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);

            // Global header: magic, version 2.4, GMT offset, accuracy, snap length, LINKTYPE_ETHERNET.
            Span<byte> header = stackalloc byte[24];
            BinaryPrimitives.WriteUInt32LittleEndian(header, 0xA1B2C3D4);
            BinaryPrimitives.WriteUInt16LittleEndian(header[4..], 2);
            BinaryPrimitives.WriteUInt16LittleEndian(header[6..], 4);
            BinaryPrimitives.WriteInt32LittleEndian(header[8..], 0);
            BinaryPrimitives.WriteUInt32LittleEndian(header[12..], 0);
            BinaryPrimitives.WriteUInt32LittleEndian(header[16..], SnapLength);
            BinaryPrimitives.WriteUInt32LittleEndian(header[20..], 1);
            stream.Write(header);

            _stream = stream;
            _index++;
            CurrentFile = path;
            _fileBytes = header.Length;
            TotalBytes += header.Length;
            _files.Enqueue(path);
            while (_files.Count > MaxFiles)
            {
                File.Delete(_files.Dequeue());
                DroppedFiles++;
            }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
