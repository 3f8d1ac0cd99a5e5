/*
 * Starts the WPF application only when the process holds the Administrator role. Otherwise it asks
 * Windows to launch a new elevated copy and shuts this one down. Any unhandled dispatcher
 * exception is shown in a warning box and marked handled, so the app keeps running instead of
 * terminating.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace Jalteza.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show(
                "Jalteza hit an unexpected error and has stopped watching.\n\n" + args.Exception.Message + "\n\nUse Stop then Start to resume.",
                "Jalteza",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            args.Handled = true;
        };

        // The relaunch is tried once per unelevated start. If the executable path is unknown or
        // the prompt is declined, this instance still shuts down without opening a window.
        if (!IsRunningElevated())
        {
            RelaunchElevated();
            Shutdown();
            return;
        }

        base.OnStartup(e);
    }

    private static bool IsRunningElevated()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var principal = new System.Security.Principal.WindowsPrincipal(identity);
        return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }

    private static void RelaunchElevated()
    {
        var exe = Process.GetCurrentProcess().MainModule?.FileName;
        if (exe is null)
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas" });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // User declined the elevation prompt.
        }
    }
}
