using System.Net;

namespace WeldaDor.Monitoring;

/// <summary>
/// Identity of one flow: protocol, local end and remote end.
/// </summary>
public readonly record struct FlowKey(byte Proto, IPAddress Local, int LocalPort, IPAddress Remote, int RemotePort);
