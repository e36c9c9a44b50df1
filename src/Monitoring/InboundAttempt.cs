using System.Net;

namespace WeldaDor.Monitoring;

/// <summary>
/// Inbound attempts from one remote, collapsed into one row with a count and the
/// times of the first and the last attempt.
/// </summary>
public sealed class InboundAttempt
{
    public InboundAttempt(IPAddress remote, string proto, int port, string what, string scope, DateTime first)
    {
        Remote = remote;
        Proto = proto;
        Port = port;
        What = what;
        Scope = scope;
        First = first;
        // Last starts equal to First, so a row for one attempt spans no time.
        Last = first;
    }
    public IPAddress Remote { get; }
    public string Proto { get; }
    public int Port { get; }
    /// <summary>What was seen of the attempt.</summary>
    public string What { get; }
    /// <summary>The scope of the remote address, fixed when the row is created.</summary>
    public string Scope { get; }
    public DateTime First { get; }
    public DateTime Last;
    /// <summary>
    /// Count starts at zero, because the constructor doesn't count the attempt that created the
    /// row.
    /// </summary>
    public int Count;
}
