/*
 * Feeds ProcessRegistry a start and a stop for the test's own process and checks what it returns
 * for that id.
 */
using Jalteza.Capture.Windows;

namespace Jalteza.Tests;

public sealed class ProcessRegistryTests
{
    [Fact]
    public void StartedProcessResolvesAndStoppedOneFallsBackToUnknown()
    {
        using var self = System.Diagnostics.Process.GetCurrentProcess();
        var registry = new ProcessRegistry();

        registry.OnProcessStart(self.Id);
        var info = registry.GetOrUnknown(self.Id);
        Assert.Equal(self.ProcessName, info.ImageName);
        Assert.Equal(self.MainModule!.FileName, info.ImagePath);

        // After a stop the id still resolves, to a "pid-<id>" name with no path.
        registry.OnProcessStop(self.Id);
        var unknown = registry.GetOrUnknown(self.Id);
        Assert.Equal($"pid-{self.Id}", unknown.ImageName);
        Assert.Null(unknown.ImagePath);
    }
}
