/*
 * Runs one import of a wheel's legacy settings and backs the screen that starts it. Import first
 * picks a read route from the wheel, which may end at a firmware-update offer or a restart prompt.
 * It then reads through the importer, showing each progress step in StatusText. Readable settings
 * are shown as rows for the user to confirm, then written back through the wheel's writer. IsBusy
 * and the stored cancellation source tie Import to Cancel, and IsBusy also gates both the command
 * and IsAvailable.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.LegacySettings;
using SimOs.Core.Devices.State;
using SimOs.Models.Enums;
using SimOs.Resources.Strings;
using SimOs.Services;

namespace SimOs.ViewModels
{
    /// <summary>
    /// Runs one legacy import: reads the wheel, shows what it will write, and writes it back. Which
    /// device can be imported is decided by manager assignment, never by reading a device.
    /// </summary>
    [ServiceRegistration(Lifetime.Transient)]
    public sealed partial class LegacySettingsImportViewModel : ObservableObject
    {
        private readonly IDeviceManagerService _deviceManager;
        private readonly ILegacySettingsImportPrompts _prompts;
        private readonly LegacySettingsImporter _importer;
        /// <summary>
        /// Builds the wheel wrapper for a device at the start of each import, so each run works on
        /// a fresh wheel.
        /// </summary>
        private readonly Func<DeviceViewModel, ILegacySettingsWheel> _createWheel;
        /// <summary>
        /// Set only while an import runs, so Cancel has a token source to signal; null otherwise.
        /// </summary>
        private CancellationTokenSource? _cancellation;

        /// <summary>
        /// Uses DeviceLegacySettingsWheel over the device manager as the wheel factory.
        /// </summary>
        public LegacySettingsImportViewModel(
            IDeviceManagerService deviceManager,
            IDeliberateRecoveryTrips trips,
            ILegacySettingsImportPrompts prompts)
            : this(deviceManager, trips, prompts,
                device => new DeviceLegacySettingsWheel(deviceManager, device))
        {
        }

        /// <summary>
        /// Accepts any wheel factory in place of the default one; the trips go only to the importer
        /// this view model owns.
        /// </summary>
        internal LegacySettingsImportViewModel(
            IDeviceManagerService deviceManager,
            IDeliberateRecoveryTrips trips,
            ILegacySettingsImportPrompts prompts,
            Func<DeviceViewModel, ILegacySettingsWheel> createWheel)
        {
            ArgumentNullException.ThrowIfNull(deviceManager);
            ArgumentNullException.ThrowIfNull(prompts);
            ArgumentNullException.ThrowIfNull(createWheel);
            _deviceManager = deviceManager;
            _prompts = prompts;
            _importer = new LegacySettingsImporter(trips);
            _createWheel = createWheel;
        }

        /// <summary>
        /// Changing the device re-raises IsAvailable, because availability depends on the device's
        /// adapter and connection state.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsAvailable))]
        public partial DeviceViewModel? Device { get; set; }

        /// <summary>
        /// A change refreshes both the Import command's enabled state through CanImport and
        /// IsAvailable.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
        [NotifyPropertyChangedFor(nameof(IsAvailable))]
        public partial bool IsBusy { get; set; }

        [ObservableProperty]
        public partial string? StatusText { get; set; }

        /// <summary>
        /// Opens firmware update when a wheel is assigned to the wrong driver.
        /// </summary>
        public Func<Task>? OpenFirmwareUpdate { get; set; }

        /// <summary>
        /// The adapter is looked up by the device's AdapterId. A SimOs adapter counts only when it
        /// has VNextProtocolCaps and the device is in app mode, and a recovery adapter only when
        /// the device is in recovery mode. Any other adapter, no adapter, no device, or a running
        /// import gives false.
        /// </summary>
        public bool IsAvailable =>
            !IsBusy &&
            Device is { } device &&
            _deviceManager.GetUsbDeviceAdapterById(device.AdapterId) switch
            {
                SimOsUsbDeviceAdapter { VNextProtocolCaps: not null } =>
                    device.ConnectionState == DeviceConnectionState.ConnectedAppMode,
                RecoveryUsbDeviceAdapter =>
                    device.ConnectionState == DeviceConnectionState.ConnectedRecoveryMode,
                _ => false
            };

        /// <summary>
        /// Re-evaluates the current assigned wheel after assignment, connection, or write changes.
        /// </summary>
        public void Refresh() => OnPropertyChanged(nameof(IsAvailable));

        /// <summary>
        /// Rows shown for confirmation, in wheel order, built only from what the wheel decoded.
        /// </summary>
        internal static IReadOnlyList<LegacySettingRow> RowsFor(LegacyWheelSettings settings) =>
            [.. LegacySettingsImporter.WrittenSettings
                .Select(setting => new LegacySettingRow(LabelFor(setting), ValueFor(setting, settings)))];

        /// <summary>
        /// Any setting not matched above, including values outside the listed ones, is labelled as
        /// the start animation.
        /// </summary>
        private static string LabelFor(LegacySetting setting) => setting switch
        {
            LegacySetting.BitePoint => DeviceFirmwareStrings.LegacyImport_Row_BitePoint,
            LegacySetting.MasterClutch => DeviceFirmwareStrings.LegacyImport_Row_MasterClutch,
            LegacySetting.ClutchMode => DeviceFirmwareStrings.LegacyImport_Row_ClutchMode,
            LegacySetting.RightClutchDeadzones => DeviceFirmwareStrings.LegacyImport_Row_RightDeadzones,
            LegacySetting.LeftClutchDeadzones => DeviceFirmwareStrings.LegacyImport_Row_LeftDeadzones,
            LegacySetting.EncoderPressTiming => DeviceFirmwareStrings.LegacyImport_Row_EncoderPressTiming,
            LegacySetting.EncoderPulseWidth => DeviceFirmwareStrings.LegacyImport_Row_EncoderPulseWidth,
            LegacySetting.LedBrightness => DeviceFirmwareStrings.LegacyImport_Row_LedBrightness,
            _ => DeviceFirmwareStrings.LegacyImport_Row_StartAnimation
        };

        private static string ValueFor(LegacySetting setting, LegacyWheelSettings settings)
        {
            // Numbers and format strings use the current UI culture, so a bite point of 12.5 may
            // show as "12,5" under a comma-decimal culture.
            var culture = CultureInfo.CurrentCulture;
            // MasterClutch reads as Left only when it equals 2; every other value shows as Right.
            // ClutchMode is cast to the enum before display, so an undefined byte depends on
            // ToDisplay.
            return setting switch
            {
                LegacySetting.BitePoint => settings.BitePoint.ToString("0.0", culture),
                LegacySetting.MasterClutch => settings.MasterClutch == 2
                    ? DeviceFirmwareStrings.LegacyImport_Value_Left
                    : DeviceFirmwareStrings.LegacyImport_Value_Right,
                LegacySetting.ClutchMode => ((ClutchMode)settings.ClutchMode).ToDisplay(),
                LegacySetting.RightClutchDeadzones => string.Format(culture,
                    DeviceFirmwareStrings.LegacyImport_Value_Deadzones_Format,
                    settings.Clutch0DeadzoneMin, settings.Clutch0DeadzoneMax),
                LegacySetting.LeftClutchDeadzones => string.Format(culture,
                    DeviceFirmwareStrings.LegacyImport_Value_Deadzones_Format,
                    settings.Clutch1DeadzoneMin, settings.Clutch1DeadzoneMax),
                LegacySetting.EncoderPressTiming => EncoderTiming(settings.EncoderMode, culture),
                LegacySetting.EncoderPulseWidth => string.Format(culture,
                    DeviceFirmwareStrings.LegacyImport_Value_PulseWidth_Format, settings.EncoderPulseMs),
                LegacySetting.LedBrightness => settings.LedBrightness.ToString(culture),
                _ => settings.StartAnimationEnabled
                    ? DeviceFirmwareStrings.LegacyImport_Value_On
                    : DeviceFirmwareStrings.LegacyImport_Value_Off
            };
        }

        /// <summary>
        /// Each set bit in encoderMode becomes a one-based sweep number. For example, 0b00000101
        /// sets bits 0 and 2, giving the sweeps "1, 3" in the on-release text. A mode of zero sets
        /// no bits and shows the on-push text instead.
        /// </summary>
        private static string EncoderTiming(byte encoderMode, CultureInfo culture)
        {
            var sweeps = Enumerable.Range(0, 8)
                .Where(bit => (encoderMode & (1 << bit)) != 0)
                .Select(bit => bit + 1)
                .ToArray();
            return sweeps.Length == 0
                ? DeviceFirmwareStrings.LegacyImport_Value_EncoderOnPush
                : string.Format(culture,
                    DeviceFirmwareStrings.LegacyImport_Value_EncoderOnRelease_Format,
                    string.Join(", ", sweeps));
        }

        /// <summary>
        /// Why nothing was read, or null when the read found the wheel's settings.
        /// </summary>
        private static string? NothingToImport(LegacySettingsRead read) => read.Failure switch
        {
            LegacySettingsReadFailure.DidNotEnterRecovery =>
                DeviceFirmwareStrings.LegacyImport_Nothing_NoRecovery,
            LegacySettingsReadFailure.DidNotReturnToAppMode =>
                DeviceFirmwareStrings.LegacyImport_Nothing_NotReturned,
            LegacySettingsReadFailure.NoRoute =>
                DeviceFirmwareStrings.LegacyImport_Nothing_Unreadable,
            _ => read.Decoding switch
            {
                { Outcome: LegacySettingsOutcome.Found } => null,
                { Outcome: LegacySettingsOutcome.DifferentWheel, WheelType: { } wheelType } =>
                    string.Format(CultureInfo.CurrentCulture,
                        DeviceFirmwareStrings.LegacyImport_Nothing_DifferentWheel_Format,
                        wheelType.ToDisplay()),
                { Outcome: LegacySettingsOutcome.Blank } => DeviceFirmwareStrings.LegacyImport_Nothing_Blank,
                { Outcome: LegacySettingsOutcome.ReadIncomplete } =>
                    DeviceFirmwareStrings.LegacyImport_Nothing_ReadIncomplete,
                _ => DeviceFirmwareStrings.LegacyImport_Nothing_Unreadable
            }
        };

        /// <summary>
        /// Any step other than restarting or returning shows the reading status.
        /// </summary>
        private static string StatusFor(LegacySettingsReadStep step) => step switch
        {
            LegacySettingsReadStep.RestartingIntoRecovery =>
                DeviceFirmwareStrings.LegacyImport_Status_Restarting,
            LegacySettingsReadStep.ReturningToAppMode =>
                DeviceFirmwareStrings.LegacyImport_Status_Returning,
            _ => DeviceFirmwareStrings.LegacyImport_Status_Reading
        };

        /// <summary>
        /// Only a running import blocks the command; device availability is left to IsAvailable.
        /// </summary>
        private bool CanImport() => !IsBusy;

        [RelayCommand(CanExecute = nameof(CanImport))]
        private async Task ImportAsync()
        {
            // With no device the command returns without any prompt or status change.
            if (Device is not { } device)
            {
                return;
            }
            var wheel = _createWheel(device);
            // The route comes from the wheel alone, before anything is read or changed on the
            // device.
            var route = LegacySettingsImporter.RouteFor(wheel);
            if (route == LegacySettingsReadRoute.Unavailable)
            {
                return;
            }
            // The wheel cannot be read on its current driver. The handler is opened only if the
            // user accepts and one is set, and the import ends either way.
            if (route == LegacySettingsReadRoute.NeedsFirmwareUpdate)
            {
                if (await _prompts.OfferFirmwareUpdateAsync() && OpenFirmwareUpdate is not null)
                {
                    await OpenFirmwareUpdate();
                }
                return;
            }
            // Only the route that restarts the wheel into recovery asks for confirmation first;
            // other readable routes go straight to reading.
            if (route == LegacySettingsReadRoute.RestartIntoRecovery && !await _prompts.ConfirmRestartAsync())
            {
                return;
            }

            // Set before any await on the read, so the command is disabled and a second import
            // cannot start while this one runs.
            IsBusy = true;
            StatusText = null;
            using var cancellation = new CancellationTokenSource();
            // Exposes the token source to Cancel; the finally block clears this field before the
            // using statement disposes the source.
            _cancellation = cancellation;
            try
            {
                // Each step the importer reports replaces the status text with its matching
                // message.
                var read = await _importer.ReadAsync(
                    wheel, step => StatusText = StatusFor(step), cancellation.Token);
                StatusText = null;
                // Checked before NothingToImport, which has no Cancelled case and would otherwise
                // show a dialog for a user cancel.
                if (read.Failure == LegacySettingsReadFailure.Cancelled)
                {
                    StatusText = DeviceFirmwareStrings.LegacyImport_Status_Cancelled;
                    return;
                }
                // A null reason means no failure route matched and the decoding outcome is Found.
                // A DifferentWheel outcome without a WheelType falls through to the unreadable
                // message.
                if (NothingToImport(read) is { } reason)
                {
                    await _prompts.ShowNothingToImportAsync(reason);
                    return;
                }
                // Decoding is non-null here because a null decoding cannot match the Found
                // pattern; Settings is assumed present for a Found outcome.
                var settings = read.Decoding!.Settings!;
                if (!await _prompts.ConfirmImportAsync(RowsFor(settings)))
                {
                    return;
                }
                // No writer after a successful read is reported with the not-returned-to-app-mode
                // message.
                if (wheel.Writer is not { } writer)
                {
                    await _prompts.ShowNothingToImportAsync(DeviceFirmwareStrings.LegacyImport_Nothing_NotReturned);
                    return;
                }
                StatusText = DeviceFirmwareStrings.LegacyImport_Status_Saving;
                // ApplyAsync returns the settings that were not saved. If two settings fail, their
                // labels are joined with ", " into the not-saved message; an empty list shows
                // done.
                var notSaved = await LegacySettingsImporter.ApplyAsync(writer, settings);
                StatusText = notSaved.Count == 0
                    ? DeviceFirmwareStrings.LegacyImport_Status_Done
                    : string.Format(CultureInfo.CurrentCulture,
                        DeviceFirmwareStrings.LegacyImport_Status_NotSaved_Format,
                        string.Join(", ", notSaved.Select(LabelFor)));
            }
            finally
            {
                // Runs on every exit path, including early returns and exceptions, so the command
                // re-enables and Cancel stops targeting a disposed source.
                _cancellation = null;
                IsBusy = false;
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            // Does nothing when no import is running; otherwise it signals the token passed to the
            // importer's read.
            _cancellation?.Cancel();
        }
    }
}
