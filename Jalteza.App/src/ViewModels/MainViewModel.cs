using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Jalteza.Capture.Windows;
using Jalteza.Core;
using Jalteza.Core.Models;

namespace Jalteza.App.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private const int MaxAlerts = 500;
    private const int MaxLogEntries = 1000;
    /// <summary>
    /// Export caps are much larger than the on-screen caps, so an export can hold rows that have
    /// already scrolled off the views.
    /// </summary>
    private const int MaxExportAlerts = 20_000;
    private const int MaxExportConnections = 50_000;

    private readonly SystemWideCaptureSession _session;
    private readonly TrustedProcessStore _trustedProcessStore = new();
    private readonly DispatcherTimer _elapsedTimer;
    private readonly DispatcherTimer _diskActivityTimer;
    private readonly DispatcherTimer _autosaveTimer;
    private DateTime _startedAtUtc;
    private string? _autosavePath;

    // Parallel unfiltered copies feeding Export JSON, so it can still write whatever the
    // bounded on-screen collections have rotated off. Both are cleared on Start.
    private readonly List<SuspicionAlert> _alertHistory = new();
    private readonly List<ConnectionObservation> _connectionHistory = new();

    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private string _elapsedDisplay = "00:00:00";
    [ObservableProperty] private string _statusMessage = "Not watching. Click Start to begin.";
    /// <summary>
    /// Surfaced when network capture reports that it is unavailable. Latched: stays
    /// visible once shown for the rest of the session, until the next Start.
    /// </summary>
    [ObservableProperty] private bool _networkCaptureWarningVisible;
    /// <summary>"Autosaved 14:32:05" after the last successful autosave, a failure
    /// notice if it could not be written, or empty before the first one.</summary>
    [ObservableProperty] private string _autosaveDisplay = string.Empty;

    public ObservableCollectionCapped<AlertItemViewModel> Alerts { get; } = new(MaxAlerts);
    public ObservableCollectionCapped<ConnectionLogItemViewModel> ConnectionLog { get; } = new(MaxLogEntries);
    /// <summary>
    /// Uncapped because RefreshDiskActivity clears it and refills it with at most 15 items.
    /// </summary>
    public ObservableCollectionCapped<DiskActivityItemViewModel> DiskActivity { get; } = new(int.MaxValue);
    public ObservableCollection<TrustedProcessItemViewModel> TrustedProcesses { get; } = new();

    [ObservableProperty] private int _connectionCount;
    [ObservableProperty] private int _alertCount;

    // Connection log filters: local-address classification plus a direction filter and a
    // free-text search — applied in-place via a shared view filter rather than
    // re-materializing the collection, so filter changes are a pure in-memory re-evaluation.
    [ObservableProperty] private string _connectionSearchText = string.Empty;
    [ObservableProperty] private ConnectionDirectionFilter _directionFilter;
    [ObservableProperty] private bool _hideLocalConnections;
    [ObservableProperty] private AlertSeverityFilter _severityFilter = AlertSeverityFilter.High;
    public ICollectionView ConnectionLogView { get; }
    public ICollectionView AlertsView { get; }

    [ObservableProperty] private bool _trustedPanelVisible;

    public MainViewModel()
    {
        _session = new SystemWideCaptureSession(_trustedProcessStore);
        _session.ConnectionObserved += OnConnectionObserved;
        _session.AlertRaised += OnAlertRaised;
        _session.NetworkCaptureUnavailable += OnNetworkCaptureUnavailable;

        _elapsedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _elapsedTimer.Tick += (_, _) => UpdateElapsedDisplay();

        _diskActivityTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _diskActivityTimer.Tick += (_, _) => RefreshDiskActivity();

        _autosaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        _autosaveTimer.Tick += async (_, _) => await AutosaveAsync();

        ConnectionLogView = CollectionViewSource.GetDefaultView(ConnectionLog);
        ConnectionLogView.Filter = FilterConnectionLogItem;

        AlertsView = CollectionViewSource.GetDefaultView(Alerts);
        AlertsView.Filter = FilterAlertItem;

        RefreshTrustedProcesses();
        // Changed may be raised on any thread, so the rebuild is sent to the dispatcher, where
        // TrustedProcesses is bound.
        _trustedProcessStore.Changed += (_, _) => Application.Current.Dispatcher.BeginInvoke(RefreshTrustedProcesses);
    }

    public bool NotRunning => !IsRunning;

    [RelayCommand]
    private async Task StartAsync()
    {
        // Guards against a second Start while a session is already running.
        if (IsRunning)
        {
            return;
        }

        // Begin from a clean slate: counters, lists, and the disk-activity baseline all
        // reset together — even if this is a restart after a Stop, so a previous session's
        // residue never lingers under a fresh Start.
        NetworkCaptureWarningVisible = false;
        Alerts.Clear();
        ConnectionLog.Clear();
        DiskActivity.Clear();
        _alertHistory.Clear();
        _connectionHistory.Clear();
        ConnectionCount = 0;
        AlertCount = 0;

        StatusMessage = "Starting — checking the signatures of running processes...";
        await _session.StartAsync();

        // Set after the session's StartAsync finishes, so the elapsed time leaves out the
        // signature check. The autosave file name uses the same instant.
        _startedAtUtc = DateTime.UtcNow;
        _autosavePath = BuildAutosavePath(_startedAtUtc);
        AutosaveDisplay = string.Empty;
        UpdateElapsedDisplay();
        _elapsedTimer.Start();
        _diskActivityTimer.Start();
        _autosaveTimer.Start();

        IsRunning = true;
        StatusMessage = "Watching every process on this machine for outbound connections.";

        // Initial session file right away rather than waiting out the first 2-minute tick.
        _ = AutosaveAsync();
    }

    [RelayCommand]
    private async Task StopAsync()
    {
        // Stop with nothing running is a no-op.
        if (!IsRunning)
        {
            return;
        }

        _elapsedTimer.Stop();
        _diskActivityTimer.Stop();
        _autosaveTimer.Stop();

        // Final autosave captures this run's last state.
        await AutosaveAsync();
        // The final autosave runs before the session stops and while IsRunning is still true. A
        // connection or alert queued after it is only kept in memory, for Export JSON.
        await _session.StopAsync();
        IsRunning = false;
        StatusMessage = "Stopped.";
    }

    [RelayCommand]
    private void TrustProcess(AlertItemViewModel item)
    {
        if (item.ImagePath is null)
        {
            return;
        }

        // Only alerts that have an image path can be trusted. All on-screen alerts with that path
        // are then removed, ignoring case.
        _trustedProcessStore.Trust(item.ImagePath);

        // Walks backwards so that RemoveAt does not shift the items still to be checked and skip a
        // match. Only on-screen alerts are removed; _alertHistory keeps them for export.
        for (var i = Alerts.Count - 1; i >= 0; i--)
        {
            if (string.Equals(Alerts[i].ImagePath, item.ImagePath, StringComparison.OrdinalIgnoreCase))
            {
                Alerts.RemoveAt(i);
            }
        }
    }

    [RelayCommand]
    private void UntrustProcess(TrustedProcessItemViewModel item) => _trustedProcessStore.Untrust(item.ImagePath);

    [RelayCommand]
    private void ToggleTrustedPanel() => TrustedPanelVisible = !TrustedPanelVisible;

    [RelayCommand]
    private void ExportJson()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export session as JSON",
            FileName = $"Jalteza-{_startedAtUtc:yyyyMMdd-HHmmss}.json",
            Filter = "JSON log (*.json)|*.json|All files (*.*)|*.*",
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Writes on the UI thread; a file that cannot be written is reported, as AutosaveAsync does.
        try
        {
            File.WriteAllText(dialog.FileName, BuildSessionJson());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(
                "The session could not be exported.\n\n" + ex.Message,
                "Jalteza",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    public void Dispose() => _session.Dispose();

    // Exports the full session history, unfiltered by the on-screen views.
    private string BuildSessionJson() => SessionExporter.ToJson(
        new DateTimeOffset(_startedAtUtc, TimeSpan.Zero),
        DateTimeOffset.UtcNow,
        _alertHistory,
        _connectionHistory);

    /// <summary>
    /// Overwrites this session's own file in place every 2 minutes (and once on Start and
    /// once at Stop).
    /// </summary>
    private async Task AutosaveAsync()
    {
        // Null until the first Start finishes, so an autosave before then writes nothing.
        if (_autosavePath is null)
        {
            return;
        }

        try
        {
            var json = BuildSessionJson();
            // The JSON is built on the UI thread, where the history lists are changed, so the
            // snapshot is consistent. Only the file write moves to the thread pool.
            await Task.Run(() => File.WriteAllText(_autosavePath, json));
            // Shows local time, while the file name and the exported times use UTC.
            AutosaveDisplay = $"Autosaved {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AutosaveDisplay = "Autosave failed — see Export JSON... to save manually";
        }
    }

    private static string BuildAutosavePath(DateTime startedAtUtc)
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Jalteza",
            "sessions");
        Directory.CreateDirectory(directory);
        // The name has one-second resolution. Two Starts within the same UTC second share one
        // file, and the later one overwrites it.
        return Path.Combine(directory, $"Jalteza-{startedAtUtc:yyyyMMdd-HHmmss}.json");
    }

    private void OnConnectionObserved(object? sender, ConnectionObservation e)
    {
        // The capture events come off the UI thread. Counters and bound collections are only
        // touched inside the dispatcher callback.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // Counts every connection seen this session, not just the rows still shown once the
            // log is capped at 1000.
            ConnectionCount += 1;
            ConnectionLog.InsertCapped(0, new ConnectionLogItemViewModel(e));
            // Keeps only the newest entries. The 50,001st connection drops the oldest, so an
            // export holds at most 50,000.
            AddCapped(_connectionHistory, e, MaxExportConnections);
        });
    }

    private void OnAlertRaised(object? sender, SuspicionAlert e)
    {
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            AlertCount += 1;
            Alerts.InsertCapped(0, new AlertItemViewModel(e));
            AddCapped(_alertHistory, e, MaxExportAlerts);

            // Only Critical alerts play a sound. Alerts at lower severities are added silently.
            if (e.Severity == AlertSeverity.Critical)
            {
                SystemSounds.Hand.Play();
            }
        });
    }

    private static void AddCapped<T>(List<T> list, T item, int capacity)
    {
        list.Add(item);
        if (list.Count > capacity)
        {
            list.RemoveAt(0);
        }
    }

    /// <summary>
    /// Raised off the UI thread; marshal to the UI thread before touching bindable state,
    /// matching the other capture-event handlers above. Latched: once warned, the banner
    /// stays visible the rest of the session.
    /// </summary>
    private void OnNetworkCaptureUnavailable(object? sender, EventArgs e)
    {
        Application.Current.Dispatcher.BeginInvoke(() => NetworkCaptureWarningVisible = true);
    }

    private void RefreshDiskActivity()
    {
        // The disk list is rebuilt in full from the top 15 entries every 2 seconds, so it is
        // bounded by the snapshot and not by its own cap.
        var snapshot = _session.SnapshotDiskActivity(15);

        DiskActivity.Clear();
        foreach (var item in snapshot)
        {
            DiskActivity.Add(new DiskActivityItemViewModel(item));
        }
    }

    private void RefreshTrustedProcesses()
    {
        TrustedProcesses.Clear();
        foreach (var path in _trustedProcessStore.TrustedPaths.OrderBy(path => path))
        {
            TrustedProcesses.Add(new TrustedProcessItemViewModel(path));
        }
    }

    /// <summary>
    /// Each level shows alerts at that severity or above. Any other filter value shows everything.
    /// The default of High hides Low and Medium alerts.
    /// </summary>
    private bool FilterAlertItem(object obj) =>
        obj is AlertItemViewModel alert && SeverityFilter switch
        {
            AlertSeverityFilter.Low => alert.Severity >= AlertSeverity.Low,
            AlertSeverityFilter.Medium => alert.Severity >= AlertSeverity.Medium,
            AlertSeverityFilter.High => alert.Severity >= AlertSeverity.High,
            AlertSeverityFilter.Critical => alert.Severity >= AlertSeverity.Critical,
            _ => true,
        };

    private bool FilterConnectionLogItem(object obj)
    {
        // Anything in the view that is not a log item is hidden instead of failing the cast.
        if (obj is not ConnectionLogItemViewModel item)
        {
            return false;
        }

        if (HideLocalConnections && item.IsLocal)
        {
            return false;
        }

        if (DirectionFilter == ConnectionDirectionFilter.Outbound
            && item.Direction != ConnectionDirection.Outbound)
        {
            return false;
        }

        if (DirectionFilter == ConnectionDirectionFilter.Inbound
            && item.Direction != ConnectionDirection.Inbound)
        {
            return false;
        }

        // Blank or whitespace-only text matches every row. Otherwise the trimmed text is matched
        // anywhere in SearchableText, ignoring case.
        if (!string.IsNullOrWhiteSpace(ConnectionSearchText)
            && !item.SearchableText.Contains(ConnectionSearchText.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// NotRunning is computed from IsRunning, so its change has to be raised by hand for bindings
    /// to update.
    /// </summary>
    partial void OnIsRunningChanged(bool value) => OnPropertyChanged(nameof(NotRunning));
    partial void OnConnectionSearchTextChanged(string value) => ConnectionLogView.Refresh();
    partial void OnDirectionFilterChanged(ConnectionDirectionFilter value) => ConnectionLogView.Refresh();
    partial void OnHideLocalConnectionsChanged(bool value) => ConnectionLogView.Refresh();
    partial void OnSeverityFilterChanged(AlertSeverityFilter value) => AlertsView.Refresh();

    /// <summary>
    /// Shows the total hours, so after 25 hours the display reads 25:00:00.
    /// </summary>
    private void UpdateElapsedDisplay()
    {
        var elapsed = DateTime.UtcNow - _startedAtUtc;
        ElapsedDisplay = $"{(int)elapsed.TotalHours:00}:{elapsed:mm\\:ss}";
    }
}
