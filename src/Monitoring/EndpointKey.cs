/*
 * Value-equality key for one process's connection, combining protocol, remote address and both
 * ports.
 */
using System.Net;

namespace WeldaDor.Monitoring;

public readonly record struct EndpointKey(Proto Proto, int Pid, IPAddress Remote, int RemotePort, int LocalPort);
