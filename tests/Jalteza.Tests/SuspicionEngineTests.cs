/*
 * Drives SuspicionEngine with built observations to check which reasons it finds, how they set
 * severity, and when it returns null for trust, direction or repeats. Each test gets its own trust
 * file and engine, since xUnit builds a new instance per test.
 */
using Jalteza.Core;
using Jalteza.Core.Models;

namespace Jalteza.Tests;

public sealed class SuspicionEngineTests : IDisposable
{
    private const string ToolPath = @"C:\Tools\agent.exe";
    private static readonly DateTimeOffset Noon = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A fresh file name per instance keeps trust from one test out of the next; Dispose deletes
    /// it.
    /// </summary>
    private readonly string _trustFile = Path.Combine(Path.GetTempPath(), $"jalteza-{Guid.NewGuid():N}.json");
    private readonly TrustedProcessStore _store;
    private readonly SuspicionEngine _engine;

    public SuspicionEngineTests()
    {
        _store = new TrustedProcessStore(_trustFile);
        _engine = new SuspicionEngine(_store);
    }

    public void Dispose() => File.Delete(_trustFile);

    /// <summary>
    /// Defaults describe the alerting case: outbound, public address, port 4444, no host name,
    /// process id 42.
    /// </summary>
    private static ConnectionObservation Connect(
        string? address = "203.0.113.7", int port = 4444, DateTimeOffset? at = null,
        ConnectionDirection direction = ConnectionDirection.Outbound, string? hostName = null) =>
        new(at ?? Noon, 42, "agent", direction, address, port, hostName);

    /// <summary>
    /// Every process here is unsigned; the flags switch on the other reasons.
    /// </summary>
    private static ProcessInfo Process(
        string? path = ToolPath, bool unusual = false, bool accessDenied = false) =>
        new(42, 1, "agent", path, Noon, IsSigned: false, IsUnusualLocation: unusual, IsAccessDenied: accessDenied);

    private static string[] Codes(SuspicionAlert? alert) => alert!.Reasons.Select(r => r.Code).ToArray();

    [Fact]
    public void UnsignedProcessReachingAnUnresolvedPublicIpOnAnUncommonPortIsHigh()
    {
        var alert = _engine.Evaluate(Connect(), Process());

        Assert.Equal(AlertSeverity.High, alert!.Severity);
        // Three reasons with no unusual location give High.
        Assert.Equal(["no-dns", "uncommon-port", "unsigned"], Codes(alert));
        Assert.Equal("203.0.113.7", alert.RemoteAddress);
    }

    [Fact]
    public void UnusualLocationOnTopIsCritical()
    {
        var alert = _engine.Evaluate(Connect(), Process(unusual: true));

        Assert.Equal(AlertSeverity.Critical, alert!.Severity);
        Assert.Contains("unusual-location", Codes(alert));
    }

    [Fact]
    public void TrustedProgramsAndInboundConnectionsNeverAlert()
    {
        Assert.Null(_engine.Evaluate(Connect(direction: ConnectionDirection.Inbound), Process()));

        // The upper-case path still matches, so trust ignores case.
        _store.Trust(ToolPath.ToUpperInvariant());
        Assert.Null(_engine.Evaluate(Connect(), Process()));
    }

    [Fact]
    public void PriorLookupHostNameOrPrivateAddressDropsNoDns()
    {
        // An address seen in a lookup counts as resolved later.
        _engine.RecordDnsResolution(["198.51.100.1"]);

        Assert.DoesNotContain("no-dns", Codes(_engine.Evaluate(Connect("198.51.100.1"), Process())));
        Assert.DoesNotContain("no-dns", Codes(_engine.Evaluate(Connect(hostName: "update.example"), Process())));
        Assert.DoesNotContain("no-dns", Codes(_engine.Evaluate(Connect("192.168.1.20"), Process())));
    }

    [Fact]
    public void SameProcessAddressAndPortIsSuppressedForFiveMinutesFromTheLastEmittedAlert()
    {
        // Trace: noon emits, noon+4 on the same port is held back, port 4445 is a new key, and
        // noon+5 emits again because the held-back one did not restart the window.
        Assert.NotNull(_engine.Evaluate(Connect(at: Noon), Process()));
        Assert.Null(_engine.Evaluate(Connect(at: Noon.AddMinutes(4)), Process()));
        Assert.NotNull(_engine.Evaluate(Connect(port: 4445, at: Noon.AddMinutes(4)), Process()));
        Assert.NotNull(_engine.Evaluate(Connect(at: Noon.AddMinutes(5)), Process()));
    }

    [Fact]
    public void AccessDeniedNoteOnlyStandsBesideAnotherReason()
    {
        // Access denied replaces unsigned with a zero-score note, so two scored reasons give only
        // Medium.
        var alert = _engine.Evaluate(Connect(), Process(accessDenied: true));
        Assert.Equal(["no-dns", "uncommon-port", "details-unavailable"], Codes(alert));
        Assert.Equal(0, alert!.Reasons[^1].Score);
        Assert.Equal(AlertSeverity.Medium, alert.Severity);

        // A private address on port 443 leaves only the note, which alone raises no alert.
        Assert.Null(_engine.Evaluate(Connect("10.0.0.5", 443), Process(accessDenied: true)));
    }
}
