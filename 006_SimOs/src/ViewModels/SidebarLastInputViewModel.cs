using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Devices.Core;
using SimOs.Services;

namespace SimOs.ViewModels;

/// <summary>
/// Sidebar widget listing the most recent wheel inputs, with knob double presses flagged.
/// It shows itself on input and hides again once <see cref="IdleWindow"/> has passed
/// without any.
/// </summary>
/// <remarks>
/// There is one tracker per watched device that has an adapter joystick; each follows
/// that joystick's input events for as long as it exists.
/// </remarks>
public sealed partial class SidebarLastInputViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Rows the widget always shows, newest first. Empty rows keep their space, so the
    /// widget stays the same height whether there are zero events or five.
    /// </summary>
    public const int RowCapacity = 5;

    /// <summary>Quiet time before the widget hides itself again.</summary>
    public static readonly TimeSpan IdleWindow = TimeSpan.FromSeconds(6);

    private readonly IDeviceManagerService _deviceManager;
    private readonly TimeProvider _timeProvider;
    private readonly Dispatcher? _dispatcher;
    /// <summary>
    /// Holds only devices whose adapter currently exposes a joystick; its count drives HasWheels
    /// and whether the wheel caption shows.
    /// </summary>
    private readonly Dictionary<DeviceViewModel, Tracker> _trackers = [];
    /// <summary>
    /// Every device in the manager's list whose PropertyChanged is subscribed, with or without a
    /// joystick, so a joystick showing up later is picked up.
    /// </summary>
    private readonly HashSet<DeviceViewModel> _watched = [];
    private readonly InputDoublePressDetector _doublePress;

    /// <summary>
    /// Recent press events across all wheels with their wheel name, newest first,
    /// bounded to <see cref="RowCapacity"/>.
    /// </summary>
    private readonly List<(InputTestLogEntryViewModel Entry, string WheelName)> _entries = [];

    /// <summary>Fixed lines, newest first; always <see cref="RowCapacity"/> of them.</summary>
    public IReadOnlyList<InputTestLogRowViewModel> Rows { get; }

    private readonly ITimer _idleTimer;
    /// <summary>
    /// Timestamp of the last entry event, releases included; Hide measures idle time from it rather
    /// than from when the timer was armed.
    /// </summary>
    private long _lastInputTimestamp;

    public SidebarLastInputViewModel(
        IDeviceManagerService deviceManager,
        TimeProvider timeProvider,
        Dispatcher? dispatcher)
    {
        _deviceManager = deviceManager;
        _timeProvider = timeProvider;
        _dispatcher = dispatcher;
        _doublePress = new InputDoublePressDetector(timeProvider);
        // Allocated once and re-armed per input.
        _idleTimer = timeProvider.CreateTimer(OnIdleTimer, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        Rows = [.. Enumerable.Range(0, RowCapacity).Select(_ => new InputTestLogRowViewModel())];

        _deviceManager.Devices.CollectionChanged += OnDevicesChanged;
        Sync();
    }

    [ObservableProperty]
    public partial bool IsVisible { get; private set; }

    /// <summary>True once at least one joystick wheel is tracked.</summary>
    [ObservableProperty]
    public partial bool HasWheels { get; private set; }

    /// <summary>Most recent wheel's name, shown over the list only while
    /// <see cref="HasWheelCaption"/>.</summary>
    [ObservableProperty]
    public partial string WheelCaption { get; private set; } = string.Empty;

    /// <summary>Whether the wheel caption applies — true only with two or more tracked
    /// wheels and at least one event.</summary>
    [ObservableProperty]
    public partial bool HasWheelCaption { get; private set; }

    public void Dispose()
    {
        _deviceManager.Devices.CollectionChanged -= OnDevicesChanged;
        _idleTimer.Dispose();

        foreach (var device in _watched)
        {
            device.PropertyChanged -= OnDeviceChanged;
        }

        foreach (var tracker in _trackers.Values)
        {
            tracker.Dispose();
        }

        _trackers.Clear();
        _watched.Clear();
    }

    private void OnDevicesChanged(object? sender, NotifyCollectionChangedEventArgs e) => Sync();

    private void Sync()
    {
        // Drop trackers for devices that left the list entirely.
        foreach (var gone in _watched.Where(device => !_deviceManager.Devices.Contains(device)).ToList())
        {
            gone.PropertyChanged -= OnDeviceChanged;
            _watched.Remove(gone);

            if (_trackers.Remove(gone, out var tracker))
            {
                tracker.Dispose();
            }
        }

        foreach (var device in _deviceManager.Devices)
        {
            // HashSet.Add returns false for a device already watched, so a repeat Sync never
            // subscribes twice.
            if (_watched.Add(device))
            {
                device.PropertyChanged += OnDeviceChanged;
            }

            // Called for every device, not just new ones, so a joystick that changed while the
            // list stayed the same still gets a fresh tracker.
            Follow(device);
        }

        HasWheels = _trackers.Count > 0;
    }

    /// <summary>Attaches a tracker for the device's adapter joystick, replacing a stale
    /// one; detaches when the joystick goes away.</summary>
    private void Follow(DeviceViewModel device)
    {
        // An empty adapter id means no adapter, so no lookup is made and any existing tracker is
        // dropped below.
        var joystick = device.AdapterId == Guid.Empty
            ? null
            : _deviceManager.GetUsbDeviceAdapterById(device.AdapterId)?.Joystick;

        if (_trackers.TryGetValue(device, out var tracker))
        {
            // Same joystick keeps the tracker and its tester, so no events are lost; a different
            // or missing joystick drops it.
            if (joystick is not null && tracker.Tester.IsFor(joystick))
            {
                return; // already tracking the right joystick
            }

            tracker.Dispose();
            _trackers.Remove(device);
        }

        if (joystick is null)
        {
            return;
        }

        var fresh = new Tracker(
            new InputTestBasicViewModel(joystick, _timeProvider, _dispatcher),
            entry => OnEntryChanged(device, entry));
        _trackers[device] = fresh;
    }

    private void OnDeviceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is DeviceViewModel device
            && e.PropertyName is nameof(DeviceViewModel.ConnectionState) or nameof(DeviceViewModel.AdapterId))
        {
            Follow(device);
            HasWheels = _trackers.Count > 0;
        }
    }

    private void OnEntryChanged(DeviceViewModel device, InputTestLogEntryViewModel entry)
    {
        // Including the adapter id keeps double-press history per wheel; e.g. the same button and
        // event text on two wheels give two keys.
        string key = string.Join('|', device.AdapterId.ToString(), entry.Input, entry.EventText);
        if (!entry.IsHolding)
        {
            // Release — only recorded for double-press detection.
            _doublePress.RegisterRelease(key, _timeProvider.GetTimestamp());
        }
        else
        {
            // A new press event — it gets the wheel name, and its double-press status is
            // decided right here.
            string wheelName = device.DisplayName;
            var adapter = _deviceManager.GetUsbDeviceAdapterById(device.AdapterId);
            // Only presses with a button number can count as a knob pulse; for other inputs it
            // stays false.
            bool isPulsingKnob = entry.ButtonNumber is { } pressed
                && EncoderPulseButtons.IsPulse(adapter, pressed);
            // PulseWidth is in milliseconds; e.g. 40 becomes a 40 ms span. Adapters without it
            // pass null to the detector.
            TimeSpan? pulseWidth = (adapter as IEncoderPulseSource)?.PulseWidth is { } pw
                ? TimeSpan.FromMilliseconds(pw)
                : null;
            entry.IsDoubleEngagement = _doublePress.RegisterPress(
                key, entry.StartTimestamp, isPulsingKnob, pulseWidth);

            // Newest goes to index 0, and anything past RowCapacity is trimmed, so with 5 rows a
            // sixth press drops the oldest.
            _entries.Insert(0, (entry, wheelName));
            if (_entries.Count > RowCapacity)
            {
                _entries.RemoveRange(RowCapacity, _entries.Count - RowCapacity);
            }

            Refresh();
        }

        // The caption only applies with more than one wheel tracked.
        WheelCaption = _entries.Count > 0 && _trackers.Count > 1 ? _entries[0].WheelName : string.Empty;
        HasWheelCaption = WheelCaption.Length > 0;

        // Releases also land here, so they keep the widget visible and push the hide back, even
        // though they add no row.
        _lastInputTimestamp = _timeProvider.GetTimestamp();
        IsVisible = true;
        // Re-arming replaces any pending due time, so only the latest input counts; the period
        // stays infinite so it fires once.
        _idleTimer.Change(IdleWindow, Timeout.InfiniteTimeSpan);
    }

    private void Refresh()
    {
        for (int index = 0; index < Rows.Count; index++)
        {
            // Rows never move; only their content is swapped, so row i always sits in grid row i.
            Rows[index].GridRow = index;
            // Rows past the number of entries are shown as empty, keeping the fixed height.
            Rows[index].Show(index < _entries.Count ? _entries[index].Entry : null);
        }
    }

    /// <summary>Runs <see cref="Hide"/> on the UI dispatcher; it re-arms the timer if
    /// input arrived since the timer was armed.</summary>
    private void OnIdleTimer(object? state)
    {
        // No dispatcher, or already on its thread: hide directly.
        if (_dispatcher is null || _dispatcher.CheckAccess())
        {
            Hide();
            return;
        }

        _ = _dispatcher.InvokeAsync(Hide);
    }

    private void Hide()
    {
        // Guards against a callback that was already queued before newer input re-armed the timer;
        // e.g. input 2 s before expiry re-arms for the remaining 4 s.
        var elapsed = _timeProvider.GetElapsedTime(_lastInputTimestamp);
        if (elapsed < IdleWindow)
        {
            _idleTimer.Change(IdleWindow - elapsed, Timeout.InfiniteTimeSpan);
        }
        else
        {
            IsVisible = false;
        }
    }

    /// <summary>Keeps the tester behind the widget alive and feeding.</summary>
    private sealed class Tracker : IDisposable
    {
        private readonly Action<InputTestLogEntryViewModel> _handler;

        public Tracker(InputTestBasicViewModel tester, Action<InputTestLogEntryViewModel> handler)
        {
            Tester = tester;
            _handler = handler;
            // The handler must be the same instance in Dispose, which is why it is stored rather
            // than rebuilt.
            tester.EntryChanged += handler;
        }

        public InputTestBasicViewModel Tester { get; }

        public void Dispose()
        {
            Tester.EntryChanged -= _handler;
            Tester.Dispose();
        }
    }
}
