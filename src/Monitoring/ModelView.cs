/*
 * Declares two positional records for per-process and per-endpoint network activity, each holding
 * current, averaged and cumulative receive and transmit figures.
 */
using System;
using System.Text.Json.Serialization;

namespace WeldaDor.Monitoring;

/// <summary>
/// Info is marked JsonIgnore, so System.Text.Json leaves it out of serialized output.
/// </summary>
public sealed record ProcView(
    int Pid,
    string Name,
    string Path,
    string Trust,
    string[] Flags,
    double Rx,
    double Tx,
    double RxAvg,
    double TxAvg,
    long RxTotal,
    long TxTotal,
    int Connections,
    long Retrans,
    bool IsGame,
    bool Internet,
    [property: JsonIgnore] ProcInfo? Info);

/// <summary>
/// FirstSeen is nullable and can be left unset.
/// </summary>
public sealed record EndpointView(
    string Proto,
    string Dir,
    string Remote,
    int RemotePort,
    int LocalPort,
    string Scope,
    string Host,
    string Service,
    int Pid,
    string Process,
    double Rx,
    double Tx,
    double RxAvg,
    double TxAvg,
    long RxTotal,
    long TxTotal,
    DateTime? FirstSeen,
    bool Active,
    bool IsGameServer);
