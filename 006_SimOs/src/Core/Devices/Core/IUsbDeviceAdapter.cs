using SimOs.Core.Devices.Capabilities;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.ViewModels;
using System.ComponentModel;

namespace SimOs.Core.Devices.Core;

/// <summary>
/// Defines the contract for adapters that manage IXTADOR device lifecycle including connection, 
/// communication, firmware updates, and telemetry.
/// </summary>
/// <remarks>
/// This interface provides the primary abstraction for device management in the IXTADOR simulator OS.
/// The adapter coordinates between various subsystems including:
/// - Device connection and initialization
/// - Firmware programming
/// - Display rendering
/// - LED presentation
/// - Capability detection and querying
/// </remarks>
public interface IUsbDeviceAdapter : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Gets a value indicating whether this adapter role may run long-lived presentation operations.
    /// Secondary discovery/control-only adapters return false.
    /// </summary>
    bool CanHostPresenters => true;

    /// <summary>
    /// Gets a value indicating whether the dashboard presenter is suppressed for this adapter.
    /// </summary>
    bool DashboardPresenterSuppressed => false;

    /// <summary>
    /// Unique identifier for this adapter instance.
    /// </summary>
    Guid Id { get; internal set; }

    /// <summary>
    /// Indicates whether the adapter is currently connected to a IXTADOR device.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Gets or sets a value indicating whether device update notifications have been sent.
    /// </summary>
    bool NotifiedDeviceUpdate { get; set; }

    /// <summary>
    /// Gets the joystick device associated with this adapter.
    /// </summary>
    IJoystickDevice Joystick { get; }

    /// <summary>
    /// Gets the underlying device API abstraction for USB protocol communication.
    /// </summary>
    IUsbDeviceApi Device { get; }

    /// <summary>
    /// Gets the wheel model associated with the device, if detected.
    /// </summary>
    Wheel? Wheel { get; }

    /// <summary>
    /// Indicates whether the device is ready to accept firmware flashing operations.
    /// </summary>
    bool IsReadyToFlash { get; }

    /// <summary>
    /// Gets the USB tree path identifying the device's position in the USB topology.
    /// </summary>
    string UsbTreePath { get; }

    /// <summary>
    /// Gets the firmware version string from the connected device.
    /// </summary>
    string? FirmwareVersion { get; }

    /// <summary>
    /// Indicates whether the connected firmware is within the FirmwareGate support scope.
    /// </summary>
    bool IsFirmwareGateInScope { get; }

    /// <summary>
    /// Monotonically incrementing generation counter, bumped each time the adapter completes
    /// a fresh <see cref="ContinueInitAsync"/> cycle.
    /// </summary>
    int ConnectionGeneration { get; }

    /// <summary>
    /// The LED startup readiness outcome observed for the current connection generation,
    /// or <c>null</c> when no readiness signal (or timeout signal) has been observed yet.
    /// </summary>
    LedStartupReadinessOutcome? ObservedLedStartup { get; }

    /// <summary>
    /// Application-facing connection lifecycle state.
    /// </summary>
    ConnectionStatusViewModel ConnectionStatus { get; }

    /// <summary>
    /// Gets or sets the device view model containing UI state and telemetry data.
    /// </summary>
    DeviceViewModel? DeviceViewModel { get; set; }

    /// <summary>
    /// The persisted user-selected LED profile id for this device.
    /// <c>null</c> means keep whatever firmware state exists.
    /// </summary>
    Guid? SelectedLedProfileId { get; set; }

    /// <summary>
    /// Manual R/G/B LED override state for this session.
    /// </summary>
    bool ManualLedOverrideActive { get; set; }

    /// <summary>
    /// Whether the device display is enabled.
    /// </summary>
    bool IsDisplayEnabled { get; set; }

    /// <summary>
    /// Whether MJPEG streaming to the device is enabled.
    /// </summary>
    bool DisplayMjpegEnabled { get; set; }

    /// <summary>
    /// Whether partial frame updates to the device are enabled.
    /// </summary>
    bool DisplayPartialUpdatesEnabled { get; set; }

    /// <summary>
    /// The device display pipeline bundle.
    /// </summary>
    SimOs.Core.Display.DisplayServiceBundle? DisplayBundle { get; }

    /// <summary>
    /// Typed device capability services keyed by <see cref="SimOs.Core.Devices.Capabilities.IDeviceCapability"/>.
    /// </summary>
    IReadOnlyList<SimOs.Core.Devices.Capabilities.IDeviceCapability> Capabilities { get; }

    /// <summary>
    /// Tear-down work for the device.
    /// </summary>
    event Func<Task>? TearDown;

    /// <summary>
    /// Captures receiver state before firmware flashing or device reset operations.
    /// </summary>
    void CaptureReceivers();

    /// <summary>
    /// (Re)creates the device HUD display presenter.
    /// </summary>
    void EnsureDashboardPresenter();

    /// <summary>
    /// Restores the device dashboard presenter for Sim OS.
    /// </summary>
    Task RestoreDashboardPresenterForSimOsAsync();

    /// <summary>
    /// (Re)creates the device LED presenter.
    /// </summary>
    Task EnsureLedPresenterAsync();

    /// <summary>
    /// Disconnects the device and optionally performs an orderly tear-down.
    /// </summary>
    /// <param name="shouldTearDown">When <see langword="true"/>, run the tear-down work.</param>
    Task<bool> DisconnectAsync(bool shouldTearDown = false);

    /// <summary>
    /// Waits for the device to report LED startup readiness, up to the given timeout.
    /// </summary>
    Task<LedStartupReadinessOutcome> WaitForLedStartupAsync(TimeSpan timeout, CancellationToken cancellationToken = default);

    /// <summary>
    /// Connects to the IXTADOR device and initializes communication.
    /// </summary>
    /// <returns>
    /// Task that completes with <c>true</c> if connection successful, <c>false</c> on failure.
    /// </returns>
    Task<bool> ConnectAsync();

    /// <summary>
    /// Initializes the USB device connection and sets up pre-telemetry state.
    /// </summary>
    /// <param name="deviceApi">The device API to use for communication (USB HID).</param>
    /// <param name="joystickDevice">Optional joystick device.</param>
    /// <returns>Task that completes when initial setup is done.</returns>
    Task InitEarlyAsync(IUsbDeviceApi deviceApi, IJoystickDevice? joystickDevice = null);

    /// <summary>
    /// Continues device initialization after <see cref="InitEarlyAsync"/> returns.
    /// </summary>
    Task ContinueInitAsync();

    /// <summary>
    /// Reads a response from the device.
    /// </summary>
    Task<UsbCommandResult> ReadAsync(bool needsSpecificResponse = false, CancellationToken cancellation = default);
    
    /// <summary>
    /// Writes data to the device using HID protocol.
    /// </summary>
    /// <param name="body">Command data to send.</param>
    /// <param name="writeRaw">If true, sends body without wrapping.</param>
    /// <param name="cancellation">Cancellation token for cancellation support</param>
    /// <returns>Task that completes with success/failure and any output data.</returns>
    Task<UsbCommandResult> WriteAsync(byte[] body, bool writeRaw = false, CancellationToken cancellation = default);

    /// <summary>
    /// Writes a command and reads the synchronous HID response (one round trip).
    /// Prefer this over <see cref="WriteAsync"/>+<see cref="ReadAsync"/> for capability services.
    /// </summary>
    Task<UsbCommandResult> WriteAndReadAsync(byte[] body, bool writeRaw = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Populates <see cref="DeviceViewModel"/> from the device state.
    /// </summary>
    void PopulateDeviceViewModel();

    /// <summary>
    /// Sets the firmware file path for device flashing.
    /// </summary>
    /// <param name="filePath">File path to firmware image.</param>
    Task SetFirmwareFile(string filePath);

    /// <summary>
    /// Initiates device firmware flashing procedure.
    /// </summary>
    /// <param name="isAutomatic">Whether the flash was started automatically.</param>
    Task FlashDevice(bool isAutomatic);

    /// <summary>
    /// Sets progress reporter for monitoring flashing operations.
    /// </summary>
    /// <param name="progress">Progress handler that receives progress updates.</param>
    void SetProgress(IProgress<ProgressReport> progress);

    /// <summary>
    /// Sets the clutch input mode.
    /// </summary>
    /// <param name="clutchMode">The clutch input mode.</param>
    Task SetClutchModeAsync(ClutchMode clutchMode);

    /// <summary>
    /// Sets the master clutch.
    /// </summary>
    /// <param name="clutch">The master clutch value.</param>
    Task SetMasterClutchAsync(Clutch clutch);

    /// <summary>
    /// Sets the bite point value.
    /// </summary>
    /// <param name="bitePoint">The bite point value.</param>
    Task SetBitePointAsync(double? bitePoint);

    /// <summary>
    /// Sets the deadzones for a specific clutch.
    /// </summary>
    /// <param name="clutch">The clutch to set deadzones for.</param>
    /// <param name="min">The minimum deadzone value.</param>
    /// <param name="max">The maximum deadzone value.</param>
    Task SetDeadzonesAsync(Clutch clutch, int min, int max);

    /// <summary>
    /// Refreshes the firmware version of the connected device.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for cancellation support</param>
    Task RefreshFirmwareVersionAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a typed capability service for this adapter, or throws if not installed.
    /// </summary>
    T GetCapability<T>() where T : class, IDeviceCapability;

    /// <summary>
    /// Returns <see langword="true"/> when this adapter has a capability of the specified type.
    /// </summary>
    bool HasCapability<T>() where T : class, IDeviceCapability;

    /// <summary>Captured LED source mode. Defaults to <see cref="SimOs.Models.Enums.LedSourceMode.Auto"/>.</summary>
    SimOs.Models.Enums.LedSourceMode LedSourceMode => SimOs.Models.Enums.LedSourceMode.Auto;

    /// <summary>Probed LED-source values. Defaults to <see cref="SimOs.Models.Enums.LedActiveSource.None"/>.</summary>
    SimOs.Models.Enums.LedActiveSource LedActiveSource => SimOs.Models.Enums.LedActiveSource.None;

    /// <summary>Probe firmware LED ownership. No-op by default.</summary>
    Task GetLedActiveSourceAsync() => Task.CompletedTask;
}
