/*
 * Two immutable records carry a snapshot of a server's status: host and runtime facts, resource
 * use, counts of organizations, users, devices and sessions, and the health of four services, each
 * described by a ServiceState. Members marked required must be set in an object initializer or
 * construction fails to compile; the rest default to zero.
 */
using System;

namespace EvnoNo.Protocol.Contracts;

public sealed record SystemStatus
{
    public required string ServerName { get; init; }

    public required string Version { get; init; }

    public required string Environment { get; init; }

    public required string Framework { get; init; }

    public required string OperatingSystem { get; init; }

    public required string MachineName { get; init; }

    public DateTimeOffset StartedAt { get; init; }

    /// <summary>
    /// Stored apart from StartedAt; nothing here derives one from the other or keeps them
    /// consistent.
    /// </summary>
    public long UptimeSeconds { get; init; }

    public int ProcessorCount { get; init; }

    public long MemoryBytes { get; init; }

    public long ManagedMemoryBytes { get; init; }

    public int ThreadCount { get; init; }

    public required ServiceState Database { get; init; }

    public required ServiceState Relay { get; init; }

    public required ServiceState Signalling { get; init; }

    public required ServiceState Email { get; init; }

    public int Organizations { get; init; }

    public int Users { get; init; }

    public int Devices { get; init; }

    public int DevicesOnline { get; init; }

    public int SessionsActive { get; init; }

    public long SessionsTotal { get; init; }

    public long BytesRelayed { get; init; }

    public int PanelsListening { get; init; }

    public long DatabaseSizeBytes { get; init; }
}

/// <summary>
/// Detail and LatencyMs are optional and stay null unless set.
/// </summary>
public sealed record ServiceState
{
    public required string Name { get; init; }

    public required string State { get; init; }

    public string? Detail { get; init; }

    public double? LatencyMs { get; init; }
}
