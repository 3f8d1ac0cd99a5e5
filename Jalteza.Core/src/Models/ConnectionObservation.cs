/*
 * Immutable record of one connection a process made; the remote address and host name may be null.
 */
namespace Jalteza.Core.Models;

public sealed record ConnectionObservation(
    DateTimeOffset Timestamp,
    int ProcessId,
    string ProcessName,
    ConnectionDirection Direction,
    string? RemoteAddress,
    int RemotePort,
    string? ResolvedHostName);
