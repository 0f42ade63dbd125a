using System;
using System.Collections.Frozen;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using SimOs.Services;
using SimOs.Core;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Resources.Strings;
using System.Windows.Threading;

namespace SimOs.ViewModels;

/// <summary>
/// ViewModel for the Device Log sub-page.
/// Displays captured firmware log output from the selected USB device
/// and warning-level application logs emitted by device-oriented sources.
/// </summary>
[ServiceRegistration(Lifetime.Transient)]
public sealed partial class DeviceLogViewModel : ObservableObject, IDisposable
{
    private const int MaxLines = 5000;
    private const int TrimBatchSize = 500;
    private const LogLevel MinimumCapturedAppLogLevel = LogLevel.Warning;
    private const string FirmwareLinePrefix = "[FW]  ";
    private const string AppLinePrefix = "[APP] ";

    private readonly IDeviceManagerService _deviceManagerService;
    private readonly ApplicationLogWriter _applicationLogWriter;
    private readonly object _bufferLock = new();
    private readonly StringBuilder _pendingLines = new();
    private readonly DispatcherTimer _flushTimer;
    private readonly StringBuilder _logBuilder = new();
    private SimOsUsbDeviceAdapter? _subscribedAdapter;
    private int _pendingLineCount;
    private bool _disposed;

    public DeviceLogViewModel(IDeviceManagerService deviceManagerService, ApplicationLogWriter applicationLogWriter)
    {
        _deviceManagerService = deviceManagerService;
        _applicationLogWriter = applicationLogWriter;
        Devices = deviceManagerService.Devices;

        _applicationLogWriter.Logged += OnApplicationLogEntry;

        _flushTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(100)
        };
        _flushTimer.Tick += OnFlushTimer;
        _flushTimer.Start();

        // The initial auto-select runs before the CollectionChanged subscription, and it still
        // triggers OnSelectedDeviceChanged, which subscribes to the adapter.
        if (Devices.Count == 1)
        {
            SelectedDevice = Devices[0];
        }

        Devices.CollectionChanged += OnDevicesCollectionChanged;
    }

    #region Properties

    /// <summary>
    /// The available devices for the device picker dropdown.
    /// </summary>
    public ObservableCollection<DeviceViewModel> Devices { get; }

    /// <summary>
    /// The currently selected device.
    /// </summary>
    [ObservableProperty]
    public partial DeviceViewModel? SelectedDevice { get; set; }

    /// <summary>
    /// The accumulated log text displayed in the text box.
    /// </summary>
    [ObservableProperty]
    public partial string LogOutput { get; set; } = string.Empty;

    /// <summary>
    /// Number of lines currently in the log buffer.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmptyState))]
    public partial int LineCount { get; set; }

    /// <summary>
    /// Whether the adapter connection is active and listening for log data.
    /// </summary>
    [ObservableProperty]
    public partial bool IsListening { get; set; }

    /// <summary>
    /// Status message shown when no log data has arrived yet, or when no device is selected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmptyState))]
    public partial string? StatusMessage { get; set; }

    /// <summary>
    /// True when there is no log data to display and a status message is set.
    /// Drives the visibility of the empty state overlay.
    /// </summary>
    public bool ShowEmptyState => LineCount == 0 && !string.IsNullOrEmpty(StatusMessage);

    private void RefreshStatusMessage()
    {
        var adapter = _subscribedAdapter;
        // Without a subscribed adapter, the status set by OnSelectedDeviceChanged stays unchanged.
        if (adapter == null)
        {
            return;
        }

        IsListening = adapter.IsConnected;
        StatusMessage = ResolveConnectedAdapterStatusMessage(adapter.IsConnected, adapter.FirmwareVersion);
    }

    /// <summary>
    /// First firmware version that no longer emits log data.
    /// From this version on, the empty state explains that instead of "waiting for output".
    /// </summary>
    private static readonly Version FirmwareWithoutLogEmission = new(1, 9, 0);

    internal static string ResolveConnectedAdapterStatusMessage(bool isConnected, string? firmwareVersion)
    {
        if (!isConnected)
        {
            return DeviceLogStrings.Status_NotConnected;
        }

        // A missing or unparsable version counts as "waiting for output". Only a parsable version
        // of 1.9.0 or later selects the does-not-emit message.
        return Version.TryParse(firmwareVersion, out var parsed) && parsed >= FirmwareWithoutLogEmission
            ? DeviceLogStrings.Status_FirmwareDoesNotEmit
            : DeviceLogStrings.Status_WaitingForOutput;
    }

    #endregion

    #region Event Handlers

    private void OnSubscribedAdapterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Adapter property changes can be raised off the UI thread, so the call is re-posted to
        // the dispatcher before the bound status properties are touched. When Application.Current
        // is null, the handler runs inline.
        if (Application.Current?.Dispatcher is { } dispatcher
            && !dispatcher.CheckAccess())
        {
            UiThreadPost.Run(dispatcher, () => OnSubscribedAdapterPropertyChanged(sender, e));
            return;
        }

        if (e.PropertyName is nameof(SimOsUsbDeviceAdapter.IsConnected) or nameof(SimOsUsbDeviceAdapter.FirmwareVersion))
        {
            RefreshStatusMessage();
        }
    }

    [RelayCommand]
    private void ClearLog()
    {
        // The pending buffer is cleared first, so lines already received are not flushed back in
        // right after the clear.
        lock (_bufferLock)
        {
            _pendingLines.Clear();
            _pendingLineCount = 0;
        }

        _logBuilder.Clear();
        LogOutput = string.Empty;
        LineCount = 0;
    }

    [RelayCommand]
    private void CopyAll()
    {
        // Clipboard.SetText is skipped for empty text.
        if (!string.IsNullOrEmpty(LogOutput))
        {
            System.Windows.Clipboard.SetText(LogOutput);
        }
    }

    private void OnLogLineReceived(string line)
    {
        // This handler runs on the log reader's thread. That is why it only touches the locked
        // pending buffer and never the bound properties.
        string fullLine = $"{DateTime.Now:HH:mm:ss.fff} {FirmwareLinePrefix}{line}";

        // Read-path thread: buffer the line as a [FW] firmware entry.
        // Do NOT propagate to application log pipeline.
        lock (_bufferLock)
        {
            _pendingLines.AppendLine(fullLine);
            _pendingLineCount++;
        }
    }

    // ── Source filtering ──────────────────────────────────────────────
    // Only application logs whose Source stamp is in DeviceOperationLogSources are
    // forwarded. The SelectedDevice != null gate controls *timing*
    // (logs only show after user selects a device), while the Source stamp controls
    // *origin* (which subsystem emitted the log). Both must pass, and the entry
    // must be at least MinimumCapturedAppLogLevel.

    // Subscribed to ApplicationLogWriter.Logged. Buffers a [APP] entry;
    // the FlushPendingLines timer appends it to the log on the UI thread.
    private void OnApplicationLogEntry(LogEntry entry)
    {
        try
        {
            // The level is checked first because it is the cheapest test and rejects most entries
            // before the selection or source lookup.
            if (entry.LogLevel < MinimumCapturedAppLogLevel)
            {
                return;
            }

            // SelectedDevice is read here from whatever thread raised Logged, without
            // synchronization. Entries logged while no device is selected are dropped, not held
            // back.
            if (SelectedDevice == null || !DeviceOperationLogSources.Contains(entry.Source))
            {
                return;
            }

            // The timestamp comes from the entry itself, while firmware lines are stamped on
            // arrival with DateTime.Now.
            string line = $"{entry.TimeStamp:HH:mm:ss.fff} {AppLinePrefix}" +
                          $"[{FormatLevelTag(entry.LogLevel)}] " +
                          $"{entry.Source}: {entry.Message}";

            lock (_bufferLock)
            {
                _pendingLines.AppendLine(line);
                _pendingLineCount++;
            }
        }
        catch (System.Exception)
        {
            // Best-effort display log. Never let logging failures affect the log pipeline.
        }
    }

    private static string FormatLevelTag(LogLevel level) => level switch
    {
        LogLevel.Warning => "WRN",
        LogLevel.Error => "ERR",
        LogLevel.Critical => "CRT",
        _ => level.ToString()
    };

    private void OnFlushTimer(object? sender, EventArgs e)
    {
        FlushPendingLines();
    }

    /// <summary>
    /// Exposed for testing. Flushes all pending log lines into LogOutput.
    /// </summary>
    internal void FlushPendingLines()
    {
        string batch;
        // Swapping the pending text out under the lock lets background readers keep appending
        // while the UI-thread work below runs without holding the lock.
        lock (_bufferLock)
        {
            // When nothing is pending, this returns before LogOutput is reassigned, so an idle
            // timer raises no change notification every 100 ms.
            if (_pendingLines.Length == 0) return;
            batch = _pendingLines.ToString();
            _pendingLines.Clear();
            _pendingLineCount = 0;
        }

        _logBuilder.Append(batch);

        // Count newlines
        int newLines = 0;
        // AppendLine ends each line with Environment.NewLine, and each of those contains exactly
        // one '\n'. Counting '\n' therefore gives the number of lines added.
        foreach (char c in batch)
            if (c == '\n') newLines++;
        LineCount += newLines;

        // Trim if over limit
        if (LineCount > MaxLines)
        {
            // Trimming overshoots the cap by TrimBatchSize so the scan runs only once per 500
            // excess lines, not on every flush. For example, at 5,120 lines this removes 5120 -
            // 5000 + 500 = 620 lines, which leaves 4,500.
            int trimCount = LineCount - MaxLines + TrimBatchSize;
            int trimmed = 0;
            int idx = 0;
            // Lines are counted by '\n', so a trailing fragment with no newline is never removed.
            // If no newline is found, the loop stops early and LineCount drops only by the lines
            // actually trimmed.
            for (int i = 0; i < trimCount && idx < _logBuilder.Length; i++)
            {
                int nextNewline = -1;
                for (int j = idx; j < _logBuilder.Length; j++)
                {
                    if (_logBuilder[j] == '\n') { nextNewline = j; break; }
                }
                if (nextNewline < 0) break;
                idx = nextNewline + 1;
                trimmed++;
            }
            // Lines are removed up to and including the last newline counted, so the builder
            // always starts at the beginning of a line.
            _logBuilder.Remove(0, idx);
            LineCount -= trimmed;
        }

        LogOutput = _logBuilder.ToString();
    }

    private void OnDevicesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Auto-select if only one device appears
        if (Devices.Count == 1 && SelectedDevice == null)
        {
            SelectedDevice = Devices[0];
        }

        // Clear selection if device was removed
        if (SelectedDevice != null && !Devices.Contains(SelectedDevice))
        {
            SelectedDevice = null;
        }
    }

    #endregion

    #region Lifecycle

    private void Unsubscribe()
    {
        if (_subscribedAdapter != null)
        {
            _subscribedAdapter.LogReader.LogLineReceived -= OnLogLineReceived;
            _subscribedAdapter.PropertyChanged -= OnSubscribedAdapterPropertyChanged;
            _subscribedAdapter = null;
        }
    }

    /// <summary>
    /// Unsubscribes from the app log, selected-device log stream, and device collection events.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first, so a repeated Dispose returns immediately and never detaches
        // handlers twice.
        _disposed = true;
        // The timer is stopped and detached so the dispatcher stops holding this instance through
        // its Tick handler.
        _flushTimer.Stop();
        _flushTimer.Tick -= OnFlushTimer;

        _applicationLogWriter.Logged -= OnApplicationLogEntry;

        Unsubscribe();
        Devices.CollectionChanged -= OnDevicesCollectionChanged;
        GC.SuppressFinalize(this);
    }

    #endregion

    #region Commands

    partial void OnSelectedDeviceChanged(DeviceViewModel? value)
    {
        // Unsubscribe from old device
        Unsubscribe();

        if (value == null)
        {
            IsListening = false;
            StatusMessage = DeviceLogStrings.Status_NoDeviceSelected;
            return;
        }

        // Look up the adapter and subscribe
        var adapter = _deviceManagerService.GetUsbDeviceAdapterById(value.AdapterId);
        // Only SimOsUsbDeviceAdapter exposes a LogReader. Other adapter types, or a null lookup
        // result, fall through to the unsupported status.
        if (adapter is SimOsUsbDeviceAdapter usbAdapter)
        {
            _subscribedAdapter = usbAdapter;
            usbAdapter.LogReader.LogLineReceived += OnLogLineReceived;
            usbAdapter.PropertyChanged += OnSubscribedAdapterPropertyChanged;
            // The status is set right after subscribing so it reflects the adapter's current
            // connection and firmware state.
            RefreshStatusMessage();
        }
        else
        {
            IsListening = false;
            StatusMessage = DeviceLogStrings.Status_UnsupportedAdapter;
        }
    }

    #endregion

    /// <summary>
    /// Application-log sources shown in the Log Viewer while this VM is active.
    /// </summary>
    private static readonly FrozenSet<string> DeviceOperationLogSources = FrozenSet.ToFrozenSet(
    [
        nameof(SimOsUsbDeviceAdapter),
        nameof(LegacyUsbDeviceAdapter),
        nameof(UnifiedControllerUsbDeviceAdapter),
        nameof(DfuUsbDeviceAdapter),
        nameof(BootloaderUsbDeviceAdapter),
        nameof(RensaRixUsbDeviceAdapter),
        nameof(DeviceManagerHostedService),
        nameof(DeviceUltraLinkSubPageViewModel),
        nameof(DeviceLedSubPageViewModel),
        nameof(DeviceGeneralSubPageViewModel),
        nameof(DeviceFirmwareSubPageViewModel),
        nameof(DeviceDisplaySubPageViewModel),
        nameof(DeviceInputTestSubPageViewModel),
        nameof(UnifiedDevicePageViewModel)
    ], StringComparer.Ordinal);
}
