using System;
using System.Runtime.InteropServices;

namespace WeldaDor.Monitoring;

/// <summary>One second's accumulated traffic (one slot of a rolling window).</summary>
public readonly record struct Sample(
    long Rx, long Tx, long PktIn, long PktOut, long Retrans);

/// <summary>
/// A fixed ring of per-second slots, indexed by absolute second modulo the ring size, so any
/// trailing window is an O(window) sum with no scanning or allocation — and no manual
/// bookkeeping. Seconds older than the last 15 are ignored; nothing here evicts anything.
/// </summary>
public sealed class SecondBuckets
{
    /// <summary>
    /// There are slots for 16 seconds, but Add keeps only the newest 15.
    /// </summary>
    public const int Size = 16;

    // A slot is stamped with the second it covers; a stale stamp is simply overwritten.
    [StructLayout(LayoutKind.Sequential)]
    private struct Slot { public long Sec, Rx, Tx, PktIn, PktOut, Retrans; }

    private readonly Slot[] _slots = new Slot[Size];
    private long _newest;           // The latest second ever written.

    public void Add(long sec, long rx = 0, long tx = 0,
                    long pktIn = 0, long pktOut = 0, long retrans = 0)
    {
        // With _newest = 100, second 85 is dropped and 86..100 are kept. Seconds must be
        // non-negative, since sec % Size indexes the array.
        if (sec <= _newest - Size + 1) return;   // Too old to be kept in the ring.
        if (sec > _newest) _newest = sec;
        ref var slot = ref _slots[sec % Size];
        // The slot last held a second 16 apart (e.g. 101 before 117), so it starts fresh instead
        // of adding onto stale totals.
        if (slot.Sec != sec) slot = new Slot { Sec = sec };
        slot.Rx += rx; slot.Tx += tx; slot.PktIn += pktIn; slot.PktOut += pktOut;
        slot.Retrans += retrans;
    }

    /// <summary>The totals for one second (all zero when nothing was seen, or it has rolled off).</summary>
    public Sample Get(long sec)
    {
        // A slot that has been reused by another second reports zero for this one.
        ref var slot = ref _slots[sec % Size];
        return slot.Sec == sec
            ? new Sample(slot.Rx, slot.Tx, slot.PktIn, slot.PktOut, slot.Retrans)
            : default;
    }

    /// <summary>
    /// Both ends are inclusive, and from &gt; to gives zero. Seconds the ring no longer holds read
    /// as zero.
    /// </summary>
    public (long Rx, long Tx) Bytes(long from, long to)
    {
        long rx = 0, tx = 0;
        for (long s = from; s <= to; s++) { var b = Get(s); rx += b.Rx; tx += b.Tx; }
        return (rx, tx);
    }

    public long Packets(long from, long to)
    {
        long n = 0;
        for (long s = from; s <= to; s++) { var b = Get(s); n += b.PktIn + b.PktOut; }
        return n;
    }

    public long PacketsIn(long from, long to)
    {
        long n = 0;
        for (long s = from; s <= to; s++) n += Get(s).PktIn;
        return n;
    }
}

/// <summary>
/// Running totals plus per-second trailing averages over a fixed 10-second window. Its whole
/// memory is the second-bucket ring, so no entry per packet is retained anywhere, and
/// per-second counts are averaged over every second the window covers, active or not.
/// </summary>
public class Counter
{
    public readonly SecondBuckets Buckets = new();

    public long RxTotal, TxTotal;
    public long PktInTotal, PktOutTotal;
    public long RetransTotal;
    public long LastActiveSec;
    public Sample Now;
    public double RxAvg, TxAvg;         // Bytes per second over the window.

    /// <summary>Records one packet's bytes in and out.</summary>
    public void Add(long sec, bool inbound, int bytes)
    {
        // The totals grow even when Buckets drops the second as too old.
        if (inbound)
        {
            RxTotal += bytes; PktInTotal++;
            Buckets.Add(sec, rx: bytes, pktIn: 1);
        }
        else
        {
            TxTotal += bytes; PktOutTotal++;
            Buckets.Add(sec, tx: bytes, pktOut: 1);
        }
        // This value only moves forward, so a late packet never pulls it back. Retransmissions do
        // not count as activity.
        if (sec > LastActiveSec) LastActiveSec = sec;
    }

    /// <summary>Records one TCP retransmission.</summary>
    public void AddRetrans(long sec)
    {
        RetransTotal++;
        Buckets.Add(sec, retrans: 1);
    }

    /// <summary>Computes the per-second trailing averages — run once per tick.</summary>
    public void Settle(long sec)
    {
        Now = Buckets.Get(sec);
        (long rx, long tx) = Buckets.Bytes(sec - 9, sec);
        // This always divides by 10, the number of seconds in sec-9..sec, whether active or not:
        // 5000 bytes in a single second gives 500. The window fits within the 15 seconds the ring
        // keeps.
        RxAvg = rx / 10.0;
        TxAvg = tx / 10.0;
    }

    /// <summary>Drops the per-second state.</summary>
    public void Clear()
    {
        // Totals and buckets are kept, so the next Settle rebuilds these values from the buckets.
        Now = default;
        RxAvg = TxAvg = 0;
    }
}

/// <summary>A process's running totals.</summary>
public sealed class ProcStats : Counter
{
    public ProcStats(int pid, ProcInfo info, long firstSeenSec)
    {
        Pid = pid;
        Info = info;
        FirstSeenSec = firstSeenSec;
    }

    public int Pid { get; }
    /// <summary>What the process is.</summary>
    public ProcInfo Info { get; }
    public long FirstSeenSec { get; }
}

/// <summary>One endpoint's running totals, owned by one process.</summary>
public sealed class EndpointStats : Counter
{
    public EndpointStats(EndpointKey key, ProcStats proc,
                         Direction dir, DateTime firstSeen, string scope)
    {
        Key = key;
        Proc = proc;
        Dir = dir;
        FirstSeen = firstSeen;
        Scope = scope;
    }

    public EndpointKey Key { get; }
    /// <summary>The owning process — shared rather than copied.</summary>
    public ProcStats Proc { get; }
    /// <summary>
    /// Dir is the only property that can change after construction.
    /// </summary>
    public Direction Dir { get; set; }
    public DateTime FirstSeen { get; }
    public string Scope { get; }
}
