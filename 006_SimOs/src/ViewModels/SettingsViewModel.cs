/*
 * Backs the Settings page. It copies saved application configuration into bindable properties and
 * writes user changes back through generated change handlers. It also drives the telemetry source,
 * game-install detection, plugin install and iRacing logging cards. On navigation to the page it
 * hooks the telemetry manager's change notifications and, on the first visit only, loads every
 * setting from configuration; the _isInitialized flag stops the change handlers from writing those
 * loads back. Configuration changes made elsewhere come back in through a configuration
 * subscription, guarded by a syncing flag so they are not re-applied. Changing the telemetry
 * source starts asynchronous game detection, and its result feeds the derived visibility and label
 * properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using SimOs.Core;
using SimOs.Core.Diagnostics;
using SimOs.Core.GameTelemetry;
using SimOs.Core.GameTelemetry.Detection;
using SimOs.Core.Installer;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.Models.Interfaces;
using SimOs.Resources.Strings;
using SimOs.Services;
using SimOs.Views.Pages;
using SimOs.Views.Windows;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Wpf.Ui;
using Wpf.Ui.Controls;
using CommunityToolkitRelayCommand = CommunityToolkit.Mvvm.Input.RelayCommandAttribute;
using CommunityToolkitAsyncRelayCommand = CommunityToolkit.Mvvm.Input.RelayCommandAttribute;

namespace SimOs.ViewModels
{
    /// <summary>
    /// ViewModel for the Settings page.
    /// Handles all settings management including updates, account, and telemetry settings.
    /// </summary>
    public partial class SettingsViewModel : ViewModelBase
    {
        private readonly SimOs.Services.IComponentUpdateService _componentUpdateService;
        private readonly SimOs.Services.IDeviceManagerService _deviceManagerService;
        private readonly DiagnosticsService _diagnosticsService;
        /// <summary>
        /// Optional. When null, DetectGameForSelectedApiAsync returns before detecting, so
        /// CurrentGameInstallInfo keeps whatever value it already had.
        /// </summary>
        private readonly IGameDetectionService? _gameDetectionService;
        /// <summary>
        /// Optional. When null, ConnectionState reports Inactive, ConnectionStatusMessage is empty,
        /// the Auto key passed to AutoTelemetrySource is null, and OnSelectedTelemetryApiChanged
        /// persists the choice but switches nothing.
        /// </summary>
        private readonly IGameTelemetryManager? _gameTelemetryManager;
        private readonly SimOs.Core.GameTelemetry.Detection.IIRacingTelemetryLoggingService? _iRacingTelemetryLoggingService;
        private readonly INavigationService _navigationService;
        private readonly PluginInstallService? _pluginInstallService;
        private readonly IThreadContextAwareSnackbarService _snackbarService;
        private readonly IFolderOpener _folderOpener;
        /// <summary>
        /// Kept only from the constructor; here it is used only to build the default
        /// TelemetryProcessingService when none is injected.
        /// </summary>
        private readonly TelemetryDispatcher? _telemetryDispatcher;
        /// <summary>
        /// Never null after construction, because the constructor falls back to a locally built
        /// TelemetryProcessingService.
        /// </summary>
        private readonly ITelemetryProcessingService _telemetryProcessing;
        /// <summary>
        /// Holds the telemetry manager cast to INotifyPropertyChanged while the page is showing, so
        /// OnNavigatedFromAsync can detach the same handler it attached. It is null while
        /// unsubscribed.
        /// </summary>
        private INotifyPropertyChanged? _gameTelemetryManagerNotify;
        /// <summary>
        /// The configuration instance whose PropertyChanged is hooked. It is compared by reference,
        /// so if ApplicationCore exposes a new configuration object, the old one is unhooked and
        /// the new one is hooked.
        /// </summary>
        private AppConfiguration? _subscribedAppConfiguration;
        /// <summary>
        /// Stays false until InitializeViewModel finishes. Every setting change handler returns
        /// early while it is false, so loading values from configuration does not write them back
        /// or show the saved snackbar.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// True only while OnAppConfigurationPropertyChanged copies telemetry values in. The
        /// telemetry change handlers check it and skip persisting or applying a value that came
        /// from configuration in the first place.
        /// </summary>
        private bool _isSyncingTelemetryFromConfiguration;

        /// <summary>
        /// True when the app release channel is anything other than Stable. Toggling it rewrites
        /// both the channel and the prefer-release-channel flag.
        /// </summary>
        [ObservableProperty]
        public partial bool IsAppBetaEnabled { get; set; }

        [ObservableProperty]
        public partial bool IsFirmwareBetaEnabled { get; set; }

        /// <summary>
        /// Set only by OnIsAppBetaEnabledChanged, to the inverse of the new beta value, so it
        /// appears after the user turns app beta off.
        /// </summary>
        [ObservableProperty]
        public partial bool IsBetaOptOutWarningVisible { get; set; }

        [ObservableProperty]
        public partial bool IsTelemetryEnabled { get; set; }

        /// <summary>
        /// Holds one of the keys in AvailableTelemetryApis, such as "Auto" or "IRacing". The
        /// derived visibility properties compare against these literal strings.
        /// </summary>
        [ObservableProperty]
        public partial string SelectedTelemetryApi { get; set; } = "None";

        [ObservableProperty]
        public partial bool IsStartMinimizedEnabled { get; set; }

        [ObservableProperty]
        public partial bool IsCloseToTrayEnabled { get; set; }

        [ObservableProperty]
        public partial bool IsStartWithWindowsEnabled { get; set; }

        [ObservableProperty]
        public partial bool IsAutoNavigateToDeviceEnabled { get; set; }

        [ObservableProperty]
        public partial bool IsDeveloperModeEnabled { get; set; }

        /// <summary>
        /// The four unit defaults apply only until InitializeViewModel replaces them with the
        /// configured units.
        /// </summary>
        [ObservableProperty]
        public partial MeasurementUnit SelectedTemperatureUnit { get; set; } = MeasurementUnit.Celsius;

        [ObservableProperty]
        public partial MeasurementUnit SelectedDistanceUnit { get; set; } = MeasurementUnit.Kilometres;

        [ObservableProperty]
        public partial MeasurementUnit SelectedVolumeUnit { get; set; } = MeasurementUnit.Litres;

        [ObservableProperty]
        public partial MeasurementUnit SelectedSpeedUnit { get; set; } = MeasurementUnit.KilometresPerHour;

        /// <summary>Detection result for the currently selected API. Null when not applicable or not yet resolved.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowGameInstallSection))]
        [NotifyPropertyChangedFor(nameof(ShowGameInstallDetails))]
        [NotifyPropertyChangedFor(nameof(ShowPluginCard))]
        [NotifyPropertyChangedFor(nameof(ShowPluginDetails))]
        [NotifyPropertyChangedFor(nameof(ShowConnectionStatus))]
        [NotifyPropertyChangedFor(nameof(ShowInstallPluginButton))]
        [NotifyPropertyChangedFor(nameof(ShowSimHubWarning))]
        [NotifyPropertyChangedFor(nameof(PluginStatusDescription))]
        [NotifyPropertyChangedFor(nameof(DetectionSourceBadge))]
        [NotifyPropertyChangedFor(nameof(UpdateAvailable))]
        [NotifyPropertyChangedFor(nameof(PluginActionLabel))]
        public partial GameInstallInfo? CurrentGameInstallInfo { get; set; }

        /// <summary>True while an async game detection is running.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowGameInstallDetails))]
        [NotifyPropertyChangedFor(nameof(ShowPluginDetails))]
        public partial bool IsDetectingGame { get; set; }

        /// <summary>Status of the iRacing <c>app.ini</c> 360 Hz logging line.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowEnableIRacingLog360HzButton))]
        [NotifyPropertyChangedFor(nameof(IRacingLog360HzStatusDescription))]
        public partial IRacingLog360HzState IRacingLog360HzStatus { get; set; }

        // ── Derived card-visibility properties ────────────────────────────────

        /// <summary>True when the selected API requires a game path; false for None, Debug, or Auto.</summary>
        public bool ShowGameInstallSection =>
            SelectedTelemetryApi is not ("None" or "Debug" or "Auto");

        /// <summary>
        /// Hidden while detection runs so details from a previous game are not shown during a
        /// lookup.
        /// </summary>
        public bool ShowGameInstallDetails => ShowGameInstallSection && !IsDetectingGame;

        /// <summary>True when the selected or auto-resolved game is the one with a plugin.</summary>
        public bool ShowPluginCard => ResolvedTelemetryGameKey == "rFactor2";

        /// <summary>
        /// Like ShowGameInstallDetails, this is false during detection even when the plugin game is
        /// selected.
        /// </summary>
        public bool ShowPluginDetails => ShowPluginCard && !IsDetectingGame;

        /// <summary>True when an API is actively selected, including Auto; false only for None and Debug.</summary>
        public bool ShowConnectionStatus =>
            SelectedTelemetryApi is not ("None" or "Debug");

        /// <summary>
        /// The button appears only for an installed game whose plugin is missing, a SimHub plugin,
        /// unknown, or has an update. For example, PluginStatus.Ours with no update available hides
        /// it.
        /// </summary>
        public bool ShowInstallPluginButton =>
            CurrentGameInstallInfo is { IsInstalled: true } &&
            (CurrentGameInstallInfo.PluginStatus is PluginStatus.NotInstalled or PluginStatus.SimHub or PluginStatus.Unknown || CurrentGameInstallInfo.UpdateAvailable);

        /// <summary>
        /// A null install info counts as no update, so PluginActionLabel falls back to the install
        /// text.
        /// </summary>
        public bool UpdateAvailable => CurrentGameInstallInfo?.UpdateAvailable ?? false;

        public string PluginActionLabel => UpdateAvailable
            ? SettingsStrings.Telemetry_Plugin_ActionUpdate
            : SettingsStrings.Telemetry_Plugin_ActionInstall;

        /// <summary>
        /// Drives the warning shown when the game currently has a SimHub plugin instead of this
        /// app's own plugin.
        /// </summary>
        public bool ShowSimHubWarning =>
            CurrentGameInstallInfo?.PluginStatus == PluginStatus.SimHub;

        /// <summary>
        /// A null install info, or a status with no arm here, yields an empty string through the
        /// discard arm.
        /// </summary>
        public string PluginStatusDescription => CurrentGameInstallInfo?.PluginStatus switch
        {
            PluginStatus.Ours => UpdateAvailable
                ? SettingsStrings.Telemetry_Plugin_StatusOursUpdateAvailable
                : SettingsStrings.Telemetry_Plugin_StatusOurs,
            PluginStatus.SimHub => SettingsStrings.Telemetry_Plugin_StatusSimHub,
            PluginStatus.Unknown => SettingsStrings.Telemetry_Plugin_StatusUnknown,
            PluginStatus.NotInstalled => SettingsStrings.Telemetry_Plugin_StatusNotInstalled,
            _ => string.Empty,
        };

        /// <summary>
        /// Only Steam, registry and manual sources get a badge. Any other source, or no info at
        /// all, gives an empty string.
        /// </summary>
        public string DetectionSourceBadge => CurrentGameInstallInfo?.Source switch
        {
            DetectionSource.Steam => SettingsStrings.Telemetry_Detection_SourceSteam,
            DetectionSource.Registry => SettingsStrings.Telemetry_Detection_SourceRegistry,
            DetectionSource.Manual => SettingsStrings.Telemetry_Detection_SourceManual,
            _ => string.Empty,
        };

        /// <summary>True when the iRacing logging (app.ini) card should be visible.</summary>
        public bool ShowIRacingLoggingCard => SelectedTelemetryApi == "IRacing";

        /// <summary>
        /// The enable button is offered only for Disabled or Unknown. Enabled and FileNotFound both
        /// hide it.
        /// </summary>
        public bool ShowEnableIRacingLog360HzButton =>
            IRacingLog360HzStatus is IRacingLog360HzState.Disabled or IRacingLog360HzState.Unknown;

        /// <summary>
        /// Maps each known logging state to its localized status text; any other value gives an
        /// empty string.
        /// </summary>
        public string IRacingLog360HzStatusDescription => IRacingLog360HzStatus switch
        {
            IRacingLog360HzState.Enabled => SettingsStrings.Telemetry_IRacingLogging_StatusEnabled,
            IRacingLog360HzState.Disabled => SettingsStrings.Telemetry_IRacingLogging_StatusDisabled,
            IRacingLog360HzState.FileNotFound => SettingsStrings.Telemetry_IRacingLogging_StatusFileNotFound,
            IRacingLog360HzState.Unknown => SettingsStrings.Telemetry_IRacingLogging_StatusUnknown,
            _ => string.Empty,
        };

        /// <summary>
        /// Passes the selected key together with the manager's auto-detected key, or null if there
        /// is no manager, to AutoTelemetrySource. The result is compared with "rFactor2" for the
        /// plugin card and against detection results to discard stale ones.
        /// </summary>
        private string ResolvedTelemetryGameKey =>
            AutoTelemetrySource.ResolveGameKey(SelectedTelemetryApi, _gameTelemetryManager?.AutoGameKey);

        /// <summary>
        /// Reads live from the manager. The view is told of changes through
        /// OnGameTelemetryManagerPropertyChanged, which re-raises the change under this name.
        /// </summary>
        public TelemetryConnectionState ConnectionState => _gameTelemetryManager?.ConnectionState ?? TelemetryConnectionState.Inactive;

        public string ConnectionStatusMessage => _gameTelemetryManager?.ConnectionStatusMessage ?? string.Empty;
        
        /// <summary>
        /// List of available telemetry APIs for the dropdown.
        /// Uses localized display names from SettingsStrings.
        /// </summary>
        public List<TelemetryApiOption> AvailableTelemetryApis { get; } = new()
        {
            new TelemetryApiOption("Auto", AutoTelemetrySource.FormatLabel(null)),
            new TelemetryApiOption("None", SettingsStrings.Telemetry_Source_None),
            new TelemetryApiOption("Debug", SettingsStrings.Telemetry_Source_Debug),
            new TelemetryApiOption("IRacing", "iRacing"),
            new TelemetryApiOption("rFactor2", "rFactor 2"),
            new TelemetryApiOption("lmu", "Le Mans Ultimate"),
            new TelemetryApiOption("ac1", "Assetto Corsa"),
            new TelemetryApiOption("acc", "Assetto Corsa Competizione"),
            new TelemetryApiOption("acevo", "Assetto Corsa Evo"),
            new TelemetryApiOption("acrally", "Assetto Corsa Rally"),
            new TelemetryApiOption("ams2", "Automobilista 2")
        };

        /// <summary>
        /// List of available measurement unit options for dropdowns.
        /// </summary>
        public List<MeasurementUnitOption> TemperatureUnitOptions { get; } = new()
        {
            new MeasurementUnitOption(MeasurementUnit.Celsius, "Celsius (°C)"),
            new MeasurementUnitOption(MeasurementUnit.Fahrenheit, "Fahrenheit (°F)")
        };

        /// <summary>
        /// Distance, volume and speed each offer exactly two choices, pairing a metric unit with
        /// its imperial or US counterpart.
        /// </summary>
        public List<MeasurementUnitOption> DistanceUnitOptions { get; } = new()
        {
            new MeasurementUnitOption(MeasurementUnit.Kilometres, "Kilometres (km)"),
            new MeasurementUnitOption(MeasurementUnit.Miles, "Miles (mi)")
        };

        public List<MeasurementUnitOption> VolumeUnitOptions { get; } = new()
        {
            new MeasurementUnitOption(MeasurementUnit.Litres, "Litres (L)"),
            new MeasurementUnitOption(MeasurementUnit.UsGallons, "US Gallons (gal)")
        };

        public List<MeasurementUnitOption> SpeedUnitOptions { get; } = new()
        {
            new MeasurementUnitOption(MeasurementUnit.KilometresPerHour, "Kilometres per hour (km/h)"),
            new MeasurementUnitOption(MeasurementUnit.MilesPerHour, "Miles per hour (mph)")
        };

        /// <summary>
        /// View model for the account backup (settings, wheel maps) section of the Settings page.
        /// </summary>
        public AccountBackupViewModel? AccountBackup { get; }

        /// <summary>
        /// Command to open the Account page.
        /// </summary>
        [CommunityToolkitRelayCommand]
        private void OpenAccount()
        {
            // Navigates through the injected navigation service to AccountPage; nothing is saved
            // here.
            _navigationService.Navigate(typeof(AccountPage));
        }

        /// <summary>
        /// Every service after folderOpener is optional and may be null; each feature that needs
        /// one checks for it before use. If telemetryProcessing is omitted, a
        /// TelemetryProcessingService is built from the same core, device manager, dispatcher and
        /// telemetry manager.
        /// </summary>
        public SettingsViewModel(
            ApplicationCore applicationCore,
            INavigationService navigationService,
            IComponentUpdateService componentUpdateService,
            DiagnosticsService diagnosticsService,
            IThreadContextAwareSnackbarService snackbarService,
            IDeviceManagerService deviceManagerService,
            IFolderOpener folderOpener,
            TelemetryDispatcher? telemetryDispatcher = null,
            IGameTelemetryManager? gameTelemetryManager = null,
            IGameDetectionService? gameDetectionService = null,
            PluginInstallService? pluginInstallService = null,
            SimOs.Core.GameTelemetry.Detection.IIRacingTelemetryLoggingService? iRacingTelemetryLoggingService = null,
            AccountBackupViewModel? accountBackup = null,
            ITelemetryProcessingService? telemetryProcessing = null)
        {
            // Assigned through the init-only setter, which goes through SetProperty and so raises
            // PropertyChanged for ApplicationCore.
            ApplicationCore = applicationCore;
            _navigationService = navigationService;
            _componentUpdateService = componentUpdateService;
            _diagnosticsService = diagnosticsService;
            _snackbarService = snackbarService;
            _deviceManagerService = deviceManagerService;
            _folderOpener = folderOpener;
            _telemetryDispatcher = telemetryDispatcher;
            _gameTelemetryManager = gameTelemetryManager;
            _gameDetectionService = gameDetectionService;
            _pluginInstallService = pluginInstallService;
            _iRacingTelemetryLoggingService = iRacingTelemetryLoggingService;
            AccountBackup = accountBackup;
            // The fallback gets the same optional dispatcher and manager, which may themselves be
            // null.
            _telemetryProcessing = telemetryProcessing
                ?? new TelemetryProcessingService(applicationCore, deviceManagerService, telemetryDispatcher, gameTelemetryManager);
        }

        /// <summary>
        /// Gets the application core instance.
        /// </summary>
        public ApplicationCore ApplicationCore { get; private init => SetProperty(ref field, value); }

        /// <summary>
        /// Gets whether the bypass toggle should be visible (only in dev builds).
        /// </summary>
        public bool IsBypassToggleVisible => ApplicationCore.GetAppReleaseType() == ReleaseType.Dev;

        /// <summary>
        /// Gets the formatted application version string.
        /// </summary>
        public string AppVersion { get; private set => SetProperty(ref field, value); } = string.Empty;

        /// <summary>
        /// Called when the Settings page is loaded.
        /// Initializes the view model and its subscriptions.
        /// </summary>
        public override Task OnNavigatedToAsync()
        {
            // Subscribes on every visit and OnNavigatedFromAsync unsubscribes, so only one handler
            // is attached at a time. A manager that does not implement INotifyPropertyChanged is
            // simply not observed.
            if (_gameTelemetryManager is INotifyPropertyChanged notify)
            {
                _gameTelemetryManagerNotify = notify;
                _gameTelemetryManagerNotify.PropertyChanged += OnGameTelemetryManagerPropertyChanged;
            }

            // Manager changes made while the page was away were not observed, so both connection
            // bindings are refreshed on arrival.
            OnPropertyChanged(nameof(ConnectionState));
            OnPropertyChanged(nameof(ConnectionStatusMessage));
            // Refreshes the Auto option's label to the game the manager auto-detected, if any.
            RefreshAutoTelemetryLabel();

            // Settings load from configuration only on the first visit. Later visits keep the
            // current values, which the configuration subscription keeps up to date.
            if (!_isInitialized)
            {
                InitializeViewModel();
            }

            // Runs on every visit, but only re-subscribes when the configuration instance has
            // changed or was never hooked.
            EnsureAppConfigurationSubscription();

            // The backup section is optional; without it the navigation completes immediately.
            return AccountBackup?.OnNavigatedToAsync() ?? Task.CompletedTask;
        }

        public override Task OnNavigatedFromAsync()
        {
            // Only the manager subscription is removed here; the configuration subscription stays
            // attached across navigations.
            if (_gameTelemetryManagerNotify is not null)
            {
                _gameTelemetryManagerNotify.PropertyChanged -= OnGameTelemetryManagerPropertyChanged;
                _gameTelemetryManagerNotify = null;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Initializes the view model with current application settings.
        /// </summary>
        private void InitializeViewModel()
        {
            // The localized format string receives the version reported by ApplicationCore and is
            // formatted with the current UI culture.
            AppVersion = string.Format(
                CultureInfo.CurrentCulture,
                SettingsStrings.Version_Format,
                GetAssemblyVersion());

            // Any channel other than Stable counts as beta, so a Dev channel also shows the toggle
            // as on.
            IsAppBetaEnabled = ApplicationCore.AppConfiguration.AppReleaseChannel != ReleaseType.Stable;
            IsFirmwareBetaEnabled = ApplicationCore.AppConfiguration.FirmwareReleaseChannel != ReleaseType.Stable;
            IsTelemetryEnabled = ApplicationCore.AppConfiguration.TelemetryEnabled;
            // A null configured API becomes "None". This assignment fires
            // OnSelectedTelemetryApiChanged, which raises the visibility notifications and starts
            // detection, then returns before persisting because _isInitialized is still false.
            SelectedTelemetryApi = ApplicationCore.AppConfiguration.SelectedTelemetryApi ?? "None";
            IsDeveloperModeEnabled = ApplicationCore.AppConfiguration.EnableDeveloperMode;
            IsStartMinimizedEnabled = ApplicationCore.AppConfiguration.StartMinimized;
            IsCloseToTrayEnabled = ApplicationCore.AppConfiguration.CloseToTray;
            // Start-with-Windows is not stored in configuration. It is on exactly when the app's
            // value exists under the current user's Run key.
            IsStartWithWindowsEnabled = RegistryHelper.GetValue(RegistryHive.CurrentUser,
                @"Software\Microsoft\Windows\CurrentVersion\Run", "IXTADOR simOS") is not null;
            IsAutoNavigateToDeviceEnabled = ApplicationCore.AppConfiguration.AutoNavigateToDevice;
            SelectedTemperatureUnit = ApplicationCore.AppConfiguration.TemperatureUnit;
            SelectedDistanceUnit = ApplicationCore.AppConfiguration.DistanceUnit;
            SelectedVolumeUnit = ApplicationCore.AppConfiguration.VolumeUnit;
            SelectedSpeedUnit = ApplicationCore.AppConfiguration.SpeedUnit;

            // Set last, so that every assignment above reaches its change handler while it still
            // returns early.
            _isInitialized = true;
        }

        /// <summary>
        /// Shows a snackbar notification that the setting was saved.
        /// </summary>
        private void ShowSettingSavedSnackbar()
        {
            // A short, informational confirmation shown for two seconds after each setting is
            // written.
            _snackbarService.Show(
                SettingsStrings.Snackbar_Title,
                SettingsStrings.Snackbar_Saved,
                ControlAppearance.Info,
                null,
                TimeSpan.FromSeconds(2));
        }

        private void EnsureAppConfigurationSubscription()
        {
            var config = ApplicationCore.AppConfiguration;
            // Returns early when there is no configuration yet or when the same instance is
            // already hooked, which prevents duplicate handlers on repeated visits.
            if (config is null || ReferenceEquals(config, _subscribedAppConfiguration))
            {
                return;
            }

            // Unhooks the previous configuration object before switching, so a replaced instance
            // no longer pushes changes into this view model.
            if (_subscribedAppConfiguration is not null)
            {
                _subscribedAppConfiguration.PropertyChanged -= OnAppConfigurationPropertyChanged;
            }

            _subscribedAppConfiguration = config;
            _subscribedAppConfiguration.PropertyChanged += OnAppConfigurationPropertyChanged;
        }

        private void OnAppConfigurationPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only the telemetry enabled flag and selected API are mirrored back. Other settings
            // changed elsewhere are not re-read until a new view model is created.
            if (e.PropertyName is not (nameof(AppConfiguration.TelemetryEnabled)
                or nameof(AppConfiguration.SelectedTelemetryApi)))
            {
                return;
            }

            if (sender is not AppConfiguration config)
            {
                return;
            }

            // With the flag raised, the telemetry change handlers neither persist nor apply the
            // incoming values. The finally block lowers it even if a setter throws. Game detection
            // for a new API still starts, because OnSelectedTelemetryApiChanged begins it before
            // checking the flag.
            _isSyncingTelemetryFromConfiguration = true;
            try
            {
                IsTelemetryEnabled = config.TelemetryEnabled;
                SelectedTelemetryApi = config.SelectedTelemetryApi ?? "None";
            }
            finally
            {
                _isSyncingTelemetryFromConfiguration = false;
            }
        }

        private async Task ApplyTelemetryEnabledAsync(bool value)
        {
            try
            {
                // The snackbar appears only after the processing service finishes; if the call
                // throws, no confirmation is shown.
                await _telemetryProcessing.SetEnabledAsync(value);
                ShowSettingSavedSnackbar();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Detects the game install for the given API and updates the current install info.
        /// </summary>
        private async Task DetectGameForSelectedApiAsync(string apiKey)
        {
            // For iRacing the logging status is re-read synchronously before detection, so the
            // logging card reflects the current app.ini state.
            if (apiKey == "IRacing")
            {
                RefreshIRacingLog360HzStatus();
            }

            try
            {
                // For "Auto" this yields the auto-detected game's key, or a non-game key when
                // nothing is detected. Fixed selections pass through to their own key.
                var gameKey = AutoTelemetrySource.ResolveGameKey(apiKey, _gameTelemetryManager?.AutoGameKey);
                // Non-game keys clear the install info, which hides the install, plugin and
                // SimHub-warning content.
                if (gameKey is null or "None" or "Debug" or "Auto")
                {
                    CurrentGameInstallInfo = null;
                    return;
                }

                // Without a detection service the previous install info is left untouched.
                if (_gameDetectionService is null)
                {
                    return;
                }

                // Raising this hides the detail panels until the finally block lowers it, whether
                // detection succeeds or throws.
                IsDetectingGame = true;
                try
                {
                    var result = await _gameDetectionService.DetectAsync(gameKey);
                    // Discard stale result if the user switched telemetry API mid-flight.
                    if (gameKey == ResolvedTelemetryGameKey)
                    {
                        CurrentGameInstallInfo = result;
                    }
                }
                finally { IsDetectingGame = false; }
            }
            catch { }
        }


        private void RefreshIRacingLog360HzStatus()
        {
            // A missing logging service reports Unknown, which still shows the enable button;
            // EnableIRacingLog360Hz then does nothing.
            IRacingLog360HzStatus = _iRacingTelemetryLoggingService?.GetState() ?? IRacingLog360HzState.Unknown;
        }

        /// <summary>
        /// Switches the telemetry API, ignoring failures.
        /// </summary>
        private async Task SwitchTelemetryApiAsync(string apiKey)
        {
            try
            {
                // Only called from OnSelectedTelemetryApiChanged after it has checked that the
                // manager is not null. A failed switch is caught and produces no message.
                await _gameTelemetryManager!.SwitchApiAsync(apiKey);
            }
            catch { }
        }

        /// <summary>
        /// Re-raises manager changes under this view model's property names so bindings to
        /// ConnectionState and ConnectionStatusMessage update. Each handled name returns, so only
        /// one branch runs per event.
        /// </summary>
        private void OnGameTelemetryManagerPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IGameTelemetryManager.ConnectionState))
            {
                OnPropertyChanged(nameof(ConnectionState));
                return;
            }

            if (e.PropertyName == nameof(IGameTelemetryManager.ConnectionStatusMessage))
            {
                OnPropertyChanged(nameof(ConnectionStatusMessage));
                return;
            }

            // Several things depend on the auto-detected game: the Auto label and the plugin-card
            // properties. In Auto mode, detection is also rerun so the install info matches the
            // new game.
            if (e.PropertyName == nameof(IGameTelemetryManager.AutoGameKey))
            {
                RefreshAutoTelemetryLabel();
                OnPropertyChanged(nameof(ShowPluginCard));
                OnPropertyChanged(nameof(ShowPluginDetails));

                if (SelectedTelemetryApi == "Auto")
                {
                    _ = DetectGameForSelectedApiAsync(SelectedTelemetryApi);
                }
            }
        }

        private void RefreshAutoTelemetryLabel()
        {
            // Single requires exactly one "Auto" entry. The list is built with one, so this holds
            // unless that list is edited.
            var option = AvailableTelemetryApis.Single(option => option.Key == "Auto");
            // Updates the option's label in place instead of replacing the entry in the list.
            option.DisplayName = AutoTelemetrySource.FormatLabel(_gameTelemetryManager?.AutoGameKey);
        }

        /// <summary>
        /// Gets the application version.
        /// </summary>
        private string GetAssemblyVersion()
        {
            // Feeds the Version_Format string in InitializeViewModel.
            return ApplicationCore.Version;
        }

        [CommunityToolkitAsyncRelayCommand]
        private async Task BrowseGamePathAsync()
        {
            // Uses the detected game's display name in the dialog title, or a generic fallback
            // name when nothing has been detected.
            var gameName = CurrentGameInstallInfo?.DisplayName ?? SettingsStrings.Telemetry_InstallLocation_BrowseDialogFallbackName;
            var dialog = new OpenFolderDialog
            {
                Title = string.Format(
                    CultureInfo.CurrentCulture,
                    SettingsStrings.Telemetry_InstallLocation_BrowseDialogTitle,
                    gameName)
            };

            // ShowDialog returns a nullable bool; only an explicit true, meaning a folder was
            // confirmed, continues.
            if (dialog.ShowDialog() == true)
            {
                // The manual path is stored under the selected API key, and detection is rerun at
                // once so the install info and source badge show the chosen folder.
                _gameDetectionService?.SetManualPath(SelectedTelemetryApi, dialog.FolderName);
                await DetectGameForSelectedApiAsync(SelectedTelemetryApi);
            }
        }

        [CommunityToolkitAsyncRelayCommand]
        private async Task InstallPluginAsync()
        {
            // Needs both a detected install to target and the install service; otherwise the
            // command does nothing.
            if (CurrentGameInstallInfo is null || _pluginInstallService is null)
            {
                return;
            }

            // After a successful install, detection is rerun so plugin status, update flag and
            // button visibility refresh. An unsuccessful result leaves the card as it was.
            var installResult = await _pluginInstallService.InstallPluginAsync(CurrentGameInstallInfo);
            if (installResult.Success)
            {
                await DetectGameForSelectedApiAsync(SelectedTelemetryApi);
            }
        }

        [CommunityToolkitRelayCommand]
        private void EnableIRacingLog360Hz()
        {
            // Without the logging service the command is a no-op, with no message.
            if (_iRacingTelemetryLoggingService is null)
            {
                return;
            }

            var result = _iRacingTelemetryLoggingService.EnableLog360Hz();
            // The service's own message is shown: success uses a Success style for three seconds,
            // and failure uses Caution for six seconds.
            _snackbarService.Show(
                SettingsStrings.Snackbar_Title,
                result.Message,
                result.Success ? ControlAppearance.Success : ControlAppearance.Caution,
                null,
                TimeSpan.FromSeconds(result.Success ? 3 : 6));

            // Re-reads the state so the status text and the enable button follow what the service
            // actually wrote.
            RefreshIRacingLog360HzStatus();
        }

        #region Partial Methods - Setting Change Handlers

        /// <summary>
        /// Turning beta on selects the Beta channel and clears the prefer-release-channel flag.
        /// Turning it off returns to Stable and sets that flag.
        /// </summary>
        partial void OnIsAppBetaEnabledChanged(bool value)
        {
            if (!_isInitialized)
            {
                return;
            }

            if (value)
            {
                ApplicationCore.AppConfiguration.AppReleaseChannel = ReleaseType.Beta;
                ApplicationCore.AppConfiguration.AppPreferReleaseChannel = false;
            }
            else
            {
                ApplicationCore.AppConfiguration.AppReleaseChannel = ReleaseType.Stable;
                ApplicationCore.AppConfiguration.AppPreferReleaseChannel = true;
            }

            // The opt-out warning is visible only after beta was just switched off.
            IsBetaOptOutWarningVisible = !value;
            ShowSettingSavedSnackbar();
        }

        /// <summary>
        /// Mirrors the app beta handler for the firmware channel but has no warning to show.
        /// </summary>
        partial void OnIsFirmwareBetaEnabledChanged(bool value)
        {
            if (!_isInitialized)
            {
                return;
            }

            if (value)
            {
                ApplicationCore.AppConfiguration.FirmwareReleaseChannel = ReleaseType.Beta;
                ApplicationCore.AppConfiguration.FirmwarePreferReleaseChannel = false;
            }
            else
            {
                ApplicationCore.AppConfiguration.FirmwareReleaseChannel = ReleaseType.Stable;
                ApplicationCore.AppConfiguration.FirmwarePreferReleaseChannel = true;
            }

            ShowSettingSavedSnackbar();
        }

        /// <summary>
        /// Skipped during initial load and configuration sync. Otherwise the change is applied
        /// without waiting, and ApplyTelemetryEnabledAsync shows the snackbar on success.
        /// </summary>
        partial void OnIsTelemetryEnabledChanged(bool value)
        {
            if (!_isInitialized || _isSyncingTelemetryFromConfiguration)
            {
                return;
            }

            _ = ApplyTelemetryEnabledAsync(value);
        }

        /// <summary>
        /// These notifications are raised before the guard, so the visibility properties also
        /// refresh during initial load and when configuration pushes a new value.
        /// </summary>
        partial void OnSelectedTelemetryApiChanged(string value)
        {
            OnPropertyChanged(nameof(ShowGameInstallSection));
            OnPropertyChanged(nameof(ShowGameInstallDetails));
            OnPropertyChanged(nameof(ShowPluginCard));
            OnPropertyChanged(nameof(ShowPluginDetails));
            OnPropertyChanged(nameof(ShowConnectionStatus));
            OnPropertyChanged(nameof(ShowIRacingLoggingCard));

            // Detection starts without being awaited, for every change including initial load and
            // configuration sync.
            _ = DetectGameForSelectedApiAsync(value);

            if (!_isInitialized || _isSyncingTelemetryFromConfiguration)
            {
                return;
            }

            // Persists the key before applying it to the manager, even when no manager is present.
            ApplicationCore.AppConfiguration.SelectedTelemetryApi = value;

            if (_gameTelemetryManager is null)
            {
                return;
            }

            // "None" clears the manager's current API without waiting. Every other key, including
            // "Debug" and "Auto", is passed to the manager to switch to.
            if (value == "None")
            {
                _gameTelemetryManager.ClearCurrentApiAsync();
            }
            else
            {
                _ = SwitchTelemetryApiAsync(value);
            }

            // Shown immediately, before the switch has completed. It is not shown when there is no
            // manager, because the method returns earlier.
            ShowSettingSavedSnackbar();
        }

        partial void OnIsStartMinimizedEnabledChanged(bool value)
        {
            if (!_isInitialized)
            {
                return;
            }

            ApplicationCore.AppConfiguration.StartMinimized = value;
            ShowSettingSavedSnackbar();
        }

        partial void OnIsCloseToTrayEnabledChanged(bool value)
        {
            if (!_isInitialized)
            {
                return;
            }

            ApplicationCore.AppConfiguration.CloseToTray = value;
            // Any change made here also sets CloseToTrayPrompted to true in configuration.
            ApplicationCore.AppConfiguration.CloseToTrayPrompted = true;
            ShowSettingSavedSnackbar();
        }

        partial void OnIsStartWithWindowsEnabledChanged(bool value)
        {
            if (!_isInitialized)
            {
                return;
            }

            if (value)
            {
                // The executable path is quoted so paths with spaces survive. If the process path
                // is unavailable, nothing is written but the snackbar still appears.
                var path = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(path))
                {
                    RegistryHelper.SetValue(RegistryHive.CurrentUser,
                        @"Software\Microsoft\Windows\CurrentVersion\Run", "IXTADOR simOS", $"\"{path}\"", RegistryValueKind.String);
                }
            }
            else
            {
                // Turning the option off removes the Run value, which InitializeViewModel reads as
                // disabled.
                RegistryHelper.DeleteValue(RegistryHive.CurrentUser,
                    @"Software\Microsoft\Windows\CurrentVersion\Run", "IXTADOR simOS");
            }

            ShowSettingSavedSnackbar();
        }

        partial void OnIsAutoNavigateToDeviceEnabledChanged(bool value)
        {
            if (!_isInitialized)
            {
                return;
            }

            // The auto-navigate, developer mode and unit handlers below each copy their value into
            // the matching configuration property and confirm with the snackbar.
            ApplicationCore.AppConfiguration.AutoNavigateToDevice = value;
            ShowSettingSavedSnackbar();
        }

        partial void OnIsDeveloperModeEnabledChanged(bool value)
        {
            if (!_isInitialized)
            {
                return;
            }

            ApplicationCore.AppConfiguration.EnableDeveloperMode = value;
            ShowSettingSavedSnackbar();
        }

        partial void OnSelectedTemperatureUnitChanged(MeasurementUnit value)
        {
            if (!_isInitialized)
            {
                return;
            }

            ApplicationCore.AppConfiguration.TemperatureUnit = value;
            ShowSettingSavedSnackbar();
        }

        partial void OnSelectedDistanceUnitChanged(MeasurementUnit value)
        {
            if (!_isInitialized)
            {
                return;
            }

            ApplicationCore.AppConfiguration.DistanceUnit = value;
            ShowSettingSavedSnackbar();
        }

        partial void OnSelectedVolumeUnitChanged(MeasurementUnit value)
        {
            if (!_isInitialized)
            {
                return;
            }

            ApplicationCore.AppConfiguration.VolumeUnit = value;
            ShowSettingSavedSnackbar();
        }

        partial void OnSelectedSpeedUnitChanged(MeasurementUnit value)
        {
            if (!_isInitialized)
            {
                return;
            }

            ApplicationCore.AppConfiguration.SpeedUnit = value;
            ShowSettingSavedSnackbar();
        }

        [CommunityToolkitAsyncRelayCommand]
        private async Task ReinstallDependenciesAsync()
        {
            // Requests a blocking reinstall of four components (both display drivers, SimHub and
            // the LoveCar data profiles), passing the localized selection message to the update
            // service.
            await _componentUpdateService.RunBlockingAsync(
                InstallerComponentFlags.VoCoreDrivers
                | InstallerComponentFlags.Usbd480Drivers
                | InstallerComponentFlags.SimHub
                | InstallerComponentFlags.LoveCarDataProfiles,
                true,
                true,
                true,
                SettingsStrings.Maintenance_Reinstall_SelectionMessage);
        }

        [CommunityToolkitRelayCommand]
        private void OpenDiagnostics()
        {
            // Dispatcher.Invoke runs the call on the UI thread. DiagnosticsWindow receives a
            // factory that resolves its view model from the app's services.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                SimOs.Views.Windows.DiagnosticsWindow.ShowInstance(() => App.GetService<DiagnosticsViewModel>()));
        }

        [CommunityToolkitAsyncRelayCommand]
        private async Task ExportDiagnosticBundleAsync()
        {
            try
            {
                // After exporting, the folder containing the bundle is opened only if it exists.
                // Any failure in export or opening ends the command with no message.
                var exportedPath = await _diagnosticsService.ExportDiagnosticBundleAsync();
                var folderPath = Path.GetDirectoryName(exportedPath);
                if (!string.IsNullOrWhiteSpace(folderPath) && Directory.Exists(folderPath))
                {
                    _folderOpener.OpenFolder(folderPath);
                }
            }
            catch
            {
            }
        }

        #endregion
    }
}
