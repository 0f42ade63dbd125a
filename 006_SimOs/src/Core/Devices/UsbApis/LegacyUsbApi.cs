using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using HidApiAdapter;
using LandeTor;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.DeviceApis;
using SimOs.Core.Devices.Joysticks;
using SimOs.Core.Devices.Protocol;
using SimOs.Core.Display;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.EventArgs;
using SimOs.Models.Events;
using SimOs.Services;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.UsbApis;

/// <summary>
/// API for legacy devices.
/// </summary>
[UsbApi("Legacy")]
public sealed class LegacyUsbApi(
    IServiceProvider serviceProvider,
    DeviceAdapterResolver deviceAdapterResolver,
    ILoggerAdapter<LegacyUsbApi> logger) : IUsbApi, IDisposable
{
    private const string JoystickSubInterface = "mi_00";
    private const string CommandsSubInterface = "mi_01";
    private readonly DeviceAdapterResolver _deviceAdapterResolver = deviceAdapterResolver;
    private readonly HidDeviceManager _deviceManager = HidDeviceManager.GetManager();
    private readonly ILoggerAdapter<LegacyUsbApi> _logger = logger;
    private readonly IServiceProvider _serviceProvider = serviceProvider;

    private DeviceListenerWindow? _deviceListenerWindow;

    private readonly List<DeviceListenerFilterDefinition> _deviceListenerFilterDefinitions = BuildDeviceListenerFilterDefinitions();

    /// <summary>
    /// Serializes connect (arrival) and disconnect handling against each other.
    /// Arrival awaits the new device's full initialization before the next event
    /// is processed, so an unplug during an arrival's handshake waits behind it
    /// instead of tearing the device down mid-connect.
    /// </summary>
    private readonly SemaphoreSlim _deviceChangeGate = new(1, 1);

    /// <summary>
    /// Per-physical-device claims for uncatalogued arrivals. The claim is taken when
    /// a collection of the device is connected and released on disconnect, so two
    /// collections of one device are not connected twice.
    /// </summary>
    private readonly UncataloguedDeviceClaims _deviceClaims = new(ResolveUsbDeviceKey);

    public event PropertyChangedEventHandler? PropertyChanged;

    public Task StartListeningAsync()
    {
        // InitializeAsync must have run first, or the window is still null here. Invoke blocks
        // until the window is shown on the dispatcher thread.
        Application.Current.Dispatcher.Invoke(() => { _deviceListenerWindow!.Show(); });
        return Task.CompletedTask;
    }

    public event Func<UsbDeviceAdapterEventArgs, Task>? DeviceInitialized;
    public event Func<UsbDeviceDisconnectedEventArgs, Task>? DeviceDisconnected;

    public Task InitializeAsync()
    {
        // WPF windows must be created on the dispatcher thread, so construction is marshalled
        // there and the result handed back.
        _deviceListenerWindow = Application.Current.Dispatcher.Invoke(() => new DeviceListenerWindow(
            _deviceListenerFilterDefinitions,
            _serviceProvider.GetRequiredService<ILoggerAdapter<DeviceListenerWindow>>(),
            _serviceProvider.GetRequiredService<SimOs.Core.Devices.DeviceApis.IDfuConnectAttemptTracker>()));

        _deviceListenerWindow.DeviceConnected += DeviceListenerWindowOnDeviceConnected!;
        _deviceListenerWindow.DeviceDisconnected += DeviceListenerWindowOnDeviceDisconnected!;
        _deviceListenerWindow.RemapperBridgeChanged += DeviceListenerWindowOnRemapperBridgeChanged!;

        return Task.CompletedTask;
    }

    public Task QueryDevicesAsync()
    {
        var hidDevices = _deviceManager.SearchDevices();

        // A null or empty search result skips straight to the programmer-mode scan.
        if (hidDevices != null && hidDevices.Any())
        {
            foreach (var hidDevice in hidDevices)
            {
                var devicePath = hidDevice.Path();
                if (!_deviceListenerWindow!.MatchesAnyFilter(devicePath)) continue;

                var def = _deviceListenerWindow.GetMatchingFilter(devicePath);
                if (def == null || !def.Matches(devicePath)) continue;

                // The handler returns at its first await, so this loop only queues arrivals. Each
                // one runs later, one at a time, through the device-change gate.
                DeviceListenerWindowOnDeviceConnected(this,
                    new SimOs.Models.EventArgs.DeviceChangedEventArgs(devicePath, def, devicePath));
            }
        }

        // Programmer-mode devices are looked up through the tree walker by class GUID rather than
        // through the HID search above.
        ScanForPreExistingDfuDevices();

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        if (_deviceListenerWindow != null)
        {
            _deviceListenerWindow.DeviceConnected -= DeviceListenerWindowOnDeviceConnected!;
            _deviceListenerWindow.DeviceDisconnected -= DeviceListenerWindowOnDeviceDisconnected!;
            _deviceListenerWindow.RemapperBridgeChanged -= DeviceListenerWindowOnRemapperBridgeChanged!;

            var dispatcher = _deviceListenerWindow.Dispatcher;
            // Close directly on the dispatcher thread. From another thread the close is posted
            // without waiting. Once the dispatcher has begun shutting down, nothing is posted.
            if (dispatcher.CheckAccess())
            {
                _deviceListenerWindow.Close();
            }
            else if (!dispatcher.HasShutdownStarted)
            {
                dispatcher.BeginInvoke(new Action(() => _deviceListenerWindow!.Close()));
            }
        }

        _deviceChangeGate.Dispose();
    }

    private static List<DeviceListenerFilterDefinition> BuildDeviceListenerFilterDefinitions()
    {
        var definitions = new List<DeviceListenerFilterDefinition>
        {
            new(0x04D8, 0xEAD3, null, "IXTADOR PIC based wheel", null, true, 1, false, false),
            new(0x0483, 0xA43F, null, "IXTADOR STM based wheel", null, true, 1, false, false)
        };

        foreach (var wheel in IxtadorWheelIdentity.KnownWheels)
        {
            if (wheel.SupportsUltralinkCommands)
            {
                definitions.Add(new DeviceListenerFilterDefinition(
                    0x35F9, wheel.ProductId, null, wheel.Name, null, false, null, false, true));
            }
            else
            {
                definitions.Add(new DeviceListenerFilterDefinition(
                    0x35F9, wheel.ProductId, null, wheel.Name, null, true, 1, false, false));
            }
        }

        // A null product id makes this a vendor-wide wildcard. Its product id is later parsed from
        // the instance id.
        definitions.Add(new DeviceListenerFilterDefinition(0x35F9, null, null, "IXTADOR device", null, false, null, false, true));
        definitions.Add(new DeviceListenerFilterDefinition(0x35F9, 0x100F, null, "Device in Recovery Mode", null, false, null, false, false));
        definitions.Add(new DeviceListenerFilterDefinition(0x0483, 0xDF11, null, "Device in DFU Mode", null, false, null, true, false));
        definitions.Add(new DeviceListenerFilterDefinition(0x04D8, 0x003C, null, "Device in Bootloader Mode", null, false, null, true, false));

        return definitions;
    }

    internal static string ResolveAdapterLabel(string filterLabel, bool isInRecovery)
    {
        return isInRecovery ? "Device in Recovery Mode" : filterLabel;
    }

    /// <summary>
    /// A label that differs from the filter label means the recovery product string overrode the
    /// filter the device arrived under. The comparison is ordinal.
    /// </summary>
    internal static bool IsRecoveryLabelOverride(string adapterLabel, string filterLabel)
    {
        return !string.Equals(adapterLabel, filterLabel, StringComparison.Ordinal);
    }

    /// <summary>
    /// For example, product id 4111 is written as "0x100F", four upper-case hex digits.
    /// </summary>
    internal static string DescribeRecoveryResolution(string adapterLabel, string filterLabel, int productId)
    {
        if (IsRecoveryLabelOverride(adapterLabel, filterLabel))
        {
            return $"Device reports the firmware recovery product string on product id 0x{productId:X4}; resolving it as '{adapterLabel}' instead of '{filterLabel}'.";
        }

        return $"Device reports the firmware recovery product string on its own product id 0x{productId:X4}.";
    }

    /// <summary>
    /// Precedence: the recovery product string wins over a known wheel identity, and a known wheel
    /// wins over the filter label.
    /// </summary>
    internal static string ResolveAdapterLabel(int vendorId, int productId, string filterLabel, string productString)
    {
        if (IxtadorRecoveryIdentity.MatchesProductString(productString))
        {
            return "Device in Recovery Mode";
        }

        if (!IxtadorWheelIdentity.TryIdentify(vendorId, productId, out var wheel))
        {
            return filterLabel;
        }

        return wheel.Name;
    }

    /// <summary>
    /// Scans for DFU devices that were already connected before simOsHub started.
    /// </summary>
    private void ScanForPreExistingDfuDevices()
    {
        var dfuClassGuids = new[]
        {
            new Guid("01105872-bf45-43be-8b67-3c0f2b8cf0d9"),
            new Guid("1a8758aa-4297-4d87-80bd-56be721f66d0")
        };

        // The two GUIDs can report the same device. Paths are deduplicated case-insensitively so
        // one device is not connected twice.
        var scannedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var guid in dfuClassGuids)
        {
            // A failure for one GUID is logged and does not stop the scan of the other.
            try
            {
                foreach (var (path, _, _) in UsbTreeWalker.EnumerateDevicesWithGuid(guid))
                {
                    if (!scannedPaths.Add(path)) continue;

                    var def = _deviceListenerWindow!.GetMatchingFilter(path);
                    // Only filters marked as device programmer are connected from this scan.
                    if (def is { IsDeviceProgrammer: true })
                    {
                        _logger.LogInformation("Found pre-existing DFU device: {0}", path);
                        DeviceListenerWindowOnDeviceConnected(this,
                            new DeviceChangedEventArgs(path, def, path));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error scanning for DFU devices with GUID {guid}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Attempts to initialize a device.
    /// </summary>
    /// <param name="deviceChangedEventArgs">The device changed event args.</param>
    /// <returns>
    /// A task representing the asynchronous operation, with the device adapter.
    /// </returns>
    private async Task<IUsbDeviceAdapter?> InitializeDeviceEarlyAsync(DeviceChangedEventArgs deviceChangedEventArgs)
    {
        var deviceListenerFilterDefinition = deviceChangedEventArgs.DeviceDefinition;

        _logger.LogDebug("Device Instance Id: " + deviceChangedEventArgs.DeviceInstanceId);

        // Check if this is a DFU device
        if (deviceListenerFilterDefinition.IsDeviceProgrammer)
        {
            // Programmer-mode devices take their adapter straight from the filter label, with no
            // product-string or firmware lookup.
            var deviceAdapter =
                _deviceAdapterResolver.GetDeviceAdapterForName(deviceListenerFilterDefinition.Label!);

            if (deviceAdapter == null)
            {
                LogAdapterResolutionMiss(deviceListenerFilterDefinition.Label!);
                return null!;
            }

            _logger.LogDebug("Initializing IUsbDeviceAdapter.Device with DfuDeviceApi api surface.");
            var dfuDeviceApi = new DfuUsbDeviceApi(
                _serviceProvider.GetRequiredService<ILoggerAdapter<DfuUsbDeviceApi>>(),
                _serviceProvider.GetRequiredService<IDeviceManagerService>(),
                _serviceProvider.GetRequiredService<ApplicationCore>(),
                _serviceProvider.GetRequiredService<SimOs.Core.Devices.DeviceApis.IDfuConnectAttemptTracker>());

            // A filter without a product id passes null here, not zero.
            dfuDeviceApi.SetDeviceDetails(deviceChangedEventArgs.DeviceInstanceId,
                (uint?)deviceListenerFilterDefinition.ProductId,
                (uint?)deviceListenerFilterDefinition.VendorId);

            // Programmer-mode devices get no joystick device.
            await deviceAdapter.InitEarlyAsync(dfuDeviceApi, null);
            return deviceAdapter;
        }

        //now if its a full ifdevice need to try to find it....
        _logger.LogDebug("Scanning for devices...");

        //wild card functionality
        var productId = deviceListenerFilterDefinition.ProductId;
        // For the wildcard filter, the product id is read from the instance id.
        if (productId is null &&
            DeviceListenerWindow.TryGetUsbIdentity(deviceChangedEventArgs.DeviceInstanceId, out _, out var parsedProductId))
        {
            productId = parsedProductId;
        }

        // Without a product id there is nothing to search on, so the arrival is dropped.
        if (productId is null)
            return null;

        // Every filter built in this class carries a vendor id. The search returns every
        // collection of every matching device, not only the one that arrived.
        var connectedDevices =
            _deviceManager.SearchDevices(vendorId: (int)deviceListenerFilterDefinition.VendorId!,
                productId: productId.Value);
        if (!connectedDevices.Any())
        {
            _logger.LogDebug("No devices connected.");
            return null;
        }

        foreach (var device in connectedDevices)
        {
            // True once this collection has claimed its physical device; the
            // catch-all below releases the claim if anything after the claim
            // fails, so a later connect of the device can proceed.
            var claimed = false;

            try
            {
                var devicePath = device.Path();
                _logger.LogDebug("Found '" + devicePath + "'.");

                // Keep only collections belonging to this arrival's instance id.
                if (!devicePath.Contains(deviceChangedEventArgs.DeviceInstanceId,
                        StringComparison.OrdinalIgnoreCase))
                    continue;

                // Filters with a sub-interface accept only the commands interface, never the
                // joystick one.
                if (deviceListenerFilterDefinition.HasSubInterface &&
                    !devicePath.Contains(CommandsSubInterface, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!deviceListenerFilterDefinition.Matches(devicePath))
                    continue;

                // Collections whose output report is not the 64-byte command report cannot carry
                // commands and are passed over.
                if (deviceListenerFilterDefinition.RequiresCommandCollection)
                {
                    if (!HidCommandCollection.IsCommandCollection(devicePath,
                            HidCommandCollection.ReadOutputReportByteLength))
                    {
                        _logger.LogDebug(
                            $"Skipping '{devicePath}': its output report is not the 64-byte command report.");
                        continue;
                    }
                }

                // An uncatalogued simOS wheel appears as several HID collections under one
                // USB device. Exactly one collection may build the adapter and joystick
                // device; the first arrival claims the physical device and later
                // sibling collections fall through.
                if (string.Equals(
                        deviceListenerFilterDefinition.Label,
                        "IXTADOR device",
                        StringComparison.Ordinal))
                {
                    // The claim is taken before the device is opened. Every failure path below
                    // must release it, or later arrivals of the same device stay blocked.
                    if (!_deviceClaims.TryClaim(deviceChangedEventArgs.DeviceInstanceId))
                    {
                        _logger.LogInformation(
                            "Skipping '" + devicePath + "': another collection of the same USB device is already attached.");
                        continue;
                    }

                    claimed = true;
                }

                if (!device.Connect())
                {
                    _logger.LogError("Failed to open '" + devicePath + "'.");
                    ReleaseClaim(claimed, deviceChangedEventArgs);
                    continue;
                }

                _logger.LogDebug("Device matched, initializing IUsbDevice device wrapper.");
                var productString = device.Product();
                // Recovery is decided from the product string, independently of the filter, before
                // the label is resolved.
                var isInRecovery = IxtadorRecoveryIdentity.MatchesProductString(productString);

                // A device reporting the recovery product string resolves to the recovery
                // adapter whatever filter it arrived under; otherwise a known wheel's
                // vendor and product id name it, and the filter label is the fallback.
                var adapterLabel = ResolveAdapterLabel(
                    vendorId: (int)deviceListenerFilterDefinition.VendorId!,
                    productId: productId.Value,
                    filterLabel: deviceListenerFilterDefinition.Label!,
                    productString: productString);

                if (isInRecovery)
                {
                    var recoveryResolution = DescribeRecoveryResolution(
                        adapterLabel, deviceListenerFilterDefinition.Label!, productId.Value);

                    //warning level: a device under a different filter reported the recovery product string
                    if (IsRecoveryLabelOverride(adapterLabel, deviceListenerFilterDefinition.Label!))
                        _logger.LogWarning(recoveryResolution);
                    else
                        _logger.LogInformation(recoveryResolution);
                }

                var deviceApi = new LegacyUsbDeviceApi(device,
                    _serviceProvider.GetRequiredService<ILoggerAdapter<LegacyUsbDeviceApi>>());

                //uncatalogued IXTADOR collections do not name the wheel: ask the firmware
                //whether it answers the simOS query
                if (string.Equals(
                        adapterLabel,
                        "IXTADOR device",
                        StringComparison.Ordinal))
                {
                    // The probe's attempt count is only logged. The label becomes "IXTADOR simOS
                    // device" when the firmware answers and stays "IXTADOR device" otherwise.
                    var labelResolution = await ResolveUncataloguedAdapterLabelAsync(deviceApi);
                    adapterLabel = labelResolution.Label;
                    var answer = adapterLabel == "IXTADOR simOS device" ? "answered" : "did not answer";
                    _logger.LogInformation(
                        $"Uncatalogued IXTADOR device on product id 0x{productId.Value:X4} ('{productString}') {answer} the simOS firmware query after {labelResolution.Attempts} attempt(s); using '{adapterLabel}'.");
                }

                var deviceAdapter = _deviceAdapterResolver.GetDeviceAdapterForName(adapterLabel);

                // With no adapter, the claim is released, the device API is disposed and the
                // device is closed before the next collection is tried.
                if (deviceAdapter == null)
                {
                    LogAdapterResolutionMiss(adapterLabel);
                    ReleaseClaim(claimed, deviceChangedEventArgs);
                    deviceApi.Dispose();
                    device.Disconnect();
                    continue;
                }

                _logger.LogDebug("Initializing IUsbDeviceAdapter.Device with LegacyDeviceApi api surface.");

                //recovery-mode devices show no useful joysticks of their own
                IUsbDeviceApi usbDeviceApiFinal = deviceApi;
                IJoystickDevice? joystickDevice =
                    isInRecovery
                        ? null
                        : new VorticeJoystickDevice(_serviceProvider
                            .GetRequiredService<ILoggerAdapter<VorticeJoystickDevice>>());
                // The first collection that reaches this point ends the search. Its siblings are
                // never opened.
                await deviceAdapter.InitEarlyAsync(usbDeviceApiFinal, joystickDevice);
                return deviceAdapter;
            }
            catch (Exception ex)
            {
                // Any exception ends the search for this arrival: the remaining collections are
                // not tried.
                ReleaseClaim(claimed, deviceChangedEventArgs);

                try
                {
                    //guard: the device may never have been opened
                    if (device.IsConnected)
                    {
                        device.Disconnect();
                    }
                }
                catch
                {
                    // best effort: a device already gone needs no disconnect
                }

                _logger.LogCritical(ex.Message);
                return null;
            }
        }

        // Reached when no collection passed every check.
        return null;
    }

    private void ReleaseClaim(bool claimed, DeviceChangedEventArgs deviceChangedEventArgs)
    {
        if (claimed)
        {
            _deviceClaims.Release(deviceChangedEventArgs.DeviceInstanceId);
        }
    }

    /// <summary>
    /// Resolves the adapter label for an uncatalogued IXTADOR USB collection by asking
    /// its firmware the simOS query, together with the number of attempts the
    /// probe made.
    /// </summary>
    internal static async Task<(string Label, int Attempts)> ResolveUncataloguedAdapterLabelAsync(
        IUsbDeviceApi deviceApi,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        var probe = await SimOsFirmwareProbe.ProbeAsync(deviceApi, delay);
        return probe.Answered
            ? ("IXTADOR simOS device", probe.Attempts)
            : ("IXTADOR device", probe.Attempts);
    }

    /// <summary>
    /// Reduces a device's device-interface path to its USB device key — the
    /// normalized tree path without its last segment — or null when the tree
    /// walker could not derive one.
    /// </summary>
    private static string? ResolveUsbDeviceKey(string devicePath)
    {
        // For example, a normalized path "A > B > C" yields "A > B". A path with no separator, or
        // one beginning with it, yields null.
        const string separator = " > ";
        var normalized = UsbTreeWalker.GetNormalizedTreePath(devicePath);
        var lastSeparator = normalized?.LastIndexOf(separator, StringComparison.Ordinal) ?? -1;
        return lastSeparator > 0 ? normalized![..lastSeparator] : null;
    }

    private void LogAdapterResolutionMiss(string deviceName)
    {
        _logger.LogError(
            "No device adapter is registered for '{0}'. The device will not appear in simOS.",
            deviceName ?? "(no label)");
    }

    private void DeviceListenerWindowOnRemapperBridgeChanged(object? sender, EventArgs e)
    {
        // GetService returns null when nothing is registered, and then the change is ignored.
        _serviceProvider.GetService<IRemapperBridgePresence>()?.NotifyChanged();
    }

    /// <summary>
    /// An exception escaping an async void handler cannot be observed by the caller, so everything
    /// is caught and logged here.
    /// </summary>
    private async void DeviceListenerWindowOnDeviceDisconnected(object? sender, DeviceChangedEventArgs e)
    {
        try
        {
            //task run, ensure that this is indeed Async
            //@note: The Task runner here doesn't need to be disposed of because it is re-used.
            await Task.Run(() => RunDisconnectSerializedAsync(() => ProcessDisconnectAsync(e)));
        }
        catch (Exception ex)
        {
            _logger.LogError("An error occurred while handling disconnect event: " + ex.Message + "\r\rStack Trace:\r\n" +
                             ex.StackTrace);
        }
    }

    private async void DeviceListenerWindowOnDeviceConnected(object? sender, DeviceChangedEventArgs e)
    {
        try
        {
            //task run, ensure that this is indeed Async
            //@note: The Task runner here doesn't need to be disposed of because it is re-used.
            await Task.Run(() => RunArrivalSerializedAsync(() => ProcessArrivalAsync(e)));
        }
        catch (Exception ex)
        {
            _logger.LogError("An error occurred while handling connection event: " + ex.Message + "\r\rStack Trace:\r\n" +
                             ex.StackTrace);
        }
    }

    /// <summary>
    /// Runs a device arrival through the serialization gate, so a new device's full
    /// initialization completes before the next connect or disconnect event is processed.
    /// </summary>
    internal Task RunArrivalSerializedAsync(Func<Task> arrivalWork) => RunDeviceChangeSerializedAsync(arrivalWork);

    /// <summary>
    /// Runs a device removal through the serialization gate, so it cannot tear a device
    /// down while another device's arrival is still connecting.
    /// </summary>
    internal Task RunDisconnectSerializedAsync(Func<Task> disconnectWork) => RunDeviceChangeSerializedAsync(disconnectWork);

    private async Task RunDeviceChangeSerializedAsync(Func<Task> changeWork)
    {
        // A count of one lets exactly one arrival or removal run at a time. Waiters resume as the
        // holder releases.
        await _deviceChangeGate.WaitAsync();
        try
        {
            await changeWork();
        }
        finally
        {
            // Released in finally so a throwing change cannot block every later event.
            _deviceChangeGate.Release();
        }
    }

    /// <summary>
    /// Releases the device's claim and raises the disconnect event.
    /// </summary>
    private Task ProcessDisconnectAsync(DeviceChangedEventArgs e)
    {
        // This runs for every removal, catalogued or not. It does nothing when this instance id
        // holds no claim.
        _deviceClaims.Release(e.DeviceInstanceId);

        return DeviceDisconnected.RaiseAsync(new UsbDeviceDisconnectedEventArgs(e.DeviceInstanceId));
    }

    private async Task ProcessArrivalAsync(DeviceChangedEventArgs e)
    {
        var adapter = await InitializeDeviceEarlyAsync(e);

        // A device that matched nothing raises no event.
        if (adapter == null)
            return;

        // Subscribers see the adapter before its initialization continues. A failure in the
        // continuation is only logged and the adapter stays announced.
        await DeviceInitialized.RaiseAsync(new UsbDeviceAdapterEventArgs(adapter));

        try
        {
            await adapter.ContinueInitAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError("Error during device initialization continuation: " + ex.Message + "\r\nStack Trace:\r\n" +
                             ex.StackTrace);
        }
    }
    
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
