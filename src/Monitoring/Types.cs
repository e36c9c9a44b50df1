/*
 * Immutable record types for alerts and for timeline samples of traffic, retransmissions and
 * latencies.
 */
namespace WeldaDor.Monitoring;

public sealed record Alert(long Id, DateTime Time, string Severity, string Category, string Message);

/// <summary>
/// Nullable latencies keep a missing measurement distinct from a measured zero.
/// </summary>
public sealed record TimelinePoint(
    long T,
    double Rx, double Tx, double GameRx, double GameTx,
    double NicRx, double NicTx, double Unattributed,
    double Retrans,
    double? RouterMs, double? InternetMs, double? GameMs);
