/*
 * Wraps one disk activity snapshot as a read-only row showing the process, its image path or a
 * placeholder, and its write event count.
 */
using Jalteza.Core.Models;

namespace Jalteza.App.ViewModels;

public sealed class DiskActivityItemViewModel
{
    public DiskActivityItemViewModel(DiskActivitySnapshot snapshot)
    {
        ProcessDisplay = $"{snapshot.ProcessName} (pid {snapshot.ProcessId})";
        ImagePathDisplay = snapshot.ImagePath ?? "(path could not be resolved)";
        WriteEventCount = snapshot.WriteEventCount;
    }

    public string ProcessDisplay { get; }
    public string ImagePathDisplay { get; }
    public long WriteEventCount { get; }
}
