/*
 * Turns one suspicion alert into the display strings and flags of an alert row, all fixed at
 * construction. It decides whether the remote address gets a web lookup. CanTrust is true only
 * when the process image path was resolved.
 */
using System.Linq;
using Jalteza.Core;
using Jalteza.Core.Models;

namespace Jalteza.App.ViewModels;

public sealed class AlertItemViewModel : IIpLookupTarget
{
    public AlertItemViewModel(SuspicionAlert alert)
    {
        TimeDisplay = alert.Timestamp.LocalDateTime.ToString("HH:mm:ss");
        // Lookup is offered only for a non-null public address. LookupUrl is still built for
        // private addresses, so callers must check CanLookup before using it.
        CanLookup = alert.RemoteAddress is not null && !IpAddressClassifier.IsPrivateOrLocal(alert.RemoteAddress);
        LookupUrl = alert.RemoteAddress is null
            ? string.Empty
            : $"https://www.abuseipdb.com/check/{alert.RemoteAddress}";
        ProcessDisplay = $"{alert.ProcessName} (pid {alert.ProcessId})";
        ImagePath = alert.ImagePath;
        ImagePathDisplay = alert.ImagePath ?? "(path could not be resolved)";
        CanTrust = alert.ImagePath is not null;
        Destination = alert.RemoteAddress is null
            ? $"address unavailable :{alert.RemotePort}"
            : alert.ResolvedHostName is null
                ? $"{alert.RemoteAddress}:{alert.RemotePort}"
                : $"{alert.ResolvedHostName} ({alert.RemoteAddress}:{alert.RemotePort})";
        Severity = alert.Severity;
        SeverityLabel = alert.Severity.ToString().ToUpperInvariant();
        // These are hex colour strings. Any severity other than Critical, High or Medium gets the
        // grey value.
        SeverityBrush = alert.Severity switch
        {
            AlertSeverity.Critical => "#DC2626",
            AlertSeverity.High => "#EA580C",
            AlertSeverity.Medium => "#D97706",
            _ => "#6B7280",
        };
        ReasonsText = string.Join("  ·  ", alert.Reasons.Select(r => r.Description));
    }

    public string TimeDisplay { get; }
    public bool CanLookup { get; }
    public string LookupUrl { get; }
    public string ProcessDisplay { get; }
    public string? ImagePath { get; }
    public string ImagePathDisplay { get; }
    public bool CanTrust { get; }
    public string Destination { get; }
    public AlertSeverity Severity { get; }
    public string SeverityLabel { get; }
    public string SeverityBrush { get; }
    public string ReasonsText { get; }
}
