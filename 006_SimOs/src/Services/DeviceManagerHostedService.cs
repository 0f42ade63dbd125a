using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using SimOs.Core;
using SimOs.Core.Devices;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Devices.State;
using SimOs.Core.Led;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Data.Commands.Led;
using SimOs.Models.Enums;
using SimOs.Models.Events;
using SimOs.Models.Interfaces;
using SimOs.ViewModels;
using Wpf.Ui;
using Timer = System.Timers.Timer;

namespace SimOs.Services
{
    /// <summary>
    /// Manages USB device detection and coordination.
    /// This is a singleton service that observes device events and manages device data state.
    /// For device operations, commands, and LED control, use the individual device services.
    /// The USB API is resolved by name through <see cref="UsbApiResolver"/> when the service starts.
    /// </summary>
    public sealed class DeviceManagerHostedService : IHostedService, IDeviceManagerService, INotifyPropertyChanged, IDisposable
    {
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
        private readonly LedMapRegistry _ledMaps;
        /// <summary>
        /// This lock guards only _deviceAdapters. Devices is changed on the UI thread through the
        /// dispatcher.
        /// </summary>
        private readonly Object _deviceAdaptersLock = new();
        private readonly System.Collections.Generic.List<IUsbDeviceAdapter> _deviceAdapters;
        private readonly IDevicePersistence _devicePersistence;
        private readonly UltraLinkModeNameSync? _modeNameSync;

        /// <summary>
        /// Serials (or fallback keys) of wheels whose current recovery episode has already been reported.
        /// </summary>
        private readonly HashSet<string> _recoveryEpisodes = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// How long a device that disconnected while expected to return may stay in its waiting
        /// state before it is marked as disconnected.
        /// </summary>
        private static readonly TimeSpan ReconnectionTimeout = TimeSpan.FromSeconds(4);

        /// <summary>
        /// How long a removed device's page waits for the same device to return before it is
        /// left behind.
        /// </summary>
        private static readonly TimeSpan RemovedDeviceReturnWindow = TimeSpan.FromSeconds(30);

        private readonly IThreadContextAwareSnackbarService _snackbarService;

        private readonly ObservableCollection<DeviceViewModel> _devices;
        private readonly Timer _deviceScanWaitTimer;
        private readonly ILoggerAdapter<DeviceManagerHostedService> _logger;

        private readonly INavigationService _navigationService;
        private readonly IDeviceStateTracker _stateTracker;
        private readonly TimeProvider _timeProvider;
        private readonly UsbApiResolver _usbApiResolver;
        private readonly Core.GameTelemetry.TelemetryDispatcher? _telemetryDispatcher;

        /// <summary>
        /// A SimOs wheel was added while the post-DFU WheelType trigger was armed.
        /// </summary>
        public event Action<SimOsUsbDeviceAdapter>? WheelDetectedPostDfu;

        /// <summary>
        /// A wheel arrived in recovery mode and has been matched to this remembered device.
        /// </summary>
        public event Action<RecoveryArrival>? WheelArrivedInRecovery;

        /// <summary>
        /// A page-level request to trigger automatic navigation to the first connected device.
        /// Fires when exactly one device is connected.
        /// </summary>
        public event Action? TriggerAutomaticNavigation;

        /// <summary>
        /// Null until StartAsync resolves an API, and it stays null if resolution fails.
        /// </summary>
        private IUsbApi? _usbApi;

        /// <summary>
        /// True when the next SimOs device that is added should get a WheelType reassignment
        /// trigger after DFU. Consumed when that device is added.
        /// </summary>
        private bool _armPostDfuWheelTypeTrigger;

        /// <summary>
        /// The pending return to a device page, honoured when the device comes back within
        /// <see cref="RemovedDeviceReturnWindow"/>.
        /// </summary>
        private DeviceReturnIntent? _pendingDeviceReturn;

        /// <summary>
        /// True while the device manager is shutting down. Disconnect events arriving
        /// during shutdown are ignored because StopAsync handles cleanup before
        /// USB API resources are disposed.
        /// </summary>
        private volatile bool _isShuttingDown;

        /// <summary>
        /// Ensures PowerDownDevicesAsync runs only once per application session.
        /// Multiple shutdown paths can trigger device power-down.
        /// The first caller wins; subsequent callers skip.
        /// </summary>
        private int _devicesPoweredDown;

        public DeviceManagerHostedService(
            ILoggerAdapter<DeviceManagerHostedService> logger,
            Microsoft.Extensions.Configuration.IConfiguration configuration,
            UsbApiResolver usbApiResolver,
            IThreadContextAwareSnackbarService snackbarService,
            INavigationService navigationService,
            IDevicePersistence devicePersistence,
            IDeviceStateTracker stateTracker,
            LedMapRegistry ledMaps,
            UltraLinkModeNameSync? modeNameSync = null)
            : this(logger, configuration, usbApiResolver, snackbarService, navigationService, devicePersistence, stateTracker, ledMaps, TimeProvider.System, modeNameSync)
        {
        }

        // Test-only. TelemetryDispatcher is resolved lazily from the DI container when null.
        internal DeviceManagerHostedService(
            ILoggerAdapter<DeviceManagerHostedService> logger,
            Microsoft.Extensions.Configuration.IConfiguration configuration,
            UsbApiResolver usbApiResolver,
            IThreadContextAwareSnackbarService snackbarService,
            INavigationService navigationService,
            IDevicePersistence devicePersistence,
            IDeviceStateTracker stateTracker,
            LedMapRegistry ledMaps,
            TimeProvider timeProvider,
            UltraLinkModeNameSync? modeNameSync = null,
            Core.GameTelemetry.TelemetryDispatcher? telemetryDispatcher = null)
        {
            _telemetryDispatcher = telemetryDispatcher;
            _timeProvider = timeProvider;
            _modeNameSync = modeNameSync;
            _logger = logger;
            _configuration = configuration;
            _usbApiResolver = usbApiResolver;
            _devices = [];
            _deviceAdapters = [];
            _snackbarService = snackbarService;
            _navigationService = navigationService;
            _devicePersistence = devicePersistence;
            _stateTracker = stateTracker;
            _ledMaps = ledMaps;

            // One-shot and disabled until StartAsync starts it after the USB API is listening.
            _deviceScanWaitTimer = new Timer(TimeSpan.FromSeconds(1))
                                   {
                                       AutoReset = false,
                                       Enabled = false
                                   };

            _deviceScanWaitTimer.Elapsed += OnDeviceScanTimerElapsed;
        }

        public ObservableCollection<DeviceViewModel> Devices
        {
            get => _devices;
            private init => SetField(ref _devices, value);
        }

        public IUsbDeviceAdapter? GetUsbDeviceAdapterById(Guid adapterId)
        {
            lock (_deviceAdaptersLock)
                return _deviceAdapters.Find(x => x.Id == adapterId);
        }

        public DeviceViewModel? GetUsbDeviceViewModelByMenuItemId(string navigationViewItemId) =>
            _devices.FirstOrDefault(x => x.MenuItemId == navigationViewItemId);

        private void NoteRecoveryArrival(IUsbDeviceAdapter adapter,
                                         DeviceViewModel viewModel,
                                         DeviceIdentity? identity)
        {
            var serialNumber = adapter.Device?.SerialNumber;
            // The key falls back from the USB serial to the persistent id, then to the DeviceId,
            // so serial-less recovery devices are still tracked per device.
            var key = !string.IsNullOrEmpty(serialNumber)
                          ? serialNumber!
                          : viewModel.PersistentId?.ToString() ?? viewModel.DeviceId ?? string.Empty;

            // Any non-recovery arrival ends the episode for this key. The next recovery arrival is
            // therefore reported again.
            if (adapter is not RecoveryUsbDeviceAdapter)
            {
                _recoveryEpisodes.Remove(key);
                return;
            }

            var arrival = new RecoveryArrival(viewModel, serialNumber, identity);

            // The warning is logged on every recovery arrival. The event below fires only once per
            // episode.
            _logger.LogWarning(
                "Wheel arrived in recovery mode: serial {Serial}, matched to '{Wheel}' (persistent id {PersistentId}, path {Path}).",
                serialNumber ?? string.Empty,
                arrival.WheelName,
                viewModel.PersistentId,
                adapter.UsbTreePath ?? string.Empty);

            // Add returns false when the key is already present, meaning this episode was already
            // reported.
            if (!_recoveryEpisodes.Add(key))
            {
                return;
            }

            // A throwing subscriber is only logged, so device initialisation carries on.
            try
            {
                WheelArrivedInRecovery?.Invoke(arrival);
            }
            catch (Exception e)
            {
                _logger.LogError("A recovery arrival subscriber failed: {Message}", e.Message);
            }
        }

        /// <summary>
        /// Handle device identity resolution and persistence for newly initialized devices.
        /// Correlates device with existing DeviceIdentity or creates a new one.
        /// </summary>
        /// <param name="adapter">The USB device adapter</param>
        /// <param name="viewModel">The DeviceViewModel for this device</param>
        /// <param name="correlatedId">Optional pre-correlated PersistentId from state tracker</param>
        /// <param name="isDfuDevice">True for DFU and bootloader devices</param>
        /// <returns>The resolved or created DeviceIdentity, or null if persistence failed</returns>
        private async Task<DeviceIdentity?> HandleDeviceIdentityAsync(
            IUsbDeviceAdapter adapter,
            DeviceViewModel viewModel,
            Guid? correlatedId,
            bool isDfuDevice)
        {
            var serialNumber = DeviceSerialNumber.Resolve(adapter);
            DeviceIdentity? resolvedIdentity = null;

            // First, try to use correlatedId if provided
            if (correlatedId.HasValue)
            {
                resolvedIdentity = await _devicePersistence.FindByIdAsync(correlatedId.Value).ConfigureAwait(false);
            }

            // Otherwise, try to resolve by serial number
            if (resolvedIdentity == null && !string.IsNullOrEmpty(serialNumber))
            {
                resolvedIdentity = await _devicePersistence.FindBySerialNumberAsync(serialNumber).ConfigureAwait(false);
            }

            viewModel.IsUnidentifiedDfuDevice = isDfuDevice && resolvedIdentity is null;
            // A DFU arrival counts as a positional match when it was tied to a remembered identity
            // whose stored serial does not match the arrival's serial. This happens when the match
            // came from the USB tree path.
            viewModel.IsPositionalMatch = isDfuDevice
                                          && resolvedIdentity is not null
                                          && !DeviceSerialNumber.Match(resolvedIdentity.SerialNumber, serialNumber);

            if (resolvedIdentity != null)
            {
                // Known device: update display properties
                viewModel.PersistentId = resolvedIdentity.PersistentId;
                viewModel.UserAssignedName = resolvedIdentity.UserAssignedName;

                // Update last seen timestamp
                await _devicePersistence.UpdateLastSeenAsync(resolvedIdentity.PersistentId, DateTime.UtcNow).ConfigureAwait(false);

                // Update USB tree path if changed
                await _devicePersistence.UpdateUsbTreePathAsync(
                    resolvedIdentity.PersistentId,
                    adapter.UsbTreePath).ConfigureAwait(false);

                // A stored page link is only filled in when empty. An existing link is never
                // overwritten.
                if (string.IsNullOrEmpty(resolvedIdentity.DevicePageLink) && !string.IsNullOrEmpty(viewModel.Link))
                    await _devicePersistence.UpdateDevicePageLinkAsync(resolvedIdentity.PersistentId, viewModel.Link).ConfigureAwait(false);

                _logger.LogInformation($"Recognized device: {resolvedIdentity.SerialNumber} (PersistentId: {resolvedIdentity.PersistentId})");
            }
            else
            {
                // New device: create DeviceIdentity
                if (!string.IsNullOrEmpty(serialNumber))
                {
                    // Obtain WheelType from SimOsUsbDeviceAdapter if available
                    WheelType? wheelType = (adapter as SimOsUsbDeviceAdapter)?.WheelType;
                    resolvedIdentity = DeviceIdentity.CreateNew(
                        serialNumber,
                        wheelType,
                        adapter.Device?.ProductId,
                        viewModel.Link);

                    viewModel.PersistentId = resolvedIdentity.PersistentId;

                    await _devicePersistence.SaveDeviceIdentityAsync(resolvedIdentity).ConfigureAwait(false);
                    _logger.LogInformation($"New device registered: {serialNumber} (PersistentId: {resolvedIdentity.PersistentId})");
                }
                else
                {
                    // DFU device without serial - use temporary ID
                    viewModel.PersistentId = Guid.CreateVersion7();
                    _logger.LogInformation($"DFU device connected without correlation, temporary ID: {viewModel.PersistentId}");
                }
            }

            // Update adapter settings from persisted identity
            if (resolvedIdentity != null)
            {
                // For identified devices the adapter id becomes the PersistentId. From here on,
                // the view model's AdapterId equals its PersistentId.
                adapter.Id = resolvedIdentity.PersistentId;
                viewModel.AdapterId = adapter.Id;

                var settings = await _devicePersistence
                                     .LoadDeviceSettingsAsync(resolvedIdentity.PersistentId)
                                     .ConfigureAwait(false);

                // The LED profile is only overridden when one was saved. Otherwise the adapter
                // keeps its own value.
                if (settings?.SelectedLedProfileId.HasValue == true)
                {
                    adapter.SelectedLedProfileId = settings.SelectedLedProfileId;
                }

                // With no stored settings, the display options default to enabled.
                adapter.IsDisplayEnabled = settings?.DisplayEnabled ?? true;
                adapter.DisplayMjpegEnabled = settings?.DisplayMjpegEnabled ?? true;
                adapter.DisplayPartialUpdatesEnabled = settings?.DisplayPartialUpdatesEnabled ?? true;

                // Unknown means no declared type was saved, so the adapter's own display type is
                // left as it is.
                if (settings != null
                    && settings.DeclaredDisplayType != SimOs.Core.Devices.Capabilities.DisplayType.None
                    && adapter is IDeclaredDisplayDevice declaredDisplayFactory)
                {
                    await declaredDisplayFactory.SetDeclaredDisplayTypeAsync(settings.DeclaredDisplayType).ConfigureAwait(false);
                }

                await SyncUltraLinkModeNamesAsync(adapter, resolvedIdentity.PersistentId, serialNumber)
                    .ConfigureAwait(false);
            }

            // Set connection state based on adapter type
            viewModel.ConnectionState = adapter switch
            {
                BootloaderUsbDeviceAdapter => DeviceConnectionState.ConnectedBootloaderMode,
                DfuUsbDeviceAdapter => DeviceConnectionState.ConnectedDfuMode,
                RecoveryUsbDeviceAdapter => DeviceConnectionState.ConnectedRecoveryMode,
                _ => DeviceConnectionState.ConnectedAppMode
            };
            viewModel.Connected = true;
            viewModel.LastSeen = DateTime.UtcNow;

            return resolvedIdentity;
        }

        private async Task SyncUltraLinkModeNamesAsync(IUsbDeviceAdapter adapter, Guid persistentId, string serialNumber)
        {
            // Only SimOs adapters take part. Errors are logged rather than thrown, so identity
            // resolution still completes.
            if (_modeNameSync is null || adapter is not SimOsUsbDeviceAdapter)
            {
                return;
            }

            try
            {
                await _modeNameSync.SyncDeviceAsync(persistentId, serialNumber).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.LogError("Could not sync shared UltraLink mode names: {Error}", e.Message);
            }
        }

        // Snapshot the adapter list under the lock. Callers MUST NOT hold _deviceAdaptersLock
        // when invoking async methods on the returned adapters.
        private System.Collections.Generic.List<IUsbDeviceAdapter> SnapshotDeviceAdapters()
        {
            lock (_deviceAdaptersLock)
                return [.. _deviceAdapters];
        }

        /// <summary>
        /// Recreates LED and dashboard presenters for the connected adapters after telemetry
        /// presenters were re-enabled.
        /// </summary>
        internal async Task RecreateMissingPresentersAsync(IEnumerable<IUsbDeviceAdapter> adapters)
        {
            // Only connected adapters get presenters. Each one's failure is logged on its own, so
            // the others are still handled.
            foreach (var adapter in adapters)
            {
                if (!adapter.IsConnected)
                {
                    continue;
                }

                try
                {
                    await adapter.EnsureLedPresenterAsync().ConfigureAwait(false);
                    adapter.EnsureDashboardPresenter();
                }
                catch (Exception e)
                {
                    _logger.LogError("Could not recreate presenters for adapter {Id}: {Error}", adapter.Id, e.Message);
                }
            }
        }

        /// <summary>
        /// Runs presenter recreation on a background thread when the telemetry dispatcher
        /// re-enables its presenters.
        /// </summary>
        private void OnPresentersReenabled()
        {
            // The snapshot is taken on the event's thread. The recreation itself runs in the
            // background without being awaited.
            var adaptersSnapshot = SnapshotDeviceAdapters();
            Task.Run(() => RecreateMissingPresentersAsync(adaptersSnapshot));
        }

        private void DeviceViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Any device property change is re-raised as a change of Devices, so bindings on the
            // collection refresh.
            OnPropertyChanged(nameof(Devices));
        }

        /// <summary>
        /// Arm the post-DFU WheelType trigger. The flag is consumed when the next SimOs device
        /// is added, so the trigger fires once per DFU event.
        /// </summary>
        public void ArmPostDfuWheelTypeTrigger() => _armPostDfuWheelTypeTrigger = true;

        /// <summary>
        /// Records a return to the given section of a device's page. The intent only lives
        /// for <see cref="RemovedDeviceReturnWindow"/> and is honoured when the device is
        /// added again within that window.
        /// </summary>
        public void ArmDeviceReturn(Guid? persistentId, Views.Pages.Device.DevicePageSection section)
        {
            // A null or empty id is ignored, so there is no intent to match.
            if (persistentId is not { } id || id == Guid.Empty)
                return;

            // AppNavigatedAway is false: this intent can switch sections on a page that is still
            // open but never brings the user back from another page.
            _pendingDeviceReturn = new DeviceReturnIntent(id, section, _timeProvider.GetTimestamp(), false);
            _logger.LogInformation("Armed a return to the {Section} section of device {PersistentId}", section, id);
        }

        /// <summary>
        /// Marks a remembered device as forgotten: its identity is deleted and the page leaves
        /// the navigation menu. For the device the user is on, the page is simply removed — it
        /// is no longer anybody's device, so there is nothing to go back to.
        /// </summary>
        public async Task ForgetDeviceAsync(Guid persistentId)
        {
            _logger.LogInformation("Forgetting device with PersistentId: {PersistentId}", persistentId);

            // Forgetting only works for devices in Devices. The adapter is disconnected and
            // disposed before the stored identity is deleted.
            var viewModel = Devices.FirstOrDefault(x => x.PersistentId == persistentId);
            if (viewModel == null)
            {
                _logger.LogWarning("ForgetDevice: No DeviceViewModel found for PersistentId {PersistentId}", persistentId);
                return;
            }

            IUsbDeviceAdapter? adapter;
            lock (_deviceAdaptersLock)
                adapter = _deviceAdapters.Find(x => x.Id == viewModel.AdapterId);

            if (adapter != null)
            {
                try
                {
                    await adapter.DisconnectAsync(true).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _logger.LogError("Error disconnecting forgotten device: {Error}", e.Message);
                }

                lock (_deviceAdaptersLock)
                    _deviceAdapters.Remove(adapter);

                try
                {
                    adapter.DeviceViewModel = null;
                    adapter.Dispose();
                }
                catch (Exception e)
                {
                    _logger.LogError("Error disposing forgotten device adapter: {Error}", e.Message);
                }
            }

            await _devicePersistence.DeleteDeviceIdentityAsync(persistentId).ConfigureAwait(false);

            viewModel.PropertyChanged -= DeviceViewModelOnPropertyChanged;
            // Without a WPF Application, the collection is left unchanged.
            Application.Current?.Dispatcher.Invoke(() => Devices.Remove(viewModel));
            // No return is expected, so a page showing this device falls back to the dashboard and
            // nothing is remembered.
            LeaveRemovedDevicePage(viewModel, expectDeviceToReturn: false);

            _logger.LogInformation("Device forgotten: {PersistentId}", persistentId);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Initializing Device Manager...");

            // History is loaded before the USB API starts. Arriving devices then find their
            // remembered view models and reuse them instead of adding duplicates.
            await LoadDeviceHistoryAsync(cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Initializing USB Stack...");

            var apiName = _configuration.GetValue<string?>("DeviceApi");
            
            // A missing or blank DeviceApi setting falls back to the name Legacy.
            if (string.IsNullOrWhiteSpace(apiName))
            {
                _logger.LogWarning("Missing setting or value for 'DeviceApi', defaulting to 'Legacy'.");
                apiName = "Legacy";
            }
            
            _logger.LogInformation($"Initializing USB API for {apiName}...");

            var usbApi = _usbApiResolver.GetUsbApiForName(apiName);

            // If no API resolves, start-up still completes. _usbApi stays null, no events are
            // subscribed and the scan timer never starts.
            if (usbApi == null)
            {
                _logger.LogError($"Failed to resolve USB API for '{apiName}'. USB based operations " +
                                                          $"will not occur as expected!");
                return;
            }

            _usbApi = usbApi;
            // Handlers are attached before InitializeAsync and StartListeningAsync, so devices
            // reported during start-up reach them.
            _usbApi.DeviceInitialized    += UsbApiOnDeviceInitializedAsync;
            _usbApi.DeviceDisconnected   += UsbApiOnDeviceDisconnectedAsync;

            // Subscribe to telemetry dispatcher to recreate presenters after suspension
            var dispatcher = App.GetService<Core.GameTelemetry.TelemetryDispatcher>();
            if (dispatcher != null)
            {
                dispatcher.PresentersReenabled += OnPresentersReenabled;
                // The stored unsubscription is invoked and cleared by PowerDownDevicesAsync.
                _unsubscribeFromPresentersReenabled = () => dispatcher.PresentersReenabled -= OnPresentersReenabled;
            }

            await _usbApi.InitializeAsync().ConfigureAwait(false);
            await _usbApi.StartListeningAsync().ConfigureAwait(false);

            _logger.LogInformation($"Device Manager Ready!");

            // The timer is one-shot and started only here, so exactly one device scan is queued,
            // one second after start-up.
            _deviceScanWaitTimer.Start();
        }

        private Action? _unsubscribeFromPresentersReenabled;

        /// <summary>
        /// Runs the normal disconnect flow for every adapter that still holds a USB device
        /// but is no longer connected.
        /// </summary>
        public async Task CleanupDfuDevicesAsync()
        {
            // Only adapters still holding a USB device are considered. Each one goes through the
            // normal disconnect handler, which does nothing once shutdown has begun.
            var adaptersToKeep = SnapshotDeviceAdapters().Where(a => a.Device != null).ToList();

            // Adapters that still hold a USB device but are no longer connected.
            foreach (var adapter in adaptersToKeep
                                       .Where(usbDeviceAdapter => !usbDeviceAdapter.IsConnected && usbDeviceAdapter.Device != null)
                                       .ToList())
            {
                // Clean up the viewmodel and adapter via the normal disconnect flow.
                await UsbApiOnDeviceDisconnectedAsync(new UsbDeviceDisconnectedEventArgs(adapter.Device!.DeviceId)).ConfigureAwait(false);
            }
        }

        public async Task PowerDownDevicesAsync()
        {
            // Atomic guard: only the first caller proceeds. Subsequent callers return immediately.
            if (Interlocked.Exchange(ref _devicesPoweredDown, 1) != 0)
            {
                _logger.LogInformation("Device power-down already ran - skipping");
                return;
            }

            // Set shutdown flag immediately to cause the USB API disconnect event handler
            // to ignore events. StopAsync will handle cleanup in the correct order.
            _isShuttingDown = true;
            _logger.LogInformation("Shutdown flag set - disconnect events will be ignored");

            // Unsubscribe from USB disconnect events to prevent the USB API from
            // calling UsbApiOnDeviceDisconnectedAsync while we're still cleaning up.
            // StopAsync will handle disposing the USB API after we've done our cleanup.
            if (_usbApi != null)
            {
                _usbApi.DeviceInitialized    -= UsbApiOnDeviceInitializedAsync;
                _usbApi.DeviceDisconnected   -= UsbApiOnDeviceDisconnectedAsync;
                _logger.LogInformation("Unsubscribed from USB events");
            }

            // Unsubscribe from telemetry dispatcher
            _unsubscribeFromPresentersReenabled?.Invoke();
            _unsubscribeFromPresentersReenabled = null;

            var adaptersSnapshot = SnapshotDeviceAdapters();
            _logger.LogInformation("Found {Count} device(s) to shut down", adaptersSnapshot.Count);

            // If telemetry processing is off, leave the LEDs in whatever state the user had them.
            bool telemetryEnabled = true;
            try
            {
                // A disposed service provider means the app is already tearing down. This is
                // treated as telemetry off, so the LED-off sequence is skipped.
                telemetryEnabled = App.GetService<ApplicationCore>()?.AppConfiguration?.TelemetryEnabled ?? true;
            }
            catch (ObjectDisposedException)
            {
                telemetryEnabled = false;
            }

            // Returning here also leaves the presenters running and the LEDs untouched.
            if (!telemetryEnabled)
            {
                _logger.LogInformation("Telemetry processing is OFF. Skipping shutdown LED-off sequence per user setting");
                return;
            }

            // Stop presenters BEFORE sending LED commands.
            // Presenters write continuously to the USB device, so LED-off commands sent while
            // they are still running would be interleaved with or overwritten by their writes.
            await StopPresentersAsync();

            foreach (var maybeLedModeAdapter in adaptersSnapshot)
            {
                // Adapters are handled one after another. Each one catches its own failure, so one
                // failing wheel does not stop the rest.
                await TurnOffDeviceLedsAsync(maybeLedModeAdapter);
            }

            // Give USB device time to process LED commands before we exit
            if (adaptersSnapshot.Count > 0)
            {
                // CancellationToken.None keeps host cancellation from cutting this delay short.
                // With no adapters, nothing was sent and the delay is skipped.
                await Task.Delay(100, CancellationToken.None);
                _logger.LogInformation("LED transmission delay complete");
            }
        }

        /// <summary>
        /// Stops all telemetry presenters and waits for them to complete.
        /// This ensures no presenter is writing to the USB device when
        /// shutdown LED-off commands are sent.
        /// </summary>
        private async Task StopPresentersAsync()
        {
            try
            {
                var dispatcher = _telemetryDispatcher ?? App.GetService<Core.GameTelemetry.TelemetryDispatcher>();
                if (dispatcher != null)
                {
                    await dispatcher.DisableAllPresentersAsync();
                    _logger.LogInformation("Telemetry presenters stopped");
                }
            }
            catch (ObjectDisposedException)
            {
                // Dispatcher already disposed - nothing to stop
            }
            catch (Exception e)
            {
                _logger.LogError("Failed to stop telemetry presenters: {Error}", e.Message);
            }
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Stopping Device Manager...");

            // Power-down runs before any adapter is disposed, because the LED-off commands need
            // open devices. If another shutdown path already ran it, this call returns at once.
            await PowerDownDevicesAsync();

            // Dispose all adapters concurrently.
            // Task.Run ensures a blocking adapter dispose still winds up
            // on a background thread and doesn't block async context
            // Swallows all exceptions in catch blocks to ensure shutdown continues
            await Task.WhenAll(SnapshotDeviceAdapters().Select(adapter => Task.Run(async () =>
            {
                try
                {
                    // Await async dispose (walks inner adapters via interface)
                    if (adapter is IAsyncDisposable asyncDisposable)
                    {
                        await asyncDisposable.DisposeAsync();
                    }
                    else
                    {
                        adapter.Dispose(); // sync fallback
                    }

                    _logger.LogDebug("Disposed adapter {Id}", adapter.Id);
                }
                catch (Exception e)
                {
                    // Swallow exception to ensure shutdown continues
                    _logger.LogError($"Error disposing adapter: {e.Message}");
                }
            })));

            // Clear the list to release our references to adapters
            lock (_deviceAdaptersLock)
            {
                // The list is cleared only after every dispose task has finished.
                _deviceAdapters.Clear();
            }

            // Dispose the USB API (DeviceManager is the USB API lifecycle owner).
            // This must happen AFTER adapters are disposed.
            _usbApi?.Dispose();

            _logger.LogInformation($"Device Manager Stopped.");
        }

        // Event to fire when any property changes (needed for MVVM binding)
        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnDeviceScanTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            _logger.LogInformation("Starting device scan...");

            // Elapsed runs on a thread-pool thread, and the query is started without waiting for
            // it.
            Task.Run(async () =>
            {
                if (_usbApi != null)
                    await _usbApi.QueryDevicesAsync();
            });
        }

        /// <summary>
        /// Returns a completed task without querying. The only scan this class starts is the one
        /// from the timer.
        /// </summary>
        public Task QueryConnectedDevices() => Task.CompletedTask;

        private async Task TurnOffDeviceLedsAsync(IUsbDeviceAdapter adapter)
        {
            try
            {
                // Check if device is initialized - don't send commands to non-initialized devices
                // as they require proper command/response handshake before LED operations
                if (adapter.Device is not { IsConnected: true } || !adapter.Wheel.HasValue)
                {
                    _logger.LogDebug("Skipping LED off for adapter {Id}: not connected or no wheel", adapter.Id);
                    return;
                }

                var ledMapKey = adapter.Wheel.Value.LedMapKey;

                if (string.IsNullOrEmpty(ledMapKey))
                {
                    return;
                }

                var ledMap = _ledMaps.TryGetLedMap(ledMapKey);

                if (ledMap == null)
                {
                    _logger.LogDebug("No LED map found for key {Key}", ledMapKey);
                    return;
                }

                var ledCount = ledMap.Value.ProfileLedCount;
                _logger.LogInformation("Turning off {Count} LEDs for device {Id}", ledCount, adapter.Id);

                // Create array of black colors (RGB 0,0,0) for all LEDs
                var colors = new RgbColor[ledCount];

                // Send SetLedCommands to turn off all LEDs
                await SendLedOffCommandsAsync(adapter.Device, colors);

                _logger.LogInformation("LED off commands sent for device {Id}", adapter.Id);
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to turn off LEDs for device {Id}: {Error}", adapter.Id, ex.Message);
            }
        }

        private async Task SendLedOffCommandsAsync(IUsbDeviceApi device, RgbColor[] colors)
        {
            // LEDs are sent in chunks of up to 20. Example: 45 LEDs give the chunks (0, 20), (20,
            // 20) and (40, 5), and only the last one is flagged as final. With zero LEDs, nothing
            // is sent.
            var totalLeds = colors.Length;
            var index = 0;

            // Send SetLedCommand with black colors to turn off LEDs
            while (index < totalLeds)
            {
                var remaining = totalLeds - index;
                var currentRange = Math.Min(20, remaining);
                var lastMod = index + currentRange >= totalLeds;

                byte[] command = StructHelper.GetBytes(new SetLedCommand(
                    (byte)index,
                    (byte)currentRange,
                    colors.AsSpan(index, currentRange),
                    lastMod));

                await device.WriteAsync(command, true);
                index += currentRange;
            }
        }

        /// <summary>
        /// Loads device history from persistence and populates the Devices collection with ViewModels.
        /// This ensures offline devices appear in the menu with correct properties.
        /// </summary>
        private async Task LoadDeviceHistoryAsync(CancellationToken cancellationToken)
        {
            try
            {
                _logger.LogInformation("Loading device history...");

                // Every failure, including cancellation, is caught below and logged, so start-up
                // continues with an empty or partial menu.
                var identities = await _devicePersistence.LoadDeviceIdentitiesAsync(cancellationToken).ConfigureAwait(false);

                _logger.LogInformation($"Loaded {identities.Count} device(s) from history.");

                foreach (var identity in identities)
                {
                    // Try to find wheel definition from WheelType
                    var wheel = identity.WheelType != null
                        ? (Wheel?)Values.Constants.WheelVersions.FirstOrDefault(w => w.WheelType == identity.WheelType)
                        : null;
                    // A stored page link wins. A link is inferred from the wheel type only when
                    // none was stored.
                    var deviceLinkInMenu = identity.DevicePageLink ?? InferDevicePageLink(identity.WheelType);

                    var viewModel = new DeviceViewModel
                    {
                        PersistentId = identity.PersistentId,
                        Name = wheel?.Name,
                        UserAssignedName = identity.UserAssignedName,
                        DeviceUuid = identity.SerialNumber,
                        ConnectionState = DeviceConnectionState.Disconnected,
                        LastSeen = identity.LastSeen,
                        Connected = false,
                        WheelType = identity.WheelType,
                        Link = deviceLinkInMenu
                    };

                    // Image resources are only set when a wheel definition was found for the
                    // stored type.
                    if (wheel.HasValue)
                    {
                        // Image resources are created on the UI thread
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            viewModel.Source = ApplicationCore.GetImageResource(wheel.Value.ImageSource);
                            viewModel.Logo = ApplicationCore.GetImageResource(wheel.Value.NameImageSource);
                            viewModel.LogoHeight = wheel.Value.Height;
                        });
                    }

                    // Subscribe to property changes for MVVM binding
                    viewModel.PropertyChanged += DeviceViewModelOnPropertyChanged;

                    // Dispatch to UI thread for correct ObservableCollection synchronization
                    Application.Current?.Dispatcher.Invoke(() => Devices.Add(viewModel));
                }
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to load device history: {e.Message}");
            }
        }

        /// <summary>
        /// Infers the DevicePageLink for a device based on its WheelType family.
        /// GtMax32 has no device page. Fpe and Gxl map to LegacyDeviceControls;
        /// the other known wheel types map to SimOsDeviceControls.
        /// </summary>
        /// <param name="wheelType">The WheelType to infer from, or null for unknown devices</param>
        /// <returns>Link name string, null if unknown</returns>
        private static String? InferDevicePageLink(WheelType? wheelType)
        {
            // A null link means the device has no page to navigate to.
            return wheelType switch
            {
                // GtMax32 has no device page
                WheelType.GtMax32 => null,

                // LegacyDeviceControls devices
                WheelType.Fpe => "LegacyDeviceControls",
                WheelType.Gxl => "LegacyDeviceControls",

                // SimOsDeviceControls devices
                WheelType.FpeV2 => "SimOsDeviceControls",
                WheelType.FpeV1Usbd480 => "SimOsDeviceControls",
                WheelType.FpeV1VoCore => "SimOsDeviceControls",
                WheelType.GxlV1 => "SimOsDeviceControls",
                WheelType.GxlV2 => "SimOsDeviceControls",
                WheelType.HyperP1 => "SimOsDeviceControls",
                WheelType.HyperP1RevB => "SimOsDeviceControls",
                WheelType.HyperSl => "SimOsDeviceControls",
                WheelType.X29 => "SimOsDeviceControls",
                WheelType.X29Plus => "SimOsDeviceControls",
                WheelType.Interlock => "SimOsDeviceControls",

                // Unknown device type
                _ => null
            };
        }

        /// <summary>
        /// Handles device initialization from USB API.
        /// This method is fired AFTER the device is successfully initialized (not on disconnect).
        /// </summary>
        private async Task UsbApiOnDeviceInitializedAsync(UsbDeviceAdapterEventArgs e)
        {
            _logger.LogDebug("Initialized notification fired");

            // Step 1: Resolve device identity using state tracker
            // DFU/Bootloader devices don't have serial numbers yet
            var serialNumber = DeviceSerialNumber.Resolve(e.UsbDevice);
            // Bootloader adapters are treated as DFU devices throughout this method.
            var isDfuDevice = e.UsbDevice is DfuUsbDeviceAdapter or BootloaderUsbDeviceAdapter;

            var correlatedId = _stateTracker.TryCorrelateDevice(
                serialNumber,
                e.UsbDevice.UsbTreePath,
                isDfuDevice);

            // The tree-path fallback is only tried for DFU and bootloader adapters, and only when
            // the state tracker had no answer.
            if (!correlatedId.HasValue && isDfuDevice)
            {
                // A DFU device arrives without a serial number, so the normal serial path cannot
                // identify it. Fall back to matching the remembered wheel whose port
                // geometry agrees.
                correlatedId = await TryCorrelateDfuDeviceByTreePathAsync(
                    serialNumber,
                    e.UsbDevice.UsbTreePath).ConfigureAwait(false);
            }

            // Step 2: Check if this device already exists (state tracker returned existing ID),
            // otherwise fall back to prior behavior using the device api's internal serial number
            var existingAdapter = FindExistingAdapter(SnapshotDeviceAdapters(), e.UsbDevice);

            // With no adapter matched by device id or serial, the adapter is found through the
            // view model instead: by correlated id first, then by serial.
            if (existingAdapter == null)
            {
                // No existing adapter found by device id or serial number.
                // Look for an existing DeviceViewModel for this device and use the adapter
                // attached to it.
                var existingViewModel = correlatedId.HasValue
                    ? _devices.FirstOrDefault(x => x.PersistentId == correlatedId.Value)
                    : null;

                if (existingViewModel == null && !string.IsNullOrEmpty(serialNumber))
                {
                    existingViewModel = _devices.FirstOrDefault(x => DeviceSerialNumber.Match(x.DeviceUuid, serialNumber));
                }

                if (existingViewModel != null)
                {
                    lock (_deviceAdaptersLock)
                    {
                        existingAdapter = _deviceAdapters.Find(x => x.Id == existingViewModel.AdapterId);
                    }
                }
            }

            if (existingAdapter != null)
            {
                // Keep the same ID for DFU → reconnect (state tracker promised this).
                e.UsbDevice.Id = existingAdapter.Id;

                // Disconnect the old adapter properly so it stops talking to the device
                // before the new one is added.
                try
                {
                    await existingAdapter.DisconnectAsync(true);
                }
                catch (Exception disconnectEx)
                {
                    _logger.LogError($"Error disconnecting replaced device adapter: {disconnectEx.Message}");
                }
                // Remove from the list WHILE holding the lock (atomic).
                // The adapter will be fully disposed after this.
                lock (_deviceAdaptersLock)
                {
                    _deviceAdapters.Remove(existingAdapter);
                }
                try
                {
                    // Dispose it completely
                    existingAdapter.DeviceViewModel = null;   // detaches the adapter!
                    existingAdapter.Dispose();
                }
                catch (Exception disposeEx)
                {
                    _logger.LogError($"Error: {disposeEx.Message}\r\nStackTrace:\r\n{disposeEx.StackTrace}");
                }
            }

            DeviceViewModel? deviceViewModel = null;


            // Here the serial number wins over the correlated id. For a serial-less DFU arrival,
            // only the correlated id can find the view model.
            if (!string.IsNullOrEmpty(serialNumber))
            {
                // Look up an existing ViewModel by serial number first
                deviceViewModel = _devices.FirstOrDefault(x => DeviceSerialNumber.Match(x.DeviceUuid, serialNumber));
            }

            if (deviceViewModel == null && correlatedId.HasValue)
            {
                deviceViewModel = _devices.FirstOrDefault(x => x.PersistentId == correlatedId.Value);
            }

            var reusingViewModel = false;

            if (deviceViewModel != null)
            {
                // Reuse existing ViewModel to prevent menu registration errors
                _logger.LogInformation($"Reusing existing DeviceViewModel for device {serialNumber}");
                e.UsbDevice.DeviceViewModel = deviceViewModel;
                reusingViewModel = true;
            }
            else
            {
                // New device - adapter created its own ViewModel instance
                deviceViewModel = e.UsbDevice.DeviceViewModel ?? throw new InvalidOperationException("Adapter must create DeviceViewModel in constructor");

                // Subscribe to ViewModel property changes for MVVM binding
                deviceViewModel.PropertyChanged += DeviceViewModelOnPropertyChanged;
            }

            // Step 3: Add the adapter to our collection
            lock (_deviceAdaptersLock)
            {
                // The adapter is listed before its identity is resolved. The catch block below
                // removes it again if anything after this point throws.
                _deviceAdapters.Add(e.UsbDevice);
            }

            try
            {
                // PopulateDeviceViewModel runs first. DeviceId and UsbTreePath are then set from
                // the new adapter, so a reused view model carries the new connection's values.
                e.UsbDevice.PopulateDeviceViewModel();
                deviceViewModel.DeviceId = e.UsbDevice.Device!.DeviceId;
                deviceViewModel.UsbTreePath = e.UsbDevice.UsbTreePath;

                // Step 4: Handle device identity resolution and persistence
                // Properties were already set by PopulateDeviceViewModel above
                var resolvedIdentity = await HandleDeviceIdentityAsync(e.UsbDevice, deviceViewModel, correlatedId, isDfuDevice)
                    .ConfigureAwait(false);

                // Step 5: Add to collection on UI thread with duplicate prevention.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // A reused view model is usually already in Devices from history or an earlier
                    // connection. The check keeps it from being listed twice.
                    if (!Devices.Contains(deviceViewModel))
                    {
                        Devices.Add(deviceViewModel);
                    }
                });

                // Surface a recovery-mode arrival once per recovery episode.
                NoteRecoveryArrival(e.UsbDevice, deviceViewModel, resolvedIdentity);

                // Trigger observable properties to notify UI of changes
                if (reusingViewModel)
                {
                    // A reused instance is already bound in the UI, so every property is
                    // re-announced after the new adapter filled it.
                    deviceViewModel.NotifyAllPropertiesChanged();
                }

                // Post-DFU WheelType reassignment: when the trigger is armed, notify subscribers
                // for the reconnected SimOs device. The flag is consumed here, so this fires
                // exactly once per DFU event.
                if (_armPostDfuWheelTypeTrigger && e.UsbDevice is SimOsUsbDeviceAdapter simOsDevice)
                {
                    _armPostDfuWheelTypeTrigger = false;
                    WheelDetectedPostDfu?.Invoke(simOsDevice);
                }

                // This runs after the view model is back in Devices and its connection state is
                // set, so the availability checks see the device as it came back.
                NavigateToReturnedDevicePage(deviceViewModel, e.UsbDevice);

                // Automatic navigation fires whenever exactly one device is connected.
                var shouldTriggerAutoNav = ShouldTriggerAutomaticNavigation(Devices);

                _logger.LogDebug("Automatic navigation check: {ConnectedCount} connected device(s), triggering: {WillTrigger}",
                    Devices.Count(d => d.Connected), shouldTriggerAutoNav);

                if (shouldTriggerAutoNav)
                {
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        TriggerAutomaticNavigation?.Invoke();
                    });
                }
            }
            catch
            {
                // Rollback on error to prevent orphaned adapters
                lock (_deviceAdaptersLock)
                {
                    _deviceAdapters.Remove(e.UsbDevice);
                }

                if (!reusingViewModel)
                {
                    deviceViewModel.PropertyChanged -= DeviceViewModelOnPropertyChanged;
                }

                try
                {
                    e.UsbDevice.DeviceViewModel = null;
                    e.UsbDevice.Dispose();
                }
                catch (Exception disposeEx)
                {
                    _logger.LogError($"Error disposing failed device adapter: {disposeEx.Message}\r\nStackTrace:\r\n{disposeEx.StackTrace}");
                }

                // The original exception goes back to the USB API that raised the event.
                throw; // Re-throw the original exception
            }
        }

        /// <summary>
        /// Pure predicate: returns <see langword="true"/> when <see cref="TriggerAutomaticNavigation"/>
        /// should fire — i.e. exactly one connected device is present in the collection.
        /// Extracted as an internal static method to allow unit testing without physical hardware.
        /// </summary>
        internal static bool ShouldTriggerAutomaticNavigation(IEnumerable<DeviceViewModel> devices)
            => devices.Count(d => d.Connected) == 1;

        /// <summary>
        /// Pure predicate: given the current adapter list and an incoming device,
        /// returns the existing adapter whose Device.DeviceId or Device.SerialNumber matches
        /// the incoming device, or <see langword="null"/> if none matches.
        /// Check Device.SerialNumber to handle cross-mode reconnections
        /// (DFU has empty serial, bootloader/app has populated serial) where the
        /// state tracker returned the same PersistentId. Extracted as a static method
        /// to allow unit testing without physical hardware.
        /// </summary>
        internal static IUsbDeviceAdapter? FindExistingAdapter(
            List<IUsbDeviceAdapter> deviceAdapters,
            IUsbDeviceAdapter incoming)
        {
            var incomingDevice = incoming.Device;

            if (incomingDevice == null)
            {
                return null;
            }

            // A DeviceId match is tried first and compared case-sensitively. The disconnect
            // handler compares DeviceIds ignoring case.
            var byId     = deviceAdapters.Find(x => x.Device?.DeviceId == incomingDevice.DeviceId);
            if (byId != null)
            {
                return byId;
            }

            // An empty incoming serial never matches by serial. This keeps serial-less DFU devices
            // from being paired with each other.
            if (string.IsNullOrEmpty(incomingDevice.SerialNumber))
            {
                return null;
            }

            // The serial comparison here is exact string equality, not DeviceSerialNumber.Match.
            return deviceAdapters.Find(x => x.Device?.SerialNumber == incomingDevice.SerialNumber);
        }

        /// <summary>
        /// Tries to identify an arriving serial-less device by where it sits on the USB bus.
        /// Returns the PersistentId of the remembered wheel found for the arrival's path.
        /// </summary>
        /// <remarks>
        /// A device that has already identified itself by serial number has nothing to
        /// correlate, and a wheel that is already connected is never matched.
        /// </remarks>
        private async Task<Guid?> TryCorrelateDfuDeviceByTreePathAsync(string serialNumber, string? usbTreePath)
        {
            if (string.IsNullOrEmpty(usbTreePath))
            {
                return null;
            }

            // A device that already knows its serial number is identified by that, not by
            // geometry.
            if (!string.IsNullOrEmpty(serialNumber)
                && await _devicePersistence.FindBySerialNumberAsync(serialNumber).ConfigureAwait(false) != null)
            {
                return null;
            }

            var match = await _devicePersistence.FindByUsbTreePathAsync(usbTreePath).ConfigureAwait(false);

            // The log text treats a null result as "no single remembered wheel" for this path.
            if (match is not { } candidate)
            {
                _logger.LogInformation("DFU device at {Path} matches no single remembered wheel", usbTreePath);
                return null;
            }

            // The wheel that matched is already connected: let this device arrive unidentified
            // rather than taking over the live wheel's identity.
            if (Devices.Any(d => d.Connected && d.PersistentId == candidate.PersistentId))
            {
                _logger.LogInformation(
                    "DFU device at {Path} matches wheel {PersistentId}, which is already connected",
                    usbTreePath,
                    candidate.PersistentId);
                return null;
            }

            _logger.LogInformation(
                "DFU device at {Path} correlated to wheel {PersistentId} by USB tree path",
                usbTreePath,
                candidate.PersistentId);

            return candidate.PersistentId;
        }

        /// <summary>
        /// Called when UsbApiOnDeviceDisconnectedAsync receives USB event.
        /// Updates the device's state, disconnects and disposes its adapter, and removes
        /// temporary devices from the collection.
        /// </summary>
        private async Task UsbApiOnDeviceDisconnectedAsync(UsbDeviceDisconnectedEventArgs e)
        {
            _logger.LogDebug($"De-initialized notification fired");

            // IMPORTANT: Ignore disconnect events during shutdown
            // During shutdown, StopAsync handles cleanup in the correct order:
            // 1. Unsubscribe from USB API
            // 2. Stop all presenters
            // 3. Dispose adapters
            // 4. Dispose USB API
            // If we process disconnect events here, we could interfere with StopAsync's cleanup
            // and cause access violations when accessing disposed USB handles.
            if (_isShuttingDown)
            {
                _logger.LogDebug($"Ignoring disconnect event during shutdown - StopAsync will handle cleanup");
                return;
            }

            IUsbDeviceAdapter? existingDeviceAdapter;

            lock (_deviceAdaptersLock)
            {
                // DeviceIds are compared ignoring case here.
                existingDeviceAdapter = _deviceAdapters.Find(x => x.Device?.DeviceId.Equals(e.DeviceId, StringComparison.OrdinalIgnoreCase) ?? false);
            }

            if (existingDeviceAdapter != null)
            {
                var adapterId = existingDeviceAdapter.Id;

                var disconnectedModel = Devices.FirstOrDefault(x => x.AdapterId == adapterId);
                var expectDeviceToReturn = false;

                if (disconnectedModel != null)
                {
                    var serialNumber = disconnectedModel.DeviceUuid;
                    var usbTreePath = disconnectedModel.UsbTreePath;
                    var wasMidInit = existingDeviceAdapter is UsbDeviceAdapterBase b && b.IsInEarlyInit;
                    // A disconnect counts as expected only when the view model was in the
                    // Bootloader or Normal state, or the adapter was still in early
                    // initialisation. Only expected disconnects keep the state tracker's link and
                    // start the reconnection timeout.
                    var disconnectWasExpected = disconnectedModel.ConnectionState is DeviceConnectionState.ConnectedBootloaderMode or DeviceConnectionState.ConnectedAppMode
                                                || wasMidInit;
                    // This is broader than disconnectWasExpected. A device that was in DFU or
                    // bootloader mode still gets a return intent for its page, but it is marked
                    // Disconnected at once and gets no timeout.
                    expectDeviceToReturn = disconnectWasExpected
                                           || disconnectedModel.ConnectionState is DeviceConnectionState.ConnectedDfuMode or DeviceConnectionState.ConnectedBootloaderMode;

                    // For an expected disconnect the same device comes back, so the state tracker
                    // keeps its remembered-device link.
                    if (disconnectedModel.PersistentId is { } persistentId && persistentId != Guid.Empty)
                    {
                        // The state tracker is only told about devices with a real persistent id.
                        _stateTracker.OnDeviceDisconnected(serialNumber, usbTreePath, persistentId, wasTransitioning: disconnectWasExpected);
                    }

                    // An unexpected disconnect goes straight to Disconnected. An expected one
                    // keeps its state so that StartReconnectionTimeout can tell whether the device
                    // came back within ReconnectionTimeout.
                    if (!disconnectWasExpected)
                    {
                        disconnectedModel.ConnectionState = DeviceConnectionState.Disconnected;
                    }
                    else
                    {
                        StartReconnectionTimeout(disconnectedModel);
                    }

                    disconnectedModel.Connected = false;

                    // With NullDevicePersistence, nothing is remembered, so the device leaves the
                    // menu on every disconnect.
                    if (_devicePersistence is NullDevicePersistence)
                    {
                        // Manufacturing mode: always remove on disconnect
                        disconnectedModel.PropertyChanged -= DeviceViewModelOnPropertyChanged;
                        Application.Current?.Dispatcher.Invoke(() => Devices.Remove(disconnectedModel));

                        LeaveRemovedDevicePage(disconnectedModel, expectDeviceToReturn);

                        _logger.LogInformation("Manufacturing mode: removed device from menu on disconnect: {PersistentId}", disconnectedModel.PersistentId);
                    }
                }

                // The view model is updated before the adapter is disconnected and disposed.
                try
                {
                    await existingDeviceAdapter.DisconnectAsync(true).ConfigureAwait(false);
                }
                catch (Exception disconnectEx)
                {
                    _logger.LogError($"Error: {disconnectEx.Message}\r\nStackTrace:\r\n{disconnectEx.StackTrace}");
                }

                // Remove from the list WHILE holding the lock (atomic).
                // The adapter will be fully disposed after this.
                lock (_deviceAdaptersLock)
                {
                    _deviceAdapters.Remove(existingDeviceAdapter);
                }

                try
                {
                    // Dispose it completely
                    existingDeviceAdapter.DeviceViewModel = null;   // detaches the adapter!
                    existingDeviceAdapter.Dispose();
                }
                catch (Exception disposeEx)
                {
                    _logger.LogError($"Error: {disposeEx.Message}\r\nStackTrace:\r\n{disposeEx.StackTrace}");
                }

                // Clean up temporary device that was never fully initialized
                // (DFU/Bootloader mode where device wasn't initialized into bootloader or application)
                if (disconnectedModel != null &&
                    disconnectedModel.ConnectionState == DeviceConnectionState.Disconnected &&
                    string.IsNullOrEmpty(disconnectedModel.DeviceUuid))
                {
                    disconnectedModel.PropertyChanged -= DeviceViewModelOnPropertyChanged;
                    Application.Current?.Dispatcher.Invoke(() => Devices.Remove(disconnectedModel));

                    LeaveRemovedDevicePage(disconnectedModel, expectDeviceToReturn);

                    _logger.LogInformation("Removed temporary DFU device from collection: {PersistentId}", disconnectedModel.PersistentId);
                }
            }
        }

        /// <summary>
        /// Navigates away from <paramref name="removedModel"/>'s page when it is the current page.
        /// When the device is expected back, a return intent is recorded so its page can be
        /// restored when it reconnects. No-op unless the user is actually on this device's page.
        /// </summary>
        internal void LeaveRemovedDevicePage(DeviceViewModel removedModel, bool expectDeviceToReturn)
        {
            // Invoke is synchronous: the caller waits until the page check and any navigation are
            // done. It is skipped when no WPF Application exists.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                var navigationView = _navigationService.GetNavigationControl();

                // Does nothing unless the open page is a device page showing exactly this view
                // model instance.
                if (navigationView?.CurrentContent is not Views.Pages.Device.UnifiedDevicePage currentPage ||
                    currentPage.ViewModel.DeviceViewModel != removedModel)
                {
                    return;
                }

                // The device is expected back, so the navigation that replaces its page remembers
                // which page this was.
                if (expectDeviceToReturn && removedModel.PersistentId is { } persistentId && persistentId != Guid.Empty)
                {
                    // A section recorded earlier by ArmDeviceReturn for this same device is
                    // carried over. For any other device the section is null, and the return goes
                    // to the page without a section.
                    var section = _pendingDeviceReturn?.PersistentId == persistentId ? _pendingDeviceReturn.Section : null;

                    // AppNavigatedAway is true here, so HonourDeviceReturn may navigate back even
                    // though the dashboard or another page is open by then. Intents armed by
                    // ArmDeviceReturn carry false and never navigate away from another page.
                    _pendingDeviceReturn = new DeviceReturnIntent(persistentId, section, _timeProvider.GetTimestamp(), true);
                }

                _logger.LogInformation("Leaving the page of removed device {PersistentId}", removedModel.PersistentId);

                // The removal navigation is bracketed by these two page calls. The finally block
                // makes sure the second one runs even if Navigate throws.
                currentPage.PrepareForAutomaticRemoval();

                try
                {
                    navigationView.Navigate(typeof(Views.Pages.DashboardPage));
                }
                finally
                {
                    currentPage.ConsumeAutomaticRemovalNavigation();
                }
            });
        }

        /// <summary>
        /// Honours a pending return once the device has been added again: the device's page,
        /// on the section that was recorded. A no-op when nothing is pending
        /// for the device being attached.
        /// </summary>
        private void NavigateToReturnedDevicePage(DeviceViewModel viewModel, IUsbDeviceAdapter adapter)
        {
            // A pending return is consumed by the first matching arrival, even when it is then
            // dropped below. Arrivals of other devices leave it in place.
            if (_pendingDeviceReturn is not { } intent || intent.PersistentId != viewModel.PersistentId)
            {
                return;
            }

            _pendingDeviceReturn = null;

            // Example: a return armed at time t with a device back at t+31s is dropped, because
            // 31s is more than RemovedDeviceReturnWindow (30s). Back at t+29s, it is honoured.
            if (_timeProvider.GetElapsedTime(intent.ArmedTimestamp) > RemovedDeviceReturnWindow)
            {
                _logger.LogInformation("Dropping the return to device {PersistentId}. The return window has elapsed.", intent.PersistentId);
                return;
            }

            // The recorded section is neither available nor may become available for the
            // device as it came back.
            if (intent.Section is { } wantedSection
                && !Views.Pages.Device.DevicePageSectionAvailability.IsAvailable(wantedSection, viewModel, adapter)
                && !Views.Pages.Device.DevicePageSectionAvailability.MayBecomeAvailable(wantedSection, viewModel, adapter))
            {
                _logger.LogInformation("Dropping the return to the {Section} section of device {PersistentId}. The section is unavailable.", wantedSection, intent.PersistentId);
                return;
            }

            // Navigation happens on the UI thread.
            Application.Current?.Dispatcher.Invoke(() => HonourDeviceReturn(intent, viewModel));
        }

        /// <summary>
        /// Honours a return intent for a device that has been added again. When the device's
        /// page is still open, only the section is switched; otherwise the page is navigated to
        /// if the app navigated away from it.
        /// </summary>
        private void HonourDeviceReturn(DeviceReturnIntent intent, DeviceViewModel viewModel)
        {
            var navigationView = _navigationService.GetNavigationControl();

            // The device is back while its page is still open, so only the section changes.
            // ReturnToSectionAsync is not awaited, so this returns before the switch completes.
            if (navigationView?.CurrentContent is Views.Pages.Device.UnifiedDevicePage currentPage &&
                currentPage.ViewModel.DeviceViewModel == viewModel)
            {
                // The device is back before the user has navigated away: switch section here.
                if (intent.Section is { } returnSection)
                {
                    _logger.LogInformation("Returning to the {Section} section of device {PersistentId}", returnSection, intent.PersistentId);
                    currentPage.ReturnToSectionAsync(returnSection);
                }

                return;
            }

            // This intent was armed through ArmDeviceReturn, not by an automatic removal. It only
            // switches sections on a page that is still open and never leaves the page the user is
            // on.
            if (!intent.AppNavigatedAway)
            {
                _logger.LogInformation("Dropping the return to device {PersistentId}. Another page is open.", intent.PersistentId);
                return;
            }

            // If the link converts to no page type, the return ends here without navigating.
            var pageType = Helpers.NameToPageTypeConverter.Convert(viewModel.Link);

            if (pageType == null)
            {
                return;
            }

            // With a section, the page gets a navigation target. Without one, it gets the view
            // model itself.
            var parameter = intent.Section is { } section
                ? new Views.Pages.Device.DevicePageNavigationTarget(viewModel, section)
                : (object)viewModel;

            _logger.LogInformation("Returning to the page of device {PersistentId}", intent.PersistentId);

            navigationView?.Navigate(pageType, parameter);
        }

        /// <summary>
        /// Starts a timer to transition device to disconnected state after timeout.
        /// Called when a device disconnects while it is expected to return.
        /// After timeout, a device still waiting to return transitions to Disconnected state.
        /// For temporary devices (not yet identified), the device is also removed from the Devices collection.
        /// </summary>
        private void StartReconnectionTimeout(DeviceViewModel viewModel)
        {
            // The id is captured so the check after the delay can tell whether the view model was
            // re-bound to another identity in the meantime.
            var persistentId = viewModel.PersistentId;

            Task.Run(async () =>
            {
                await Task.Delay(ReconnectionTimeout).ConfigureAwait(false);

                // Check if the device is still waiting to return (it might have reconnected)
                if (viewModel.PersistentId == persistentId &&
                    viewModel.ConnectionState is DeviceConnectionState.ConnectedBootloaderMode or DeviceConnectionState.ConnectedAppMode)
                {
                    _logger.LogInformation("Reconnection timeout expired for device {PersistentId}. Changing state to Disconnected.", persistentId);

                    // For temporary devices (no identity yet), remove from collection after timeout
                    bool isTemporary = string.IsNullOrEmpty(viewModel.DeviceUuid);

                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        viewModel.ConnectionState = DeviceConnectionState.Disconnected;

                        // Remove temporary devices from collection after timeout
                        if (isTemporary)
                        {
                            viewModel.PropertyChanged -= DeviceViewModelOnPropertyChanged;
                            Devices.Remove(viewModel);
                        }
                    });

                    if (isTemporary)
                    {
                        // Called after the removal with no return expected, so a page showing this
                        // device falls back to the dashboard without a return intent.
                        LeaveRemovedDevicePage(viewModel, expectDeviceToReturn: false);
                        _logger.LogInformation("Removed temporary device after reconnection timeout: {PersistentId}", persistentId);
                    }
                }
            });
        }

        #region IDisposable, INotifyPropertyChanged

        // Implement INotifyPropertyChanged for MVVM binding to menu items
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Equal values raise no change notification.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void Dispose(bool disposing)
        {
            // The finalizer path releases nothing. The timer and USB API are only released through
            // Dispose.
            if (!disposing) return;

            _deviceScanWaitTimer.Dispose();
            _usbApi?.Dispose();   // USB API lifecycle owned here
        }

        ~DeviceManagerHostedService() => Dispose(false);

        #endregion
    }
}
