using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using Jalteza.Core.Models;

namespace Jalteza.Capture.Windows;

/// <summary>
/// Best-effort shadow map of PID → identity, refreshed off process start/stop
/// notifications, so that a process does not have to be resolved inline
/// during the packet callback.
///
/// Every read tolerates the process having already exited and falls back to
/// <see cref="ProcessInfo.Unknown"/>.
/// </summary>
internal sealed class ProcessRegistry
{
    /// <summary>
    /// Writes race freely between Seed and the start/stop handlers; whichever write comes last wins
    /// for a PID.
    /// </summary>
    private readonly ConcurrentDictionary<int, ProcessInfo> _byPid = new();

    // Suspicious-location roots, resolved once at runtime rather than
    // hardcoded, so non-C: drives and redirected profiles are covered.
    private static readonly string[] SuspiciousRoots = BuildSuspiciousRoots();

    /// <summary>
    /// Roots a legitimate process image almost never resolves under:
    /// the per-user temp folder, Downloads, the desktop and %WINDIR%\Temp.
    /// </summary>
    private static string[] BuildSuspiciousRoots()
    {
        // The trailing separator is trimmed so every root has the same form; the prefix test is
        // then a plain string match with no boundary check.
        string primaryTemp = Path.GetTempPath().TrimEnd('\\');
        string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return
        [
            primaryTemp,
            Path.Combine(userProfile, "Downloads"),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp")
        ];
    }

    /// <summary>
    /// Seeds the map with everything running at capture start, resolving the
    /// processes in parallel.
    /// </summary>
    internal void Seed()
    {
        Process[] all = Process.GetProcesses();
        try
        {
            // Resolve runs a signature check per process, which is why the seeding runs in
            // parallel; the dictionary indexer is safe to call from several threads.
            Parallel.ForEach(all, process => _byPid[process.Id] = Resolve(process));
        }
        finally
        {
            foreach (Process process in all)
            {
                process.Dispose();
            }
        }
    }

    internal void OnProcessStart(int pid)
    {
        try
        {
            using Process process = Process.GetProcessById(pid);
            _byPid[pid] = Resolve(process);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            // Already exited. A later lookup for this PID resolves to
            // ProcessInfo.Unknown.
        }
    }

    internal void OnProcessStop(int pid) => _byPid.TryRemove(pid, out _);

    internal ProcessInfo GetOrUnknown(int pid) => _byPid.TryGetValue(pid, out ProcessInfo info) ? info : ProcessInfo.Unknown(pid);

    private static ProcessInfo Resolve(Process process)
    {
        string? path = null;
        bool accessDenied = false;
        try
        {
            // MainModule throws Win32Exception for a protected process or a 64/32-bit mismatch;
            // that is recorded as access denied, not as an exit.
            path = process.MainModule?.FileName;
        }
        catch (InvalidOperationException)
        {
            // Process already exited between the PID event and us asking.
        }
        catch (Exception e) when (e is Win32Exception or NotSupportedException)
        {
            accessDenied = true;
        }

        DateTimeOffset started;
        try
        {
            started = process.StartTime;
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception)
        {
            // The capture time stands in when the real start time can't be read, so StartTime is
            // never left unset.
            started = DateTimeOffset.UtcNow;
        }

        // A process with no readable path is never sent to the verifier and counts as unsigned.
        var verification = path is null ? new AuthenticodeVerifier.SignatureResult(false, null) : AuthenticodeVerifier.Verify(path);
        accessDenied |= verification.AccessDenied;

        return new ProcessInfo(
            ProcessId: process.Id,
            ParentProcessId: 0,
            ImageName: process.ProcessName,
            ImagePath: path,
            StartTime: started,
            IsSigned: verification.IsTrusted,
            IsUnusualLocation: IsSuspiciousLocation(path),
            IsAccessDenied: accessDenied,
            Publisher: verification.Publisher);
    }

    private static bool IsSuspiciousLocation(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            // A missing path is treated as suspicious, so exited or protected processes are
            // flagged rather than passed over.
            return true;
        }
        return SuspiciousRoots.Any(root =>
            !string.IsNullOrEmpty(root) &&
            path.StartsWith(root, StringComparison.OrdinalIgnoreCase));
    }
}
