namespace WeldaDor.Monitoring;

/// <summary>One flow with its packet and byte counters and its owning process.</summary>
public sealed class Flow
{
    /// <summary>
    /// The constructor leaves Pid, App and OwnerChecked unset, so a new flow starts with no owner
    /// and a default check time.
    /// </summary>
    public Flow(FlowKey key, DateTime first, string scope)
    {
        Key = key;
        First = first;
        Scope = scope;
        // "?" reads as "we don't know yet" who started the flow.
        Initiator = "?";
    }
    public FlowKey Key { get; }
    public DateTime First { get; }

    public DateTime Last;
    public string Initiator;
    public long PktIn, PktOut, BytesIn, BytesOut;
    public byte Flags;
    public int? Pid;
    public string App;
    public DateTime OwnerChecked;
    public string Scope { get; }
    public bool Unsolicited;
}
