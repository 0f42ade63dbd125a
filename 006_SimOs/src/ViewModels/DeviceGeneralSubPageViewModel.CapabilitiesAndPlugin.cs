/*
 * Turns the current device adapter's state into bindable properties for the general device page:
 * Launch Guard status, clutch runtime-save status, section visibility based on capabilities,
 * clutch slider limits, and the companion plugin install flow. Most properties are recomputed on
 * every read by casting DeviceAdapter to SimOsUsbDeviceAdapter, so they fall back to false, empty
 * or default values when the adapter is null or another type. Telemetry staleness callbacks are
 * moved onto the UI dispatcher before Launch Guard status is refreshed. The companion plugin flow
 * refreshes presence, optionally installs through the component update service, then refreshes
 * again to decide which snackbar to show.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Devices;
using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Installer;
using SimOs.Core.Installer.Services;
using SimOs.Core.Logging;
using SimOs.Models.Enums;
using SimOs.Shared.Devices;
using SimOs.Models.Interfaces;
using SimOs.Services;
using Wpf.Ui.Controls;

namespace SimOs.ViewModels
{
    public partial class DeviceGeneralSubPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Calls ResolveLaunchGuardStatusState on every read, so the text is only as current as the
        /// last change notification. Any state not listed here falls through to the Off string.
        /// </summary>
        public string LaunchGuardStatusText => ResolveLaunchGuardStatusState() switch
        {
            LaunchGuardStatusState.SimHub => SimOs.Resources.Strings.DeviceGeneralStrings.LaunchGuard_Status_SimHub,
            LaunchGuardStatusState.Active => SimOs.Resources.Strings.DeviceGeneralStrings.LaunchGuard_Status_Active,
            LaunchGuardStatusState.Armed => SimOs.Resources.Strings.DeviceGeneralStrings.LaunchGuard_Status_Armed,
            LaunchGuardStatusState.WaitingForTelemetry => SimOs.Resources.Strings.DeviceGeneralStrings.LaunchGuard_Status_WaitingForTelemetry,
            _ => SimOs.Resources.Strings.DeviceGeneralStrings.LaunchGuard_Status_Off
        };

        /// <summary>
        /// Always raises the change notification so the binding re-reads the text, but logs only
        /// when the resolved state differs from the last logged one. Repeated refreshes with an
        /// unchanged state therefore write nothing to the log.
        /// </summary>
        private void RefreshLaunchGuardStatus()
        {
            OnPropertyChanged(nameof(LaunchGuardStatusText));

            var state = ResolveLaunchGuardStatusState();
            if (_loggedLaunchGuardStatusState == state)
            {
                return;
            }

            _loggedLaunchGuardStatusState = state;
            // The logged Id is null when the adapter is not a SimOsUsbDeviceAdapter.
            _logger?.LogInformation(
                "Launch Guard status resolved to {Status} for device {DeviceId}",
                state,
                (DeviceAdapter as SimOsUsbDeviceAdapter)?.Id);
        }

        /// <summary>
        /// The callback may arrive on a background thread. Dispatcher.Invoke re-enters this method
        /// synchronously on the UI thread so the change notification is raised there. Without an
        /// Application.Current dispatcher, the refresh runs directly on the calling thread.
        /// </summary>
        private void OnTelemetryStaleStateChanged(bool isStale)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() => OnTelemetryStaleStateChanged(isStale));
                return;
            }

            RefreshLaunchGuardStatus();
        }

        /// <summary>
        /// True if the USB adapter reports on-wheel configuration or the reported Ultralink config
        /// mode is active. For a non-USB adapter both parts resolve to false.
        /// </summary>
        public bool OnWheelConfigurationIsActive =>
            (DeviceAdapter as SimOsUsbDeviceAdapter)?.IsOnWheelConfigurationActive == true ||
            ReportedConfigMode.IsActive;

        public bool ClutchControlsAreEditable => !OnWheelConfigurationIsActive;

        /// <summary>
        /// Each null step (no USB adapter, no Ultralink status) collapses to
        /// UltralinkConfigModeStatus.Inactive.
        /// </summary>
        private UltralinkConfigModeStatus ReportedConfigMode =>
            (DeviceAdapter as SimOsUsbDeviceAdapter)?.UltralinkStatus?.ConfigMode ??
            UltralinkConfigModeStatus.Inactive;

        /// <summary>
        /// Unsaved means either the local dirty flag is set or the device reports a runtime
        /// override. Both are ignored unless runtime clutch settings are supported.
        /// </summary>
        public bool ClutchModeIsUnsaved =>
            SupportsRuntimeClutchSettings &&
            (_clutchModeRuntimeDirty ||
             (DeviceAdapter as SimOsUsbDeviceAdapter)?.ClutchModeIsRuntimeOverride == true);

        public bool BitePointIsUnsaved =>
            SupportsRuntimeClutchSettings &&
            (_bitePointRuntimeDirty ||
             (DeviceAdapter as SimOsUsbDeviceAdapter)?.BitePointIsRuntimeOverride == true);

        /// <summary>
        /// Hidden only when unsaved runtime settings exist and nothing else needs reporting. In
        /// every other case ClutchSettingsStatusText has something to show.
        /// </summary>
        public bool ShowClutchSettingsStatus =>
            !HasUnsavedRuntimeClutchSettings ||
            OnWheelConfigurationIsActive ||
            ClutchSettingsSaveFailed ||
            ClutchSettingsOperationFailed;

        /// <summary>
        /// Checks in priority order: on-wheel configuration, then save failure, then apply failure,
        /// then unsaved versus saved. For example, if both failure flags are set, the save-failed
        /// text wins.
        /// </summary>
        public string ClutchSettingsStatusText
        {
            get
            {
                if (OnWheelConfigurationIsActive)
                {
                    return SimOs.Resources.Strings.DeviceGeneralStrings.Clutch_Runtime_OnWheelConfigurationStatus;
                }

                if (ClutchSettingsSaveFailed)
                {
                    return SimOs.Resources.Strings.DeviceGeneralStrings.Clutch_Runtime_SaveFailedStatus;
                }

                if (ClutchSettingsOperationFailed)
                {
                    return SimOs.Resources.Strings.DeviceGeneralStrings.Clutch_Runtime_ApplyFailedStatus;
                }

                return HasUnsavedRuntimeClutchSettings
                    ? SimOs.Resources.Strings.DeviceGeneralStrings.Clutch_Runtime_UnsavedStatus
                    : SimOs.Resources.Strings.DeviceGeneralStrings.Clutch_Runtime_SavedStatus;
            }
        }

        /// <summary>
        /// Empty when the adapter is not the USB adapter or reports no selectable wheel types.
        /// </summary>
        public IReadOnlyList<WheelType> WheelTypeOptions =>
            (DeviceAdapter as SimOsUsbDeviceAdapter)?.SelectableWheelTypes ??
            Array.Empty<WheelType>();

        // Capability flags — toggle UI sections based on hardware features
        public bool ShowEncoderSettings => DeviceAdapter?.HasCapability<EncoderCapability>() == true;
        public bool ShowLedSource => DeviceAdapter?.HasCapability<LedSourceCapability>() == true;
        public bool ShowLedSection => ShowLedSource; // Maps to XAML section

        public bool IsLedSourceAuto => CurrentLedSourceMode == LedSourceMode.Auto;
        public bool IsLedSourceSimOs => CurrentLedSourceMode == LedSourceMode.ForceSimOs;
        public bool IsLedSourceSimHub => CurrentLedSourceMode == LedSourceMode.ForceSimHub;

        /// <summary>
        /// The install or update button appears only for NotInstalled, SupersededPluginPresent and
        /// UpdateAvailable. Installed and SimHubNotInstalled hide it.
        /// </summary>
        public bool ShowInstallCompanionPluginButton =>
            CompanionPluginPresence is AtsrPluginPresence.NotInstalled
                or AtsrPluginPresence.SupersededPluginPresent
                or AtsrPluginPresence.UpdateAvailable;

        /// <summary>
        /// Presence values not listed here produce an empty status string.
        /// </summary>
        public string CompanionPluginStatusText => CompanionPluginPresence switch
        {
            AtsrPluginPresence.Installed => SimOs.Resources.Strings.DeviceGeneralStrings.Led_Companion_InstalledStatus,
            AtsrPluginPresence.NotInstalled => SimOs.Resources.Strings.DeviceGeneralStrings.Led_Companion_NotInstalledStatus,
            AtsrPluginPresence.SimHubNotInstalled => SimOs.Resources.Strings.DeviceGeneralStrings.Led_Companion_SimHubMissingStatus,
            AtsrPluginPresence.SupersededPluginPresent => SimOs.Resources.Strings.DeviceGeneralStrings.Led_Companion_SupersededStatus,
            AtsrPluginPresence.UpdateAvailable => SimOs.Resources.Strings.DeviceGeneralStrings.Led_Companion_UpdateAvailableStatus,
            _ => string.Empty
        };

        public string CompanionPluginActionButtonText =>
            CompanionPluginPresence == AtsrPluginPresence.UpdateAvailable
                ? SimOs.Resources.Strings.DeviceGeneralStrings.Led_Companion_UpdateButton
                : SimOs.Resources.Strings.DeviceGeneralStrings.Led_Companion_InstallButton;

        /// <summary>
        /// Leaves CompanionPluginPresence unchanged when no plugin service is available.
        /// </summary>
        public void RefreshCompanionPluginStatus()
        {
            if (_atsrPluginService != null)
            {
                CompanionPluginPresence = _atsrPluginService.GetPresence();
            }
        }

        /// <summary>
        /// The synchronous read sets a value immediately, and the awaited result then overwrites
        /// it. The property can therefore change twice in one call.
        /// </summary>
        public async Task RefreshCompanionPluginStatusAsync()
        {
            RefreshCompanionPluginStatus();

            if (_atsrPluginService != null)
            {
                var presence = await _atsrPluginService.GetPresenceAsync();
                CompanionPluginPresence = presence;
            }
        }

        /// <summary>
        /// If SimHub is missing, only a caution snackbar is shown and no install is attempted.
        /// Otherwise an install runs only when the presence would also show the install button.
        /// </summary>
        internal async Task PromptCompanionInstallIfMissingAsync()
        {
            await RefreshCompanionPluginStatusAsync();

            if (CompanionPluginPresence == AtsrPluginPresence.SimHubNotInstalled)
            {
                _snackbarService?.Show(
                    SimOs.Resources.Strings.DeviceGeneralStrings.Led_Companion_Title,
                    SimOs.Resources.Strings.DeviceGeneralStrings.Led_Companion_SimHubMissingSnackbar,
                    ControlAppearance.Caution,
                    null,
                    TimeSpan.FromSeconds(5));
                return;
            }

            if (ShowInstallCompanionPluginButton)
            {
                await InstallCompanionPluginAsync();
            }
        }

        /// <summary>
        /// The toolkit generates InstallCompanionPluginCommand from this method for binding.
        /// </summary>
        [RelayCommand]
        private async Task InstallCompanionPluginAsync()
        {
            // Without the update service the command does nothing and shows no feedback.
            if (_componentUpdateService == null)
            {
                return;
            }

            try
            {
                await _componentUpdateService.RunBlockingAsync(
                    InstallerComponentFlags.AtsrPlugin,
                    title: SimOs.Resources.Strings.DeviceGeneralStrings.Led_Companion_Title,
                    successTitle: SimOs.Resources.Strings.DeviceGeneralStrings.Led_Companion_Title,
                    successMessage: SimOs.Resources.Strings.DeviceGeneralStrings.Led_Companion_InstallSuccessMessage);
            }
            catch (Exception ex)
            {
                // Presence is refreshed before the error is shown, so the status text reflects
                // whatever the failed install left behind.
                await RefreshCompanionPluginStatusAsync();
                _snackbarService?.Show(
                    SimOs.Resources.Strings.DeviceGeneralStrings.Led_Companion_Title,
                    string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        SimOs.Resources.Strings.DeviceGeneralStrings.Led_Companion_InstallFailedFormat,
                        ex.Message),
                    ControlAppearance.Danger,
                    null,
                    TimeSpan.FromSeconds(5));
                return;
            }

            await RefreshCompanionPluginStatusAsync();

            // The install call returned normally, but the presence still asks for an install or
            // update, so a caution snackbar is shown instead of relying on the success message
            // alone.
            if (ShowInstallCompanionPluginButton)
            {
                _snackbarService?.Show(
                    SimOs.Resources.Strings.DeviceGeneralStrings.Led_Companion_Title,
                    SimOs.Resources.Strings.DeviceGeneralStrings.Led_Companion_NotInstalledWarning,
                    ControlAppearance.Caution,
                    null,
                    TimeSpan.FromSeconds(5));
            }
        }

        /// <summary>
        /// Startup animation stays hidden until the inline preview is supported
        /// for the target device.
        /// </summary>
        public bool ShowStartupAnimation
        {
            get
            {
                var adapter = DeviceAdapter as SimOsUsbDeviceAdapter;
                // Both the device's LED animation support and the preview support must be true; a
                // non-USB adapter hides the section.
                return adapter?.LedAnimationSupported == true && StartupAnimationPreviewSupported;
            }
        }

        public bool ShowDeadzoneSettings => DeviceAdapter?.GetCapability<ClutchCapability>()?.SupportsDeadzones == true;
        public bool ShowUuid => DeviceAdapter?.GetCapability<IdentityCapability>()?.HasUuid == true;
        public bool ShowDeveloperTools => DeviceAdapter is SimOsUsbDeviceAdapter;

        /// <summary>
        /// Without a clutch capability, the sliders use 1 to 99 in steps of 1 for the bite point
        /// and 0 to 49 for the deadzone.
        /// </summary>
        public double BitePointMin => DeviceAdapter?.GetCapability<ClutchCapability>()?.BitePointMin ?? 1;
        public double BitePointMax => DeviceAdapter?.GetCapability<ClutchCapability>()?.BitePointMax ?? 99;
        public double BitePointStep => DeviceAdapter?.GetCapability<ClutchCapability>()?.BitePointStep ?? 1.0;
        public int DeadzoneMax => DeviceAdapter?.GetCapability<ClutchCapability>()?.DeadzoneMax ?? 49;
        public int DeadzoneMin => DeviceAdapter?.GetCapability<ClutchCapability>()?.DeadzoneMin ?? 0;

        /// <summary>
        /// A null mode or ClutchMode.None hides the preview.
        /// </summary>
        public bool ClutchModePreviewIsVisible => CurrentClutchMode.HasValue && CurrentClutchMode.Value != ClutchMode.None;

        public bool ButtonModeIsEnabled => CurrentClutchMode == ClutchMode.Button;

        /// <summary>
        /// Launch mode counts as combined here, but MasterClutchIsVisible below is true only for
        /// Combined.
        /// </summary>
        public bool IsCombinedClutch => CurrentClutchMode == ClutchMode.Combined || CurrentClutchMode == ClutchMode.Launch;

        public bool MasterClutchIsVisible => CurrentClutchMode == ClutchMode.Combined;
    }
}
