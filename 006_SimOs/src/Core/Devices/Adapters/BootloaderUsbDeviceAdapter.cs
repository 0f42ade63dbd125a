using System.IO;
using SimOs;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.DeviceApis;
using SimOs.Core.Devices.Programmers;
using SimOs.Core.Devices.State;
using SimOs.Core.Led;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Data.Hex;
using SimOs.Models.Enums;
using SimOs.Models.Exceptions;
using SimOs.Models.Interfaces;
using SimOs.Resources.Strings;
using SimOs.ViewModels;

namespace SimOs.Core.Devices.Adapters;

/// <summary>
/// Adapter for device running in PIC24 bootloader mode.
/// </summary>
[DeviceAdapterFor(["Device in Bootloader Mode"])]
public class BootloaderUsbDeviceAdapter : UsbDeviceAdapterBase
{
    #region Feilds

    private readonly Pic24BootloaderProgrammer _programmer;
    private string _filePath = string.Empty;
    private bool _isReadyToFlash;
    private HexFile? _hexFile;
    private double _progress;
    private bool _isIndeterminate;
    private bool _showProgress;
    private bool _isFlashing;
    private bool _isSetup;
    private IProgress<ProgressReport>? _progressReporter;

    #endregion

    #region Constructor

    /// <summary>
    /// Application constructor.
    /// </summary>
    public BootloaderUsbDeviceAdapter(
        ILoggerAdapter<BootloaderUsbDeviceAdapter> logger,
        IThreadContextAwareSnackbarService snackbarService,
        ApplicationCore applicationCore,
        Pic24BootloaderProgrammer programmer,
        LedMapRegistry? ledMaps = null
    )
        : base(logger, snackbarService, applicationCore, ledMaps)
    {
        _programmer = programmer;
        // The subscription lasts as long as the programmer instance, so a programmer shared
        // between adapters keeps this one reachable and reporting.
        _programmer.ProgressChanged += OnProgrammerProgressChanged;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Indicates whether a hex file has been selected and parsed.
    /// </summary>
    public bool IsReadyToFlash
    {
        get => _isReadyToFlash;
        set => SetProperty(ref _isReadyToFlash, value);
    }

    /// <summary>
    /// Path to the selected .hex file.
    /// </summary>
    public string FilePath
    {
        get => _filePath;
        set
        {
            // FileName is derived from FilePath, so it needs its own change notification whenever
            // the path is set.
            SetProperty(ref _filePath, value);
            OnPropertyChanged(nameof(FileName));
        }
    }

    /// <summary>
    /// Name of the selected firmware file.
    /// </summary>
    public string FileName =>
        string.IsNullOrWhiteSpace(FilePath) ? string.Empty : Path.GetFileName(FilePath);

    /// <summary>
    /// Progress percentage (0-100).
    /// </summary>
    public double Progress
    {
        get => _progress;
        set => SetProperty(ref _progress, value);
    }

    /// <summary>
    /// Indicates whether the progress bar is indeterminate.
    /// </summary>
    public bool IsIndeterminate
    {
        get => _isIndeterminate;
        set => SetProperty(ref _isIndeterminate, value);
    }

    /// <summary>
    /// Indicates whether to show the progress bar.
    /// </summary>
    public bool ShowProgress
    {
        get => _showProgress;
        set => SetProperty(ref _showProgress, value);
    }

    /// <summary>
    /// Indicates whether flashing is in progress.
    /// </summary>
    public bool IsFlashing
    {
        get => _isFlashing;
        set => SetProperty(ref _isFlashing, value);
    }

    /// <summary>
    /// Indicates whether the firmware selection control is ready.
    /// </summary>
    public bool IsSetup
    {
        get => _isSetup;
        set => SetProperty(ref _isSetup, value);
    }

    #endregion

    #region Methods

    /// <inheritdoc />
    public override Task InitEarlyAsync(
        IUsbDeviceApi deviceApi,
        IJoystickDevice? joystickDevice = null
    )
    {
        // The base task is not awaited, so any asynchronous work or exception in it is not
        // observed before the device is marked connected.
        base.InitEarlyAsync(deviceApi, joystickDevice);

        // Bootloader devices are already connected when discovered.
        SetConnectedStatus();

        // Mark as setup complete
        IsSetup = true;

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public override async Task ContinueInitAsync()
    {
        await base.ContinueInitAsync().ConfigureAwait(false);
        await ConnectAsync().ConfigureAwait(false);
    }

    /// <inheritdoc />
    public override void PopulateDeviceViewModel()
    {
        base.PopulateDeviceViewModel();

        if (DeviceViewModel is null)
            return;

        DeviceViewModel.DeviceId = Device.DeviceId;
        DeviceViewModel.Link = "BootloaderDeviceControls";
        DeviceViewModel.Connected = true;
        DeviceViewModel.Name = "Device in Bootloader Mode";
        DeviceViewModel.Source = ApplicationCore.GetImageResource("fpe-gxl-front.png");
    }

    /// <inheritdoc />
    public override Task SetFirmwareFile(string filePath)
    {
        // The path is stored even when it is rejected, so the UI shows the chosen name while
        // IsReadyToFlash stays false.
        FilePath = filePath;

        // Only the extension is checked here; content problems surface as parse exceptions below.
        if (!string.Equals(Path.GetExtension(filePath), ".hex", StringComparison.OrdinalIgnoreCase))
        {
            IsReadyToFlash = false;
            return Task.CompletedTask;
        }

        try
        {
            // A failed parse leaves any previously parsed file in _hexFile, but IsReadyToFlash
            // stays false, so FlashDevice refuses it.
            _hexFile = new HexFile(filePath);
            IsReadyToFlash = true;
        }
        catch (Exception ex)
        {
            Logger.LogError($"Failed to parse hex file: {ex.Message}");
            IsReadyToFlash = false;
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public override async Task FlashDevice(bool isAutomatic)
    {
        // Checks both the parsed file and IsReadyToFlash, so this throws unless the most recently
        // selected file parsed successfully.
        if (_hexFile is null || !IsReadyToFlash)
        {
            throw new BootloaderException("No firmware file loaded");
        }

        Progress = 0;
        // IsSetup is cleared for the flash and is not set back in the finally block; only
        // InitEarlyAsync sets it true.
        IsSetup = false;
        IsFlashing = true;
        ShowProgress = true;

        try
        {
            // Execute bootloader sequence on background thread to avoid UI freezing
            await Task.Run(() =>
            {
                // Connect (Query)
                _progressReporter?.Report(
                    new ProgressReport(
                        0,
                        100,
                        DeviceFirmwareStrings.Bootloader_Connecting,
                        DeviceFirmwareStrings.Bootloader_Query
                    )
                );
                // Steps run in a fixed order: query, erase, program, reset. An exception in any
                // step skips the rest and propagates after the finally block.
                _programmer.Query();

                // Erase
                _progressReporter?.Report(
                    new ProgressReport(
                        0,
                        100,
                        DeviceFirmwareStrings.Bootloader_Erasing,
                        DeviceFirmwareStrings.Bootloader_Erase
                    )
                );
                // These properties are set from the thread-pool thread, so bound views rely on
                // change notifications being marshalled to the UI.
                IsIndeterminate = true;
                _programmer.Erase();
                // If Erase throws, IsIndeterminate stays true, because the finally block does not
                // reset it.
                IsIndeterminate = false;

                // Program
                _progressReporter?.Report(
                    new ProgressReport(
                        0,
                        100,
                        DeviceFirmwareStrings.Bootloader_Programming,
                        DeviceFirmwareStrings.Bootloader_Program
                    )
                );
                // Writes without verification; programmer progress arrives through
                // OnProgrammerProgressChanged during this call.
                _programmer.Program(_hexFile, programConfigs: false);

                // Reset
                _progressReporter?.Report(
                    new ProgressReport(
                        100,
                        100,
                        DeviceFirmwareStrings.Bootloader_Resetting,
                        DeviceFirmwareStrings.Bootloader_Reset
                    )
                );
                _programmer.Reset();
            });

            // Reported only when every step finished without throwing.
            _progressReporter?.Report(
                new ProgressReport(
                    100,
                    100,
                    DeviceFirmwareStrings.Bootloader_FlashComplete,
                    DeviceFirmwareStrings.Bootloader_Complete
                )
            );
        }
        finally
        {
            IsFlashing = false;
            ShowProgress = false;
        }
    }

    public override Task SetMasterClutchAsync(Clutch clutch) => Task.CompletedTask;

    public override Task SetClutchModeAsync(ClutchMode clutchMode) => Task.CompletedTask;

    public override Task SetBitePointAsync(double? bitePoint) => Task.CompletedTask;

    public override Task SetDeadzonesAsync(Clutch clutch, int min, int max) => Task.CompletedTask;

    /// <inheritdoc />
    public override void SetProgress(IProgress<ProgressReport> progress)
    {
        _progressReporter = progress;
    }

    /// <summary>
    /// Reset device back to DFU mode.
    /// </summary>
    public async Task ResetDevice()
    {
        // Remember if at the moment of the click there was an open device handle before we call DisconnectAsync
        var wasConnectedBefore =
            Device is DfuUsbDeviceApi dfuApi && dfuApi.GetDevice() is not null;

        // Ensure device is reset and USB handles released
        await DisconnectAsync().ConfigureAwait(false);

        // Rolls the view back only when no device handle was open and the view is still marked as
        // transitioning, so the bootloader controls stay usable.
        if (
            !wasConnectedBefore
            && DeviceViewModel?.ConnectionState == DeviceConnectionState.Transitioning
        )
        {
            // Return to bootloader connected state if reset failed
            DeviceViewModel.ConnectionState = DeviceConnectionState.ConnectedBootloaderMode;
        }
    }

    /// <inheritdoc />
    public override Task RefreshFirmwareVersionAsync(
        CancellationToken cancellationToken = default
    ) => Task.CompletedTask;

    #endregion

    #region Events

    private void OnProgrammerProgressChanged(double progress, bool isIndeterminate)
    {
        // Raised by the programmer from the worker thread; the same value updates the bar and the
        // reporter.
        Progress = progress;
        IsIndeterminate = isIndeterminate;
        _progressReporter?.Report(
            new ProgressReport(
                (int)progress,
                100,
                DeviceFirmwareStrings.Bootloader_Programming,
                DeviceFirmwareStrings.Update_WriteMemory
            )
        );
    }

    #endregion
}
