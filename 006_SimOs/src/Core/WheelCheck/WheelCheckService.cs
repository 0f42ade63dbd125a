using System.Collections.Concurrent;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.FirmwareGate;
using SimOs.Core.Led;
using SimOs.Models.Data.Commands.Led;
using SimOs.Models.Enums;
using SimOs.Services;

namespace SimOs.Core.WheelCheck;

/// <summary>
/// The single gate into the wheel check: builds what a run needs from one device, drives
/// the LEDs, tells SimHub to let go and takes it back, and records the outcome.
/// </summary>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(IWheelCheckService))]
public sealed class WheelCheckService : IWheelCheckService
{
    readonly LedMapRegistry _ledMaps;
    readonly IWheelCheckLeds _leds;
    readonly IWheelCheckSimHub _simHub;
    readonly IWheelCheckScreen? _screen;
    readonly IFirmwareGate? _firmwareGate;
    readonly TimeProvider _timeProvider;
    readonly Func<bool> _isManufacturingMode;
    readonly ConcurrentDictionary<Guid, byte> _openRequests = new();

    public WheelCheckService(LedMapRegistry ledMaps,
                             IWheelCheckLeds leds,
                             IWheelCheckSimHub simHub,
                             IWheelCheckRecordWriter records,
                             IWheelCheckScreen? screen = null,
                             IFirmwareGate? firmwareGate = null,
                             TimeProvider? timeProvider = null,
                             Func<bool>? isManufacturingMode = null)
    {
        _ledMaps = ledMaps ?? throw new ArgumentNullException(nameof(ledMaps));
        _leds = leds ?? throw new ArgumentNullException(nameof(leds));
        _simHub = simHub ?? throw new ArgumentNullException(nameof(simHub));
        Records = records ?? throw new ArgumentNullException(nameof(records));
        _screen = screen;
        _firmwareGate = firmwareGate;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _isManufacturingMode = isManufacturingMode
            ?? (static () => new ManufacturingModeSetting().IsEnabled);
    }

    public IWheelCheckRecordWriter Records { get; }

    /// <summary>How reachable the wheel's own LEDs are right now; asked before the offer appears.</summary>
    public WheelCheckLedAccess ProbeLedAccess(IUsbDeviceAdapter adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);

        if (LedSourceOf(adapter) == LedSourceMode.ForceSimHub)
            return WheelCheckLedAccess.SimHubOwns;

        return _simHub.IsRunning() ? WheelCheckLedAccess.SimHubRunning : WheelCheckLedAccess.Available;
    }

    /// <summary>
    /// Builds a run without starting it or showing anything: the ingredients come out of this
    /// one device (its map, its display, its walled firmware, whether its LEDs can be taken).
    /// <paramref name="closeSimHub"/> is the maintainer's explicit say-so to close a running
    /// SimHub; it is started again when the run finishes.
    /// </summary>
    public WheelCheckRun CreateRun(IUsbDeviceAdapter adapter, WheelCheckAudience audience, bool closeSimHub,
                                   TimeSpan? frameInterval = null)
    {
        ArgumentNullException.ThrowIfNull(adapter);

        // An empty or absent map key means no map and so no LED steps that need a map.
        var map = adapter.Wheel?.LedMapKey is { Length: > 0 } key ? _ledMaps.TryGetLedMap(key) : null;
        // A map with zero profile LEDs counts as no map.
        var hasLedMap = map?.ProfileLedCount > 0;

        // Close SimHub only when the maintainer allowed it.
        var closeSimHubOnFinish = false;
        var access = ProbeLedAccess(adapter);
        if (access == WheelCheckLedAccess.SimHubRunning && closeSimHub)
        {
            // Set even when Close fails, so a SimHub that did go down partway is still restarted
            // when the run ends.
            closeSimHubOnFinish = true;
            // If SimHub will not close, the LEDs stay unavailable and no LED session is taken.
            access = _simHub.Close() ? WheelCheckLedAccess.Available : WheelCheckLedAccess.SimHubRunning;
        }

        IWheelCheckLedSession? session = null;
        if (hasLedMap && access == WheelCheckLedAccess.Available)
        {
            session = _leds.TryAcquire(adapter);
            // A session that cannot be acquired is reported as SimHub owning the LEDs, so the
            // steps are built without the LEDs.
            if (session is null)
                access = WheelCheckLedAccess.SimHubOwns;
        }

        // Without a firmware gate the wheel counts as not walled.
        var walled = _firmwareGate?.Evaluate(adapter).IsWalled == true;
        var hasDisplay = DashboardDisplaySupport.HasDashboardDisplay(adapter);

        var parts = new WheelCheckParts(
            Map: map,
            HasDisplay: hasDisplay,
            HasInput: adapter.Joystick is not null,
            FirmwareWalled: walled,
            LedAccess: access,
            HasTouch: DashboardDisplaySupport.OffersDashboardTouch(adapter));

        var template = new WheelCheckRecord
        {
            RunId = Guid.CreateVersion7(),
            Audience = audience,
            App = new WheelCheckRecordApp(
                typeof(WheelCheckService).Assembly.GetName().Version?.ToString() ?? string.Empty,
                ApplicationCore.GetAppReleaseType().ToString()),
            Station = new WheelCheckRecordStation(Environment.MachineName, _isManufacturingMode()),
            Wheel = new WheelCheckRecordWheel
            {
                Serial = DeviceSerialNumber.Resolve(adapter),
                Model = adapter.Wheel?.Name,
                WheelType = adapter.Wheel?.WheelType?.ToString(),
                Firmware = adapter.FirmwareVersion,
                FirmwareWalled = walled,
                LedMap = map is null ? null : new WheelCheckRecordLedMap(
                    adapter.Wheel?.LedMapKey ?? string.Empty, map.Value.Version, map.Value.ProfileLedCount),
                LedSource = LedSourceOf(adapter).ToString(),
                HasDisplay = hasDisplay
            }
        };

        return new WheelCheckRun(
            template,
            WheelCheckStepBuilder.Build(parts, audience),
            session,
            openScreen: _screen is null
                ? null
                : token => _screen.ShowTestPatternAsync(adapter, token),
            _timeProvider,
            frameInterval,
            closeSimHubOnFinish ? RestartSimHubAsync : null);
    }

    /// <summary>Mark a wheel check as asked for on this device; it stays pending until it is taken.</summary>
    public void RequestOpen(Guid adapterId) => _openRequests[adapterId] = default;

    /// <summary>Take — and consume — the pending request for this device; false when there is none.</summary>
    public bool TryTakeOpenRequest(Guid adapterId) => _openRequests.TryRemove(adapterId, out _);

    static LedSourceMode LedSourceOf(IUsbDeviceAdapter adapter)
        => adapter is SimOsUsbDeviceAdapter simOs ? simOs.LedSourceMode : LedSourceMode.Auto;

    ValueTask RestartSimHubAsync()
    {
        _simHub.Restart();
        return ValueTask.CompletedTask;
    }
}
