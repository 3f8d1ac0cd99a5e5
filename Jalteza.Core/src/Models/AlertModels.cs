/*
 * Immutable alert data about one process's remote connection, with a severity and the scored
 * reasons behind it.
 */
using System;
using System.Collections.Generic;

namespace Jalteza.Core.Models;

/// <summary>
/// Values run 0 to 3 in rising order.
/// </summary>
public enum AlertSeverity
{
    Low,
    Medium,
    High,
    Critical,
}

public sealed record AlertReason(
    string Code,
    string Description,
    int Score);

public sealed record SuspicionAlert(
    DateTimeOffset Timestamp,
    int ProcessId,
    string ProcessName,
    string? ImagePath,
    string RemoteAddress,
    int RemotePort,
    string? ResolvedHostName,
    AlertSeverity Severity,
    IReadOnlyList<AlertReason> Reasons);
