/*
 * Keeps track of which device the contextual help is about. It mirrors the device manager's
 * connected devices into Devices, picks one of them, and publishes the selector text, a help
 * notice and a device context built from that choice. Attach subscribes to the manager's device
 * collection and runs Refresh. Each Refresh watches every device view model and its USB adapter
 * for property changes, syncs the item list, settles the selection and then presents the result.
 * When the selected device disconnects, it is held as lost for DisconnectedHold before another
 * device may be chosen. Handlers raised off the UI thread are sent through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Content;
using SimOs.Core.Content.ContextualHelp;
using SimOs.Core.Content.Markdown;
using SimOs.Resources.Strings;
using SimOs.Services;

namespace SimOs.ViewModels;

public sealed partial class ContextualHelpViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Length of time a disconnected selection stays shown as disconnected. During this time the
    /// selection does not move to another device.
    /// </summary>
    public static readonly TimeSpan DisconnectedHold = TimeSpan.FromSeconds(8);
    /// <summary>
    /// One set serves both view models and adapters, because both raise the same handler. A change
    /// to any property not listed here does not trigger a refresh.
    /// </summary>
    private static readonly HashSet<string> WatchedProperties = new(StringComparer.Ordinal)
    {
        nameof(DeviceViewModel.ConnectionState),
        nameof(DeviceViewModel.Connected),
        nameof(DeviceViewModel.Name),
        nameof(DeviceViewModel.UserAssignedName),
        nameof(DeviceViewModel.WheelType),
        nameof(DeviceViewModel.CapabilityRevision),
        nameof(SimOs.Core.Devices.Core.IUsbDeviceAdapter.Id),
        nameof(SimOs.Core.Devices.Core.IUsbDeviceAdapter.IsConnected),
        nameof(SimOs.Core.Devices.Core.IUsbDeviceAdapter.FirmwareVersion),
        "Wheel",
        "UltralinkConfig",
    };

    private readonly IDeviceManagerService _deviceManager;
    private readonly ContextualHelpSession _session;
    private readonly TimeProvider _timeProvider;
    private readonly Dispatcher? _dispatcher;
    /// <summary>
    /// Maps each subscribed view model to the adapter it is subscribed to. Unsubscribing then
    /// reaches that same instance, even after the manager hands back a different adapter.
    /// </summary>
    private readonly Dictionary<DeviceViewModel, SimOs.Core.Devices.Core.IUsbDeviceAdapter?> _watched = new();
    private SimOs.Core.Content.ContentArticleApplicability? _applicability;
    private string? _preferredDeviceId;
    private DeviceViewModel? _selected;
    /// <summary>
    /// The selected device that dropped out. It is kept until it reconnects or the hold timer
    /// settles it.
    /// </summary>
    private ContextualHelpDevice? _lost;
    /// <summary>
    /// True only when the selection fell back to the first connected device. Such a selection may
    /// later give way to the session's device.
    /// </summary>
    private bool _selectedAutomatically;
    private bool _attached;
    /// <summary>
    /// Blocks re-entry. Setting SelectedDevice inside Present calls OnSelectedDeviceChanged, which
    /// would otherwise treat it as a user choice and refresh again.
    /// </summary>
    private bool _refreshing;
    private ITimer? _holdTimer;
    /// <summary>
    /// Key of the last published snapshot. DeviceContextChanged fires only when this key changes.
    /// </summary>
    private string? _contextKey;

    public ObservableCollection<ContextualHelpDeviceItem> Devices { get; } = new();

    [ObservableProperty]
    private ContextualHelpDeviceItem? _selectedDevice;

    [ObservableProperty]
    private ContextualHelpSelectorState _selectorState;

    [ObservableProperty]
    private string? _selectorName;

    [ObservableProperty]
    private string _selectorStatus = null!;

    [ObservableProperty]
    private string _selectorAutomationName = null!;

    [ObservableProperty]
    private bool _canChooseDevice;

    [ObservableProperty]
    private SimOs.Core.Content.ContextualHelp.ContextualHelpNotice _notice = null!;

    [ObservableProperty]
    private IMarkdownDeviceContext? _deviceContext;

    public ContextualHelpViewModel(
        IDeviceManagerService deviceManager,
        ContextualHelpSession? session = null,
        TimeProvider? timeProvider = null)
    {
        _deviceManager = deviceManager;
        _session = session ?? new ContextualHelpSession();
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Null when no WPF Application exists. In that case RunOnUi runs actions inline.
        _dispatcher = Application.Current?.Dispatcher;

        Notice = ContextualHelpEvaluator.Evaluate(null, null, null);
        SelectorStatus = SupportStrings.ContextualHelp_Selector_NoDevice;
        SelectorAutomationName = SupportStrings.ContextualHelp_Selector_AutomationNameNoDevice;
    }

    public event EventHandler? DeviceContextChanged;

    /// <summary>
    /// Can be called again with new applicability. It subscribes to the collection only once, and
    /// it clears the selection and the lost state so a fresh choice is made. The session's device
    /// id is kept, so that device is still preferred.
    /// </summary>
    public void Attach(
        SimOs.Core.Content.ContentArticleApplicability applicability,
        string? preferredDeviceId)
    {
        _applicability = applicability;
        _preferredDeviceId = preferredDeviceId;

        if (!_attached && _deviceManager is not null)
        {
            _deviceManager.Devices.CollectionChanged += OnDevicesChanged;
            _attached = true;
        }

        _selected = null;
        _lost = null;
        StopHold();
        Refresh();
    }

    /// <summary>
    /// Drops every subscription, but leaves Devices and the selector properties as they were.
    /// </summary>
    public void Detach()
    {
        if (_attached && _deviceManager is not null)
            _deviceManager.Devices.CollectionChanged -= OnDevicesChanged;

        _attached = false;
        StopHold();
        foreach ((DeviceViewModel viewModel, SimOs.Core.Devices.Core.IUsbDeviceAdapter? adapter) in _watched)
        {
            viewModel.PropertyChanged -= OnDeviceChanged;
            if (adapter is not null)
                adapter.PropertyChanged -= OnDeviceChanged;
        }

        _watched.Clear();
    }

    public void Dispose()
    {
        Detach();
    }

    /// <summary>
    /// Reached only for user changes, because refresh-driven changes return early. It stores the
    /// device id in the session so later refreshes keep it, and it marks the selection as manual.
    /// </summary>
    partial void OnSelectedDeviceChanged(ContextualHelpDeviceItem? value)
    {
        if (_refreshing || value is null)
            return;

        _session.DeviceId = value.Device.DeviceId;
        _selected = value.Device.Model;
        _selectedAutomatically = false;
        _lost = null;
        StopHold();
        Refresh();
    }

    private void OnDevicesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RunOnUi(Refresh);
    }

    private void OnDeviceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // An empty or null property name means all properties changed, so it always triggers a
        // refresh.
        if (string.IsNullOrEmpty(e.PropertyName) || WatchedProperties.Contains(e.PropertyName))
            RunOnUi(Refresh);
    }

    private void RunOnUi(Action action)
    {
        if (_dispatcher is null || _dispatcher.CheckAccess())
        {
            action();
            return;
        }

        // Queues the refresh, so the handler returns before the refresh runs.
        _ = _dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// The order matters: subscriptions and adapters are gathered first, and Devices must be synced
    /// before Present looks up the selected item.
    /// </summary>
    private void Refresh()
    {
        if (_refreshing)
            return;

        _refreshing = true;
        try
        {
            var listed = WatchListedDevices();
            var connected = listed.Where(device => device.IsConnected).ToList();
            SyncItems(connected);
            Select(listed, connected);
            Present(connected);
        }
        finally
        {
            _refreshing = false;
        }
    }

    private List<ContextualHelpDevice> WatchListedDevices()
    {
        // When detached, the pool is empty, so every remaining subscription is removed below.
        var pool = _attached && _deviceManager is not null
            ? _deviceManager.Devices.ToArray()
            : Array.Empty<DeviceViewModel>();
        // Copied to a list because _watched is changed inside the loop.
        foreach (DeviceViewModel removed in _watched.Keys.Except(pool).ToList())
        {
            removed.PropertyChanged -= OnDeviceChanged;
            if (_watched[removed] is { } oldAdapter)
                oldAdapter.PropertyChanged -= OnDeviceChanged;
            _watched.Remove(removed);
        }

        var listed = new List<ContextualHelpDevice>();
        foreach (DeviceViewModel model in pool)
        {
            SimOs.Core.Devices.Core.IUsbDeviceAdapter? adapter =
                _deviceManager?.GetUsbDeviceAdapterById(model.AdapterId);
            // For a new model, watchedAdapter stays null. The check below then subscribes the
            // adapter if there is one.
            if (!_watched.TryGetValue(model, out SimOs.Core.Devices.Core.IUsbDeviceAdapter? watchedAdapter))
            {
                model.PropertyChanged += OnDeviceChanged;
                _watched[model] = null;
            }

            // If the manager now returns a different adapter instance, for example after
            // reconnection, the old one is unsubscribed and the new one subscribed.
            if (!ReferenceEquals(watchedAdapter, adapter))
            {
                if (watchedAdapter is not null)
                    watchedAdapter.PropertyChanged -= OnDeviceChanged;
                if (adapter is not null)
                    adapter.PropertyChanged += OnDeviceChanged;
                _watched[model] = adapter;
            }

            listed.Add(new ContextualHelpDevice(model, adapter));
        }

        return listed;
    }

    /// <summary>
    /// Updates the list in place instead of rebuilding it, so existing items stay the same objects.
    /// For example, Devices [B, A] and connected [A, C]: B is removed, A stays at index 0, and C is
    /// inserted at index 1.
    /// </summary>
    private void SyncItems(List<ContextualHelpDevice> connected)
    {
        foreach (ContextualHelpDeviceItem stale in Devices
            .Where(item => !connected.Any(device => ReferenceEquals(device.Model, item.Device.Model)))
            .ToList())
        {
            Devices.Remove(stale);
        }

        for (var index = 0; index < connected.Count; index++)
        {
            ContextualHelpDeviceItem? existing = Devices.FirstOrDefault(item =>
                ReferenceEquals(item.Device.Model, connected[index].Model));
            if (existing is null)
            {
                Devices.Insert(index, new ContextualHelpDeviceItem(connected[index]));
                continue;
            }

            existing.Update(connected[index]);
            var current = Devices.IndexOf(existing);
            if (current != index)
                Devices.Move(current, index);
        }
    }

    /// <summary>
    /// Settles _selected in priority order: a lost device first, then an existing selection, then
    /// preferred, session or first connected.
    /// </summary>
    private void Select(List<ContextualHelpDevice> listed, List<ContextualHelpDevice> connected)
    {
        // If the selected device is no longer connected, it becomes lost and the hold starts. When
        // it is no longer listed at all, a bare device with no adapter stands in for it.
        if (_selected is { } selected && !connected.Any(device => ReferenceEquals(device.Model, selected)))
        {
            _lost = listed.FirstOrDefault(device => ReferenceEquals(device.Model, selected))
                ?? new ContextualHelpDevice(selected, null);
            _selected = null;
            StartHold();
        }

        if (_lost is { } lost)
        {
            // If the lost device reconnects during the hold, it is selected again.
            if (connected.FirstOrDefault(device => ReferenceEquals(device.Model, lost.Model)) is { } returned)
            {
                _selected = returned.Model;
                _lost = null;
                StopHold();
            }
        }

        // While a device is still lost, nothing is selected, so the selector reports it as
        // disconnected.
        if (_lost is not null)
            return;

        ContextualHelpDevice? preserved = connected.FirstOrDefault(device => Matches(device, _session.DeviceId));
        if (_selected is not null)
        {
            // An automatic fallback yields to the session's device once that device is connected.
            // A manual choice is never overridden here.
            if (_selectedAutomatically && preserved is not null &&
                !ReferenceEquals(preserved.Model, _selected))
            {
                _selected = preserved.Model;
                _selectedAutomatically = false;
            }

            return;
        }

        ContextualHelpDevice? preferred = connected.FirstOrDefault(device => Matches(device, _preferredDeviceId));
        // For example, preferred id "X" not connected and session id "Y" connected gives Y, with
        // _selectedAutomatically false. Without either, the first connected device is taken and
        // the flag is true.
        ContextualHelpDevice? fallback = preferred ?? preserved ?? connected.FirstOrDefault();
        _selected = fallback?.Model;
        _selectedAutomatically = fallback is not null && preferred is null && preserved is null;
    }

    private void Present(List<ContextualHelpDevice> connected)
    {
        ContextualHelpDevice? current = connected.FirstOrDefault(device => ReferenceEquals(device.Model, _selected));
        ContextualHelpDeviceItem? item = Devices.FirstOrDefault(item =>
            ReferenceEquals(item.Device.Model, _selected));
        // At most one item is marked as selected: the item for _selected, if it is listed.
        foreach (ContextualHelpDeviceItem listed in Devices)
            listed.IsSelected = ReferenceEquals(listed, item);

        // Raises OnSelectedDeviceChanged, which returns at once because _refreshing is set.
        SelectedDevice = item;
        if (current is not null)
        {
            SelectorState = ContextualHelpSelectorState.Connected;
            SelectorName = current.Name;
            SelectorStatus = connected.Count > 1
                ? string.Format(CultureInfo.CurrentCulture, SupportStrings.ContextualHelp_Selector_ConnectedCount, connected.Count)
                : SupportStrings.ContextualHelp_Selector_Connected;
        }
        else if (_lost is not null)
        {
            SelectorState = ContextualHelpSelectorState.Disconnected;
            SelectorName = _lost.Name;
            SelectorStatus = SupportStrings.ContextualHelp_Selector_Disconnected;
        }
        else
        {
            SelectorState = ContextualHelpSelectorState.NoDevice;
            SelectorName = null;
            SelectorStatus = SupportStrings.ContextualHelp_Selector_NoDevice;
        }

        // With one device connected and selected, this is false. With one device connected and
        // nothing selected, as during a lost hold, it is true.
        CanChooseDevice = connected.Count > 1 || (current is null && connected.Count > 0);

        string? name = SelectorName;
        SelectorAutomationName = name is null
            ? SupportStrings.ContextualHelp_Selector_AutomationNameNoDevice
            : string.Format(CultureInfo.CurrentCulture, SupportStrings.ContextualHelp_Selector_AutomationName, name, SelectorStatus);

        ContextualHelpNotice notice = ContextualHelpEvaluator.Evaluate(_applicability, current, _lost);
        // Compared by content, so an equal new notice raises no property change.
        if (!NoticesMatch(Notice, notice))
            Notice = notice;

        // The snapshot is null when no connected device is selected. Its null key then counts as a
        // change only if a key was set before.
        ContextualHelpDeviceSnapshot? snapshot = current?.Snapshot();
        if (!string.Equals(_contextKey, snapshot?.Key, StringComparison.Ordinal))
        {
            _contextKey = snapshot?.Key;
            DeviceContext = snapshot;
            DeviceContextChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void StartHold()
    {
        StopHold();
        // Fires once after DisconnectedHold on a timer thread, so the callback is sent to the UI
        // thread.
        _holdTimer = _timeProvider.CreateTimer(
            _ => RunOnUi(SettleLostDevice), null, DisconnectedHold, Timeout.InfiniteTimeSpan);
    }

    private void StopHold()
    {
        _holdTimer?.Dispose();
        _holdTimer = null;
    }

    /// <summary>
    /// When the hold ends, the lost device is dropped so the next Select can pick a fallback.
    /// </summary>
    private void SettleLostDevice()
    {
        if (_lost is null)
            return;

        _lost = null;
        StopHold();
        Refresh();
    }

    private static bool Matches(ContextualHelpDevice device, string? deviceId)
    {
        // A null or empty id never matches any device.
        return deviceId is { Length: > 0 } && string.Equals(device.DeviceId, deviceId, StringComparison.Ordinal);
    }

    private static bool NoticesMatch(ContextualHelpNotice left, ContextualHelpNotice right)
    {
        // Title and Body are compared element by element instead of by reference.
        return left.State == right.State &&
            left.Title.SequenceEqual(right.Title) &&
            left.Body.SequenceEqual(right.Body) &&
            left.ActionLabel == right.ActionLabel &&
            left.ActionTarget == right.ActionTarget;
    }
}
