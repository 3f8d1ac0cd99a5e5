/*
 * Immutable description of a process: its parent, image, start time and signature and location
 * flags.
 */
namespace Jalteza.Core.Models;

public sealed record ProcessInfo(
    int ProcessId,
    int ParentProcessId,
    string ImageName,
    string? ImagePath,
    DateTimeOffset StartTime,
    bool IsSigned,
    bool IsUnusualLocation,
    bool IsAccessDenied = false,
    string? Publisher = null)
{
    /// <summary>
    /// Fallback built from a pid alone: pid 42 becomes "pid-42", unsigned, in an unusual location.
    /// </summary>
    public static ProcessInfo Unknown(int pid) => new(pid, 0, $"pid-{pid}", null, DateTimeOffset.UtcNow, false, true);
}
