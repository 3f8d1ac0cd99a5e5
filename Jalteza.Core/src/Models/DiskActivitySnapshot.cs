namespace Jalteza.Core.Models;

/// <summary>Write-I/O event count attributable to a process over the most recent sampling window.</summary>
public sealed record DiskActivitySnapshot(int ProcessId, string ProcessName, string ImagePath, long WriteEventCount);
