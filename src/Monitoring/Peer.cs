using System.Net;

namespace WeldaDor.Monitoring;

/// <summary>
/// A remote IP this machine has talked to, with running totals, kept even after the
/// connection closed.
/// </summary>
public sealed class Peer : Counter
{
    public Peer(IPAddress ip, string app, int? pid, DateTime first, bool theyStarted, string scope)
    {
        Ip = ip;
        App = app;
        Pid = pid;
        First = first;
        TheyStarted = theyStarted;
        Scope = scope;
    }
    public IPAddress Ip { get; }
    /// <summary>
    /// App, Pid and Scope are get-only, so they stay as first seen for the peer's life.
    /// </summary>
    public string App { get; }
    public int? Pid { get; }
    public DateTime First { get; }
    public DateTime Last;
    /// <summary>
    /// Each port holds one value and starts at zero.
    /// </summary>
    public int RemotePort;
    public int LocalPort;
    /// <summary>The protocols this remote has been contacted over, as a bitmask.</summary>
    public byte Protos;
    public bool TheyStarted { get; }
    public string Scope { get; }
}
