/*
 * Serializes a session into one indented JSON document holding fixed product and scope labels,
 * both timestamps, alert and connection counts, then the full lists.
 */
using System.Text.Json;
using Jalteza.Core.Models;

namespace Jalteza.Core;

public static class SessionExporter
{
    /// <summary>
    /// Kept as one static instance so every call reuses it.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string ToJson(
        DateTimeOffset startedAtUtc,
        DateTimeOffset exportedAtUtc,
        IReadOnlyList<SuspicionAlert> alerts,
        IReadOnlyList<ConnectionObservation> connections)
    {
        // The property names and their order here set the JSON keys and their order.
        var document = new
        {
            Product = "Jalteza",
            CaptureScope = "machine-wide",
            StartedAtUtc = startedAtUtc,
            ExportedAtUtc = exportedAtUtc,
            AlertCount = alerts.Count,
            ConnectionCount = connections.Count,
            Alerts = alerts,
            Connections = connections,
        };

        return JsonSerializer.Serialize(document, Options);
    }
}
