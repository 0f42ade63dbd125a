using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Vortice.DirectInput;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Overlays;
using SimOs.Core.Dashboard.Rendering;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Shared.Devices;

namespace SimOs.Core.Dashboard.Popups;

/// <summary>
/// Shows the UltraLink-selected mode name when the dial changes position or
/// when the adjust buttons rotate it, even though no telemetry value changed.
/// </summary>
public sealed class UltraLinkModeEventDetector : IDisposable
{
    /// <summary>
    /// Fixed id shared by every mode popup, so each show replaces the last one and DismissPopup can
    /// target it.
    /// </summary>
    public const string PopupId = "ultralink-mode";

    /// <summary>
    /// The popup's lifetime when nothing else is configured.
    /// An authored overlay's auto-dismiss time falls back to it as well.
    /// </summary>
    private const int DefaultDurationMs = 2600;

    private readonly IPopupManager _popupManager;
    private readonly Func<ActivePopup, ActivePopup?>? _popupResolver;
    private readonly IOverlayManager? _overlayManager;
    private readonly Func<OverlayDefinition?>? _overlayResolver;
    private readonly UltraLinkModeTracker _tracker = new();
    private readonly Lock _buttonLock = new();
    private readonly HashSet<int> _pressedButtons = [];

    private IUsbDeviceAdapter? _adapter;
    private IUltraLinkStateSource? _source;
    private IJoystickDevice? _joystick;
    private IDevicePersistence? _namePersistence;
    private Guid _nameDeviceId;
    private int _nameVersion;
    /// <summary>
    /// Written from persistence callbacks and async continuations and read on the poll thread;
    /// ProcessFrame copies it to a local so one frame sees a single list.
    /// </summary>
    private volatile IReadOnlyList<IReadOnlyList<string>>? _modeNames;
    private volatile IReadOnlyList<IReadOnlyList<string>>? _modeValueLinks;
    private UltraLinkModeState _state;
    private bool _hasState;
    /// <summary>
    /// Set to 1 by device callbacks and consumed by the poll with Interlocked.Exchange, so any
    /// number of notifications between polls are handled once.
    /// </summary>
    private int _statusPending;
    private int _buttonsPending;
    private double _lastLinkedValue;
    private bool _hasLinkedValue;
    private int _direction;
    private bool _disposed;

    /// <summary>
    /// Gates every path (dial, buttons, setup-mode toggle). The owning dashboard
    /// sets this from its resolved per-device preference.
    /// </summary>
    public bool PopupsEnabled { get; set; } = true;

    public event Action<IReadOnlyList<IReadOnlyList<string>>>? ModeNamesChanged;

    public event Action<IReadOnlyList<IReadOnlyList<string>>>? ModeValueLinksChanged;

    public UltraLinkModeEventDetector(
        IPopupManager popupManager,
        Func<ActivePopup, ActivePopup?>? popupResolver = null,
        IOverlayManager? overlayManager = null,
        Func<OverlayDefinition?>? overlayResolver = null)
    {
        ArgumentNullException.ThrowIfNull(popupManager);
        _popupManager = popupManager;
        _popupResolver = popupResolver;
        _overlayManager = overlayManager;
        _overlayResolver = overlayResolver;
    }

    /// <summary>
    /// Follows the active device. Pass the persisted <paramref name="settings"/>
    /// to start from its cached names without waiting on persistence.
    /// </summary>
    public void AttachDevice(IUsbDeviceAdapter adapter, DeviceSettings? settings = null)
    {
        DetachDevice();
        _adapter = adapter;
        // An adapter that does not implement IUltraLinkStateSource still attaches, but dial status
        // and button pairing then stay null and nothing is raised.
        _source = adapter as IUltraLinkStateSource;
        if (_adapter != null)
        {
            _adapter.PropertyChanged += OnDevicePropertyChanged;
            SubscribeJoystick(_adapter.Joystick);
        }

        if (settings != null)
        {
            SetModeNames(ToModeNames(settings));
            SetModeValueLinks(ToModeValueLinks(settings));
        }

        // Reset runs after subscribing, so it can already see the new source's status and queue
        // the first popup.
        Reset();
    }

    /// <summary>
    /// Keeps the cached names live and warms from the device's settings so names
    /// edited while the dashboard window is closed are already loaded, rather
    /// than racing the first dial turn. Completion is awaitable and observable
    /// through <see cref="ModeNamesChanged"/>.
    /// </summary>
    public async Task AttachModeNamesAsync(
        IDevicePersistence persistence,
        Guid deviceId)
    {
        ArgumentNullException.ThrowIfNull(persistence);
        DetachModeNames();
        _namePersistence = persistence;
        _nameDeviceId = deviceId;
        persistence.DeviceSettingsUpdated += OnDeviceSettingsUpdated;

        // An edit that landed while the stored settings were loading wins over
        // the warm-up.
        int version = Volatile.Read(ref _nameVersion);
        var settings = await persistence.LoadDeviceSettingsAsync(deviceId)
            .ConfigureAwait(false);
        if (settings != null
            && Volatile.Read(ref _nameVersion) == version
            && !_disposed)
        {
            SetModeNames(ToModeNames(settings));
            SetModeValueLinks(ToModeValueLinks(settings));
        }
    }

    public void SetModeNames(IReadOnlyList<IReadOnlyList<string>>? modeNames)
    {
        _modeNames = modeNames;
        // Listeners can receive null when names are cleared.
        ModeNamesChanged?.Invoke(modeNames!);
    }

    public void SetModeValueLinks(IReadOnlyList<IReadOnlyList<string>>? modeValueLinks)
    {
        _modeValueLinks = modeValueLinks;
        ModeValueLinksChanged?.Invoke(modeValueLinks!);
    }

    public void Reset()
    {
        _tracker.Reset();
        _hasState = false;
        _hasLinkedValue = false;
        _direction = 0;

        // Force one snapshot into the first poll so the adopted mode gets
        // its popup.
        Interlocked.Exchange(
            ref _statusPending,
            _source?.UltralinkStatus != null ? 1 : 0);
    }

    /// <summary>
    /// Called on the acquisition poll with current values; re-surfaces the
    /// adopted mode when the dial moved or its linked value changed — but only
    /// once per acquisition poll, so faster UI refresh never flashes the
    /// popup. Buttons and setup-mode toggles work too, with no dial movement.
    /// </summary>
    public void ProcessFrame(
        Func<string, double?> numericLookup,
        PropertyRegistry? registry = null)
    {
        ArgumentNullException.ThrowIfNull(numericLookup);
        if (_disposed || !PopupsEnabled)
        {
            return;
        }

        var names = _modeNames;
        var status = _source?.UltralinkStatus;
        bool reshow = false;

        UltraLinkModeState state = default;
        // The pending flag is always consumed, even when the tracker reports no change, so a stale
        // flag cannot fire on a later poll.
        if (Interlocked.Exchange(ref _statusPending, 0) == 1
            && _tracker.TryTakeChange(status, names, out state))
        {
            SelectState(state);
            reshow = true;
        }

        if (_hasState)
        {
            var encoders = status?.Encoders;
            // If the adopted encoder disappears or no longer reports a mode, the state is dropped
            // and both the popup and the overlay are closed.
            if (encoders == null
                || _state.EncoderIndex >= encoders.Count
                || !UltraLinkModeTracker.TryGetModeIndex(
                    encoders[_state.EncoderIndex],
                    out _))
            {
                _hasState = false;
                _hasLinkedValue = false;
                _direction = 0;
                _popupManager.DismissPopup(PopupId);
                _overlayManager?.DismissOverlay(OverlayType.UltraLinkMode);
            }
        }

        // The scan may find a button edge the detector never counted (boot
        // button, or presses while no device is attached) — re-deriving an
        // identical state must not surface the popup.
        int direction = _direction;
        if (Interlocked.Exchange(ref _buttonsPending, 0) == 1)
        {
            // Direction resets to idle whenever buttons changed. A release therefore leaves the
            // direction at 0, which reshows the popup without an arrow.
            direction = 0;
            int encoderIndex = 0;
            int buttonDirection = 0;
            if (UltraLinkButtonPairs.TryFindHeldAdjust(
                    _source?.UltralinkConfig,
                    status,
                    _source?.UltraLinkNumbering,
                    SnapshotPressedButtons(),
                    out encoderIndex,
                    out buttonDirection,
                    _source?.UltraLinkClockwiseIsUpperButton == true))
            {
                var encoders = status?.Encoders;
                if (encoders != null
                    && UltraLinkModeTracker.TryGetModeIndex(
                        encoders[encoderIndex],
                        out int modeIndex))
                {
                    direction = buttonDirection;
                    // Reshows only when the held pair points to a different encoder or mode. If it
                    // matches the current state, only the direction can trigger a refresh.
                    if (!_hasState
                        || _state.EncoderIndex != encoderIndex
                        || _state.ModeIndex != modeIndex)
                    {
                        SelectState(new UltraLinkModeState(
                            encoderIndex,
                            modeIndex,
                            (int)encoders[encoderIndex].ModeCount,
                            UltraLinkModeTracker.ResolveModeName(
                                names,
                                encoderIndex,
                                modeIndex)));
                        reshow = true;
                    }
                }
            }
        }

        if (!_hasState)
        {
            _direction = 0;
            return;
        }

        // Re-resolve per poll so editor name changes apply immediately;
        // renames are not position changes and never reshow.
        string choice = UltraLinkModeValueLink.ChoiceAt(
            _modeValueLinks,
            _state.EncoderIndex,
            _state.ModeIndex);
        _state = _state with
        {
            ModeName = UltraLinkModeTracker.ResolveModeName(
                names,
                _state.EncoderIndex,
                _state.ModeIndex),
        };
        double? linkedValue = UltraLinkModeValueLink.TryResolve(
            _state.ModeName,
            choice,
            out string property)
            ? numericLookup(property)
            : null;
        bool valueChanged = false;
        if (linkedValue.HasValue)
        {
            // Only a change between two readings counts. The first value after a state change just
            // records the baseline.
            valueChanged = _hasLinkedValue
                && Math.Abs(linkedValue.Value - _lastLinkedValue)
                    > double.Epsilon;
            _lastLinkedValue = linkedValue.Value;
            _hasLinkedValue = true;
        }

        // Direction going to/from idle reshows so the popup's arrow can flip;
        // steady button holds change nothing here.
        bool directionChanged = direction != _direction;
        _direction = direction;

        if (!reshow && !valueChanged && !directionChanged)
        {
            return;
        }

        Raise(linkedValue, linkedValue.HasValue
            ? registry?.GetMetadata(property)
            : null,
            reshow || valueChanged || direction != 0);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        DetachDevice();
        DetachModeNames();
    }

    private static IReadOnlyList<IReadOnlyList<string>> ToModeNames(
        DeviceSettings settings)
    {
        var modeNames = new List<IReadOnlyList<string>>(
            settings.UltraLinkModeNames.Select(names => (IReadOnlyList<string>)names.ToArray()));
        return new ReadOnlyCollection<IReadOnlyList<string>>(modeNames);
    }

    private static IReadOnlyList<IReadOnlyList<string>> ToModeValueLinks(
        DeviceSettings settings)
    {
        var modeValueLinks = new List<IReadOnlyList<string>>(
            settings.UltraLinkModeValueLinks.Select(links => (IReadOnlyList<string>)links.ToArray()));
        return new ReadOnlyCollection<IReadOnlyList<string>>(modeValueLinks);
    }

    /// <summary>
    /// Applies the device property's own display contract (format string plus
    /// unit) so the linked value reads exactly as every other surface does.
    /// </summary>
    private static string FormatValue(
        double value,
        PropertyMetadata? metadata,
        bool includeUnit)
    {
        // A missing format falls back to "0", which rounds to an integer; for example, 12.6 shows
        // as "13".
        string formatString = metadata?.FormatString ?? "0";
        string text;
        if (DashboardValueFormatter.TryFormatCustom(value, formatString, out string custom))
        {
            text = custom;
        }
        else
        {
            text = value.ToString(
                formatString,
                System.Globalization.CultureInfo.InvariantCulture);
        }

        string? unit;
        if (includeUnit
            && (unit = metadata?.Unit) is { Length: > 0 })
        {
            // A percent unit attaches with no space, giving "45%"; other units get a space, as in
            // "12 km".
            text = unit == "%"
                ? text + unit
                : text + " " + unit;
        }

        return text;
    }

    private void SelectState(UltraLinkModeState state)
    {
        _state = state;
        _hasState = true;
        // A new state drops the linked-value baseline, so switching modes is never reported as a
        // value change.
        _hasLinkedValue = false;
    }

    private void Raise(
        double? value,
        PropertyMetadata? metadata,
        bool reshow)
    {
        if (_overlayManager != null)
        {
            var definition = _overlayResolver?.Invoke();
            if (definition is { IsEnabled: true })
            {
                string? valueText = value.HasValue
                    ? FormatValue(value.Value, metadata, includeUnit: false)
                    : null;
                var state = new SimpleValueOverlayState
                {
                    DefinitionId = definition.Id,
                    Type = OverlayType.UltraLinkMode,
                    Title = valueText == null ? string.Empty : _state.ModeName,
                    Value = valueText ?? _state.ModeName,
                    CurrentValue = value,
                    AdjustDirection = _direction,
                    Priority = definition.Priority,
                    AutoDismissMs = definition.DismissBehavior.Behavior
                        == DismissBehavior.Manual
                        ? null
                        : definition.DismissBehavior.AutoDismissMs
                            ?? DefaultDurationMs,
                };
                if (reshow)
                {
                    _overlayManager.ShowOverlay(state);
                }
                else
                {
                    _overlayManager.UpdateOverlay(state);
                }

                return;
            }
        }

        // Without an overlay, refreshes that are not reshows are dropped, because the plain popup
        // has no arrow or live value to update.
        if (!reshow)
        {
            return;
        }

        string? text = value.HasValue
            ? FormatValue(value.Value, metadata, includeUnit: true)
            : null;
        var popup = ActivePopup.CreateUltraLinkMode(_state.ModeName, text, DefaultDurationMs);
        var toShow = _popupResolver == null ? popup : _popupResolver(popup);
        if (toShow != null)
        {
            _popupManager.ShowPopup(toShow);
        }
    }

    /// <summary>Stable snapshot taken on the poll thread against joystick callbacks.</summary>
    private IReadOnlySet<int> SnapshotPressedButtons()
    {
        lock (_buttonLock)
        {
            return new HashSet<int>(_pressedButtons);
        }
    }

    private void DetachDevice()
    {
        if (_adapter != null)
        {
            _adapter.PropertyChanged -= OnDevicePropertyChanged;
            _adapter = null;
        }

        _source = null;
        SubscribeJoystick(null);
    }

    private void DetachModeNames()
    {
        if (_namePersistence != null)
        {
            _namePersistence.DeviceSettingsUpdated -= OnDeviceSettingsUpdated;
            _namePersistence = null;
        }
    }

    private void SubscribeJoystick(IJoystickDevice? joystick)
    {
        // Repeated Joystick notifications for the same device keep the existing handler and
        // held-button set.
        if (ReferenceEquals(_joystick, joystick))
        {
            return;
        }

        if (_joystick != null)
        {
            _joystick.ButtonStateChanged -= OnButtonStateChanged;
        }

        _joystick = joystick;
        lock (_buttonLock)
        {
            // The held set is cleared on every device switch, so a press from the old device
            // cannot pair with the new one.
            _pressedButtons.Clear();
        }

        if (_joystick != null)
        {
            _joystick.ButtonStateChanged += OnButtonStateChanged;
        }
    }

    private Task OnButtonStateChanged(JoystickOffset offset, int value)
    {
        // Button numbers are one-based, so the first button offset maps to 1.
        int button = (int)offset - (int)JoystickOffset.Buttons0 + 1;
        if (button < 1)
        {
            // Offsets below the first button come through the same callback.
            return Task.CompletedTask;
        }

        lock (_buttonLock)
        {
            if (value != 0)
            {
                _pressedButtons.Add(button);
            }
            else
            {
                _pressedButtons.Remove(button);
            }
        }

        // The next poll re-derives the adjust pair from the full held set,
        // which also keeps the popup alive for the hold's whole duration.
        Interlocked.Exchange(ref _buttonsPending, 1);
        return Task.CompletedTask;
    }

    private void OnDevicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Status changes are only flagged here and folded in on the
        // acquisition poll.
        if (e.PropertyName is nameof(IUltraLinkStateSource.UltralinkStatus)
            or null or "")
        {
            Interlocked.Exchange(ref _statusPending, 1);
        }

        if (e.PropertyName is nameof(IUsbDeviceAdapter.Joystick)
            or null or "")
        {
            SubscribeJoystick(_adapter?.Joystick);
        }
    }

    private void OnDeviceSettingsUpdated(DeviceSettings settings)
    {
        // The persistence event is shared across devices, so edits for other devices are ignored.
        if (settings.DeviceId != _nameDeviceId)
        {
            return;
        }

        Interlocked.Increment(ref _nameVersion);
        SetModeNames(ToModeNames(settings));
        SetModeValueLinks(ToModeValueLinks(settings));
    }
}
