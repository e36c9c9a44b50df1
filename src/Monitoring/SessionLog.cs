using System.Globalization;
using System.IO;
using System.Text;

namespace WeldaDor.Monitoring;

/// <summary>
/// Everything a session records, in a folder of its own (exports/2026-07-14_20-15-00/).
/// Plain CSV, so it opens in Excel; older sessions get deleted unless kept.
/// KEEP survives that cleanup, kept as a plain file rather than a
/// setting so it's visible when those files are checked by hand.
/// </summary>
public sealed class SessionLog : IDisposable
{
    const string KeepMarker = ".keep";

    readonly object _lock = new();
    readonly StreamWriter _timeline;
    readonly StreamWriter _traffic;
    readonly StreamWriter _connections;
    readonly StreamWriter _events;
    readonly StreamWriter _flows;
    bool _disposed;

    public string Folder { get; }

    /// <summary>
    /// Survives the cleanup of older sessions. Kept as a plain file rather than a
    /// setting on purpose: it's easy to see in the folder itself.
    /// </summary>
    public bool Keep
    {
        get => File.Exists(Path.Combine(Folder, KeepMarker));
        set
        {
            var marker = Path.Combine(Folder, KeepMarker);
            if (value) File.WriteAllText(marker, "Kept by Chroma Guard: this session isn't deleted on close.");
            else File.Delete(marker);
        }
    }

    /// <summary>The session's CSVs, without the KEEP marker standing in for a file.</summary>
    public IEnumerable<FileInfo> Files() => new DirectoryInfo(Folder).EnumerateFiles()
        .Where(f => f.Name != KeepMarker);

    public long SizeBytes() => Files().Sum(f => { f.Refresh(); return f.Length; });

    /// <summary>Everything in the exports folder except the given session and the kept ones.</summary>
    public static void DeleteOldSessions(string root, string except)
    {
        if (!Directory.Exists(root)) return;
        foreach (var dir in Directory.GetDirectories(root))
        {
            if (dir.Equals(except, StringComparison.OrdinalIgnoreCase)) continue;
            if (File.Exists(Path.Combine(dir, KeepMarker))) continue;
            TryDelete(dir);
        }
    }

    /// <summary>Deletes this session's folder.</summary>
    public void DeleteSession() => TryDelete(Folder);

    static void TryDelete(string dir)
    {
        for (var attempt = 0; attempt < 5; attempt++)
            try { Directory.Delete(dir, true); break; }
            catch (DirectoryNotFoundException) { break; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Thread.Sleep(300); } // e.g. Excel holding a CSV open
    }

    public SessionLog(string root)
    {
        Folder = Path.Combine(root, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(Folder);

        _timeline = Open("timeline.csv", "time,download_KBps,upload_KBps,game_download_KBps,game_upload_KBps,app_download_KBps,app_upload_KBps,unattributed_download_KBps,tcp_retransmits,router_ms,internet_ms,game_server_ms,busiest_app,busiest_app_KBps");
        _traffic = Open("traffic.csv", "time,process,pid,download_bytes,upload_bytes,packets_in,packets_out,retransmits");
        _connections = Open("connections.csv", "first_seen,protocol,direction,scope,process,pid,local_port,remote_ip,remote_port,service,exe_path");
        _events = Open("events.csv", "time,severity,category,message");
        _flows = Open("flows.csv", "start,end,protocol,started_by,local_ip,local_port,remote_ip,remote_port,where,app,pid,packets_in,packets_out,bytes_in,bytes_out,tcp_flags,note");
    }

    StreamWriter Open(string name, string header)
    {
        var w = new StreamWriter(Path.Combine(Folder, name), false, new UTF8Encoding(false));
        w.WriteLine(header);
        return w;
    }

    static string Time(long unixSec) => DateTimeOffset.FromUnixTimeSeconds(unixSec).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    static string Kb(double bytes) => (bytes / 1000).ToString("0.0", CultureInfo.InvariantCulture);
    static string Ms(double? ms) => ms?.ToString("0", CultureInfo.InvariantCulture) ?? "";

    /// <summary>Quoted only when it has to be.</summary>
    static string Csv(string value) => value is null ? "" : value.IndexOfAny([',', '"', '\n', '\r']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";

    public void Timeline(TimelinePoint p, string busiest, double busiestRate)
    {
        lock (_lock) if (!_disposed)
        {
            _timeline.WriteLine(string.Join(',', Time(p.T), Kb(p.NicRx), Kb(p.NicTx), Kb(p.GameRx), Kb(p.GameTx),
                Kb(p.Rx), Kb(p.Tx), Kb(p.Unattributed), p.Retrans.ToString(CultureInfo.InvariantCulture),
                Ms(p.RouterMs), Ms(p.InternetMs), Ms(p.GameMs), Csv(busiest), Kb(busiestRate)));
        }
    }

    public void Traffic(long sec, ProcStats p)
    {
        lock (_lock) if (!_disposed)
        {
            _traffic.WriteLine(string.Join(',', Time(sec), Csv(p.Info.Name), p.Pid,
                p.Now.Rx, p.Now.Tx, p.Now.PktIn, p.Now.PktOut, p.Now.Retrans));
        }
    }

    public void Connection(EndpointStats e)
    {
        var k = e.Key;
        var service = IpUtil.Service(k.Proto, e.Dir == Direction.Inbound ? k.LocalPort : k.RemotePort);
        lock (_lock) if (!_disposed)
        {
            _connections.WriteLine(string.Join(',', e.FirstSeen.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                k.Proto.ToString().ToUpperInvariant(), e.Dir.ToString().ToLowerInvariant(), e.Scope,
                Csv(e.Proc.Info.Name), k.Pid, k.LocalPort, k.Remote, k.RemotePort, Csv(service), Csv(e.Proc.Info.Path)));
        }
    }

    public void Event(Alert a)
    {
        lock (_lock) if (!_disposed)
        {
            _events.WriteLine(string.Join(',', a.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                a.Severity, a.Category, Csv(a.Message)));
        }
    }

    public void Flow(Flow f)
    {
        string Stamp(DateTime utc) => utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

        var k = f.Key;
        var proto = k.Proto switch { Ipv4Types.Tcp => "TCP", Ipv4Types.Udp => "UDP", Ipv4Types.Icmp => "ICMP", Ipv4Types.IcmpV6 => "ICMPv6", Ipv4Types.Igmp => "IGMP", _ => k.Proto.ToString(CultureInfo.InvariantCulture) };

        var flags = new List<string>(5);
        if ((f.Flags & TcpFlagBits.Syn) != 0) flags.Add("SYN");
        if ((f.Flags & TcpFlagBits.Ack) != 0) flags.Add("ACK");
        if ((f.Flags & TcpFlagBits.Psh) != 0) flags.Add("PSH");
        if ((f.Flags & TcpFlagBits.Fin) != 0) flags.Add("FIN");
        if ((f.Flags & TcpFlagBits.Reset) != 0) flags.Add("RST");

        lock (_lock) if (!_disposed)
        {
            _flows.WriteLine(string.Join(',', Stamp(f.First), Stamp(f.Last), proto, f.Initiator, k.Local, k.LocalPort,
                k.Remote, k.RemotePort, f.Scope, Csv(f.App ?? "(no app)"), f.Pid?.ToString(CultureInfo.InvariantCulture) ?? "",
                f.PktIn, f.PktOut, f.BytesIn, f.BytesOut, string.Join(' ', flags),
                f.Unsolicited ? "unsolicited" : ""));
        }
    }

    public void Error(string message)
    {
        lock (_lock) if (!_disposed)
        {
            File.AppendAllText(Path.Combine(Folder, "errors.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
        }
    }

    /// <summary>Any other text worth keeping with the session.</summary>
    public void WriteText(string name, string content) => File.WriteAllText(Path.Combine(Folder, name), content);

    /// <summary>Puts buffered rows on disk without closing.</summary>
    public void Flush()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _timeline.Flush();
            _traffic.Flush();
            _connections.Flush();
            _events.Flush();
            _flows.Flush();
        }
    }

    public void Dispose()
    {
        // Everything else checks `_disposed` under `_lock`; Dispose takes the same lock
        // so no write lands on a StreamWriter that's already closed.
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _timeline.Dispose();
            _traffic.Dispose();
            _connections.Dispose();
            _events.Dispose();
            _flows.Dispose();
        }
    }
}
