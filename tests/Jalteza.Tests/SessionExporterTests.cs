/*
 * Exports a small session with SessionExporter.ToJson, parses the text back and checks that each
 * count property equals the length of the array beside it.
 */
using System.Text.Json;
using Jalteza.Core;
using Jalteza.Core.Models;

namespace Jalteza.Tests;

public sealed class SessionExporterTests
{
    [Fact]
    public void CountsMatchTheArraysWritten()
    {
        var at = new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
        // Two connections against one alert keep the two counts apart, so a swapped count would
        // show.
        var connections = new[]
        {
            new ConnectionObservation(at, 7, "agent", ConnectionDirection.Outbound, "203.0.113.7", 4444, null),
            new ConnectionObservation(at, 8, "web", ConnectionDirection.Inbound, "10.0.0.2", 443, "host.example"),
        };
        var alerts = new[]
        {
            new SuspicionAlert(at, 7, "agent", null, "203.0.113.7", 4444, null, AlertSeverity.High,
                [new AlertReason("no-dns", "no lookup", 2)]),
        };

        using var json = JsonDocument.Parse(SessionExporter.ToJson(at, at.AddHours(1), alerts, connections));
        var root = json.RootElement;

        Assert.Equal(1, root.GetProperty("AlertCount").GetInt32());
        Assert.Equal(1, root.GetProperty("Alerts").GetArrayLength());
        Assert.Equal(2, root.GetProperty("ConnectionCount").GetInt32());
        Assert.Equal(2, root.GetProperty("Connections").GetArrayLength());
        // Reasons are nested inside each alert, and a reason's code is written under the property
        // name Code.
        Assert.Equal("no-dns", root.GetProperty("Alerts")[0].GetProperty("Reasons")[0].GetProperty("Code").GetString());
    }
}
