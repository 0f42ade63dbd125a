using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Devices.State;
using SimOs.Core.WheelCheck;
using SimOs.Services;

namespace SimOs.ViewModels;

/// <summary>
/// Wraps the input-test page so the view can present it.
/// </summary>
public sealed record WheelCheckQcInputHost(DeviceInputTestSubPageViewModel ViewModel);

/// <summary>
/// Simple wheel check in QC mode. Hosts the input-test page for a device that is
/// connected in application mode and runs that page's wheel check. A device that
/// connects (or reconnects) while this view model is active starts a new check,
/// unless the check is already running on that same device.
/// </summary>
[ServiceRegistration(Lifetime.Transient)]
public sealed partial class WheelCheckQcViewModel : ObservableObject
{
    private readonly IDeviceManagerService _devices;
    private readonly Func<DeviceInputTestSubPageViewModel> _createInputPage;
    private readonly IFolderOpener _folderOpener;
    private readonly IWheelCheckRecordWriter _records;
    private readonly HashSet<DeviceViewModel> _watched = new();

    private DeviceViewModel? _currentDevice;
    private bool _isActive;

    /// <summary>Host of the input page shown for the current device.</summary>
    [ObservableProperty]
    public partial WheelCheckQcInputHost? InputHost { get; private set; }

    /// <summary>
    /// The container's constructor: each started check gets a fresh input page from it.
    /// </summary>
    public WheelCheckQcViewModel(
        IDeviceManagerService devices,
        IServiceProvider services,
        IFolderOpener folderOpener,
        IWheelCheckRecordWriter records)
        : this(devices, () => services.GetRequiredService<DeviceInputTestSubPageViewModel>(), folderOpener, records)
    {
    }

    internal WheelCheckQcViewModel(
        IDeviceManagerService devices,
        Func<DeviceInputTestSubPageViewModel> createInputPage,
        IFolderOpener folderOpener,
        IWheelCheckRecordWriter records)
    {
        _devices = devices ?? throw new ArgumentNullException(nameof(devices));
        _createInputPage = createInputPage ?? throw new ArgumentNullException(nameof(createInputPage));
        _folderOpener = folderOpener ?? throw new ArgumentNullException(nameof(folderOpener));
        _records = records ?? throw new ArgumentNullException(nameof(records));
    }

    /// <summary>The engine of the wheel check behind the page's buttons; null until the first start.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsWaiting))]
    public partial WheelCheckViewModel? Check { get; private set; }

    /// <summary>True while no wheel check has been started for a device.</summary>
    public bool IsWaiting => Check is null;

    /// <summary>Name of the wheel under check; empty while waiting.</summary>
    [ObservableProperty]
    public partial string WheelName { get; private set; } = string.Empty;

    /// <summary>Sample interval in milliseconds, clamped to the run's limits and passed on to the current check.</summary>
    [ObservableProperty]
    private int _frameIntervalMs = (int)WheelCheckRun.DefaultFrameInterval.TotalMilliseconds;
    partial void OnFrameIntervalMsChanged(int value)
    {
        // Writing the clamped value back re-enters this handler, so the check is updated on that
        // second pass; an in-range value goes straight to the check.
        var clamped = Math.Clamp(value,
            (int)WheelCheckRun.MinimumFrameInterval.TotalMilliseconds,
            (int)WheelCheckRun.MaximumFrameInterval.TotalMilliseconds);
        // Check stays null until a start succeeds, so an interval set while waiting is applied
        // later in StartForAsync.
        if (clamped != value)
            FrameIntervalMs = clamped;
        else if (Check is { } check)
            check.FrameIntervalMs = clamped;
    }

    /// <summary>
    /// Task of the last start for a matching device; lets a caller wait for a check
    /// already in flight.
    /// </summary>
    internal Task StartTask { get; private set; }

    /// <summary>
    /// Subscribes to the shared device list and to each device's state; a connected
    /// device starts the check at once when none is running, and any later connect
    /// (or reconnect) starts it again.
    /// </summary>
    public void Activate()
    {
        if (_isActive)
            return;
        _isActive = true;

        _devices.Devices.CollectionChanged += OnDevicesChanged;
        foreach (var device in _devices.Devices)
            Watch(device);
        // When several devices are already connected, only the last one in the list gets the
        // check; the others wait for a connect event.
        if (Check is null && _devices.Devices.LastOrDefault(IsConnected) is { } connected)
            StartTask = StartForAsync(connected);
    }

    /// <summary>Unsubscribes and releases the check and the hosted input page.</summary>
    public void Deactivate()
    {
        if (!_isActive)
            return;
        _isActive = false;
        _devices.Devices.CollectionChanged -= OnDevicesChanged;
        // The set is copied first because Clear follows the loop; every watched device is
        // unsubscribed, connected or not.
        foreach (var device in _watched.ToArray())
            device.PropertyChanged -= OnDevicePropertyChanged;
        _watched.Clear();

        // The input page is cleaned up before the host is cleared.
        InputHost?.ViewModel.Cleanup();
        InputHost = null;

        Check = null;
        _currentDevice = null;
        WheelName = string.Empty;
    }

    /// <summary>
    /// While the check asks about SimHub, Enter closes it and F keeps it open. While a
    /// running check can take an answer, Enter passes and F fails. Returns whether the
    /// key was handled.
    /// </summary>
    public bool HandleKey(Key key)
    {
        // The SimHub prompt takes precedence, so Enter and F answer it even when the check could
        // also take a pass or fail.
        if (Check is { IsAskingSimHub: true } alerting
            && key is Key.Enter or Key.F)
        {
            (key == Key.Enter ? alerting.CloseSimHubCommand : alerting.KeepSimHubCommand)
                .Execute(null);
            return true;
        }

        // Keys are ignored unless the check is running and can take an answer, so a stray Enter
        // never passes a step early.
        if (Check is not { IsRunning: true, CanAnswer: true } check)
            return false;
        switch (key)
        {
            case Key.Enter:
                check.PassCommand.Execute(null);
                return true;
            case Key.F:
                check.FailCommand.Execute(null);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Creates the folder the check records are written into, if needed, and opens it.
    /// </summary>
    [RelayCommand]
    private void OpenRecords()
    {
        // Creating the folder first lets the opener show it even before any record has been
        // written.
        Directory.CreateDirectory(_records.Folder);
        _folderOpener.OpenFolder(_records.Folder);
    }

    /// <summary>
    /// Only a device connected with its application firmware can take the check.
    /// </summary>
    private static bool IsConnected(DeviceViewModel device)
        => device.ConnectionState == DeviceConnectionState.ConnectedAppMode;

    private void Watch(DeviceViewModel device)
    {
        // Add returns false for a device already in the set, so re-adding it never subscribes the
        // handler twice.
        if (_watched.Add(device))
            device.PropertyChanged += OnDevicePropertyChanged;
    }

    private void OnDevicesChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => RunOnUi(() =>
        {
            // Only added items are handled; removed devices stay subscribed until Deactivate.
            foreach (var device in e.NewItems?.OfType<DeviceViewModel>() ?? Array.Empty<DeviceViewModel>())
            {
                Watch(device);
                // Devices added while inactive are still watched, but only an active view model
                // starts a check.
                if (_isActive && IsConnected(device))
                    StartTask = StartForAsync(device);
            }
        });

    private void OnDevicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not DeviceViewModel device || e.PropertyName != nameof(DeviceViewModel.ConnectionState))
            return;
        RunOnUi(() =>
        {
            if (!_isActive)
                return;
            // A disconnect leaves the current check and page in place; only a change into
            // application mode acts.
            if (!IsConnected(device))
                return;

            // Restart only for a different device or when no check is running.
            if (device != _currentDevice || Check?.IsRunning != true)
                StartTask = StartForAsync(device);
        });
    }

    private async Task StartForAsync(DeviceViewModel device)
    {
        // The previous page is cleaned up before the new one replaces it, so two pages never run
        // against the same or different devices.
        InputHost?.ViewModel.Cleanup();

        // A fresh input page for every start.
        var page = _createInputPage();
        page.WheelCheckAudience = WheelCheckAudience.Qc;
        page.DeviceViewModel = device;
        page.IsWheelCheckMode = true;
        // The current device is set before awaiting, so a newer start during InitializeAsync
        // changes it and this run stops at the check below.
        _currentDevice = device;
        InputHost = new WheelCheckQcInputHost(page);
        await page.InitializeAsync();
        // Bails out if deactivated or superseded while initializing, or if the page offers no
        // wheel check; the new host stays shown but Check keeps its earlier value.
        if (!_isActive || _currentDevice != device || page.WheelCheck is not { } check)
            return;

        WheelName = check.Adapter.Wheel?.Name ?? string.Empty;
        // The interval is handed over before Check is set, so the property change handler and this
        // start never push two different values.
        check.FrameIntervalMs = FrameIntervalMs;
        Check = check;
        check.StartCommand.Execute(null);
    }

    /// <summary>
    /// Runs the action on the application's dispatcher when called from another thread;
    /// otherwise, or without an application, runs it directly.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Invoke blocks the calling thread until the UI thread has run the action, so device
        // events are handled in order.
        if (dispatcher != null && !dispatcher.CheckAccess())
            dispatcher.Invoke(action);
        else
            action();
    }
}

/// <summary>One row of the results list.</summary>
public sealed record WheelCheckResultRow(
    string Part,
    string VerdictText,
    WheelCheckVerdict Verdict,
    string NextStep)
{
    public bool IsFail => Verdict == WheelCheckVerdict.Fail;

    public bool IsPass => Verdict == WheelCheckVerdict.Pass;

    public bool HasNextStep => NextStep.Length > 0;
}
