using Jalteza.Core.Models;

namespace Jalteza.Core;

/// <summary>
/// Decides whether an observed connection is worth surfacing to the user. A connection only
/// becomes an alert when the process is unknown to the user AND something about it stacks up:
/// the destination is a public IP no DNS lookup ever preceded, the port is uncommon, or the
/// process itself has questionable provenance.
/// </summary>
public sealed class SuspicionEngine
{
    // Ports a well-behaved desktop app might legitimately talk to. Everything else is "uncommon".
    private static readonly HashSet<int> CommonPorts =
    [
        20, 21, 22, 25, 53, 80, 110, 123, 143, 443, 445, 465, 587, 993, 995,
        3389, 8080, 8443,
    ];

    private static readonly TimeSpan AlertCooldown = TimeSpan.FromMinutes(5);

    private readonly TrustedProcessStore _trustedProcessStore;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _dnsResolvedAddresses;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> _lastAlertedAt;

    public SuspicionEngine(TrustedProcessStore trustedProcessStore)
    {
        _trustedProcessStore = trustedProcessStore;
        _dnsResolvedAddresses = new System.Collections.Concurrent.ConcurrentDictionary<string, byte>();
        _lastAlertedAt = new System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset>();
    }

    /// <summary>
    /// Addresses are kept for the engine's whole lifetime and never expire, so one lookup clears
    /// the no-dns check for that IP from then on.
    /// </summary>
    public void RecordDnsResolution(IEnumerable<string> resolvedAddresses)
    {
        foreach (var address in resolvedAddresses)
        {
            _dnsResolvedAddresses[address] = 1;
        }
    }

    public SuspicionAlert? Evaluate(ConnectionObservation connection, ProcessInfo process)
    {
        if (connection.Direction != ConnectionDirection.Outbound) return null;
        // Trusted programs are skipped before any scoring, so they never alert, whatever the port
        // or destination.
        if (_trustedProcessStore.IsTrusted(process.ImagePath)) return null;

        var reasons = new List<AlertReason>();

        var ip = connection.RemoteAddress;
        // A resolved host name on the connection itself also counts as a prior lookup.
        if (ip is not null
            && connection.ResolvedHostName is null
            && !_dnsResolvedAddresses.ContainsKey(ip)
            && !IpAddressClassifier.IsPrivateOrLocal(ip))
        {
            reasons.Add(new AlertReason("no-dns",
                "Connected to a public IP with no DNS lookup observed first", 2));
        }

        if (!CommonPorts.Contains(connection.RemotePort))
        {
            reasons.Add(new AlertReason("uncommon-port",
                $"Uncommon destination port {connection.RemotePort}", 1));
        }

        if (process.IsAccessDenied || process.ImagePath is null)
        {
            // A few "both an uncommon port and an unreadable image path" hits is the normal
            // shape of legitimate third-party software (security suites, VPNs, enterprise
            // agents), not an indicator by itself. Don't dress the same handful of weak
            // signals up as a "Medium" finding just because we also couldn't read the .exe.
            // Only contribute a (0-weight) note explaining why, if at least one real signal
            // is already present.
            if (reasons.Count > 0)
            {
                var why = process.IsAccessDenied
                    ? "access denied, consistent with a protected system process rather than tampering"
                    : "the process exited before it could be inspected";
                reasons.Add(new AlertReason("details-unavailable",
                    $"Path/signature unavailable — {why}", 0));
            }
        }
        else
        {
            // Signature and location are only judged when the image path was readable.
            if (!process.IsSigned)
            {
                reasons.Add(new AlertReason("unsigned", "Windows does not trust this binary's signature", 2));
            }
            else if (reasons.Count > 0 && process.Publisher is not null)
            {
                reasons.Add(new AlertReason("signed-by", $"Signed by {process.Publisher}", 0));
            }

            if (process.IsUnusualLocation)
            {
                reasons.Add(new AlertReason("unusual-location",
                    $"Running from {process.ImagePath}, a common malware staging location", 3));
            }
        }

        // Zero-weight notes never start an alert on their own, because they are only added once
        // another reason is present.
        if (reasons.Count == 0) return null;

        // Falls back to the image name when the path is unknown, so unreadable processes with the
        // same name share one cooldown.
        var key = $"{process.ImagePath ?? process.ImageName}|{connection.RemoteAddress}|{connection.RemotePort}";
        // Within five minutes of the last alert, the same process, address and port are
        // suppressed; a connection at 12:04 after an alert at 12:00 returns null.
        if (_lastAlertedAt.TryGetValue(key, out var lastAlertedAt)
            && connection.Timestamp - lastAlertedAt < AlertCooldown)
        {
            return null;
        }

        // Only alerts that are actually emitted reset the cooldown, so suppressed repeats never
        // extend it.
        _lastAlertedAt[key] = connection.Timestamp;

        var totalScore = reasons.Sum(r => r.Score);
        // Scores add up; for example no-dns 2, uncommon-port 1 and unsigned 2 give 5, which is
        // High.
        var severity = totalScore switch
        {
            >= 6 => AlertSeverity.Critical,
            >= 4 => AlertSeverity.High,
            >= 2 => AlertSeverity.Medium,
            _ => AlertSeverity.Low,
        };

        return new SuspicionAlert(
            connection.Timestamp,
            connection.ProcessId,
            process.ImageName,
            process.ImagePath,
            connection.RemoteAddress,
            connection.RemotePort,
            connection.ResolvedHostName,
            severity,
            reasons);
    }
}
