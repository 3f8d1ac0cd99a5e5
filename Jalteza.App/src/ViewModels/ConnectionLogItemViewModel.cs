/*
 * Turns one observed connection into the display strings, locality flags and precomputed search
 * text of a connection-log row. All values are fixed when the row is built.
 */
using Jalteza.Core;
using Jalteza.Core.Models;

namespace Jalteza.App.ViewModels;

public sealed class ConnectionLogItemViewModel : IIpLookupTarget
{
    public ConnectionLogItemViewModel(ConnectionObservation connection)
    {
        TimeDisplay = connection.Timestamp.LocalDateTime.ToString("HH:mm:ss");
        ProcessDisplay = $"{connection.ProcessName} (pid {connection.ProcessId})";
        Detail = connection.RemoteAddress is null
            ? $"{connection.Direction} → address unavailable :{connection.RemotePort}"
            : connection.ResolvedHostName is null
                ? $"{connection.Direction} → {connection.RemoteAddress}:{connection.RemotePort}"
                : $"{connection.Direction} → {connection.ResolvedHostName} ({connection.RemoteAddress}:{connection.RemotePort})";
        Direction = connection.Direction;
        // IsLocal and CanLookup are mutually exclusive, and both are false when the address is
        // missing.
        IsLocal = connection.RemoteAddress is not null && IpAddressClassifier.IsPrivateOrLocal(connection.RemoteAddress);
        CanLookup = connection.RemoteAddress is not null && !IpAddressClassifier.IsPrivateOrLocal(connection.RemoteAddress);
        LookupUrl = connection.RemoteAddress is null
            ? string.Empty
            : $"https://www.abuseipdb.com/check/{connection.RemoteAddress}";
        // A null host name or address interpolates as empty text. That leaves extra spaces in the
        // search text, but no literal "null" for a search to match.
        SearchableText =
            $"{connection.ProcessName} {connection.Direction} {connection.RemoteAddress} {connection.ResolvedHostName} {connection.RemotePort}"
            .ToLowerInvariant();
    }

    public string TimeDisplay { get; }
    public string ProcessDisplay { get; }
    public string Detail { get; }
    public ConnectionDirection Direction { get; }
    public bool IsLocal { get; }
    public bool CanLookup { get; }
    public string LookupUrl { get; }

    /// <summary>
    /// Lowercased concatenation of every field the search box can match against,
    /// precomputed once so filtering thousands of rows per keystroke doesn't
    /// allocate on every comparison.
    /// </summary>
    public string SearchableText { get; }
}
