using System.Runtime.CompilerServices;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Led.Encoders;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.Services;
using SimOs.Values;

namespace SimOs.Core.Devices.Adapters;

public partial class SimOsUsbDeviceAdapter
{
    #region Wheel Identification

    /// <summary>
    /// Maps USB Product ID to Wheel object.
    /// </summary>
    /// <param name="productId">USB Product ID from device</param>
    /// <returns>Wheel object or null if not found</returns>
    /// <remarks>
    /// Performance: Uses lookup dictionary - O(1) lookup instead of O(n) search.
    /// Thread-safe: Read-only access to static collections.
    /// </remarks>
    private static Wheel? GetWheelFromProductId(uint productId)
    {
        // Use lookup dictionary for O(1) performance
        if (!ProductIdToWheelType.TryGetValue(productId, out var wheelType))
            return null;

        // The product ID mapping decides the wheel type; two types get a fixed display name here
        // instead of the catalog entry's own name.
        var wheel = Constants.WheelVersions.FirstOrDefault(w => w.WheelType == wheelType);
        return wheelType switch
        {
            WheelType.GtMax32 => wheel.WithName("GT-MAX32"),
            WheelType.HyperP1 => wheel.WithName("Hyper P1"),
            _ => wheel
        };
    }

    /// <summary>
    /// Maps WheelType enum to Wheel object.
    /// </summary>
    /// <param name="wheelType">Wheel type enum value</param>
    /// <returns>Wheel object or null if not found</returns>
    private static Wheel? GetWheelFromWheelType(WheelType wheelType)
    {
        return Constants.WheelVersions.FirstOrDefault(w => w.WheelType == wheelType);
    }

    /// <summary>
    /// Sets the early wheel detection based on USB Product ID.
    /// </summary>
    /// <remarks>
    /// Maps USB Product ID to Wheel object and sets properties immediately after USB connection.
    /// This enables encoder UI and encoder event handling before settings handshake completes.
    /// </remarks>
    private void SetWheelEarlyFromProductId()
    {
        // Get Product ID from Device
        if (Device?.ProductId is not { } productId)
        {
            Logger.LogWarning("Cannot set wheel early: ProductId not available");
            return;
        }

        var wheel = GetWheelFromProductId(productId);
        if (wheel == null)
        {
            Logger.LogWarning($"Cannot set wheel early: No wheel mapping for ProductId 0x{productId:X4}");
            return;
        }

        // Only trust the Product ID mapping. The display name may be updated by the device settings later.
        SetCatalogWheel(wheel);
        WheelVersion = wheel.Value.Name;
        WheelType = wheel.Value.WheelType.GetValueOrDefault();
        EncoderCount = (byte)(wheel.Value.EncoderCount ?? 0);

        // The GXL V1 is the one wheel type that gets no LED brightness control in the UI.
        LedBrightnessIsVisible = wheel.Value.WheelType != WheelType.GxlV1;

        // Register capabilities immediately after wheel detection
        // This enables settings-handshake-independent capability checks (e.g., encoder events)
        RegisterCapabilities();

        Logger.LogInformation($"Wheel set early from ProductId 0x{productId:X4}: {wheel.Value.Name}");
    }
    #endregion

    /// <inheritdoc />
    /// <remarks>
    /// Initializes the IXTADOR simOS USB adapter with the provided device API.
    ///
    /// Key Operations:
    /// 1. Per-connection state reset
    /// 2. Base class initialization: Sets up device API connection and joystick device
    /// 3. Joystick OS type assignment (DeviceOsType.SimOs)
    /// 4. Product ID based wheel detection, or a generic identity for an uncatalogued product
    /// 5. Capability registration
    /// </remarks>
    public override Task InitEarlyAsync(IUsbDeviceApi deviceApi, IJoystickDevice? joystickDevice = null)
    {
        // Reset per-connection state BEFORE any identity read. A crash in the previous session must
        // not leak its snapshot into this connection, and this connection's identity reads must not
        // be discarded as state from a superseded one.
        ClearWheelSettingsSnapshot(clearLightingPreferenceIdentity: true);
        // Raw UltraLink capture belongs to the old connection, so it is dropped before the base
        // class binds the new device.
        ClearUltraLinkCaptureSession();

        // The base task is not awaited; the code after this line relies on Device and Joystick
        // being set by the time the call returns.
        base.InitEarlyAsync(deviceApi, joystickDevice);

        // The session device is recorded under the same gate as the snapshot reset, so session
        // checks made after a later await compare against this connection.
        lock (_snapshotResponseGate)
        {
            _ultralinkSessionDevice = Device;
        }

        if (Joystick != null)
        {
            Joystick.OsType = DeviceOsType.SimOs;
        }

        // Set early wheel detection based on USB Product ID
        IsGenericDevice = IsUncataloguedIxtadorProduct(Device);
        // An uncatalogued product gets only a generic identity, so no catalog wheel, encoder count
        // or wheel type is assumed for it.
        if (IsGenericDevice)
            SetGenericIdentity(deviceApi as IUsbProductStringSource);
        else
            SetWheelEarlyFromProductId();

        // Register device capabilities after wheel detection.
        RegisterCapabilities();

        return Task.CompletedTask;
    }

    /// <summary>
    /// True when the unit identifies as IXTADOR (VID 0x35F9) but its Product ID is not one simOS
    /// knows, so the vendor ID alone cannot be trusted to name the product.
    /// </summary>
    private static bool IsUncataloguedIxtadorProduct(IUsbDeviceApi? device)
    {
        // A missing vendor or product ID counts as catalogued, so the device falls through to
        // product ID detection, which logs the gap.
        if (device?.VendorId is not { } vendorId || device.ProductId is not { } productId)
            return false;

        // Only this vendor ID with an unknown product ID counts as generic; any other vendor is
        // never treated as a generic simOS device.
        return vendorId == 0x35F9 && !ProductIdToWheelType.ContainsKey(productId);
    }

    /// <summary>
    /// Gives an uncatalogued unit's settings UI something meaningful to show: its own product
    /// string, or a neutral label when the device reports none.
    /// </summary>
    private void SetGenericIdentity(IUsbProductStringSource? productStringSource)
    {
        var name = productStringSource?.ProductString?.Trim();

        SetCatalogWheel(null);
        // An empty or whitespace-only product string falls back to the neutral label.
        WheelVersion = string.IsNullOrEmpty(name) ? "IXTADOR simOS device" : name;
        Logger.LogInformation($"Generic simOS device on product id 0x{Device?.ProductId:X4}: {WheelVersion}");
    }

    /// <inheritdoc />
    /// <remarks>
    /// Completes IXTADOR device initialization.
    /// 
    /// Initialization Sequence:
    /// 1. Base class initialization, connecting status and USB connection
    /// 2. Joystick connection and start of the monitor loop
    /// 3. Firmware version read and protocol negotiation; stops on an unsupported schema
    /// 4. Hardware diagnostics and IO health
    /// 5. Settings read (bulk, with individual reads as fallback)
    /// 6. Pending wheel-type correction and health report
    /// 7. UltraLink configuration, status and button modes
    /// 8. Persisted settings, receivers, capabilities and LED setup when a wheel is known
    /// 9. Data validation and consolidation
    /// </remarks>
    public override async Task ContinueInitAsync()
    {
        try
        {
            // Critical: Call base class initialization methods
            await base.ContinueInitAsync().ConfigureAwait(false);

            // Set connecting status for UI feedback
            SetConnectingStatus();

            // Establish USB connection - MANDATORY first step
            await ConnectAsync().ConfigureAwait(false);

            // Connect joystick device for telemetry integration
            if (Joystick != null)
            {
                await Joystick.ConnectAsync().ConfigureAwait(false);
            }

            // Settings and profile restore depend on the monitor loop delivering exact responses.
            _commandProcessingLoop = Task.Run(() => MonitorLoopAsync(CancellationTokenSource.Token));

            // Read firmware version and negotiate the protocol
            await GetFwVersionAsync().ConfigureAwait(false);
            await NegotiateIxtadorCcProtocolAsync().ConfigureAwait(false);
            // An unsupported schema ends init before any diagnostics or settings are read, so
            // nothing is written in a format the wheel cannot read; the finally block still
            // settles initialization.
            if (IxtadorCcProtocolMode == Protocol.VNext.IxtadorCcProtocolMode.UnsupportedSchema)
            {
                Logger.LogError("Device init stopped: the wheel's firmware speaks a newer settings protocol than this app; update simOS to manage this wheel");
                return;
            }

            // Collect comprehensive hardware diagnostic information
            await GetDiagnosticWatchdogAsync().ConfigureAwait(false);
            await GetDiagnosticCrashAsync().ConfigureAwait(false);
            await GetDiagnosticLedAsync().ConfigureAwait(false);
            await GetDiagnosticStackAsync().ConfigureAwait(false);
            await GetDiagnosticTimingAsync().ConfigureAwait(false);
            await GetDiagnosticI2cAsync().ConfigureAwait(false);
            await GetDiagnosticUsbAsync().ConfigureAwait(false);
            // The flag is set before the first IO health read, so this read logs at Information
            // level.
            Volatile.Write(ref _logNextIoHealthAtInformation, 1);
            await GetIoHealthAsync().ConfigureAwait(false);
            var initWheelSnapshot = await GetWheelSettingsSnapshotAsync().ConfigureAwait(false);

            // Primary settings reading path - bulk read with fallback
            var settingsReceived = await GetSettingsAsync(TimeSpan.FromSeconds(1.5)).ConfigureAwait(false) != null;

            // Fallback to individual settings reading if bulk read failed
            if (!settingsReceived)
            {
                await GetIndividualSettingsAsync(initWheelSnapshot).ConfigureAwait(false);
                // Individual reads may set the wheel asynchronously, so init polls up to 2 seconds
                // for it before continuing.
                await WaitForWheelAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            }

            // Apply any pending wheel-type correction.
            await ApplyPendingWheelTypeCorrectionAsync().ConfigureAwait(false);

            // Reset the health table log guard for this connection.
            Interlocked.Exchange(ref _healthTableLogged, 0);

            // The health report is not awaited, so a slow report does not hold up the UltraLink
            // and persistence steps.
            FireAndForgetTaskExtensions.FireAndForget(GetHealthReportAsync(), Logger, nameof(GetHealthReportAsync));

            await GetUltralinkConfigAsync().ConfigureAwait(false);
            await GetUltralinkStatusAsync().ConfigureAwait(false);
            if (SupportsButtonModes) await GetButtonModesAsync().ConfigureAwait(false);

            // Apply persisted device settings now that hardware is known, then re-run
            // receiver capture and refresh capabilities and the LED setup.
            if (Wheel.HasValue)
            {
                // Persisted settings come before receiver capture and capability registration
                // because both depend on the restored flags.
                await ApplyPersistedDeviceSettingsAsync().ConfigureAwait(false);
                await CaptureReceiversAsync().ConfigureAwait(false);
                RegisterCapabilities();
                await RefreshLedProfileAsync().ConfigureAwait(false);
                // The LED source mode is applied after the LED profile refresh, so the profile is
                // in place before the mode picks its owner.
                await ApplyPersistedLedSourceModeAsync().ConfigureAwait(false);
            }
            else
            {
                Logger.LogWarning("[LED init] Post-settings init skipped. Wheel is null after settings handshake (adapter {AdapterId})", Id);
            }

            // Final data validation and configuration verification
            await ValidateDeviceDataAsync().ConfigureAwait(false);

            BeginFpeV1Consolidation();
        }
        finally
        {
            // Waiters on initialization are always released, even when init returns early or
            // throws.
            _initializationSettled.TrySetResult();
        }
    }

    private void BeginFpeV1Consolidation()
    {
        new FpeV1WheelTypeConsolidation(SnackbarService, Logger, _timeProvider).Begin(this);
    }

    protected override Task CaptureAdditionalReceiversAsync(
        GameTelemetry.TelemetryDispatcher dispatcher,
        bool telemetryActive)
    {
        // The Launch Guard presenter exists only while telemetry is active; otherwise the field
        // keeps its previous value.
        if (!telemetryActive)
            return Task.CompletedTask;

        var launchGuardPresenter = CreateLaunchGuardTelemetryPresenter(dispatcher);
        _launchGuardPresenter = launchGuardPresenter;
        RegisterTelemetryPresenter(dispatcher, launchGuardPresenter);
        return Task.CompletedTask;
    }

    internal virtual LaunchGuardTelemetryPresenter CreateLaunchGuardTelemetryPresenter(
        GameTelemetry.TelemetryDispatcher dispatcher)
    {
        return new LaunchGuardTelemetryPresenter(this, Logger, dispatcher);
    }

    /// <summary>
    /// Clears the wheel settings snapshot and the current adapter session state.
    /// </summary>
    private void ClearWheelSettingsSnapshot(bool clearLightingPreferenceIdentity = false)
    {
        lock (_snapshotResponseGate)
        {
            // Bumping the generation invalidates every captured session, so async work begun under
            // the old connection returns without writing.
            _ultralinkSessionGeneration++;
            _ultralinkSessionDevice = null;
            if (clearLightingPreferenceIdentity)
            {
                _lightingPreferenceDeviceId = null;
            }
            Interlocked.Increment(ref _ultralinkStateRevision);
            var cleanupRevision = Interlocked.Increment(ref _ultralinkModeRevision);
            Interlocked.Exchange(ref _lastLiveModeRevision, 0L);
            // The cleanup revision becomes the authoritative mode revision, so a live mode report
            // from before the reset cannot override it.
            Interlocked.Exchange(ref _lastAuthoritativeModeRevision, cleanupRevision);
            _legacySnapshotModeUncertain = false;
            // Anyone awaiting the old snapshot gets a cancellation instead of waiting forever.
            _snapshotCompletionSource?.TrySetCanceled();
            _snapshotCompletionSource = null;
            Volatile.Write(
                ref _wheelSnapshotState,
                new WheelSnapshotState(
                    null,
                    null,
                    null,
                    null,
                    false,
                    false,
                    _wheelSnapshotState.PublicationRevision + 1));
        }
        // These property-backed values are derived from the just-cleared snapshot and are not
        // routed back through the normal public setters, so publish their UI edges explicitly.
        OnPropertyChanged(nameof(UltralinkStatus));
        OnPropertyChanged(nameof(WheelSettingsSnapshot));
        OnPropertyChanged(nameof(WheelSettingsSnapshotStatusCode));
        OnPropertyChanged(nameof(WheelSettingsSnapshotUpdatedUtc));
        OnPropertyChanged(nameof(ClutchModeIsRuntimeOverride));
        OnPropertyChanged(nameof(BitePointIsRuntimeOverride));
        IsOnWheelConfigurationActive = false;
    }

    // The raw UltraLink state describes the current connection, so it is cleared with this session.
    private void ClearUltraLinkCaptureSession()
    {
        UltraLinkCapture = null;
    }

    public override async Task<bool> DisconnectAsync(bool shouldTearDown = false)
    {
        try
        {
            // Launch Guard is restored while the transport still exists; after base disconnect no
            // command could reach the wheel.
            await PrepareLaunchGuardForTransportLossAsync().ConfigureAwait(false);
            return await base.DisconnectAsync(shouldTearDown).ConfigureAwait(false);
        }
        finally
        {
            // Session state is torn down in finally, so a throwing disconnect still leaves no
            // stale presenter or snapshot behind.
            _launchGuardPresenter = null;
            _vnextClient.EndSession();
            ClearWheelSettingsSnapshot();
            ClearUltraLinkCaptureSession();
            _healthReportAssembler.Reset();
        }
    }

    private async Task PrepareLaunchGuardForTransportLossAsync()
    {
        var presenter = _launchGuardPresenter;
        if (presenter is null)
        {
            return;
        }

        var device = Device;
        // With no live transport the remembered clutch mode cannot be written back; this is only
        // logged, and only when the guard is still engaged.
        if (device is null || !device.IsConnected)
        {
            if (IsLaunchGuardEngaged)
            {
                Logger.LogError("Launch Guard could not restore the remembered clutch mode for device {DeviceId}; the transport is unavailable", Id);
            }
            return;
        }

        try
        {
            await presenter.DisablePresenterAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogError("Launch Guard restore failed during transport teardown for device {DeviceId}: {Message}",
                Id,
                ex.Message);
            return;
        }

        // Still engaged after the presenter is disabled means the restore did not take effect
        // before teardown.
        if (IsLaunchGuardEngaged)
        {
            Logger.LogError("Launch Guard exhausted runtime restore attempts before transport teardown for device {DeviceId}", Id);
        }
    }

    private async Task ApplyPersistedLedSourceModeAsync()
    {
        if (Wheel?.SupportsLed != true)
        {
            return;
        }

        var mode = LedSourceMode.Auto;
        var devicePersistence = App.GetService<IDevicePersistence>();
        if (devicePersistence != null)
        {
            var settings = await devicePersistence
                .LoadDeviceSettingsAsync(Id)
                .ConfigureAwait(false);
            // No persistence service, no stored settings or no stored mode all fall back to Auto.
            mode = settings?.LedSourceMode ?? LedSourceMode.Auto;
        }

        await ApplyLedSourceModePreferenceAsync(mode).ConfigureAwait(false);
    }

    internal async Task ApplyLedSourceModePreferenceAsync(LedSourceMode mode)
    {
        // A vNext wheel that already reports the requested source mode is not written again.
        if (UsesVNextProtocol && await ExecuteVNextGetAsync(183).ConfigureAwait(false) && LedSourceMode == mode)
        {
            Logger.LogInformation("LED source mode {0} is already stored on the wheel; not rewritten", mode);
            // Ownership is still applied on the app side even when the wheel write is skipped.
            await ApplyLedSourceOwnershipAsync(mode).ConfigureAwait(false);
            return;
        }

        await SetLedSourceModeAsync(mode).ConfigureAwait(false);
    }

    private Task ApplyPersistedDeviceSettingsAsync()
    {
        var devicePersistence = App.GetService<IDevicePersistence>();
        if (devicePersistence is null) return Task.CompletedTask;

        return ApplyPersistedDeviceSettingsAsync(
            devicePersistence,
            App.GetService<UltraLinkModeNameStore>());
    }

    internal async Task ApplyPersistedDeviceSettingsAsync(
        IDevicePersistence devicePersistence,
        UltraLinkModeNameStore? modeNameStore = null)
    {
        ArgumentNullException.ThrowIfNull(devicePersistence);

        // Snapshot the connection BEFORE the first await. A reconnect that races this read must
        // leave the old identity's stored settings untouched and the new connection unpolluted.
        var session = CaptureUltraLinkSession();
        var device = session.Device;
        var adapterId = Id;
        var connectionGeneration = ConnectionGeneration;
        var serialNumber = device?.SerialNumber;
        var settings = await devicePersistence
            .LoadDeviceSettingsAsync(adapterId)
            .ConfigureAwait(false);
        if (!IsCurrentUltraLinkSession(session))
        {
            return;
        }

        // Without settings stored under the adapter ID, look the wheel up by its serial number.
        var persistentId = settings?.DeviceId;
        // The serial number fallback runs only when nothing is stored under the adapter ID.
        if (settings is null && !string.IsNullOrEmpty(serialNumber))
        {
            var previousIdentity = await devicePersistence
                .FindBySerialNumberAsync(serialNumber)
                .ConfigureAwait(false);
            if (!IsCurrentUltraLinkSession(session))
            {
                return;
            }

            if (previousIdentity != null)
            {
                persistentId = previousIdentity.PersistentId;
                settings = await devicePersistence
                    .LoadDeviceSettingsAsync(previousIdentity.PersistentId)
                    .ConfigureAwait(false);
                if (!IsCurrentUltraLinkSession(session))
                {
                    return;
                }
            }
        }

        // Stored UltraLink encoder settings move to label order before they are applied.
        if (_catalogWheel is { } catalogWheel && EncoderSlotsFollowLabels && persistentId is { } idForMove)
        {
            var movedSettings = await UltraLinkEncoderOrderMigration
                .MigrateAsync(
                    devicePersistence,
                    modeNameStore,
                    idForMove,
                    DeviceSerialNumber.Resolve(this),
                    catalogWheel)
                .ConfigureAwait(false);
            if (!IsCurrentUltraLinkSession(session))
            {
                return;
            }

            if (movedSettings is not null)
            {
                Logger.LogInformation("Moved the stored UltraLink encoder settings of {0} to label order", movedSettings.DeviceId);
                // The moved settings replace the loaded ones only when settings were loaded, so a
                // missing record stays missing.
                settings = settings is null ? null : movedSettings;
            }
        }

        if (settings is null)
        {
            if (Wheel?.SupportsLed == true)
            {
                // With no stored settings, a LED wheel still gets the default brightness limits.
                ApplyLedBrightnessLimits(DeviceSettings.CreateDefault(adapterId));
            }
            return;
        }

        ApplyPersistedEnabledFlags(settings);
        if (!IsCurrentUltraLinkSession(session))
        {
            return;
        }
        LaunchGuardEnabled = settings.LaunchGuardEnabled;
        if (!IsCurrentUltraLinkSession(session))
        {
            return;
        }
        LaunchGuardSpeedKmh = settings.LaunchGuardSpeedKmh;
        if (!IsCurrentUltraLinkSession(session))
        {
            return;
        }

        // The identity to record lighting preferences against comes from the loaded settings.
        var lightingPreferenceService = _lightingPreferences
            ?? App.GetService<UltraLinkLightingPreferenceService>();
        lock (_snapshotResponseGate)
        {
            // The identity is set under the gate and only if session, adapter ID and connection
            // generation all still match the captured values.
            if (!IsCurrentUltraLinkSession(session) ||
                Id != adapterId ||
                ConnectionGeneration != connectionGeneration)
            {
                return;
            }

            _lightingPreferenceDeviceId = settings.DeviceId;
        }

        if (!IsCurrentUltraLinkSession(session))
        {
            return;
        }
        lightingPreferenceService?.ObserveLoadedSettings(settings);

        if (!IsCurrentUltraLinkSession(session))
        {
            return;
        }
        if (Wheel?.SupportsLed == true)
        {
            ApplyPersistedLedState(settings);
        }
    }
}
