/*
 * Makes the main view model the window's data context, starts monitoring once the window loads,
 * and keeps the app alive in the system tray. Minimizing or closing only hides the window and
 * shows the tray icon. The tray menu's Exit sets a flag so the next close goes through, and the
 * view model is disposed after the window has closed. Clicking an address element opens its lookup
 * page in the default browser.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using WinForms = System.Windows.Forms;
using Wpf.Ui.Controls;
using Jalteza.App.ViewModels;

namespace Jalteza.App;

public partial class MainWindow : FluentWindow
{
    private readonly MainViewModel _viewModel = new();
    private WinForms.NotifyIcon? _trayIcon;
    /// <summary>
    /// Set only by the tray Exit item; it makes OnClosing let the close proceed instead of
    /// redirecting it to the tray.
    /// </summary>
    private bool _isExiting;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;

        // The tray icon is built before the start command is awaited, so it exists while
        // monitoring is still starting up.
        Loaded += async (_, _) =>
        {
            SetupTrayIcon();
            await _viewModel.StartCommand.ExecuteAsync(null);
        };

        StateChanged += OnStateChanged;
        Closing += OnClosing;
        Closed += (_, _) => _viewModel.Dispose();
    }

    private void SetupTrayIcon()
    {
        using var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/jalteza.ico")).Stream;

        var contextMenu = new WinForms.ContextMenuStrip();
        contextMenu.Items.Add("Open Jalteza", null, (_, _) => RestoreFromTray());
        contextMenu.Items.Add(new WinForms.ToolStripSeparator());
        contextMenu.Items.Add("Exit", null, (_, _) =>
        {
            _isExiting = true;
            Close();
        });

        // The icon stays invisible while the window is shown; MinimizeToTray reveals it and
        // RestoreFromTray hides it again.
        _trayIcon = new WinForms.NotifyIcon
        {
            Icon = new System.Drawing.Icon(stream),
            Text = "Jalteza — watching for suspicious connections",
            Visible = false,
            ContextMenuStrip = contextMenu,
        };
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            MinimizeToTray();
        }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_isExiting)
        {
            _trayIcon?.Dispose();
            return;
        }

        // Closing the window normally lands in the tray instead, so monitoring
        // never quits unless the user explicitly picks Exit from the tray menu.
        e.Cancel = true;
        MinimizeToTray();
    }

    private void MinimizeToTray()
    {
        Hide();
        ShowInTaskbar = false;
        if (_trayIcon is not null)
        {
            _trayIcon.Visible = true;
        }
    }

    private void RestoreFromTray()
    {
        Show();
        ShowInTaskbar = true;
        WindowState = WindowState.Normal;
        Activate();
        if (_trayIcon is not null)
        {
            _trayIcon.Visible = false;
        }
    }

    private void IpLookupText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Clicks are ignored when the element's data context is not a lookup target or its address
        // cannot be looked up because it is missing, private or local.
        if (sender is not FrameworkElement { DataContext: IIpLookupTarget target } || !target.CanLookup)
        {
            return;
        }

        Process.Start(new ProcessStartInfo(target.LookupUrl) { UseShellExecute = true });
    }
}
