/*
 * Exposes one connected wheel to the legacy settings feature and turns setting writes into wheel
 * commands. DeviceLegacySettingsWheel keeps no adapter of its own: each member finds the current
 * DeviceViewModel in the device manager again, gets that entry's adapter by id, and uses the
 * connection state to choose between the recovery adapter and the app-mode adapter. Writer wraps
 * the app-mode adapter in SimOsLegacySettingsWriter, which maps each LegacySetting to one or two
 * adapter calls. The two records hold an EEPROM source description and a named file payload.
 */
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.State;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.Services;
using SimOs.ViewModels;

namespace SimOs.Core.Devices.LegacySettings;

public sealed record LegacyEepromSource(
    string WheelName,
    string Serial,
    LegacyEepromSourceMode Mode,
    IEepromReadTransport Transport);

public sealed record LegacyEepromBundleFile(string EntryName, byte[] Content);

/// <summary>
/// Small window into device/wheel state: not the whole wheel, just what the
/// legacy settings feature reads.
///
/// Backed by the live <c>DeviceViewModel</c> rather than a captured
/// transport, so that the wheel is looked up again on every access and a
/// switch between app and recovery mode is followed.
/// </summary>
public sealed class DeviceLegacySettingsWheel : ILegacySettingsWheel
{
    /// <summary>
    /// Time between readiness checks in WaitUntilReadyAsync; with a 2 s timeout the state is tested
    /// about nine times, at roughly 0, 250 and so on up to 2000 ms.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    private readonly IDeviceManagerService _deviceManager;
    private readonly DeviceViewModel _device;
    private readonly TimeProvider _timeProvider;

    public DeviceLegacySettingsWheel(
        IDeviceManagerService deviceManager,
        DeviceViewModel device,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(deviceManager);
        ArgumentNullException.ThrowIfNull(device);

        _deviceManager = deviceManager;
        _device = device;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // PersistentId and Serial are captured once here and become the keys Matches uses to find
        // the device entry again later.
        PersistentId = device.PersistentId;
        string? adapterSerial = deviceManager.GetUsbDeviceAdapterById(device.AdapterId)?.Device?.SerialNumber;
        // Uses the adapter's USB serial number when the adapter exists and reports a non-empty
        // serial; otherwise falls back to DeviceUuid.
        Serial = !string.IsNullOrEmpty(adapterSerial) ? adapterSerial : device.DeviceUuid;
    }

    public Guid? PersistentId { get; }
    public string? Serial { get; }
    public DeviceConnectionState ConnectionState => Entry().ConnectionState;

    public bool AllowsAppModeEepromRead =>
        AppModeAdapter() is { AllowsAppModeEepromRead: true };

    public bool SupportsRestartIntoRecovery =>
        AppModeAdapter() is { SupportsRestartIntoRecovery: true };

    public WheelType? AppModeWheelType => AppModeAdapter()?.WheelType;

    /// <summary>
    /// The live EEPROM reader for whichever mode the wheel is currently in,
    /// whenever that mode permits reads at all — recovery when the wheel is
    /// connected in recovery mode, app mode only where the adapter allows it —
    /// or <c>null</c>. Re-checked on every call so a mode change is picked up
    /// immediately.
    /// </summary>
    public IEepromReadTransport? Transport
    {
        get
        {
            var adapter = Adapter();
            if (adapter is RecoveryUsbDeviceAdapter recovery)
            {
                // A recovery adapter yields a reader only while the entry's state is
                // ConnectedRecoveryMode; in any other state the result is null.
                return ConnectionState == DeviceConnectionState.ConnectedRecoveryMode ? recovery : null;
            }

            if (adapter is SimOsUsbDeviceAdapter app && app.AllowsAppModeEepromRead)
            {
                return app;
            }

            return null;
        }
    }

    public ILegacySettingsWriter? Writer
    {
        get
        {
            var app = AppModeAdapter();
            // Builds a new writer on each access, bound to whichever adapter is current at that
            // moment; outside app mode the result is null.
            return app is null ? null : new SimOsLegacySettingsWriter(app);
        }
    }

    public Task<bool> RestartIntoRecoveryAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var app = AppModeAdapter();
        // Outside app mode this returns false without sending anything to the wheel.
        return app is null ? Task.FromResult(false) : app.RestartIntoRecoveryAsync();
    }

    public Task<bool> RestartToAppModeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (Adapter() is not RecoveryUsbDeviceAdapter recovery)
        {
            return Task.FromResult(false);
        }

        // The expectation is set before RebootAsync is called, so it is already in place when the
        // reboot begins.
        Entry().ExpectPlannedReconnect();
        return recovery.RebootAsync();
    }

    public async Task<bool> WaitUntilReadyAsync(
        DeviceConnectionState? state,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // The deadline and the delay both use the injected TimeProvider, so a fake clock controls
        // both. With a zero timeout and a wheel that is not ready, this returns false without
        // waiting. A cancelled token makes Task.Delay throw instead of returning false.
        DateTimeOffset deadline = _timeProvider.GetUtcNow() + timeout;
        while (!IsReady(state))
        {
            if (_timeProvider.GetUtcNow() >= deadline)
            {
                return false;
            }

            await Task.Delay(PollInterval, _timeProvider, cancellationToken).ConfigureAwait(false);
        }

        return true;
    }

    private bool IsReady(DeviceConnectionState? state)
    {
        DeviceConnectionState actual = ConnectionState;
        // A null state accepts either connected mode. The wheel must also be fully up: app mode
        // needs VNextProtocolCaps and recovery needs Report. Any other state is never ready. For
        // example, asking for ConnectedRecoveryMode while actually in ConnectedAppMode gives
        // false.
        return (state is not { } wanted || actual == wanted)
            && (actual == DeviceConnectionState.ConnectedAppMode
                    ? Adapter() is SimOsUsbDeviceAdapter { IsConnected: true, VNextProtocolCaps: not null }
                    : actual == DeviceConnectionState.ConnectedRecoveryMode
                      && Adapter() is RecoveryUsbDeviceAdapter
                      {
                          IsConnected: true,
                          Report: not null,
                      });
    }

    private DeviceViewModel Entry()
    {
        try
        {
            // Takes the last matching entry in the list. If the lookup throws
            // InvalidOperationException, for example because the collection changes during the
            // search, it falls back to the view model captured at construction.
            return _deviceManager.Devices?.LastOrDefault(Matches) ?? _device;
        }
        catch (InvalidOperationException)
        {
            return _device;
        }
    }

    /// <summary>
    /// Either test is enough: an equal persistent id when one was captured, or a serial match
    /// through DeviceSerialNumber.Match.
    /// </summary>
    private bool Matches(DeviceViewModel candidate) =>
        (PersistentId is { } persistentId && candidate.PersistentId == persistentId) ||
        DeviceSerialNumber.Match(candidate.DeviceUuid, Serial);

    private IUsbDeviceAdapter? Adapter() => _deviceManager.GetUsbDeviceAdapterById(Entry().AdapterId);

    /// <summary>
    /// Gives the app-mode adapter only when the state is ConnectedAppMode and the adapter is a
    /// SimOsUsbDeviceAdapter. AllowsAppModeEepromRead, SupportsRestartIntoRecovery,
    /// AppModeWheelType, Writer and RestartIntoRecoveryAsync all rely on it.
    /// </summary>
    private SimOsUsbDeviceAdapter? AppModeAdapter() =>
        ConnectionState == DeviceConnectionState.ConnectedAppMode
            ? Adapter() as SimOsUsbDeviceAdapter
            : null;
}

/// <summary>
/// Adapts <see cref="SimOsUsbDeviceAdapter"/>'s write commands (already accessible
/// via its public API) to the legacy settings writer interface.
/// </summary>
public sealed class SimOsLegacySettingsWriter : ILegacySettingsWriter
{
    private readonly SimOsUsbDeviceAdapter _wheel;

    public SimOsLegacySettingsWriter(SimOsUsbDeviceAdapter wheel)
    {
        ArgumentNullException.ThrowIfNull(wheel);
        _wheel = wheel;
    }

    public async Task<bool> WriteAsync(LegacySetting setting, LegacyWheelSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Most cases cast a stored numeric field to the adapter's enum and return the Success flag
        // of the adapter's result.
        switch (setting)
        {
            case LegacySetting.MasterClutch:
                return (await _wheel.SaveMasterClutchAsync((Clutch)settings.MasterClutch).ConfigureAwait(false)).Success;

            case LegacySetting.ClutchMode:
                return (await _wheel.SaveClutchModeAsync((ClutchMode)settings.ClutchMode).ConfigureAwait(false)).Success;

            // The right clutch takes the Clutch0 deadzone fields and the left clutch takes the
            // Clutch1 fields.
            case LegacySetting.RightClutchDeadzones:
                return (await _wheel.SaveDeadzonesAsync(Clutch.Right, settings.Clutch0DeadzoneMin, settings.Clutch0DeadzoneMax)
                    .ConfigureAwait(false)).Success;

            case LegacySetting.LeftClutchDeadzones:
                return (await _wheel.SaveDeadzonesAsync(Clutch.Left, settings.Clutch1DeadzoneMin, settings.Clutch1DeadzoneMax)
                    .ConfigureAwait(false)).Success;

            case LegacySetting.EncoderPressTiming:
                return (await _wheel.SetEncoderModeAsync(settings.EncoderMode).ConfigureAwait(false)).Success;

            case LegacySetting.EncoderPulseWidth:
                return (await _wheel.SetPulseWidthAsync(settings.EncoderPulseMs).ConfigureAwait(false)).Success;

            case LegacySetting.LedBrightness:
                return (await _wheel.SetLedBrightnessAsync((LedBrightness)settings.LedBrightness).ConfigureAwait(false)).Success;

            case LegacySetting.StartAnimation:
                // The results of the animation calls are not inspected, so this case returns true
                // once its calls complete without throwing. The colour call reads indexes 0 to 2
                // of StartAnimationRgb.
                await _wheel.SetLedAnimationEnabledAsync(settings.StartAnimationEnabled).ConfigureAwait(false);

                // The animation colour is only written for settings that
                // carry a source version.
                if (settings.SourceVersion > 0)
                {
                    await _wheel.SetLedAnimationColorAsync(
                        settings.StartAnimationRgb[0], settings.StartAnimationRgb[1], settings.StartAnimationRgb[2])
                        .ConfigureAwait(false);
                }

                return true;

            case LegacySetting.BitePoint:
                return (await _wheel.SaveBitePointAsync(settings.BitePoint).ConfigureAwait(false)).Success;

            default:
                // A setting with no case here is reported as not written.
                return false;
        }
    }
}
