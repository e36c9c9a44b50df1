namespace WeldaDor.Monitoring;

/// <summary>
/// One row in the packet timeline.
/// </summary>
public readonly record struct LiveEntry(long Seq, long Ms, bool Out, string Proto, string Remote, int RemotePort,
    int LocalPort, int Len, string App, string Kind, string Note, byte[] Frame);
