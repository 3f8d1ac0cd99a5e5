/*
 * Runs two real-time ETW sessions: one for the process, DNS client and file providers, and a
 * separate kernel session for TCP/IP connect and accept events. Process start and stop events keep
 * the registry current, DNS answers fill an address-to-hostname map, and file writes are counted
 * per process. Each TCP connect or accept becomes a ConnectionObservation carrying the image name
 * and any cached hostname; it is raised to subscribers and then passed to the suspicion engine,
 * which may raise an alert. Handlers run on the background processing tasks, so the shared maps
 * are concurrent.
 */
using System.Collections.Concurrent;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using Jalteza.Core;
using Jalteza.Core.Models;

namespace Jalteza.Capture.Windows;

public sealed class SystemWideCaptureSession : IDisposable
{
    private readonly ProcessRegistry _registry;
    private readonly SuspicionEngine _suspicionEngine;
    /// <summary>
    /// Keys are addresses as HandleDnsEvent writes them, with IPv4-mapped answers stored as plain
    /// IPv4 so they match the kernel's daddr; entries are never removed, and a later answer for the
    /// same address overwrites the name.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _hostNamesByAddress;
    /// <summary>
    /// Counts file-write events, not bytes, per process ID since the last StartAsync; entries stay
    /// after the process stops.
    /// </summary>
    private readonly ConcurrentDictionary<int, long> _writeCountByPid;

    private TraceEventSession? _providerSession;
    private TraceEventSession? _kernelSession;
    private Task? _providerProcessingTask;
    private Task? _kernelProcessingTask;

    public SystemWideCaptureSession(TrustedProcessStore trustedProcessStore)
    {
        _registry = new ProcessRegistry();
        _suspicionEngine = new SuspicionEngine(trustedProcessStore);
        _hostNamesByAddress = new ConcurrentDictionary<string, string>();
        _writeCountByPid = new ConcurrentDictionary<int, long>();
    }

    public event EventHandler<ConnectionObservation>? ConnectionObserved;

    public event EventHandler<SuspicionAlert>? AlertRaised;

    public event EventHandler? NetworkCaptureUnavailable;

    public async Task StartAsync()
    {
        // Only the provider session marks a started capture, because the kernel session stays null
        // when network capture fails.
        if (_providerSession is not null)
        {
            throw new InvalidOperationException("Capture session already started.");
        }

        // A fresh Start begins a new disk-activity baseline, so the last run's write counts don't
        // come back.
        _writeCountByPid.Clear();

        // Seeding runs on the thread pool and finishes before any session exists, so no event is
        // handled before it completes.
        await Task.Run(_registry.Seed);

        // A random GUID keeps the session name unique, and StopOnDispose stops the ETW session
        // whenever it is disposed.
        var providerSession = new TraceEventSession($"Jalteza-{Guid.NewGuid():N}")
        {
            StopOnDispose = true
        };
        _providerSession = providerSession;

        // A keyword mask of ulong.MaxValue with Verbose level enables every event the provider
        // emits; filtering happens in HandleProviderEvent.
        providerSession.EnableProvider(
            EtwProviderBindings.KernelProcess,
            TraceEventLevel.Verbose,
            ulong.MaxValue);
        providerSession.EnableProvider(
            EtwProviderBindings.DnsClient,
            TraceEventLevel.Verbose,
            ulong.MaxValue);
        providerSession.EnableProvider(
            EtwProviderBindings.KernelFile,
            TraceEventLevel.Verbose,
            ulong.MaxValue);

        providerSession.Source.Dynamic.All += HandleProviderEvent;

        // Process blocks until the session stops, so it runs on its own task, which StopAsync
        // later awaits.
        _providerProcessingTask = Task.Run(() => providerSession.Source.Process());

        TraceEventSession? kernelSession = null;
        // Network capture is optional: any failure here disposes the partial session, leaves
        // _kernelSession null and raises NetworkCaptureUnavailable, while the provider session
        // keeps running.
        try
        {
            kernelSession = new TraceEventSession($"Jalteza-Net-{Guid.NewGuid():N}")
            {
                StopOnDispose = true
            };
            kernelSession.EnableKernelProvider(
                KernelTraceEventParser.Keywords.NetworkTCPIP,
                KernelTraceEventParser.Keywords.None);
            kernelSession.Source.Kernel.All += HandleKernelEvent;
            _kernelSession = kernelSession;
            _kernelProcessingTask = Task.Run(() => kernelSession.Source.Process());
        }
        catch (Exception)
        {
            kernelSession?.Dispose();
            _kernelSession = null;
            NetworkCaptureUnavailable?.Invoke(this, EventArgs.Empty);
        }
    }

    public async Task StopAsync()
    {
        // The sessions must be stopped first so that Process returns; otherwise the awaits below
        // would not complete.
        _providerSession?.Stop(noThrow: false);
        _kernelSession?.Stop(noThrow: false);

        if (_providerProcessingTask is not null)
        {
            await _providerProcessingTask.ConfigureAwait(false);
        }

        if (_kernelProcessingTask is not null)
        {
            await _kernelProcessingTask.ConfigureAwait(false);
        }

        // Sessions are disposed and fields cleared only after the processing tasks finish, which
        // lets StartAsync run again.
        _providerSession?.Dispose();
        _providerSession = null;
        _providerProcessingTask = null;

        _kernelSession?.Dispose();
        _kernelSession = null;
        _kernelProcessingTask = null;
    }

    /// <summary>
    /// Unlike StopAsync, this does not wait for the processing tasks; disposing is what stops each
    /// session.
    /// </summary>
    public void Dispose()
    {
        _providerSession?.Dispose();
        _providerSession = null;
        _kernelSession?.Dispose();
        _kernelSession = null;
    }

    /// <summary>
    /// Orders counts from highest to lowest and keeps the first top entries, resolving names at
    /// snapshot time; for counts {100: 5, 200: 9, 300: 2} and top 2 the result is 200 then 100.
    /// </summary>
    public IReadOnlyList<DiskActivitySnapshot> SnapshotDiskActivity(int top = 15)
        => _writeCountByPid
            .OrderByDescending(kv => kv.Value)
            .Take(top)
            .Select(kv =>
            {
                var process = _registry.GetOrUnknown(kv.Key);
                return new DiskActivitySnapshot(kv.Key, process.ImageName, process.ImagePath, kv.Value);
            })
            .ToList();

    private void HandleProviderEvent(TraceEvent data)
    {
        // Process events are handled here and return early; IDs other than start and stop are
        // ignored.
        if (data.ProviderName == EtwProviderBindings.KernelProcess)
        {
            switch ((int)data.ID)
            {
                case EtwProviderBindings.ProcessStart:
                    _registry.OnProcessStart((int)PayloadUInt32(data, "ProcessID"));
                    break;
                case EtwProviderBindings.ProcessStop:
                    _registry.OnProcessStop((int)PayloadUInt32(data, "ProcessID"));
                    break;
            }

            return;
        }

        switch (data.ProviderName)
        {
            case EtwProviderBindings.DnsClient when (int)data.ID == EtwProviderBindings.DnsQueryCompleted:
                HandleDnsEvent(data);
                break;

            case EtwProviderBindings.KernelFile when data.ID == (TraceEventID)EtwProviderBindings.FileWrite:
                // The first write from a process inserts 1, and each later one adds 1.
                _writeCountByPid.AddOrUpdate(
                    data.ProcessID,
                    1L,
                    (_, count) => count + 1);
                break;
        }
    }

    private void HandleKernelEvent(TraceEvent data)
    {
        // Only connect and accept events, in both the IPv4 and IPv6 forms, are used; every other
        // kernel event is dropped.
        var isConnect = data.EventName is "TcpIp/Connect" or "TcpIp/ConnectIPV6";
        var isAccept = data.EventName is "TcpIp/Accept" or "TcpIp/AcceptIPV6";
        if (!isConnect && !isAccept)
        {
            return;
        }

        var remoteAddress = PayloadIpAddress(data, "daddr");
        // A hostname appears only if a DNS answer for this address was handled before the
        // connection event.
        var hostName = remoteAddress is not null &&
                       _hostNamesByAddress.TryGetValue(remoteAddress, out var cached)
            ? cached
            : null;

        var process = _registry.GetOrUnknown(data.ProcessID);
        // Accept maps to Inbound and Connect to Outbound; dport is recorded as the remote port.
        var observation = new ConnectionObservation(
            data.TimeStamp,
            data.ProcessID,
            process.ImageName,
            isAccept ? ConnectionDirection.Inbound : ConnectionDirection.Outbound,
            remoteAddress,
            (int)PayloadUInt32(data, "dport"),
            hostName);

        // Subscribers run synchronously on the processing thread, before the suspicion engine sees
        // the observation.
        ConnectionObserved?.Invoke(this, observation);

        var alert = _suspicionEngine.Evaluate(observation, process);
        if (alert is not null)
        {
            AlertRaised?.Invoke(this, alert);
        }
    }

    private void HandleDnsEvent(TraceEvent data)
    {
        // QueryResults holds semicolon-separated entries; ones that do not parse as an IP address
        // are skipped. IPv4 answers come as IPv4-mapped IPv6 (::ffff:a.b.c.d) and are kept in plain
        // IPv4 form, so they match the kernel's daddr; other entries are kept as written.
        var queryName = PayloadString(data, "QueryName") ?? string.Empty;
        var results = PayloadString(data, "QueryResults") ?? string.Empty;
        var resolvedAddresses = results
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var parsedAddresses = new List<string>();
        foreach (var result in resolvedAddresses)
        {
            var ip = result;
            if (!System.Net.IPAddress.TryParse(ip, out var address))
            {
                continue;
            }

            if (address.IsIPv4MappedToIPv6)
            {
                ip = address.MapToIPv4().ToString();
            }

            _hostNamesByAddress[ip] = queryName;
            parsedAddresses.Add(ip);
        }

        // The engine receives the list even when no entry parsed, in which case it is empty.
        _suspicionEngine.RecordDnsResolution(parsedAddresses);
    }

    /// <summary>
    /// Returns null both when the field is absent and when its value is null.
    /// </summary>
    private static string? PayloadString(TraceEvent data, string name)
    {
        try
        {
            return data.PayloadByName(name)?.ToString();
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static string? PayloadIpAddress(TraceEvent data, string name)
    {
        // PayloadByName throws ArgumentException (rather than returning null) when a field is
        // missing on a given manifest version. Probe variants defensively.
        var raw = TryPayload(data, name);
        if (raw is null)
        {
            // Fallback takes the first other field whose name contains the requested one, ignoring
            // case; "DAddr" would match a request for "daddr".
            var candidate = data.PayloadNames.FirstOrDefault(
                payloadName => payloadName.Contains(name, StringComparison.OrdinalIgnoreCase) &&
                               payloadName != name);
            if (candidate is not null)
            {
                raw = TryPayload(data, candidate);
            }
        }

        // Byte arrays of 4 or 16 bytes become IPv4 or IPv6 text, other values use ToString, and a
        // missing field stays null.
        return raw switch
        {
            byte[] bytes when bytes.Length is 4 or 16 => new System.Net.IPAddress(bytes).ToString(),
            System.Net.IPAddress ip => ip.ToString(),
            _ => raw?.ToString()
        };
    }

    private static object? TryPayload(TraceEvent data, string name)
    {
        try
        {
            return data.PayloadByName(name);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike the other helpers, exceptions from PayloadByName propagate here.
    /// </summary>
    private static uint PayloadUInt32(TraceEvent data, string name)
    {
        var raw = data.PayloadByName(name);
        // Signed values are reinterpreted by cast, so int -1 gives 4294967295 and short -1 gives
        // 65535; 64-bit values keep their low 32 bits, null gives 0, and other types go through
        // Convert.ToUInt32.
        return raw switch
        {
            null => 0,
            uint value => value,
            int value => (uint)value,
            ushort value => value,
            short value => (ushort)value,
            byte value => value,
            sbyte value => (byte)value,
            ulong value => (uint)value,
            long value => (uint)value,
            _ => Convert.ToUInt32(raw)
        };
    }
}
