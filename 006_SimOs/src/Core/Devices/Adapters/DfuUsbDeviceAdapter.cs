using System.Diagnostics.CodeAnalysis;
using SimOs.Models.Exceptions;
using DeviceProgramming.Dfu;
using DeviceProgramming.FileFormat;
using DeviceProgramming.Memory;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.DeviceApis;
using SimOs.Core.Devices.State;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.Services;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SimOs.Core.Devices.Adapters
{
    [SuppressMessage("Usage", "VSTHRD102:Implement internal logic asynchronously", Justification = "<Pending>")]
    [DeviceAdapterFor("Device in DFU Mode")]
    public class DfuUsbDeviceAdapter : UsbDeviceAdapterBase
    {
        private readonly ApplicationCore _applicationCore;
        private readonly IDeviceManagerService _deviceManagerService;
        private string _filePath;
        private RawMemory? _memory;
        private IProgress<ProgressReport>? _progressReporter;

        private string _lastWriteAdvice = string.Empty;

        private DfuDeviceErrorRecord? _lastDeviceError;
        private bool _writeStarted;

        // The stage the firmware write is in and the progress last reported within it, so a failure can name
        // where in the write it happened and how far along that stage was.
        private FlashStage _stage;
        private int _stagePercent;
        private int? _stageBytes;

        public DfuUsbDeviceAdapter(ILoggerAdapter<DfuUsbDeviceAdapter> logger, Models.Interfaces.IThreadContextAwareSnackbarService snackbarService,
            IDeviceManagerService deviceManagerService, ApplicationCore applicationCore, Led.LedMapRegistry? ledMaps = null)
            : base(logger, snackbarService, applicationCore, ledMaps)
        {
            _filePath = string.Empty;
            _deviceManagerService = deviceManagerService;
            _applicationCore = applicationCore;
        }

        public bool IsReadyToFlash { get; set => SetProperty(ref field, value, nameof(IsReadyToFlash)); }
        public string FilePath
        {
            get => _filePath; set
            {
                // FileName is derived from FilePath, so its change is raised alongside it.
                SetProperty(ref _filePath, value, nameof(FilePath));
                OnPropertyChanged(nameof(FileName));
            }
        }

        public double Progress { get; set => SetProperty(ref field, value, nameof(Progress)); }
        public bool IsIndeterminate { get; set => SetProperty(ref field, value, nameof(IsIndeterminate)); }
        public bool ShowProgress { get; set => SetProperty(ref field, value, nameof(ShowProgress)); }

        public bool IsFlashing { get; set => SetProperty(ref field, value, nameof(IsFlashing)); }
        public bool IsSetup { get; set => SetProperty(ref field, value, nameof(IsSetup)); }

        public string FileName => !string.IsNullOrWhiteSpace(FilePath) ? Path.GetFileName(FilePath) : string.Empty;

        public override Task InitEarlyAsync(IUsbDeviceApi deviceApi, IJoystickDevice? joystickDevice = null)
        {
            base.InitEarlyAsync(deviceApi, joystickDevice);
            SetConnectedStatus();
            IsSetup = true;
            return Task.CompletedTask;
        }
        public override async Task ContinueInitAsync()
        {
            await base.ContinueInitAsync().ConfigureAwait(false);
            await ConnectAsync().ConfigureAwait(false);
        }

        public override void PopulateDeviceViewModel()
        {
            base.PopulateDeviceViewModel();
            if (DeviceViewModel is null || Device is null)
            {
                return;
            }

            DeviceViewModel.DeviceId = Device.DeviceId;
            DeviceViewModel.Link = "DfuDeviceControls";
            DeviceViewModel.Connected = true;
            DeviceViewModel.Name = "Device in DFU Mode";
            DeviceViewModel.Source = ApplicationCore.GetImageResource("dfu-button.png");
        }

        public override Task SetFirmwareFile(string filePath)
        {
            FilePath = filePath;

            // On any parse failure the previous image is dropped and flashing is disabled, so a
            // stale image never stays armed after a new file is chosen.
            if (TryParseFirmwareFile(filePath, out var memory, out var error))
            {
                _memory = memory;
                IsReadyToFlash = true;
            }
            else
            {
                if (error is not null)
                {
                    Logger.LogError("Failed to parse hex file: " + error);
                }

                _memory = null;
                IsReadyToFlash = false;
            }

            return Task.CompletedTask;
        }

        internal static bool TryParseFirmwareFile(string filePath, out RawMemory? memory, out string? error)
        {
            // The extension is checked before parsing, so an unsupported file returns false with a
            // null error and nothing is logged.
            if (!IntelHex.IsExtensionSupported(Path.GetExtension(filePath)))
            {
                // Not an Intel HEX file (a firmware pack, for one) - leave the flash button off; it is not an error.
                memory = null;
                error = null;
                return false;
            }

            try
            {
                memory = IntelHex.ParseFile(filePath);
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                memory = null;
                error = ex.Message;
                return false;
            }
        }

        public override async Task FlashDevice(bool isAutomatic)
        {
            // Progress and the failure are reset before the device checks, so a throw below never
            // leaves the previous run's failure showing.
            Progress = 0;
            LastWriteFailure = null;

            if (Device is not DfuUsbDeviceApi deviceApi)
            {
                throw new DfuException(SimOs.Resources.Strings.DeviceFirmwareStrings.Flash_NoDfuDeviceApi);
            }

            var dfuDevice = deviceApi.GetDevice();

            // No handle: say why, from the driver mitigation's state, rather than only that the device could not be found.
            if (dfuDevice is null)
            {
                var reason = deviceApi.LastMitigationFailureReason;
                var fallback = deviceApi.IsDriverMitigationEnabled
                    ? SimOs.Resources.Strings.DeviceFirmwareStrings.Flash_NoDfuDevice
                    : SimOs.Resources.Strings.DeviceFirmwareStrings.Flash_NoDfuDeviceMitigationOff;
                // A reason recorded by the driver mitigation takes priority. Without one, the
                // fallback text depends on whether the mitigation is enabled.
                throw new DfuException(string.IsNullOrEmpty(reason)
                    ? fallback
                    : string.Format(CultureInfo.CurrentCulture, SimOs.Resources.Strings.DeviceFirmwareStrings.Flash_NoDfuDeviceMitigationFailed_Format, reason));
            }

            await FlashAsync(dfuDevice, isAutomatic);
        }

        // Writes the image to the device and manifests it, reporting the stage and progress on the way.
        internal async Task FlashAsync(Device dfuDevice, bool isAutomatic)
        {
            // Start the run with a clean record, so a failure report from an earlier run is not mistaken for this one.
            _lastDeviceError = null;
            // The flag is cleared before the handlers are attached, so reports from this run start
            // out classed as before the write.
            _writeStarted = false;
            _stage = FlashStage.Preparing;
            _stagePercent = 0;
            _stageBytes = null;
            LastWriteFailure = null;
            _lastWriteAdvice = string.Empty;

            // These are attached outside the try and always detached in the finally. Each run
            // therefore adds exactly one of each handler, and they do not pile up across repeated
            // flashes.
            dfuDevice.EraseProgressChanged += DfuDeviceOnEraseProgressChanged;
            dfuDevice.DownloadProgressChanged += DfuDeviceOnDownloadProgressChanged;
            dfuDevice.DeviceError += DfuDeviceOnDeviceError;
            IsSetup = false;
            IsFlashing = true;
            ShowProgress = true;
            try
            {
                try
                {
                    // DownloadFirmware blocks, so it runs on the thread pool. The progress and
                    // device-error handlers are then raised off the UI thread.
                    await Task.Run(() => dfuDevice.DownloadFirmware(_memory!));
                }
                catch (Exception ex) when (ex is not DfuException)
                {
                    // Whatever the underlying exception says is log-only: the surfaced message names the stage
                    // and the reason in plain terms.
                    LastWriteFailure = DescribeWriteFailure(ex);
                    // Transfer-failure advice is only set on this path. A DfuException thrown
                    // inside the download skips this catch, and neither the failure text nor the
                    // advice is set here.
                    _lastWriteAdvice = IsTransferFailure(ex)
                        ? SimOs.Resources.Strings.DeviceFirmwareStrings.FlashFailure_CheckUsbConnection
                        : string.Empty;
                    Logger.LogError(DescribeWriteFailureForLog(ex));
                    throw new DfuException(ComposeFailureMessage(null), ex);
                }

                // Reached only when the download returned without throwing. A status the device
                // reported during the write still fails the flash here.
                ThrowIfDeviceErrorDuringWrite();

                _progressReporter?.Report(new ProgressReport(100, 100, SimOs.Resources.Strings.DeviceFirmwareStrings.Update_UpdatingDevice,
                    SimOs.Resources.Strings.DeviceFirmwareStrings.Update_WriteMemory,
                    false, true));

                // Having the dev reset occur during the update can affect the DFU mode, so only do this
                // when not running automatically i.e. only when the user is updating the device
                if (_applicationCore.AppConfiguration.EnableDeveloperMode && !isAutomatic)
                {
                    _progressReporter?.Report(new ProgressReport(100, 100, SimOs.Resources.Strings.DeviceFirmwareStrings.Update_RegisteringHooks, "", false, true));

                    _deviceManagerService.ArmPostDfuWheelTypeTrigger();
                    await Task.Delay(TimeSpan.FromMilliseconds(100));
                }
                // Manifest comes after the post-DFU trigger is armed, so the trigger is already in
                // place when the device leaves DFU mode.
                dfuDevice.Manifest();
            }
            finally
            {
                // Detach the handlers and reset the flashing indicators once the download completes (or fails),
                // so a later flash starts from a clean state.
                dfuDevice.EraseProgressChanged -= DfuDeviceOnEraseProgressChanged;
                dfuDevice.DownloadProgressChanged -= DfuDeviceOnDownloadProgressChanged;
                dfuDevice.DeviceError -= DfuDeviceOnDeviceError;
                IsFlashing = false;
                ShowProgress = false;
            }
        }

        // The last DFU device-status report the bootloader sent, when one was sent during the write.
        internal DfuDeviceErrorRecord? LastDeviceError => _lastDeviceError;

        // Why the most recent write failed, in plain terms, including which part of the write the failure came
        // in (the erase or the writing of the image). Null unless the last write failed.
        internal string? LastWriteFailure { get; private set; }

        // What the device reported before the write began, in plain terms. Empty when it reported nothing,
        // or when its report came during the write - where the stage the write was at says the same thing.
        internal string StateBeforeWrite
        {
            get
            {
                var record = _lastDeviceError;
                if (record is null || record.DuringWrite)
                {
                    return string.Empty;
                }

                var statusText = DfuStatusText.Describe(record.Exception.Message);
                // The Firmware status gets its own fixed sentence instead of the generic format.
                return statusText == SimOs.Resources.Strings.DeviceFirmwareStrings.DfuStatus_Firmware
                    ? SimOs.Resources.Strings.DeviceFirmwareStrings.FlashFailure_StateBeforeUpdate_Firmware
                    : string.Format(CultureInfo.CurrentCulture, SimOs.Resources.Strings.DeviceFirmwareStrings.FlashFailure_StateBeforeUpdate_Format, statusText);
            }
        }

        // Logs each device-status report and keeps the latest for the write-time check. Exposed for testing.
        internal void DfuDeviceOnDeviceError(object? sender, ErrorEventArgs e)
        {
            // The record takes _writeStarted as it is when the report arrives. So a status sent
            // before the first erase or download progress event counts as "before the write", even
            // in the same run.
            var record = new DfuDeviceErrorRecord(e.GetException(), _writeStarted);
            _lastDeviceError = record;

            var fullReport = DescribeDeviceError(record, Device?.DeviceId, Device?.SerialNumber);
            if (record.DuringWrite)
            {
                // A report sent during the write means the flash failed, so it earns the warning.
                Logger.LogWarning(fullReport);
                return;
            }

            Logger.LogInformation(fullReport);
        }

        // A status reported during the write means the flash failed - a report before the write does not, so it
        // stays a note.
        internal void ThrowIfDeviceErrorDuringWrite()
        {
            if (_lastDeviceError is { DuringWrite: true } record)
            {
                /// <summary>
                /// The device's report replaces any failure text set earlier in the run, and the
                /// stage names where the write was when the report came in.
                /// </summary>
                LastWriteFailure = DescribeAtStage(DescribeDeviceReport(record));
                // No write advice: a report during the write is an error the device raised itself, not a fault of the link.
                _lastWriteAdvice = string.Empty;
                throw new DfuException(ComposeFailureMessage(null), record.Exception);
            }
        }

        // Same wording for the log and the surfaced failure, so a technician can match the two.
        internal static string DescribeDeviceError(DfuDeviceErrorRecord record, string? deviceId, string? serialNumber)
        {
            var phase = record.DuringWrite ? "during the firmware write" : "before the firmware write";
            // Read the status out of the device's own message.
            var status = DfuStatusText.Describe(record.Exception.Message);
            return $"DFU device status {phase} on '{deviceId ?? "(unknown device)"}' (serial '{serialNumber ?? string.Empty}'), device status '{status}': {record.Exception}";
        }

        internal string DescribeWriteFailure(Exception exception)
        {
            // The device's own report explains a failed write better than what the flasher saw, so it wins.
            string what;
            // Only a report marked during the write takes precedence. One sent before the write is
            // left to StateBeforeWrite.
            if (_lastDeviceError is { DuringWrite: true } record)
            {
                what = DescribeDeviceReport(record);
            }
            else if (IsTransferFailure(exception))
            {
                what = SimOs.Resources.Strings.DeviceFirmwareStrings.FlashFailure_DfuNoAnswer;
            }
            else
            {
                what = DfuStatusText.AsSentence(exception);
            }

            return DescribeAtStage(what);
        }

        // The failure, where it happened, the advice and what the device reported before the write, as one message.
        internal string ComposeFailureMessage(string? location)
        {
            var sentences = new[]
            {
                LastWriteFailure, location, _lastWriteAdvice, SimOs.Resources.Strings.DeviceFirmwareStrings.FlashFailure_TryAgainOrRecover, StateBeforeWrite,
            };
            // Null, empty and whitespace-only parts are dropped, so no double spaces appear. The
            // order is failure, location, advice, retry hint, then the state before the write.
            return string.Join(" ", sentences.Where(sentence => !string.IsNullOrWhiteSpace(sentence)));
        }

        // A control transfer the device did not answer.
        private static bool IsTransferFailure(Exception exception)
        {
            // Matched by an ordinal prefix on the message. Any other wording is not a transfer
            // failure and falls through to the generic sentence.
            return exception is ApplicationException
                && exception.Message.StartsWith("Failed to perform control transfer", StringComparison.Ordinal);
        }

        // What the bootloader reported, in the device's own words.
        private static string DescribeDeviceReport(DfuDeviceErrorRecord record)
        {
            return string.Format(CultureInfo.CurrentCulture, SimOs.Resources.Strings.DeviceFirmwareStrings.FlashFailure_DfuDeviceReport_Format, DfuStatusText.Describe(record.Exception.Message));
        }

        // The write failure names the erase or the writing of the image as the stage it stopped at, with the
        // percentage reached in it; a failure before either stage began names none.
        private string DescribeAtStage(string reason)
        {
            // The stage is the last one a progress event entered. A failure in writing gets the
            // address form only when the byte count maps inside the file, and falls back to the
            // percentage-only form otherwise.
            return _stage switch
            {
                FlashStage.Erasing => string.Format(CultureInfo.CurrentCulture, SimOs.Resources.Strings.DeviceFirmwareStrings.FlashFailure_DfuStoppedErasing_Format, _stagePercent, reason),
                FlashStage.Writing when FailingAddress() is { } address => string.Format(CultureInfo.CurrentCulture, SimOs.Resources.Strings.DeviceFirmwareStrings.FlashFailure_DfuStoppedWriting_Format, address, _stagePercent, reason),
                FlashStage.Writing => string.Format(CultureInfo.CurrentCulture, SimOs.Resources.Strings.DeviceFirmwareStrings.FlashFailure_DfuStoppedWritingPercent_Format, _stagePercent, reason),
                _ => string.Format(CultureInfo.CurrentCulture, SimOs.Resources.Strings.DeviceFirmwareStrings.FlashFailure_DfuStoppedPreparing_Format, reason),
            };
        }

        private string DescribeWriteFailureForLog(Exception exception)
        {
            // The log uses fixed English wording and shows a missing address or byte count as 0,
            // unlike the surfaced text, which leaves the address out.
            var place = _stage switch
            {
                FlashStage.Erasing => $"during the erase at {_stagePercent}% ({_stageBytes ?? 0} bytes erased), on a DNLOAD erase command",
                FlashStage.Writing => $"while writing at 0x{FailingAddress() ?? 0:X8} ({_stagePercent}%, {_stageBytes ?? 0} bytes written), on a DNLOAD data block",
                _ => "before the erase, while resetting the bootloader to idle",
            };
            return $"DFU write failed on '{Device?.DeviceId ?? "(unknown device)"}' (serial '{Device?.SerialNumber ?? string.Empty}') {place}: {exception}";
        }

        // The flash address the image stream had reached when it failed: the reported byte count walked through
        // the firmware file's segments. Null before writing starts and when the count runs past the end of the file.
        private ulong? FailingAddress()
        {
            // Walks the reported byte count through the segments in order. For example, with 0x100
            // bytes at 0x08000000 and 0x200 at 0x08010000, a count of 0x180 passes the first
            // segment, leaves 0x80 and gives 0x08010080. A count exactly equal to a segment's
            // length lands on the start of the next segment.
            if (_memory is null || _stageBytes is not { } bytesRem)
            {
                return null;
            }

            foreach (var segment in _memory.Segments)
            {
                if (bytesRem < segment.Length)
                {
                    return segment.StartAddress + (ulong)bytesRem;
                }

                bytesRem -= segment.Length;
            }

            return null;
        }

        public override Task SetMasterClutchAsync(Clutch clutch) => Task.CompletedTask;

        public override Task SetClutchModeAsync(ClutchMode clutchMode) => Task.CompletedTask;

        public override Task SetBitePointAsync(double? bitePoint) => Task.CompletedTask;

        public override Task SetDeadzonesAsync(Clutch clutch, int min, int max) => Task.CompletedTask;

        public override void SetProgress(IProgress<ProgressReport> progress)
        {
            _progressReporter = progress;
        }

        // Exposed for testing, alongside the progress-update tests.
        internal void DfuDeviceOnEraseProgressChanged(object? sender, ProgressChangedEventArgs e)
        {
            // Any progress event marks the write as started. Every device report after this point
            // is treated as a failed flash, not a note.
            _writeStarted = true;
            if (_stage != FlashStage.Erasing)
            {
                _stage = FlashStage.Erasing;
                // Logged only on entry to the stage.
                Logger.LogInformation("DFU erase started on '{0}'.", Device?.DeviceId ?? string.Empty);
            }
            _stagePercent = e.ProgressPercentage;
            // The byte count is kept only when UserState is a boxed int. Otherwise it is null, the
            // log shows 0 bytes and no failing address can be worked out.
            _stageBytes = e.UserState as int?;
        }

        // Exposed for testing, alongside the progress-update tests.
        internal void DfuDeviceOnDownloadProgressChanged(object? sender, ProgressChangedEventArgs e)
        {
            _writeStarted = true;
            if (_stage != FlashStage.Writing)
            {
                _stage = FlashStage.Writing;
                // Logged only on entry to the stage.
                Logger.LogInformation("DFU write started on '{0}'.", Device?.DeviceId ?? string.Empty);
            }
            _stagePercent = e.ProgressPercentage;
            // A non-int UserState clears the previous count, so FailingAddress never uses a stale
            // count from an earlier event.
            _stageBytes = e.UserState as int?;
            Progress = e.ProgressPercentage;
            _progressReporter?.Report(new ProgressReport(e.ProgressPercentage, 100, SimOs.Resources.Strings.DeviceFirmwareStrings.Update_UpdatingDevice, SimOs.Resources.Strings.DeviceFirmwareStrings.Update_WriteMemory,
                false, true));
        }

        public async Task ResetDevice()
        {
            // Captured before disconnecting, since the disconnect changes the handle state this
            // reads.
            var wasConnected = Device is DfuUsbDeviceApi deviceApi && deviceApi.GetDevice() is not null;
            await DisconnectAsync().ConfigureAwait(false);
            // Only a state still left as Transitioning is corrected. Any state the disconnect
            // settled on is kept.
            if (!wasConnected && DeviceViewModel?.ConnectionState == DeviceConnectionState.Transitioning)
            {
                // No handle was open, so nothing dropped: the device is still in DFU mode, handle-less.
                DeviceViewModel.ConnectionState = DeviceConnectionState.ConnectedDfuMode;
            }
        }
        public override Task RefreshFirmwareVersionAsync(CancellationToken cancellationToken = default)
        {
            return Task.CompletedTask;
        }

        // Which part of the firmware write a failure came in.
        private enum FlashStage
        {
            Preparing,
            Erasing,
            Writing,
        }
    }
}
