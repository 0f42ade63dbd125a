/*
 * Connects to a DFU bootloader over WinUSB and exposes its identity and connection state as
 * bindable properties. ConnectAsync lets one attempt run at a time and makes later callers join
 * it. Each attempt passes through RunConnectAttemptAsync, which counts USB errors, into
 * ConnectCore. The default core first looks the device up in the WinUSB registry by its stored
 * path. If that fails and driver mitigation is configured, it detects a driver conflict, stops the
 * conflicting services, swaps the driver, waits for re-enumeration and reopens the device by
 * vendor and product ID; opening the first matching device is the last resort. SetDeviceDetails
 * must supply the path and IDs before connecting, and Dispose both halts pending steps and
 * restarts any services the mitigation stopped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using LibUsbDfu;

using LibUsbDotNet;
using LibUsbDotNet.Main;
using LibUsbDotNet.WinUsb;

using Microsoft.Extensions.Logging;

using SimOs.Core.Devices.Drivers;
using SimOs.Core.Devices.State;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.ViewModels;

namespace SimOs.Core.Devices.DeviceApis;

/// <summary>
/// Handles USB communication using the DeviceProgramming.Dfu abstraction.
/// It encapsulates high-level DFU actions without exposing raw USB control transfers.
/// </summary>
public sealed class DfuUsbDeviceApi : IUsbDeviceApi, INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Interface GUID passed to every WinUSB registry query in this class; only devices registered
    /// under it can be opened from the registry lists.
    /// </summary>
    private static readonly Guid DeviceInterfaceGuid = new("1a8758aa-4297-4d87-80bd-56be721f66d0");

    private readonly UsbCommandResult _commandResult = new(true, null, 0, null);
    private readonly ApplicationCore _applicationCore;
    private readonly IDfuConnectAttemptTracker _connectAttempts;
    private readonly SimOs.Services.IDeviceManagerService _deviceManagerService;
    private readonly Devices.Drivers.IDriverMitigationService _driverMitigationService;
    private readonly ILoggerAdapter<DfuUsbDeviceApi> _logger;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Source of USB device paths polled by WaitForReEnumerationAsync. It defaults to
    /// ListDevicePaths and can be replaced through the constructor.
    /// </summary>
    private readonly Func<IReadOnlyCollection<string>> _listDevicePaths;
    /// <summary>
    /// The gate guards only _connectInFlight, which holds the task of the running attempt so that
    /// concurrent ConnectAsync calls can join it.
    /// </summary>
    private readonly Lock _connectGate = new();
    private Task<bool>? _connectInFlight;

    public DfuUsbDeviceApi(
        ILoggerAdapter<DfuUsbDeviceApi> logger,
        SimOs.Services.IDeviceManagerService deviceManagerService,
        ApplicationCore applicationCore,
        IDfuConnectAttemptTracker? connectAttempts = null,
        TimeProvider? timeProvider = null,
        Func<IReadOnlyCollection<string>>? listDevicePaths = null)
    {
        // The mitigation service is resolved from the application's service locator rather than
        // the constructor. Later code still checks it for null before use.
        _driverMitigationService = App.GetService<IDriverMitigationService>();
        _deviceManagerService = deviceManagerService;
        _logger = logger;
        _applicationCore = applicationCore;
        _connectAttempts = connectAttempts ?? new DfuConnectAttemptTracker();
        _timeProvider = timeProvider ?? TimeProvider.System;
        _listDevicePaths = listDevicePaths ?? ListDevicePaths;

        // Defaults to the real connect logic. Because it is an internal settable delegate, it can
        // be swapped so that ConnectAsync's joining and error tracking run without touching USB.
        ConnectCore = ConnectCoreAsync;
    }

    internal Func<Task<bool>> ConnectCore { get; set; }

    /// <summary> How long <see cref="WaitForReEnumerationAsync"/> waits for a device to appear after the driver swap. </summary>
    internal static TimeSpan ReEnumerationBudget { get; } = TimeSpan.FromSeconds(15);

    /// <summary> How often <see cref="WaitForReEnumerationAsync"/> re-lists USB devices while a driver swap is in flight. </summary>
    internal static TimeSpan ReEnumerationPoll { get; } = TimeSpan.FromMilliseconds(100);

    private bool _disposed;
    private IDriverServiceSuspension? _serviceSuspension;

    private LibUsbDfu.Device? _device;
    /// <summary>
    /// Setting a different device raises change notifications for Device and the four identity
    /// properties, although the setter does not change those properties' values.
    /// </summary>
    private LibUsbDfu.Device? Device
    {
        get => _device;
        set
        {
            if (Equals(value, _device)) return;
            _device = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(VendorId));
            OnPropertyChanged(nameof(ProductId));
            OnPropertyChanged(nameof(SerialNumber));
            OnPropertyChanged(nameof(DeviceId));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool _isConnected;
    private uint? _vendorId = null;
    private uint? _productId = null;
    private string? _serialNumber = null;
    private string? _deviceId = null;

    /// <summary>
    /// Every setter goes through SetField, so PropertyChanged fires only when the value actually
    /// changes.
    /// </summary>
    public bool IsConnected { get => _isConnected; private set => SetField(ref _isConnected, value); }
    public uint? VendorId { get => _vendorId; private set => SetField(ref _vendorId, value); }
    public uint? ProductId { get => _productId; private set => SetField(ref _productId, value); }
    public string? SerialNumber { get => _serialNumber; private set => SetField(ref _serialNumber, value); }
    public string? DeviceId { get => _deviceId; private set => SetField(ref _deviceId, value); }
    /// <summary>
    /// Cleared at the start of each registry lookup in ConnectCoreAsync and set by
    /// UpdateDriverAsync when mitigation fails, so it describes only the latest lookup.
    /// </summary>
    public string? LastMitigationFailureReason { get; internal set; }
    private bool TryMatchDeviceId(WinUsbRegistry usbRegistry) =>
        usbRegistry.DevicePath.Equals(DeviceId, StringComparison.InvariantCultureIgnoreCase);

    /// <summary>
    /// Reports the configured flag and treats a missing configuration object as disabled.
    /// </summary>
    public bool IsDriverMitigationEnabled => _applicationCore.AppConfiguration?.EnableThirdPartyDriverMitigation ?? false;

    /// <summary>
    /// Opens the DFU device based on the provided list of USB device registry.
    /// This method iterates through the registry to match and open the DFU device with proper exception handling.
    /// </summary>
    /// <returns>If the connection was successful(device not null) or unsuccessful(device is null)</returns>
    public async Task<bool> ConnectAsync()
    {
        Task<bool> join = null;
        TaskCompletionSource<bool> owner = null;

        // Only the check-and-publish step holds the lock. The attempt itself runs outside it,
        // since nothing may be awaited while the scope is held.
        using (_connectGate.EnterScope())
        {
            Task<bool> current = _connectInFlight;
            // A completed task counts as no attempt, so the first call after the previous attempt
            // finishes starts a fresh one.
            if (current != null && !current.IsCompleted)
            {
                // Another connect is still running, so wait for that attempt instead of opening the interface twice.
                join = current;
            }
            else
            {
                // RunContinuationsAsynchronously keeps the continuations of joined callers from
                // running inline inside SetResult on the owner's thread.
                owner = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _connectInFlight = owner.Task;
            }
        }

        if (join != null)
        {
            _logger.LogDebug("DFU connect already running for '{0}', joining it.", DeviceId ?? string.Empty);
            // Joined callers get the owner's result, or its exception if the owner's attempt
            // threw.
            return await join.ConfigureAwait(false);
        }

        try
        {
            var connected = await RunConnectAttemptAsync().ConfigureAwait(false);
            owner.SetResult(connected);
            return connected;
        }
        catch (Exception ex)
        {
            // Faulting the shared task makes joined callers see the same exception that this
            // caller rethrows.
            owner.SetException(ex);
            throw;
        }
    }

    private async Task<bool> RunConnectAttemptAsync()
    {
        // The tracker opens an attempt before the core runs, and the finally block closes it.
        // Errors are therefore counted for this attempt whether it returns true, returns false or
        // throws.
        var attempt = _connectAttempts.BeginAttempt();
        var connected = false;

        try
        {
            connected = await ConnectCore().ConfigureAwait(false);
            return connected;
        }
        finally
        {
            // The attempt is disposed before it is logged, so it is closed by the time its error
            // count and last error are read.
            attempt.Dispose();
            LogConnectAttemptErrors(attempt, connected);
        }
    }

    /// <summary>
    /// Stays silent when no USB errors were recorded. Errors followed by a successful connect are
    /// logged at debug level; errors on a failed or throwing attempt are logged as a warning.
    /// </summary>
    internal void LogConnectAttemptErrors(IDfuConnectAttempt attempt, bool connected)
    {
        if (attempt.ErrorCount == 0) return;

        if (connected)
        {
            _logger.LogDebug(
                "DFU connect attempt {0} connected after {1} USB error(s) while the bootloader started answering, last: {2}",
                attempt.Number, attempt.ErrorCount, attempt.LastError ?? string.Empty);
            return;
        }

        _logger.LogWarning(
            "DFU connect attempt {0} raised {1} USB error(s), last: {2}",
            attempt.Number, attempt.ErrorCount, attempt.LastError ?? string.Empty);
    }

    /// <summary>
    /// Returns true only when a device is held and reports itself open. If a device is already
    /// held, every lookup and mitigation step is skipped and only IsOpen is checked.
    /// </summary>
    private async Task<bool> ConnectCoreAsync()
    {
        // Defensive: if disposed mid-flight, don't continue
        if (_disposed)
        {
            IsConnected = false;
            _logger.LogInformation("Connect failed, device unavailable.");
            return false;
        }

        if (Device is null)
        {
            LastMitigationFailureReason = null;
            _logger.LogDebug("Attempting to locate Dfu Device based of detected path...");
            var isRegistryLookupSuccessful = WinUsbRegistry.GetWinUsbRegistryList(DeviceInterfaceGuid, out var usbRegistryList);

            if (isRegistryLookupSuccessful)
            {
                _logger.LogDebug("Found {0} devices in registry.", usbRegistryList.Count);
            }
            else
            {
                _logger.LogDebug("No devices found in registry.");
            }

            // Compares the stored DeviceId with each registry device path, ignoring case. A null
            // DeviceId matches no entry.
            var usbRegistry = usbRegistryList.Find((usbRegistry) => usbRegistry.DevicePath.Equals(DeviceId, StringComparison.InvariantCultureIgnoreCase));
            if (usbRegistry != null)
            {
                _logger.LogDebug("Found matching device in registry, attempting to open the device...");
                try
                {
                    // Open failures here are logged and swallowed so that the mitigation and the
                    // OpenFirst fallback below still get their turn.
                    if (Device.TryOpen(usbRegistry, out var device)) Device = device;
                    else _logger.LogWarning("Found matching device in registry but failed to open the device.");
                }
                catch (Exception exception)
                {
                    _logger.LogError($@"Message: failed to open device!
{exception.GetType().Name}: {exception.Message}
StackTrace:
{exception.StackTrace}");
                }
            }

            // Driver mitigation: only attempt if Device is still null and mitigation is enabled
            if (Device is null && _applicationCore.AppConfiguration.EnableThirdPartyDriverMitigation && _driverMitigationService is not null)
            {
                // The conflict check, the driver update and the later history reset all use the
                // same hardware ID built from the stored vendor and product IDs.
                var hardwareId = BuildHardwareId();
                var conflict = await _driverMitigationService
                    .DetectConflictAsync(hardwareId)
                    .ConfigureAwait(false);

                if (conflict is null)
                {
                    _logger.LogDebug("No driver conflict detected for {HardwareId}, skipping mitigation.", hardwareId);
                }
                else
                {
                    _logger.LogWarning(
                        "Driver conflict detected for {HardwareId}: current='{Current}', expected='{Expected}'. Attempting mitigation...",
                        hardwareId, conflict.CurrentDriverProvider, conflict.ExpectedDriverProvider);

                    // The device view model is marked Reconnecting before any service is stopped
                    // or the driver swapped, so it shows that state for the whole swap.
                    MarkDeviceReconnecting();
                    // A successful swap leaves the services stopped. They are restarted only when
                    // the update fails or the adapter is disposed.
                    await SuspendConflictingServicesAsync().ConfigureAwait(false);
                    var driverUpdated = await UpdateDriverAsync(hardwareId).ConfigureAwait(false);

                    // Dispose can run while the driver update is awaited. Checking here stops this
                    // attempt before any further registry or USB access.
                    if (_disposed)
                    {
                        _logger.LogInformation("Adapter disposed during driver update. New adapter will handle reconnection.");
                        return false;
                    }

                    if (driverUpdated)
                    {
                        // The new driver can take a moment to load and re-enumerate the device,
                        // so wait for the device to come back before trying to open it.
                        _logger.LogInformation("Driver mitigation succeeded, waiting for device to re-enumerate...");
                        // Passes the old path so the wait can tell when the device has left and
                        // returned, or has appeared elsewhere.
                        var reEnumerated = await WaitForReEnumerationAsync(DeviceId).ConfigureAwait(false);

                        if (_disposed)
                        {
                            _logger.LogInformation("Adapter disposed during re-enumeration wait. New adapter will handle reconnection.");
                            return false;
                        }

                        // A timeout is not fatal; the reopen below still runs.
                        if (!reEnumerated)
                        {
                            _logger.LogWarning("DFU device did not re-enumerate within {0} s of the driver swap; opening it anyway.", ReEnumerationBudget.TotalSeconds);
                        }

                        _logger.LogInformation("Retrying device open with fresh registry query...");

                        try
                        {
                            var retryRegistries = WinUsbRegistry.GetWinUsbRegistryList(DeviceInterfaceGuid, out var retryRegistryList);
                            if (retryRegistries)
                            {
                                // The retry matches on VID and PID text instead of the stored
                                // path, because the device may return under a different path after
                                // the swap. For example, vendor 0x1234 is matched as VID_1234.
                                var newRegistry = retryRegistryList.Find((r) =>
                                    r.DevicePath.Contains($"VID_{VendorId.GetValueOrDefault():X4}", StringComparison.OrdinalIgnoreCase) &&
                                    r.DevicePath.Contains($"PID_{ProductId.GetValueOrDefault():X4}", StringComparison.OrdinalIgnoreCase));

                                if (newRegistry != null && Device.TryOpen(newRegistry, out var retryDevice))
                                {
                                    Device = retryDevice;
                                    _logger.LogInformation("Device opened successfully after driver update.");
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            _logger.LogError("Retry open after driver update failed: {0}", exception.Message);
                        }
                    }
                    else
                    {
                        _logger.LogWarning("Driver mitigation failed - see previous log for details.");
                        await ReleaseServiceSuspensionAsync().ConfigureAwait(false);
                    }
                }
            }

            // Defensive: after mitigation, check if disposed before proceeding
            if (_disposed)
            {
                // A disposal during mitigation ends the attempt here, before the OpenFirst
                // fallback touches USB.
                IsConnected = false;
                _logger.LogInformation("Connect aborted, adapter was disposed.");
                return false;
            }

            // Fallback: original OpenFirst approach if Device is still null
            try
            {
                // Last resort: opens the first device among all USB devices that carries the
                // stored IDs, with missing IDs passed as 0. It runs only while no device is held.
                Device ??= Device.OpenFirst(UsbDevice.AllDevices, (int)VendorId.GetValueOrDefault(), (int)ProductId.GetValueOrDefault());
            }
            catch (Exception exception)
            {
                _logger.LogError($@"Message: failed to open device!
{exception.GetType().Name}: {exception.Message}
StackTrace:
{exception.StackTrace}");
            }

            if (Device is null)
            {
                IsConnected = false;
                _logger.LogInformation("Connect failed, device unavailable.");
                return false;
            }
        }

        if (Device.IsOpen())
        {
            // A successful open clears the mitigation service's history for this hardware ID.
            IsConnected = true;
            _logger.LogInformation("Connect Successful.");
            _driverMitigationService?.ResetMitigationHistory(BuildHardwareId());
            return true;
        }

        // If the held device is not open, the method returns false without changing IsConnected.
        return false;
    }

    /// <summary>
    /// Disconnects the DFU device.
    /// </summary>
    public Task<bool> DisconnectAsync()
    {
        // With no device, or after disposal, the method only clears IsConnected and reports false.
        if (_disposed || Device is null)
        {
            IsConnected = false;
            return Task.FromResult(false);
        }

        // The device is asked to return to idle and then to manifest, in that order. The held
        // Device is not cleared, so a later ConnectAsync skips the lookup and only checks IsOpen.
        Device?.ResetToIdle();
        Device?.Manifest();
        IsConnected = false;
        return Task.FromResult(true);
    }

    public Task<UsbCommandResult> ReadAsync(CancellationToken cancellationToken = default) => Task.FromResult(_commandResult);

    public Task<UsbCommandResult> WriteAsync(byte[] body, bool writeRaw = false, CancellationToken cancellationToken = default) => Task.FromResult(_commandResult);

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed) return;
        IsConnected = false;
        // _disposed is set before the release, so pending connect and wait steps that check it
        // stop at their next check.
        _disposed = true;
        // The service restart is started without being awaited, so Dispose can return before the
        // services are back.
        _ = ReleaseServiceSuspensionAsync();
    }

    /// <summary>
    /// Waits for a driver swap to be followed by the device appearing at the original USB device path.
    /// </summary>
    /// <remarks>
    /// Polls the device list until the original path reappears, the device shows up on another path,
    /// or the budget is exhausted.
    /// </remarks>
    internal async Task<bool> WaitForReEnumerationAsync(string? originalPath)
    {
        // Both the budget and the poll delay use _timeProvider, so they follow the injected clock.
        var started = _timeProvider.GetTimestamp();
        var originalGone = false;

        // `!_disposed` matters: otherwise a disposed adapter waits out the whole budget while the new adapter
        // is already retrying the connect, and both end up polling the registry.
        while (!_disposed && _timeProvider.GetElapsedTime(started) < ReEnumerationBudget)
        {
            var currentPaths = _listDevicePaths();
            var originalPresent = currentPaths.Contains(originalPath, StringComparer.OrdinalIgnoreCase);
            // originalGone latches once any poll misses the original path. A return of the
            // original path therefore counts only after it has disappeared at least once.
            originalGone |= !originalPresent;

            // Ready once the original path is back, or once the device has come back on a different path.
            if ((originalGone && originalPresent) ||
                currentPaths.Any(path => !string.Equals(path, originalPath, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            // The delay is scheduled on _timeProvider, so an injected clock controls the 100 ms
            // pacing as well as the budget.
            await Task.Delay(ReEnumerationPoll, _timeProvider).ConfigureAwait(false);
        }

        return false;
    }

    private IReadOnlyCollection<string> ListDevicePaths()
    {
        // Missing IDs become 0 in the device finder.
        var vendor = (int?)VendorId ?? 0;
        var product = (int?)ProductId ?? 0;

        var paths = new List<string>();
        var registries = UsbDevice.AllDevices.FindAll(new UsbDeviceFinder(vendor, product));
        // OfType keeps only non-null string paths from the matching registries.
        paths.AddRange(registries.Cast<UsbRegistry>().Select(registry => registry.DevicePath).OfType<string>());

        return paths;
    }

    public LibUsbDfu.Device GetDevice() => Device;

    /// <summary>
    /// Stores the identity that later lookups use. It neither reopens nor clears the held Device.
    /// </summary>
    public void SetDeviceDetails(string? deviceId, uint? productId, uint? vendorId)
    {
        DeviceId = deviceId;
        ProductId = productId;
        VendorId = vendorId;
    }

    private bool TryMatchDeviceIdentity(WinUsbRegistry registry) =>
        registry.DevicePath.Contains($"VID_{VendorId.GetValueOrDefault():X4}", StringComparison.OrdinalIgnoreCase) &&
        registry.DevicePath.Contains($"PID_{ProductId.GetValueOrDefault():X4}", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Finds the view model by case-insensitive DeviceId. Any failure is logged as a warning and
    /// never stops the mitigation.
    /// </summary>
    private void MarkDeviceReconnecting()
    {
        try
        {
            var deviceViewModel = _deviceManagerService.Devices
                .FirstOrDefault(d => string.Equals(d.DeviceId, DeviceId, StringComparison.OrdinalIgnoreCase));

            if (deviceViewModel is not null)
            {
                deviceViewModel.ConnectionState = DeviceConnectionState.Reconnecting;
                _logger.LogDebug("Marked device as Reconnecting for driver-swap correlation.");
            }
            else
            {
                _logger.LogDebug("Could not find DeviceViewModel to mark as Reconnecting.");
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning("Failed to mark device as Reconnecting: {Message}", exception.Message);
        }
    }

    private string BuildHardwareId()
    {
        // Formats the IDs as four uppercase hex digits, with missing IDs shown as 0; vendor 0x1234
        // and product 0xABCD give USB\VID_1234&PID_ABCD.
        return $"USB\\VID_{(VendorId ?? 0):X4}&PID_{(ProductId ?? 0):X4}";
    }

    /// <summary>
    /// Stops conflicting driver services for the lifetime of the active DFU session, once a mitigation is in flight.
    /// </summary>
    private async Task SuspendConflictingServicesAsync()
    {
        // Idempotent: don't stop the list again, or lose track of what we stopped, if an attempt is already holding one.
        if (_serviceSuspension is not null || _driverMitigationService is null)
        {
            return;
        }

        try
        {
            var suspension = await _driverMitigationService.SuspendConflictingServicesAsync().ConfigureAwait(false);

            // The handle is stored whether or not any service was stopped, so a later release
            // always has something to dispose. If the suspend call throws, the field stays null
            // and a later attempt may try again.
            _serviceSuspension = suspension;

            if (_serviceSuspension.AnyServiceStopped)
            {
                _logger.LogInformation("Conflicting driver services stopped for the driver swap.");
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning("Could not stop the conflicting driver services: {0}", exception.Message);
        }
    }

    /// <summary>
    /// Restarts the conflicting driver services stopped by <see cref="SuspendConflictingServicesAsync"/>.
    /// </summary>
    /// <remarks>
    /// Called from <see cref="Dispose"/> and when the mitigation fails; the exchange makes whichever runs first
    /// release the handle.
    /// </remarks>
    private async Task ReleaseServiceSuspensionAsync()
    {
        // Exchange reads and clears the field in one step, so the handle is disposed at most once
        // even when both callers race.
        var suspension = Interlocked.Exchange(ref _serviceSuspension, null);
        if (suspension is null)
        {
            return;
        }

        try
        {
            // Disposing the handle restarts the stopped services. A failure is only logged, and
            // because the field is already cleared the release is not retried.
            await suspension.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError("Could not restore the conflicting driver services: {0}", exception.Message);
        }
    }

    /// <summary>
    /// Returns false when no service is available or the update fails, recording the reason in
    /// LastMitigationFailureReason. Otherwise it returns true.
    /// </summary>
    private async Task<bool> UpdateDriverAsync(string hardwareId)
    {
        if (_driverMitigationService is null)
        {
            _logger.LogWarning("Driver mitigation service not available.");
            LastMitigationFailureReason = "Driver mitigation service not available.";
            return false;
        }

        _logger.LogInformation("Attempting driver mitigation for hardware ID: {HardwareId}", hardwareId);

        var result = await _driverMitigationService
            .ResolveConflictAsync(hardwareId)
            .ConfigureAwait(false);

        if (!result.Success)
        {
            _logger.LogError("Failed to update driver: {ErrorMessage} (Error code: {ErrorCode})",
                result.ErrorMessage, result.ErrorCode);
            LastMitigationFailureReason = result.ErrorMessage;
            return false;
        }

        // A pending reboot still counts as success, but the device manager's DFU devices are
        // cleaned up before returning.
        if (result.RebootRequired)
        {
            _logger.LogInformation("Driver updated successfully, but a reboot is required.");
            await _deviceManagerService.CleanupDfuDevicesAsync().ConfigureAwait(false);
            return true;
        }

        _logger.LogInformation("Driver updated successfully.");
        return true;
    }

    /// <summary>Raises PropertyChanged.</summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Returns whether the value changed, using the type's default equality comparer. For strings,
    /// values that differ only in case still count as a change and raise a notification.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
