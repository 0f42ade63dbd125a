/*
 * Connects a USB wheel controller to the application's device model by sending one command per
 * request through WriteAndReadAsync and copying each reply into observable properties. Each query
 * checks that Device is present and connected, sends one command struct, and ignores replies that
 * failed, are null or are too short. It then reads fixed byte offsets starting at index 1.
 * ContinueInitAsync sets the order: connect, query wheel type, UUID, firmware, clutch mode, master
 * clutch, bite point, calibration range, dead zones and calibration interval, then re-ask for
 * missing identity data and apply persisted LED ownership. Setters write persistent or runtime
 * clutch settings and accept a change only when the device echoes the requested value back.
 * Reading the firmware version also starts a background update check, not awaited, that reports
 * into DeviceViewModel.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core;
using SimOs.Core.Devices.Core;
using SimOs.Core.Led;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Data.Commands.Legacy;
using SimOs.Models.Enums;
using SimOs.Models.Interfaces;
using SimOs.Services;
using SimOs.ViewModels;
using SimOs.Values;

namespace SimOs.Core.Devices.Adapters
{
    /// <summary>
    /// Device adapter for USB IXTADOR Controller wheels (GT-MAX32).
    /// Handles firmware version queries, clutch mode/bitepoint commands, and wheel version identification.
    /// </summary>
    [DeviceAdapterFor("IXTADOR GT-MAX32", "IXTADOR STM based wheel")]
    public class UnifiedControllerUsbDeviceAdapter : UsbDeviceAdapterBase, IRuntimeClutchSettingsAdapter
    {
        /// <summary>
        /// Upper bound for every dead-zone byte read back from the device, on both the bulk read
        /// and the per-clutch write reply; a reported 60 is stored as 49.
        /// </summary>
        private const int MaxDzInputValue = 49;

        /// <summary>
        /// Drives the delays in ValidateDeviceDataAsync, so a caller can supply its own clock.
        /// </summary>
        private readonly TimeProvider _timeProvider;
        private UnifiedControllerDeviceInteractionService? deviceInteractionService;
        private IAppDialogService? appDialogService;
        private UnifiedControllerFirmwareUpdateManager? simOsFirmwareUpdateManager;
        private IProgress<ProgressReport>? progress;
        private bool isUpdateAvailable;
        private DateTime? lastChecked;
        private double clutch1Min;
        private double clutch1Max;
        private double clutch2Min;
        private double clutch2Max;
        private double clutch1DzMin;
        private double clutch1DzMax;
        private double clutch2DzMin;
        private double clutch2DzMax;
        private int autoCalibrationInterval;
        private string? clutch1DzMinText;
        private string? clutch1DzMaxText;
        private string? clutch2DzMinText;
        private string? clutch2DzMaxText;
        private string? uuid;

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="logger">Logger instance for diagnostics.</param>
        /// <param name="snackbarService">Service interface for displaying GUI alerts.</param>
        /// <param name="unifiedControllerFirmwareUpdateManager">Firmware update manager.</param>
        /// <param name="applicationCore">Application core providing config and device management.</param>
        public UnifiedControllerUsbDeviceAdapter(ILoggerAdapter<UnifiedControllerUsbDeviceAdapter> logger, IThreadContextAwareSnackbarService snackbarService, UnifiedControllerFirmwareUpdateManager unifiedControllerFirmwareUpdateManager, ApplicationCore applicationCore, LedMapRegistry? ledMaps = null, TimeProvider? timeProvider = null)
            : base(logger, snackbarService, applicationCore, ledMaps, timeProvider)
        {
            // The base receives the caller's value as given, possibly null, while this class keeps
            // its own copy that falls back to the system clock.
            _timeProvider = timeProvider ?? TimeProvider.System;
            // Assigned through the property so change notification fires; GetFwVersion
            // dereferences it with the null-forgiving operator and relies on it being set.
            SimOsFirmwareUpdateManager = unifiedControllerFirmwareUpdateManager;
        }

        /// <summary>
        /// Unified Gen2 wheels participate in the shared firmware install/download gate.
        /// </summary>
        public override bool IsFirmwareGateInScope => true;

        /// <summary>
        /// Service for device interactions.
        /// </summary>
        public UnifiedControllerDeviceInteractionService? DeviceInteractionService
        {
            get => deviceInteractionService;
            set => SetProperty(ref deviceInteractionService, value);
        }

        /// <summary>
        /// Service for showing dialogs.
        /// </summary>
        public IAppDialogService? AppDialogService
        {
            get => appDialogService;
            set => SetProperty(ref appDialogService, value);
        }

        /// <summary>
        /// Firmware update manager.
        /// </summary>
        public UnifiedControllerFirmwareUpdateManager? SimOsFirmwareUpdateManager
        {
            get => simOsFirmwareUpdateManager;
            set => SetProperty(ref simOsFirmwareUpdateManager, value);
        }

        /// <summary>
        /// Progress reporter for long-running operations.
        /// </summary>
        public IProgress<ProgressReport>? Progress
        {
            get => progress;
            set => SetProperty(ref progress, value);
        }

        /// <summary>
        /// Whether a firmware update is available.
        /// </summary>
        public bool IsUpdateAvailable { get => isUpdateAvailable; private set => SetProperty(ref isUpdateAvailable, value); }

        /// <summary>
        /// When firmware was last checked.
        /// </summary>
        public DateTime? LastChecked { get => lastChecked; private set => SetProperty(ref lastChecked, value); }

        /// <summary>
        /// Clutch 1 (Left) minimum encoder value.
        /// </summary>
        public double Clutch1Min { get => clutch1Min; set => SetProperty(ref clutch1Min, value); }

        /// <summary>
        /// Clutch 1 (Left) maximum encoder value.
        /// </summary>
        public double Clutch1Max { get => clutch1Max; set => SetProperty(ref clutch1Max, value); }

        /// <summary>
        /// Clutch 2 (Right) minimum encoder value.
        /// </summary>
        public double Clutch2Min { get => clutch2Min; set => SetProperty(ref clutch2Min, value); }

        /// <summary>
        /// Clutch 2 (Right) maximum encoder value.
        /// </summary>
        public double Clutch2Max { get => clutch2Max; set => SetProperty(ref clutch2Max, value); }

        /// <summary>
        /// Clutch 1 (Left) dead zone minimum.
        /// </summary>
        public double Clutch1DzMin
        {
            get => clutch1DzMin;
            set
            {
                SetProperty(ref clutch1DzMin, value);
                // Mirrors the number into its text form with invariant culture, so 12.5 becomes
                // "12.5" even under a locale that writes a comma, then raises a notification for
                // the text property explicitly.
                Clutch1DzMinText = value.ToString(CultureInfo.InvariantCulture);
                OnPropertyChanged(nameof(Clutch1DzMinText));
            }
        }

        /// <summary>
        /// Clutch 1 (Left) dead zone maximum.
        /// </summary>
        public double Clutch1DzMax
        {
            get => clutch1DzMax;
            set
            {
                SetProperty(ref clutch1DzMax, value);
                // Same invariant-culture text mirroring as Clutch1DzMin.
                Clutch1DzMaxText = value.ToString(CultureInfo.InvariantCulture);
                OnPropertyChanged(nameof(Clutch1DzMaxText));
            }
        }

        /// <summary>
        /// Clutch 2 (Right) dead zone minimum.
        /// </summary>
        public double Clutch2DzMin
        {
            get => clutch2DzMin;
            set
            {
                SetProperty(ref clutch2DzMin, value);
                // Same invariant-culture text mirroring as Clutch1DzMin.
                Clutch2DzMinText = value.ToString(CultureInfo.InvariantCulture);
                OnPropertyChanged(nameof(Clutch2DzMinText));
            }
        }

        /// <summary>
        /// Clutch 2 (Right) dead zone maximum.
        /// </summary>
        public double Clutch2DzMax
        {
            get => clutch2DzMax;
            set
            {
                SetProperty(ref clutch2DzMax, value);
                // Same invariant-culture text mirroring as Clutch1DzMin.
                Clutch2DzMaxText = value.ToString(CultureInfo.InvariantCulture);
                OnPropertyChanged(nameof(Clutch2DzMaxText));
            }
        }

        /// <summary>
        /// Auto-calibration interval in minutes.
        /// </summary>
        public int AutoCalibrationInterval { get => autoCalibrationInterval; set => SetProperty(ref autoCalibrationInterval, value); }

        /// <summary>
        /// Cached dead zone text for left clutch minimum (for editing).
        /// </summary>
        public string? Clutch1DzMinText { get => clutch1DzMinText; set => SetProperty(ref clutch1DzMinText, value); }

        /// <summary>
        /// Cached dead zone text for left clutch maximum (for editing).
        /// </summary>
        public string? Clutch1DzMaxText { get => clutch1DzMaxText; set => SetProperty(ref clutch1DzMaxText, value); }

        /// <summary>
        /// Cached dead zone text for right clutch minimum (for editing).
        /// </summary>
        public string? Clutch2DzMinText { get => clutch2DzMinText; set => SetProperty(ref clutch2DzMinText, value); }

        /// <summary>
        /// Cached dead zone text for right clutch maximum (for editing).
        /// </summary>
        public string? Clutch2DzMaxText { get => clutch2DzMaxText; set => SetProperty(ref clutch2DzMaxText, value); }

        /// <summary>
        /// Device UUID read from firmware.
        /// </summary>
        public string? Uuid { get => uuid; set => SetProperty(ref uuid, value); }

        /// <summary>
        /// Gets the firmware version from the device and checks for updates.
        /// Updates FirmwareVersion and IsUpdateAvailable properties.
        /// </summary>
        public async Task GetFwVersion()
        {
            // Device is read once into a local so the null test and the connection test look at
            // the same instance; the same guard opens every query and setter below.
            var deviceApi = Device;
            if (deviceApi is null || !deviceApi.IsConnected)
                return;
            Logger.LogDebug("Getting FWVersion from wheel");
            var usbCmdResult = await WriteAndReadAsync(StructHelper.GetBytes(new BasicCommand(129)), false);
            // Five bytes are needed because the version occupies indices 1 to 4; index 0 is not
            // read.
            if (!usbCmdResult.Success || usbCmdResult.Data is null || usbCmdResult.Data.Length < 5)
                return;
            var fv = new StringBuilder();
            fv.Append(usbCmdResult.Data[1]).Append('.').Append(usbCmdResult.Data[2]).Append('.').Append(usbCmdResult.Data[3]).Append('.').Append(usbCmdResult.Data[4]);
            FirmwareVersion = fv.ToString();
            // The parsed version becomes the reference that the update check and its suppression
            // policy compare against.
            SimOsFirmwareUpdateManager!.ReferenceVersion = new Version(FirmwareVersion);
            // The update check runs on the thread pool and is not awaited, so this method returns
            // once the version is stored; results and failures reach DeviceViewModel later, from a
            // background thread.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Suppression is decided from the reference version before the network call;
                    // when suppressed, the status shows NotChecked even though IsUpdateAvailable
                    // still takes the fetched result.
                    var checkSuppressed = FirmwareUpdateCheckPolicy.SuppressesAutomaticCheck(
                        SimOsFirmwareUpdateManager.ReferenceVersion,
                        UpdateCheckTrigger.Automatic);

                    var isAvailable = await SimOsFirmwareUpdateManager.HasUpdateAvailableAsync(
                        "2",
                        ApplicationCore.AppConfiguration.FirmwareReleaseChannel,
                        UpdateCheckTrigger.Automatic).ConfigureAwait(false);
                    IsUpdateAvailable = isAvailable;
                    LastChecked = DateTime.Now;
                    DeviceViewModel.IsUpdateAvailable = IsUpdateAvailable;
                    DeviceViewModel.FirmwareCheckStatus = checkSuppressed
                        ? FirmwareCheckStatus.NotChecked
                        : (IsUpdateAvailable ? FirmwareCheckStatus.UpdateAvailable : FirmwareCheckStatus.UpToDate);
                }
                catch (Exception ex)
                {
                    // Any exception from the check is logged and shown as an Error status instead
                    // of escaping the detached task.
                    Logger.LogWarning("Firmware update check failed: {0}", ex.Message);
                    DeviceViewModel.FirmwareCheckStatus = FirmwareCheckStatus.Error;
                }
            });
            Logger.LogInformation("Device firmware version {0}", FirmwareVersion);
        }

        /// <inheritdoc />
        public override async Task RefreshFirmwareVersionAsync(CancellationToken cancellationToken = default)
        {
            // The cancellation token is not used; a refresh also starts a new background update
            // check.
            await GetFwVersion().ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the wheel version/hardware type from the device.
        /// </summary>
        public async Task GetWheelVersion()
        {
            var deviceApi = Device;
            if (deviceApi is null || !deviceApi.IsConnected)
                return;
            Logger.LogDebug("Getting Wheel Version from wheel");
            var usbCmdResult = await WriteAndReadAsync(StructHelper.GetBytes(new BasicCommand(128)), false);
            if (!usbCmdResult.Success || usbCmdResult.Data is null || usbCmdResult.Data.Length < 2)
                return;
            // An id that Constants does not know names the wheel "Unknown" but leaves Wheel as it
            // was, so ValidateDeviceDataAsync still treats the wheel as missing and asks again.
            var wheel = Constants.FindWheelById(usbCmdResult.Data[1]);
            if (!wheel.HasValue)
            {
                WheelVersion = "Unknown";
                Logger.LogInformation("Device hardware version {0}", WheelVersion);
                return;
            }

            Wheel = wheel;
            WheelVersion = wheel.Value.Name;
            Logger.LogInformation("Device hardware version {0}", WheelVersion);
        }

        /// <summary>
        /// Gets the current clutch mode from the device.
        /// </summary>
        public async Task GetClutchMode()
        {
            var deviceApi = Device;
            if (deviceApi is null || !deviceApi.IsConnected)
                return;
            Logger.LogDebug("Getting Clutch Mode from wheel");
            var usbCmdResult = await WriteAndReadAsync(StructHelper.GetBytes(new BasicCommand(133)), false);
            if (!usbCmdResult.Success || usbCmdResult.Data is null || usbCmdResult.Data.Length < 2)
                return;
            // Mode bytes above 2 are clamped before the cast, e.g. a raw 7 becomes (ClutchMode)2.
            CurrentClutchMode = (ClutchMode)Math.Clamp(usbCmdResult.Data[1], (byte)0, (byte)2);
            Logger.LogDebug("Rec Clutch Mode from wheel - Clutch Mode - {0}", CurrentClutchMode);

            // The calibration range is fetched only on a change into Auto, judged against
            // PreviousClutchMode; staying in Auto sends no extra command.
            if (CurrentClutchMode == ClutchMode.Auto && PreviousClutchMode != CurrentClutchMode)
                await GetClutchMinMax();
        }

        /// <summary>
        /// Gets the clutch bite point from the device.
        /// </summary>
        public async Task GetClutchBitePoint()
        {
            var deviceApi = Device;
            if (deviceApi is null || !deviceApi.IsConnected)
                return;
            Logger.LogDebug("Getting Bite point from wheel");
            var usbCmdResult = await WriteAndReadAsync(StructHelper.GetBytes(new BasicCommand(130)), false);
            if (!usbCmdResult.Success || usbCmdResult.Data is null || usbCmdResult.Data.Length < 2)
                return;
            // The bite point is kept within 1 to 99, so a reported 0 reads as 1 and 120 as 99.
            BitePoint = Math.Clamp(usbCmdResult.Data[1], (byte)1, (byte)99);
            Logger.LogDebug("Rec Bite point from wheel - Bite Point - {0}", BitePoint);
        }

        /// <summary>
        /// Gets the clutch min/max calibration values from the device.
        /// </summary>
        public async Task GetClutchMinMax()
        {
            var deviceApi = Device;
            if (deviceApi is null || !deviceApi.IsConnected)
                return;
            Logger.LogDebug("Getting All Clutch Min/Max from wheel");
            var usbCmdResult = await WriteAndReadAsync(StructHelper.GetBytes(new BasicCommand(142)), false);
            if (!usbCmdResult.Success || usbCmdResult.Data is null || usbCmdResult.Data.Length < 5)
                return;
            // Calibration bytes are taken without clamping, in the order left min, left max, right
            // min, right max.
            Clutch1Min = usbCmdResult.Data[1];
            Clutch1Max = usbCmdResult.Data[2];
            Clutch2Min = usbCmdResult.Data[3];
            Clutch2Max = usbCmdResult.Data[4];
            Logger.LogDebug("Rec All Clutch Min/Max from wheel - C1 Min/Max - {0} / {1} - C2 Min/Max -  {2} / {3}", Clutch1Min, Clutch1Max, Clutch2Min, Clutch2Max);
        }

        /// <summary>
        /// Gets the clutch dead zone values from the device.
        /// </summary>
        public async Task GetClutchDeadZones()
        {
            var deviceApi = Device;
            if (deviceApi is null || !deviceApi.IsConnected)
                return;
            Logger.LogDebug("Getting Clutch DZ Min/Max from wheel");
            var usbCmdResult = await WriteAndReadAsync(StructHelper.GetBytes(new BasicCommand(143)), false);
            if (!usbCmdResult.Success || usbCmdResult.Data is null || usbCmdResult.Data.Length < 5)
                return;
            // This reply lists the right clutch first: indices 1 and 2 belong to clutch 2, indices
            // 3 and 4 to clutch 1.
            Clutch2DzMin = Math.Clamp(usbCmdResult.Data[1], (byte)0, (byte)MaxDzInputValue);
            Clutch2DzMax = Math.Clamp(usbCmdResult.Data[2], (byte)0, (byte)MaxDzInputValue);
            Clutch1DzMin = Math.Clamp(usbCmdResult.Data[3], (byte)0, (byte)MaxDzInputValue);
            Clutch1DzMax = Math.Clamp(usbCmdResult.Data[4], (byte)0, (byte)MaxDzInputValue);
            Logger.LogDebug("Rec All Clutch DZ from wheel - C1 Dz - {0} / {1} - C2 Dz -  {2} / {3}", Clutch1DzMin, Clutch1DzMax, Clutch2DzMin, Clutch2DzMax);
        }

        /// <summary>
        /// Gets the master clutch setting from the device.
        /// </summary>
        public async Task GetMasterClutch()
        {
            var deviceApi = Device;
            if (deviceApi is null || !deviceApi.IsConnected)
                return;
            Logger.LogDebug("Getting Master Clutch from wheel");
            var usbCmdResult = await WriteAndReadAsync(StructHelper.GetBytes(new BasicCommand(140)), false);
            if (!usbCmdResult.Success || usbCmdResult.Data is null || usbCmdResult.Data.Length < 2)
                return;
            byte masterClutchValue = usbCmdResult.Data[1];
            // Values above 2 are capped at 2, while 0 and 1 pass through unchanged, so a raw 5
            // becomes (Clutch)2.
            masterClutchValue = masterClutchValue > 2 ? (byte)2 : masterClutchValue;
            MasterClutch = (Clutch)masterClutchValue;
            Logger.LogDebug("Rec Master Clutch from wheel - Master Clutch - {0}", MasterClutch);
        }

        /// <summary>
        /// Gets the auto-calibration interval from the device.
        /// </summary>
        public async Task GetAutoCalibrationInterval()
        {
            var deviceApi = Device;
            if (deviceApi is null || !deviceApi.IsConnected)
                return;
            Logger.LogDebug("Getting auto-calibration interval from wheel");
            var usbCmdResult = await WriteAndReadAsync(StructHelper.GetBytes(new BasicCommand(144)), false);
            if (!usbCmdResult.Success || usbCmdResult.Data is null || usbCmdResult.Data.Length < 3)
                return;
            // Indices 1 and 2 form a 16-bit unsigned value in the host's byte order; on a
            // little-endian host, bytes 0x2C then 0x01 give 300.
            AutoCalibrationInterval = BitConverter.ToUInt16(usbCmdResult.Data.AsSpan(1, 2).ToArray(), 0);
            Logger.LogDebug("Rec auto-calibration interval from wheel {0}", AutoCalibrationInterval);
        }

        /// <summary>
        /// Gets the device UUID from the firmware.
        /// </summary>
        public async Task GetUuid()
        {
            var deviceApi = Device;
            if (deviceApi is null || !deviceApi.IsConnected)
                return;
            Logger.LogDebug("Getting UUID from wheel");
            var usbCmdResult = await WriteAndReadAsync(StructHelper.GetBytes(new BasicCommand(112)), false);
            // Thirteen bytes are needed: index 0 plus three 4-byte words at indices 1, 5 and 9.
            if (!usbCmdResult.Success || usbCmdResult.Data is null || usbCmdResult.Data.Length < 13)
                return;
            // Each word is read in host order and then byte-reversed; on a little-endian host,
            // bytes 01 02 03 04 become 0x01020304, so the hex digits follow the order of the bytes
            // in the reply.
            var firstPart = BinaryPrimitives.ReverseEndianness(BitConverter.ToUInt32(usbCmdResult.Data.AsSpan(1, 4)));
            var secondPart = BinaryPrimitives.ReverseEndianness(BitConverter.ToUInt32(usbCmdResult.Data.AsSpan(5, 4)));
            var thirdPart = BinaryPrimitives.ReverseEndianness(BitConverter.ToUInt32(usbCmdResult.Data.AsSpan(9, 4)));
            // The words are printed last word first, each as eight lower-case hex digits, giving a
            // 26-character string with two hyphens.
            Uuid =
                $"{thirdPart:x8}-{secondPart:x8}-{firstPart:x8}";
            Logger.LogDebug("Rec UUID from wheel - {0}", Uuid);
        }

        /// <summary>
        /// Fills the base view-model fields first, then writes this wheel's device id, link target,
        /// UUID, connection flag and name over them; nothing past the base call runs when
        /// DeviceViewModel is null.
        /// </summary>
        public override void PopulateDeviceViewModel()
        {
            base.PopulateDeviceViewModel();
            if (DeviceViewModel == null)
                return;
            DeviceViewModel.DeviceId = Device.DeviceId;
            DeviceViewModel.Link = "UnifiedControllerControls";
            DeviceViewModel.DeviceUuid = Uuid;
            DeviceViewModel.Connected = Device.IsConnected;
            DeviceViewModel.Name = WheelVersion;
            // The image is set only for a recognized wheel, so an unknown wheel keeps whatever
            // Source the base call left.
            if (Wheel.HasValue)
                DeviceViewModel.Source = ApplicationCore.GetImageResource(Wheel.Value.ImageSource);
        }

        /// <summary>
        /// Gives the two identity reads more chances after initialization: up to three passes, each
        /// waiting 500 ms first, so the added wait is at most 1.5 s and is 500 ms when everything
        /// is already present.
        /// </summary>
        private async Task ValidateDeviceDataAsync()
        {
            var deviceApi = Device;
            if (deviceApi is null || !deviceApi.IsConnected)
                return;

            const int maxRetries = 2;

            // Passes 0 and 1 may re-query; the last pass only checks, then breaks out before
            // sending anything so the warnings below are logged.
            for (var attempt = 0; attempt <= maxRetries; attempt++)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(500), _timeProvider).ConfigureAwait(false);

                var hasFirmwareVersion = !string.IsNullOrEmpty(FirmwareVersion);
                var hasWheel = Wheel.HasValue;

                if (hasFirmwareVersion && hasWheel)
                    return;

                if (attempt == maxRetries)
                    break;

                Logger.LogWarning(
                    "Device data incomplete after init (attempt {0}/{1}): FirmwareVersion={2}, Wheel={3}",
                    attempt + 1,
                    maxRetries,
                    hasFirmwareVersion,
                    hasWheel);

                // Only the missing pieces are requested again, wheel type before firmware.
                if (!hasWheel)
                    await GetWheelVersion().ConfigureAwait(false);

                if (!hasFirmwareVersion)
                    await GetFwVersion().ConfigureAwait(false);
            }

            // Reached only when data is still missing after the last pass; a complete check
            // returns from inside the loop.
            if (string.IsNullOrEmpty(FirmwareVersion))
                Logger.LogWarning("Firmware version still unavailable after retries");
            if (!Wheel.HasValue)
                Logger.LogWarning("Wheel version still unavailable after retries");
        }

        public override Task InitEarlyAsync(IUsbDeviceApi deviceApi, IJoystickDevice? joystickDevice = null)
        {
            base.InitEarlyAsync(deviceApi, joystickDevice);
            // Tags the joystick, when present, with the Gen2 OS type; the method then completes at
            // once.
            if (Joystick is not null)
                Joystick.OsType = DeviceOsType.UnifiedControllerGen2;

            return Task.CompletedTask;
        }

        public override async Task ContinueInitAsync()
        {
            // The status is set to connecting before any traffic, then the adapter and joystick
            // connect; the queries come only after that, because each one returns early on a
            // disconnected device.
            await base.ContinueInitAsync().ConfigureAwait(false);

            // Transition to connecting state while communicating with the wheel
            SetConnectingStatus();

            await ConnectAsync().ConfigureAwait(false);
            if (Joystick is not null)
                await Joystick.ConnectAsync().ConfigureAwait(false);

            // Wheel type and firmware are read once here and ValidateDeviceDataAsync re-requests
            // whichever is still missing. Clutch mode is read before the explicit min/max read, so
            // a change into Auto can fetch the range twice.
            await GetWheelVersion().ConfigureAwait(false);
            await GetUuid().ConfigureAwait(false);
            await GetFwVersion().ConfigureAwait(false);
            await GetClutchMode().ConfigureAwait(false);
            await GetMasterClutch().ConfigureAwait(false);
            await GetClutchBitePoint().ConfigureAwait(false);
            await GetClutchMinMax().ConfigureAwait(false);
            await GetClutchDeadZones().ConfigureAwait(false);
            await GetAutoCalibrationInterval().ConfigureAwait(false);
            await ValidateDeviceDataAsync().ConfigureAwait(false);
            // LED source ownership is applied last, after every query and the identity retries
            // have finished.
            await ApplyPersistedLedSourceOwnershipAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Writes the master clutch choice and stores the echoed byte clamped to 1 to 2, so an echo
        /// of 0 is stored as (Clutch)1; a failed or short reply leaves MasterClutch unchanged.
        /// </summary>
        public override async Task SetMasterClutchAsync(Clutch clutch)
        {
            var deviceApi = Device;
            if (deviceApi is null || !deviceApi.IsConnected)
                return;
            Logger.LogDebug($"Setting Master Clutch to {clutch}");
            var usbCmdResult = await WriteAndReadAsync(StructHelper.GetBytes(new SetMasterClutchCommand(clutch)), false);
            if (!usbCmdResult.Success || usbCmdResult.Data is null || usbCmdResult.Data.Length < 2)
                return;
            MasterClutch = (Clutch)Math.Clamp(usbCmdResult.Data[1], (byte)1, (byte)2);
            Logger.LogDebug("Rec Master Clutch from wheel - Master Clutch - {0}", MasterClutch);
        }

        public override async Task SetClutchModeAsync(ClutchMode clutchMode)
        {
            // The result of SaveClutchModeAsync is dropped here; callers that need success or
            // failure call it directly.
            await SaveClutchModeAsync(clutchMode).ConfigureAwait(false);
        }

        /// <summary>
        /// Persists a clutch mode and returns DeviceUnavailable when disconnected, the failed
        /// transport result itself when the write fails, a Fail result for a short reply or a
        /// mismatched echo, and the raw reply on success.
        /// </summary>
        public async Task<UsbCommandResult> SaveClutchModeAsync(ClutchMode clutchMode)
        {
            var deviceApi = Device;
            if (deviceApi is null || !deviceApi.IsConnected)
                return UsbCommandResult.DeviceUnavailable();
            // The value 255 is never sent; it falls through to the unsupported-mode failure at the
            // end.
            if ((int)clutchMode != 255)
            {
                Logger.LogInformation("Writing clutch mode to persistent device storage: {0}", clutchMode.ToDisplay());
                var saveClutchModeResult = await WriteAndReadAsync(StructHelper.GetBytes(new SetClutchModeCommand(clutchMode)), false);
                if (!saveClutchModeResult.Success || saveClutchModeResult.Data is null || saveClutchModeResult.Data.Length < 2)
                    return saveClutchModeResult.Success ? UsbCommandResult.Fail("The device returned an incomplete clutch mode response.") : saveClutchModeResult;
                // CurrentClutchMode changes only when byte 1 echoes the requested mode exactly.
                if (saveClutchModeResult.Data[1] != (int)clutchMode)
                    return UsbCommandResult.Fail("The device did not confirm the requested clutch mode.");
                CurrentClutchMode = clutchMode;
                Logger.LogDebug("Rec Clutch Mode from wheel - Clutch Mode - {0}", CurrentClutchMode.Value.ToDisplay());
                // As in GetClutchMode, a change into Auto from another mode refreshes the
                // calibration range.
                if (CurrentClutchMode == ClutchMode.Auto && PreviousClutchMode != CurrentClutchMode)
                    await GetClutchMinMax();
                return saveClutchModeResult;
            }

            return UsbCommandResult.Fail("Unsupported clutch mode.");
        }

        public override async Task SetBitePointAsync(double? bitePoint)
        {
            // The result of SaveBitePointAsync is dropped here; callers that need the outcome call
            // it directly.
            await SaveBitePointAsync(bitePoint).ConfigureAwait(false);
        }

        /// <summary>
        /// Persists a whole-number bite point: null becomes 50, NaN and infinities are rejected,
        /// and other values are clamped to 1 to 99 and floored, so 42.7 sends 42 and 0.3 sends 1.
        /// </summary>
        public async Task<UsbCommandResult> SaveBitePointAsync(double? bitePoint)
        {
            var deviceApi = Device;
            if (deviceApi is null || !deviceApi.IsConnected)
                return UsbCommandResult.DeviceUnavailable();
            if (bitePoint.HasValue && !double.IsFinite(bitePoint.Value))
                return UsbCommandResult.Fail("The clutch bite point must be finite.");
            int bitePointValue = Convert.ToInt32(Math.Floor(Math.Clamp((bitePoint ?? 50.0), 1, 99)));
            byte biteValueByte = (byte)bitePointValue;
            Logger.LogInformation("Writing bite point to persistent device storage: {0}", biteValueByte);
            var saveBitePointResult = await WriteAndReadAsync(StructHelper.GetBytes(new SetClutchBitePointCommand(biteValueByte)), false);
            if (!saveBitePointResult.Success || saveBitePointResult.Data is null || saveBitePointResult.Data.Length < 2)
                return saveBitePointResult.Success ? UsbCommandResult.Fail("The device returned an incomplete bite point response.") : saveBitePointResult;
            // The cached BitePoint changes only when the echoed byte matches what was sent.
            if (saveBitePointResult.Data[1] != biteValueByte)
                return UsbCommandResult.Fail("The device did not confirm the requested bite point.");
            BitePoint = biteValueByte;
            Logger.LogDebug("Rec Bite point from wheel - Bite Point - {0}", BitePoint);
            return saveBitePointResult;
        }

        /// <summary>
        /// Sends a temporary bite point with one decimal place as two bytes, whole part and tenths,
        /// using the runtime command instead of the persistent one used by SaveBitePointAsync.
        /// </summary>
        public async Task<UsbCommandResult> SetBitePointRuntimeAsync(double? bitePoint)
        {
            var deviceApi = Device;
            if (deviceApi is null || !deviceApi.IsConnected)
                return UsbCommandResult.DeviceUnavailable();
            if (bitePoint.HasValue && !double.IsFinite(bitePoint.Value))
                return UsbCommandResult.Fail("The clutch bite point must be finite.");
            // The runtime range is 0 to 99.9, lower at the bottom than the persisted 1 to 99; null
            // again means 50, and 100 becomes 99.9, sent as 99 and 9.
            var normalizedBitePoint = Math.Clamp(bitePoint ?? 50.0, 0, 99.9);
            var wholePart = (byte)normalizedBitePoint;
            // Tenths are rounded half away from zero and capped at 9: 42.76 gives 42 and 8, while
            // 42.96 gives 9.6, rounded to 10 and capped to 9, so 42.9 is sent rather than 43.0.
            var decimalPart = (byte)Math.Clamp(
                Math.Round((normalizedBitePoint - wholePart) * 10.0, MidpointRounding.AwayFromZero),
                0,
                9);
            Logger.LogInformation("Writing bite point runtime override to device memory: {0}.{1}", wholePart, decimalPart);
            var runtimeResult = await WriteAndReadAsync(StructHelper.GetBytes(new SetClutchBitePointRuntimeCommand(wholePart, decimalPart)), false);
            if (!runtimeResult.Success || runtimeResult.Data is null || runtimeResult.Data.Length < 3)
                return runtimeResult.Success ? UsbCommandResult.Fail("The device returned an incomplete runtime bite point response.") : runtimeResult;
            // Both echoed bytes must match; the cache is then rebuilt from them, e.g. 42 and 8
            // give 42.8.
            if (runtimeResult.Data[1] != wholePart || runtimeResult.Data[2] != decimalPart)
                return UsbCommandResult.Fail("The device did not confirm the requested runtime bite point.");
            BitePoint = wholePart + (decimalPart / 10.0);
            Logger.LogDebug("Rec runtime bite point from wheel - Bite Point - {0}", BitePoint);
            return runtimeResult;
        }

        /// <summary>
        /// Runtime counterpart of SaveClutchModeAsync with the same result rules, except that a
        /// change into Auto does not refresh the calibration range here.
        /// </summary>
        public async Task<UsbCommandResult> SetClutchModeRuntimeAsync(ClutchMode clutchMode)
        {
            var deviceApi = Device;
            if (deviceApi is null || !deviceApi.IsConnected)
                return UsbCommandResult.DeviceUnavailable();
            if ((int)clutchMode == 255)
                return UsbCommandResult.Fail("Unsupported clutch mode.");

            Logger.LogInformation("Writing clutch mode runtime override to device memory: {0}", clutchMode.ToDisplay());
            var runtimeResult = await WriteAndReadAsync(StructHelper.GetBytes(new SetClutchModeRuntimeCommand(clutchMode)), false);
            if (!runtimeResult.Success || runtimeResult.Data is null || runtimeResult.Data.Length < 2)
                return runtimeResult.Success ? UsbCommandResult.Fail("The device returned an incomplete runtime clutch mode response.") : runtimeResult;
            if (runtimeResult.Data[1] != (int)clutchMode)
                return UsbCommandResult.Fail("The device did not confirm the requested runtime clutch mode.");
            CurrentClutchMode = clutchMode;
            Logger.LogDebug("Rec runtime Clutch Mode from wheel - Clutch Mode - {0}", CurrentClutchMode.Value.ToDisplay());
            return runtimeResult;
        }

        /// <summary>
        /// Writes one clutch's dead zone and stores the two echoed bytes, clamped to 0 to 49, under
        /// that clutch; a reply shorter than 3 bytes leaves the cached values unchanged.
        /// </summary>
        public override async Task SetDeadzonesAsync(Clutch clutch, int min, int max)
        {
            var deviceApi = Device;
            if (deviceApi is null || !deviceApi.IsConnected)
                return;
            Logger.LogDebug("Setting {0} Clutch DZ Min/Max to {1}/{2}", clutch, min, max);
            var usbCmdResult = await WriteAndReadAsync(StructHelper.GetBytes(new SetClutchDeadZoneCommand(clutch, min, max)), false);
            if (!usbCmdResult.Success || usbCmdResult.Data is null || usbCmdResult.Data.Length < 3)
                return;

            // Right maps to the clutch 2 fields and Left to the clutch 1 fields, matching
            // GetClutchDeadZones; any other Clutch value stores nothing.
            switch (clutch)
            {
                case Clutch.Right:
                    Clutch2DzMin = Math.Clamp(usbCmdResult.Data[1], (byte)0, (byte)MaxDzInputValue);
                    Clutch2DzMax = Math.Clamp(usbCmdResult.Data[2], (byte)0, (byte)MaxDzInputValue);
                    Logger.LogDebug("Rec {0} Clutch DZ from wheel Min/Max {1}/{2}", clutch, Clutch2DzMin, Clutch2DzMax);
                    break;
                case Clutch.Left:
                    Clutch1DzMin = Math.Clamp(usbCmdResult.Data[1], (byte)0, (byte)MaxDzInputValue);
                    Clutch1DzMax = Math.Clamp(usbCmdResult.Data[2], (byte)0, (byte)MaxDzInputValue);
                    Logger.LogDebug("Rec {0} Clutch DZ from wheel Min/Max {1}/{2}", clutch, Clutch1DzMin, Clutch1DzMax);
                    break;
            }
        }

        // Set device to be ready for a fw update
        public async Task SetEnterDfu()
        {
            var deviceApi = Device;
            if (deviceApi is null || !deviceApi.IsConnected)
                return;

            Logger.LogDebug("Sending Enter DFU to wheel");
            // The connection state is remembered and switched to Transitioning before the write,
            // so it can be restored if the write fails; on success it stays Transitioning.
            var previousState = DeviceViewModel?.ConnectionState;
            if (DeviceViewModel is not null)
                DeviceViewModel.ConnectionState = SimOs.Core.Devices.State.DeviceConnectionState.Transitioning;
            // Sent with WriteAsync rather than WriteAndReadAsync, so no reply is read.
            var enterDfuResult = await WriteAsync(StructHelper.GetBytes(new BasicCommand(114)));
            if (!enterDfuResult.Success)
            {
                // On failure, the earlier state comes back only if one was captured, and any
                // planned reconnect is cancelled.
                if (DeviceViewModel is not null && previousState is not null)
                    DeviceViewModel.ConnectionState = previousState.Value;
                DeviceViewModel?.CancelPlannedReconnect();
            }
        }
    }
}
