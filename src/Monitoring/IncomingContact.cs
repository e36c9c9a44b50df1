using System.Net;

namespace WeldaDor.Monitoring;

/// <summary>
/// One incoming contact from a remote address, with the ports, protocol and the
/// application it reached.
/// </summary>
public readonly record struct IncomingContact(
    DateTime Time, IPAddress Ip, int RemotePort, int LocalPort, string Proto, string App, bool Game);
