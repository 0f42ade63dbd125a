#pragma warning disable RS1035
#pragma warning disable CA1416
#pragma warning disable WPF0001

namespace SimOs.Models {
    using CommunityToolkit.Mvvm.ComponentModel;
    using Newtonsoft.Json;
    using SimOs.Core;
    using SimOs.Core.IO;
    using SimOs.Core.Localization;
    using SimOs.Core.Logging;
    using SimOs.Models.Enums;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Media;
    using Wpf.Ui.Controls;
    
    
    /// <summary>
    /// Represents the configuration settings for the application and Device(s).
    /// </summary>
    public sealed class AppConfiguration : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Quiet period after the last change before the file is written. It is measured on
        /// _timeProvider.
        /// </summary>
        private const int SaveDebounceMilliseconds = 500;
        private readonly Lock _debounceGate = new();
        private readonly SemaphoreSlim _saveSemaphore = new(1, 1);
        private readonly TimeProvider _timeProvider;
        private string? _configurationFilePath;
        private CancellationTokenSource? _debounceCts;
        private bool _disposed;
        /// <summary>
        /// Set by LoadAsync. Stays null on instances created any other way.
        /// </summary>
        private ILoggerAdapter _loggerAdapter = null!;
        /// <summary>
        /// Test-only seam. Returns how many times <see cref="SaveAsync"/> has completed a write.
        /// Lets unit tests assert the debounce collapses N rapid changes into one save without
        /// polling Task.IsCompleted of the fire-and-forget save.
        /// </summary>
        internal int SaveExecutionCount { get; private set; }

        [JsonConstructor]
        private AppConfiguration()
        {
            _configurationFilePath = string.Empty;
            _timeProvider = TimeProvider.System;
            PropertyChanged += OnPropertyChanged;
        }

        public AppConfiguration(string configurationFilePath)
            : this(configurationFilePath, TimeProvider.System)
        {
        }

        /// <summary>
        /// Tests pass a fake TimeProvider here to drive the debounce delay without waiting in real
        /// time.
        /// </summary>
        internal AppConfiguration(string configurationFilePath, TimeProvider timeProvider)
        {
            _configurationFilePath = configurationFilePath;
            _timeProvider = timeProvider;
            PropertyChanged += OnPropertyChanged;
        }
        
        private string? _lastAccessedFirmwareFile;

        /// <summary>
        /// Gets or sets the last accessed firmware file path.
        /// </summary>
        public string? LastAccessedFirmwareFile {
            get => this._lastAccessedFirmwareFile;
            set => this.SetField(ref this._lastAccessedFirmwareFile, value);
        }
        
        private string? _lastAccessedLedMapEditorFile;

        /// <summary>
        /// Gets or sets the last accessed LED Map editor file path.
        /// </summary>
        public string? LastAccessedLedMapEditorFile {
            get => this._lastAccessedLedMapEditorFile;
            set => this.SetField(ref this._lastAccessedLedMapEditorFile, value);
        }
        
        private string? _lastAccessedRegionEditorFile;

        /// <summary>
        /// Gets or sets the last accessed region editor file path.
        /// </summary>
        public string? LastAccessedRegionEditorFile {
            get => this._lastAccessedRegionEditorFile;
            set => this.SetField(ref this._lastAccessedRegionEditorFile, value);
        }
        
        private ReleaseType _firmwareReleaseChannel;

        /// <summary>
        /// Gets or sets the version channel used for firmware updates (Stable, Beta, or Alpha).
        /// Setting to Stable automatically sets <see cref="FirmwarePreferReleaseChannel"/>.
        /// </summary>
        public ReleaseType FirmwareReleaseChannel {
            get => this._firmwareReleaseChannel;
            set {
                // Changing a channel overwrites the user's prefer flag: Stable sets it true, any
                // other channel sets it false. Each notification raised here reschedules the
                // debounced save, and the debounce collapses them into one write.
                if (this.SetField(ref this._firmwareReleaseChannel, value)) {
                    this.OnPropertyChanged(nameof(this.FirmwareReleaseChannelPreferenceIsVisible));
                    this.OnPropertyChanged(nameof(this.IsFirmwareNotStableReleaseType));
                    this.FirmwarePreferReleaseChannel = value == ReleaseType.Stable;
                    this.OnPropertyChanged(nameof(this.FirmwarePreferReleaseChannel));
                }
            }
        }
        
        private bool _firmwarePreferReleaseChannel;

        /// <summary>
        /// Gets or sets a value indicating whether stable firmware builds are preferred over pre-releases.
        /// </summary>
        public bool FirmwarePreferReleaseChannel {
            get => this._firmwarePreferReleaseChannel;
            set => this.SetField(ref this._firmwarePreferReleaseChannel, value);
        }
        
        private ReleaseType _appReleaseChannel;

        /// <summary>
        /// Gets or sets the version channel used for application updates (Stable, Beta, or Alpha).
        /// Setting to Stable automatically sets <see cref="AppPreferReleaseChannel"/>.
        /// </summary>
        public ReleaseType AppReleaseChannel {
            get => this._appReleaseChannel;
            set {
                // Same rule as FirmwareReleaseChannel. Switching the app channel resets
                // AppPreferReleaseChannel to match.
                if (this.SetField(ref this._appReleaseChannel, value)) {
                    this.OnPropertyChanged(nameof(this.AppReleaseChannelPreferenceIsVisible));
                    this.OnPropertyChanged(nameof(this.IsAppNotStableReleaseType));
                    this.AppPreferReleaseChannel = value == ReleaseType.Stable;
                    this.OnPropertyChanged(nameof(this.AppPreferReleaseChannel));
                }
            }
        }
        
        private bool _appPreferReleaseChannel;

        /// <summary>
        /// Gets or sets a value indicating whether stable application builds are preferred over pre-releases.
        /// </summary>
        public bool AppPreferReleaseChannel {
            get => this._appPreferReleaseChannel;
            set => this.SetField(ref this._appPreferReleaseChannel, value);
        }
        
        private bool _startMinimized;

        /// <summary>
        /// Gets or sets a value indicating whether the application starts minimised to the system tray.
        /// </summary>
        public bool StartMinimized {
            get => this._startMinimized;
            set => this.SetField(ref this._startMinimized, value);
        }
        
        private bool _closeToTray;

        /// <summary>
        /// Gets or sets a value indicating whether closing the window hides it in the tray instead of exiting.
        /// </summary>
        public bool CloseToTray {
            get => this._closeToTray;
            set => this.SetField(ref this._closeToTray, value);
        }
        
        private bool _closeToTrayPrompted;

        /// <summary>
        /// Gets or sets a value indicating whether the user has already been asked about the CloseToTray preference.
        /// Prevents repeated prompting, or duplicate prompts during quick successive close attempts.
        /// </summary>
        public bool CloseToTrayPrompted {
            get => this._closeToTrayPrompted;
            set => this.SetField(ref this._closeToTrayPrompted, value);
        }

        /// <summary>
        /// Field initializers also act as defaults for keys missing from an existing file, because
        /// the JSON constructor runs them and Newtonsoft only assigns properties that are present.
        /// </summary>
        private bool _isNavigationRailOpen = true;

        /// <summary>
        /// Gets or sets a value indicating whether the navigation rail is open (expanded).
        /// </summary>
        public bool IsNavigationRailOpen {
            get => this._isNavigationRailOpen;
            set => this.SetField(ref this._isNavigationRailOpen, value);
        }
        
        private bool _enableDeveloperMode;

        /// <summary>
        /// Gets or sets a value indicating whether developer mode is enabled, showing the debug
        /// navigation tile and Breakout Box diagnostics in the More screen.
        /// </summary>
        public bool EnableDeveloperMode {
            get => this._enableDeveloperMode;
            set => this.SetField(ref this._enableDeveloperMode, value);
        }
        
        /// <summary>
        /// Not written to the file, so it is false again on every launch.
        /// </summary>
        private bool _firmwareGateDevBypass;

        /// <summary>
        /// DEV-only. When true, the auto-navigate to firmware-update is suppressed even if a
        /// Fanatec device trips the firmware gate, and a "Dev override" InfoBar is shown on
        /// the LED setup page. Not persisted to the configuration file.
        /// </summary>
        [JsonIgnore]
        public bool FirmwareGateDevBypass {
            // Still raises PropertyChanged, so toggling it schedules a save even though the value
            // itself is not saved.
            get => this._firmwareGateDevBypass;
            set => this.SetField(ref this._firmwareGateDevBypass, value);
        }
        
        private bool _autoNavigateToDevice = true;

        /// <summary>
        /// Gets or sets a value indicating whether Home should auto-navigate to the consolidated
        /// device-features hub when an active-but-unconfigured device is detected. When false,
        /// the device hub is treated as a regular back-button destination reachable from the
        /// navigation rail. Defaults to true (preserves the prior always-redirect behaviour).
        /// </summary>
        public bool AutoNavigateToDevice {
            get => this._autoNavigateToDevice;
            set => this.SetField(ref this._autoNavigateToDevice, value);
        }
        
        /// <summary>
        /// Files written before this flag existed lack the key and read as false, so the migration
        /// runs once for them.
        /// </summary>
        private bool _autoNavigateToDeviceMigrationCompleted;

        /// <summary>
        /// Gets or sets a value indicating whether the one-time migration that preserves
        /// existing users' always-redirect behaviour for <see cref="AutoNavigateToDevice"/>
        /// has been applied.
        /// </summary>
        public bool AutoNavigateToDeviceMigrationCompleted {
            get => this._autoNavigateToDeviceMigrationCompleted;
            set => this.SetField(ref this._autoNavigateToDeviceMigrationCompleted, value);
        }

        /// <summary>
        /// Gets a value indicating whether the app release channel preference UI should be visible to the user.
        /// Only shown when the user opts in via <see cref="AppReleaseChannel"/>.
        /// </summary>
        public bool AppReleaseChannelPreferenceIsVisible => this.AppReleaseChannel != ReleaseType.Stable;

        /// <summary>
        /// Gets a value indicating whether the firmware release channel preference UI should be visible to the user.
        /// Only shown when the user opts in via <see cref="FirmwareReleaseChannel"/>.
        /// </summary>
        public bool FirmwareReleaseChannelPreferenceIsVisible => this.FirmwareReleaseChannel != ReleaseType.Stable;
        
        private bool _enableThirdPartyDriverMitigation = true;

        /// <summary>
        /// Gets or sets a value indicating whether third-party driver mitigation (disconnection detection) is enabled.
        /// When enabled, the application monitors for incompatible third-party driver state and can trigger
        /// controlled teardown-and-recover rebind actions to restore normal operation.
        /// Default: true (enabled).
        /// </summary>
        public bool EnableThirdPartyDriverMitigation {
            get => this._enableThirdPartyDriverMitigation;
            set => this.SetField(ref this._enableThirdPartyDriverMitigation, value);
        }
        
        /// <summary>
        /// False for files that predate the flag, which makes the migration run on their first
        /// load.
        /// </summary>
        private bool _telemetrySourceAutoMigrationCompleted;

        /// <summary>
        /// Gets or sets a value indicating whether the one-time migration that resets pre-feature
        /// users from <c>SelectedTelemetryApi == "None"</c> to <c>"Auto"</c> has been applied.
        /// </summary>
        /// <remarks>
        /// Tracked here rather than derived from the value itself so users who deliberately
        /// pick Auto post-migration aren't repeatedly flipped back to None on next launch.
        /// </remarks>
        public bool TelemetrySourceAutoMigrationCompleted {
            get => this._telemetrySourceAutoMigrationCompleted;
            set => this.SetField(ref this._telemetrySourceAutoMigrationCompleted, value);
        }

        private bool _thirdPartyDriverMitigationMigrationCompleted;

        /// <summary>
        /// Gets or sets a value indicating whether the one-time migration that resets pre-feature
        /// users from <c>EnableThirdPartyDriverMitigation == false</c> to <c>true</c> has been applied.
        /// </summary>
        /// <remarks>
        /// Tracked here rather than derived from the value itself so users who deliberately
        /// disable the mitigation post-migration aren't repeatedly flipped back to true on next launch.
        /// </remarks>
        public bool ThirdPartyDriverMitigationMigrationCompleted {
            get => this._thirdPartyDriverMitigationMigrationCompleted;
            set => this.SetField(ref this._thirdPartyDriverMitigationMigrationCompleted, value);
        }
        
        private bool _isolateDashboardRendering = true;

        /// <summary>
        /// Gets or sets a value indicating whether dashboard rendering should run through the isolated helper process.
        /// </summary>
        public bool IsolateDashboardRendering {
            get => this._isolateDashboardRendering;
            set => this.SetField(ref this._isolateDashboardRendering, value);
        }

        private bool _telemetryEnabled;

        /// <summary>
        /// Gets or sets a value indicating whether OpenTelemetry (opt-in anonymous telemetry) is enabled.
        /// Default: false (requires explicit opt-in).
        /// </summary>
        public bool TelemetryEnabled {
            get => this._telemetryEnabled;
            set => this.SetField(ref this._telemetryEnabled, value);
        }

        private bool _ledSourceSetupCheckEnabled = true;

        /// <summary>
        /// Gets or sets a value indicating whether the LED source-setup check runs at launch.
        /// Default: true.
        /// </summary>
        public bool LedSourceSetupCheckEnabled {
            get => this._ledSourceSetupCheckEnabled;
            set => this.SetField(ref this._ledSourceSetupCheckEnabled, value);
        }

        private bool _rFactor2PluginPromptEnabled = true;

        /// <summary>
        /// Gets or sets a value indicating whether the rFactor 2 LED plugin install prompt is shown
        /// after a configured rF2 device is detected. Default: true.
        /// </summary>
        public bool RFactor2PluginPromptEnabled {
            get => this._rFactor2PluginPromptEnabled;
            set => this.SetField(ref this._rFactor2PluginPromptEnabled, value);
        }

        private LedSourceMode _ledSourceOnboardingMode;

        /// <summary>
        /// Gets or sets the user's last LED source onboarding decision.
        /// </summary>
        public LedSourceMode LedSourceOnboardingMode {
            get => this._ledSourceOnboardingMode;
            set => this.SetField(ref this._ledSourceOnboardingMode, value);
        }

        private List<Guid> _ledSourceOnboardingAppliedWheels = [];

        /// <summary>
        /// Gets or sets the wheel instance GUIDs the user has applied Moza ownership for during
        /// LED source onboarding.
        /// </summary>
        public List<Guid> LedSourceOnboardingAppliedWheels {
            get => this._ledSourceOnboardingAppliedWheels;
            set => this.SetField(ref this._ledSourceOnboardingAppliedWheels, value);
        }

        private List<Guid> _newWheelSetupCompletedWheels = [];

        /// <summary>
        /// Gets or sets the wheel instance GUIDs the user has engaged with during the new-wheel
        /// setup suggestion flow.
        /// </summary>
        public List<Guid> NewWheelSetupCompletedWheels {
            get => this._newWheelSetupCompletedWheels;
            set => this.SetField(ref this._newWheelSetupCompletedWheels, value);
        }
        
        private bool _crashReportsEnabled = true;

        /// <summary>
        /// Gets or sets a value indicating whether crash reminders and diagnostic bundle collection are enabled.
        /// </summary>
        public bool CrashReportsEnabled {
            get => this._crashReportsEnabled;
            set => this.SetField(ref this._crashReportsEnabled, value);
        }

        private SimHubLogsPreference _simHubLogsInBundle;

        /// <summary>
        /// Gets or sets the user’s last diagnostic-bundle preference for the SimHub
        /// log directory. <see cref="SimHubLogsPreference.NotSet"/> means the user
        /// has not yet been prompted; the other values mean a decision has been remembered.
        /// </summary>
        public SimHubLogsPreference SimHubLogsInBundle {
            get => this._simHubLogsInBundle;
            set => this.SetField(ref this._simHubLogsInBundle, value);
        }
        
        /// <summary>
        /// Used when the file has no SelectedTelemetryApi key. SetDefaults sets the same value for
        /// new configurations.
        /// </summary>
        private string _selectedTelemetryApi = "Auto";

        /// <summary>
        /// Gets or sets the selected telemetry API provider (e.g., "Auto", "iRacing", "ACC", "SimHub", "RFactor2", "GT7", "GT Sport").
        /// Default is "Auto".
        /// </summary>
        public string SelectedTelemetryApi {
            get => this._selectedTelemetryApi;
            set => this.SetField(ref this._selectedTelemetryApi, value);
        }
        
        private Dictionary<string, string> _gameInstallPaths = [];

        /// <summary>
        /// Gets or sets a dictionary of game install paths related to LED map decoding.
        /// Keys are typically game short-names (e.g. "GT Sport", "rFactor 2").
        /// Values are the absolute filesystem paths to each game's root install directory.
        /// </summary>
        public Dictionary<string, string> GameInstallPaths {
            get => this._gameInstallPaths;
            set => this.SetField(ref this._gameInstallPaths, value);
        }

        /// <summary>
        /// Initializer defaults apply only to loaded files missing the key. New configurations get
        /// culture-seeded units from SetDefaults instead.
        /// </summary>
        private MeasurementUnit _temperatureUnit = MeasurementUnit.Celsius;

        /// <summary>
        /// Gets or sets the preferred temperature unit.
        /// Default: <see cref="MeasurementUnit.Celsius"/>.
        /// </summary>
        public MeasurementUnit TemperatureUnit {
            get => _temperatureUnit;
            set => SetField(ref _temperatureUnit, value);
        }

        private MeasurementUnit _distanceUnit = MeasurementUnit.Miles;

        /// <summary>
        /// Gets or sets the preferred distance/length unit.
        /// Default: <see cref="MeasurementUnit.Miles"/>.
        /// </summary>
        public MeasurementUnit DistanceUnit {
            get => _distanceUnit;
            set => SetField(ref _distanceUnit, value);
        }

        private MeasurementUnit _volumeUnit = MeasurementUnit.UsGallons;

        /// <summary>
        /// Gets or sets the preferred volume/capacity unit.
        /// Default: <see cref="MeasurementUnit.UsGallons"/>.
        /// </summary>
        public MeasurementUnit VolumeUnit {
            get => _volumeUnit;
            set => SetField(ref _volumeUnit, value);
        }

        private MeasurementUnit _speedUnit = MeasurementUnit.MilesPerHour;

        /// <summary>
        /// Gets or sets the preferred (primary) speed unit.
        /// Default: <see cref="MeasurementUnit.MilesPerHour"/>.
        /// </summary>
        public MeasurementUnit SpeedUnit {
            get => _speedUnit;
            set => SetField(ref _speedUnit, value);
        }

        private DesignerSettings _designerSettings = new DesignerSettings();

        /// <summary>
        /// Gets or sets the dashboard designer settings.
        /// </summary>
        public DesignerSettings DesignerSettings {
            get => this._designerSettings;
            set => this.SetField(ref this._designerSettings, value);
        }

        /// <summary>
        /// Gets a value indicating whether the application release channel is not Stable.
        /// </summary>
        public bool IsAppNotStableReleaseType => this.AppReleaseChannel != ReleaseType.Stable;

        /// <summary>
        /// Gets a value indicating whether the firmware release channel is not Stable.
        /// </summary>
        public bool IsFirmwareNotStableReleaseType => this.FirmwareReleaseChannel != ReleaseType.Stable;

        /// <summary>
        /// Returns a lightweight snapshot of the four measurement preferences needed by
        /// encoder and converter code.
        /// </summary>
        public MeasurementPreferences GetMeasurementPreferences() =>
            new(TemperatureUnit, DistanceUnit, VolumeUnit, SpeedUnit);

        /// <summary>
        /// Runs the one-time AutoNavigateToDevice migration. If the migration has already
        /// completed (i.e. <see cref="AutoNavigateToDeviceMigrationCompleted"/> is true), this
        /// is a no-op and returns false. Otherwise: if the user had previously disabled the
        /// feature, forces it back to true, marks the migration done, and returns
        /// true so the caller can trigger an immediate save. If the migration runs but no
        /// reset was needed, marks the migration done, returns false.
        /// </summary>
        public bool MigrateAutoNavigateToDeviceIfNeeded() {
            if (this.AutoNavigateToDeviceMigrationCompleted) {
                return false;
            }
            // Both assignments happen synchronously, before any debounced save can run, so the
            // saved file holds the completed flag and the restored value together. A file without
            // the AutoNavigateToDevice key gets the initializer value true, so no reset is
            // reported.
            var wasOff = !this.AutoNavigateToDevice;
            this.AutoNavigateToDeviceMigrationCompleted = true;
            if (wasOff) {
                this.AutoNavigateToDevice = true;
            }
            return wasOff;
        }

        /// <summary>
        /// Runs the one-time telemetry-source migration. If the migration has already completed
        /// (i.e. <see cref="TelemetrySourceAutoMigrationCompleted"/> is true), this is a no-op
        /// and returns false. Otherwise: if the user had previously selected "None" (or nothing),
        /// resets <see cref="SelectedTelemetryApi"/> to "Auto", marks the
        /// migration done, and returns true so the caller can trigger an immediate save.
        /// If the migration runs but no reset was needed, marks the migration done, returns false.
        /// </summary>
        public bool MigrateTelemetrySourceToAutoIfNeeded() {
            if (this.TelemetrySourceAutoMigrationCompleted) {
                return false;
            }
            // The comparison is ordinal. Only null, empty or exactly "None" is reset; "none" is
            // left as is.
            var wasNone = string.IsNullOrEmpty(this.SelectedTelemetryApi) ||
                          this.SelectedTelemetryApi == "None";
            this.TelemetrySourceAutoMigrationCompleted = true;
            if (wasNone) {
                this.SelectedTelemetryApi = "Auto";
            }
            return wasNone;
        }

        /// <summary>
        /// Runs the one-time third-party-driver-mitigation migration. If the migration has
        /// already completed (i.e. <see cref="ThirdPartyDriverMitigationMigrationCompleted"/>
        /// is true), this is a no-op and returns false. Otherwise: if the user had previously
        /// opted out (<c>false</c>), forces it back to <c>true</c>,
        /// marks the migration done, and returns true so the caller can trigger an immediate
        /// save. If the migration runs but no reset was needed, marks the migration done, returns false.
        /// </summary>
        public bool MigrateThirdPartyDriverMitigationIfNeeded() {
            if (this.ThirdPartyDriverMitigationMigrationCompleted) {
                return false;
            }
            // A file missing the EnableThirdPartyDriverMitigation key gets the initializer value
            // true, so only an explicit false in the file is reset.
            var wasOptedOut = !this.EnableThirdPartyDriverMitigation;
            this.ThirdPartyDriverMitigationMigrationCompleted = true;
            if (wasOptedOut) {
                this.EnableThirdPartyDriverMitigation = true;
            }
            return wasOptedOut;
        }

        /// <summary>
        /// Serialise this instance to <paramref name="filePath"/>. Acquires the save
        /// <see cref="SemaphoreSlim"/> with <c>WaitAsync()</c> (no timeout) and
        /// releases it in <c>finally</c>.
        /// </summary>
        public async Task SaveAsync(string filePath) {
            // The semaphore serializes writes, so a debounced save and a caller's explicit save
            // never write the file at the same time. There is no timeout, so a write that never
            // completes blocks every later save.
            await _saveSemaphore.WaitAsync().ConfigureAwait(false);
            try {
                // Newtonsoft writes every public readable property, including the computed ones
                // such as IsAppNotStableReleaseType. It skips them when reading back because they
                // have no setter. FirmwareGateDevBypass is left out by its JsonIgnore.
                var json = JsonConvert.SerializeObject(this, Formatting.Indented);
                await SafeFile.WriteAllTextAtomicAsync(filePath, json).ConfigureAwait(false);
                // Counted only after the write returns. A failed write is not counted, and its
                // exception reaches the caller after the semaphore is released.
                this.SaveExecutionCount++;
            } finally {
                _saveSemaphore.Release();
            }
        }

        /// <summary>
        /// Called only after deserialization finishes, which turns on autosave for the loaded
        /// instance.
        /// </summary>
        private void SetConfigurationPath(string filePath) => _configurationFilePath = filePath;

        private void SetDefaults() {
            var releaseType = ApplicationCore.GetAppReleaseType();
            
            // The channel setter updates the prefer flag only when the channel actually changes.
            // When releaseType equals the field's current value, the setter returns early, so the
            // flag is set explicitly on the next line.
            this.FirmwareReleaseChannel = releaseType;
            this.FirmwarePreferReleaseChannel = releaseType == ReleaseType.Stable;
            this.AppReleaseChannel = releaseType;
            this.AppPreferReleaseChannel = releaseType == ReleaseType.Stable;
            this.StartMinimized = false;
            this.CloseToTray = false;
            this.CloseToTrayPrompted = false;
            this.IsNavigationRailOpen = true;
            this.EnableDeveloperMode = false;
            this.AutoNavigateToDevice = true;
            this.EnableThirdPartyDriverMitigation = true;
            this.IsolateDashboardRendering = true;
            this.TelemetryEnabled = false;
            this.CrashReportsEnabled = true;
            this.LedSourceSetupCheckEnabled = true;
            this.RFactor2PluginPromptEnabled = true;
            this.SelectedTelemetryApi = "Auto"; // default to auto-detect
            // The instance reaching SetDefaults is always fresh, so its initializer has already
            // made this non-null. The line leaves that empty dictionary in place.
            this.GameInstallPaths ??= [];
            // New configurations take units seeded from the current culture, replacing the field
            // initializers. A loaded file that lacks a unit key keeps the initializer value
            // instead, because SetDefaults only runs when no file could be loaded.
            var defaults = Core.Localization.CultureBootstrap.SeedMeasurementUnits(CultureInfo.CurrentCulture);
            this.TemperatureUnit = defaults[MeasurementDimension.Temperature];
            this.DistanceUnit    = defaults[MeasurementDimension.Distance];
            this.VolumeUnit      = defaults[MeasurementDimension.Volume];
            this.SpeedUnit       = defaults[MeasurementDimension.Speed];
            // Always a new instance, so it raises a change and schedules a save even when the
            // settings would be equivalent.
            this.DesignerSettings = new DesignerSettings();
        }
        
        /// <summary>
        /// Runs for every notification, including the computed-property ones and
        /// FirmwareGateDevBypass. Those still schedule a save even though the value is not written
        /// to the file.
        /// </summary>
        private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e) {
            // A null, empty or whitespace path disables autosave entirely. That is the state
            // during deserialization.
            if (string.IsNullOrWhiteSpace(_configurationFilePath)) {
                return;
            }

            this.ScheduleDebouncedSave();
        }

        /// <inheritdoc />
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Notifies listeners that a property value has changed.
        /// </summary>
        /// <param name="propertyName">Name of the property used to notify listeners.</param>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        
        /// <summary>
        /// Sets the property value and triggers a <see cref="INotifyPropertyChanged.PropertyChanged"/> event
        /// if the value has changed.
        /// </summary>
        /// <typeparam name="T">The data type of the <paramref name="field"/> and <paramref name="value"/>.</typeparam>
        /// <param name="field">The reference to the backing field that will be assigned the new value.</param>
        /// <param name="value">The new value that should be assigned to the field.</param>
        /// <param name="propertyName">The name of the property (optional, filled by the compiler).</param>
        /// <returns><c>true</c> if the property value was changed; otherwise, <c>false</c>.</returns>
        /// <example>
        /// <code>
        /// private bool _isEnabled;
        /// public bool IsEnabled
        /// {
        ///     get =&gt; _isEnabled;
        ///     set =&gt; SetField(ref _isEnabled, value);
        /// }
        /// </code>
        /// </example>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null) {
            // Collections and other reference types compare by reference here. Adding to
            // LedSourceOnboardingAppliedWheels, NewWheelSetupCompletedWheels or GameInstallPaths
            // in place raises no event and schedules no save; only assigning a different instance
            // does.
            if (EqualityComparer<T>.Default.Equals(field, value)) {
                return false;
            }
            
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Asynchronously loads the application configuration from the specified file.
        /// If the file does not exist or cannot be read, returns a new configuration with default settings.
        /// </summary>
        /// <param name="filePath">The absolute path to the configuration file to load.</param>
        /// <param name="loggerAdapter">The logger adapter used for logging events and errors during the load operation.</param>
        /// <returns>A task that resolves to the loaded <see cref="AppConfiguration"/> instance or default settings if loading fails.</returns>
        public static async Task<AppConfiguration> LoadAsync(string filePath, ILoggerAdapter loggerAdapter) {
            AppConfiguration? configuration = null;

            loggerAdapter.LogInformation("Loading configuration from: {Path}", filePath);

            if (File.Exists(filePath)) {
                try {
                    var json = await File.ReadAllTextAsync(filePath);
                    // A file containing only a JSON null yields null without throwing. It falls
                    // through to defaults without being preserved.
                    configuration = JsonConvert.DeserializeObject<AppConfiguration>(json);

                    // The path is set only after every property has been populated. From here on
                    // each change schedules a debounced save.
                    configuration?.SetConfigurationPath(filePath);

                    if (configuration != null) {
                        loggerAdapter.LogInformation("Loaded config - TelemetryEnabled: {TelemetryEnabled}, SelectedTelemetryApi: '{SelectedTelemetryApi}'",
                            configuration.TelemetryEnabled, configuration.SelectedTelemetryApi);
                    }
                    else {
                        loggerAdapter.LogWarning("Configuration deserialized to null");
                    }
                }
                catch (Exception x) {
                    loggerAdapter.LogError("Failed to load configuration from file: {Error}", x.Message);
                    // The unreadable file is set aside before defaults replace it. The returned
                    // path is only logged, and null means nothing was preserved.
                    var preserved = SafeFile.PreserveCorruptFile(filePath);
                    if (preserved != null) {
                        loggerAdapter.LogWarning("Configuration file was unreadable; preserved the original as: {PreservedPath}", preserved);
                    }
                }
            }
            else {
                loggerAdapter.LogInformation("Configuration file does not exist at: {Path}", filePath);
            }

            // Reached when the file is missing, unreadable or deserialized to null. In every case
            // the result has defaults and the given path.
            if (configuration == null) {
                // The defaults instance carries the real path, so each value SetDefaults changes
                // schedules a save. The file is therefore written (or overwritten after a corrupt
                // one was preserved) about 500 ms later.
                configuration = new AppConfiguration(filePath);
                configuration.SetDefaults();
                loggerAdapter.LogInformation("Initialized configuration with defaults - TelemetryEnabled: {TelemetryEnabled}, SelectedTelemetryApi: '{SelectedTelemetryApi}'",
                    configuration.TelemetryEnabled, configuration.SelectedTelemetryApi);
            }

            // Assigned after construction and after SetDefaults. Save failures in that window are
            // not logged.
            configuration._loggerAdapter = loggerAdapter;
            return configuration;
        }
        
        /// <summary>
        /// Schedules a debounced save operation that cancels any pending save operation and starts a new one with a delay.
        /// This prevents excessive disk writes when multiple property changes occur in quick succession.
        /// </summary>
        private void ScheduleDebouncedSave()
        {
            // Changes at 0, 200 and 400 ms each replace the previous token, so only the last delay
            // survives and one save runs at about 900 ms. The new source is created outside the
            // lock to keep the locked region to the two assignments.
            var newCts = new CancellationTokenSource();
            CancellationTokenSource? oldCts;
            using (_debounceGate.EnterScope())
            {
                // Only the swap of _debounceCts is guarded. Cancelling and disposing the old
                // source happen after the lock is released.
                oldCts = _debounceCts;
                _debounceCts = newCts;
            }

            oldCts?.Cancel();
            oldCts?.Dispose();

            // Fire-and-forget. DebounceAndSaveAsync handles its own cancellation and save
            // failures, so the discarded task never faults.
            _ = DebounceAndSaveAsync(newCts.Token);
        }

        /// <summary>
        /// Waits for the debounce delay and then performs the actual save operation if not cancelled.
        /// </summary>
        /// <param name="cancellationToken">Token to monitor for cancellation</param>
        private async Task DebounceAndSaveAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Task.Delay throws TaskCanceledException when the token is cancelled during the
                // wait, and the catch below treats that as a superseded save.
                await Task.Delay(TimeSpan.FromMilliseconds(SaveDebounceMilliseconds), _timeProvider, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                return;
            }

            // Covers a cancel that arrives after the delay has already completed, when no
            // exception was thrown.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            try
            {
                // The object is serialized as it stands when the delay ends, so the latest values
                // are written, not those from the change that scheduled it. The path is non-blank
                // here because a save is only scheduled when it is.
                await SaveAsync(_configurationFilePath!).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The logger is null until LoadAsync assigns it, and for instances built through
                // the public constructors it stays null, hence the null-conditional.
                _loggerAdapter?.LogError("Failed to save configuration after property change: {Error}", ex.Message);
            }
        }

        public void Dispose() {
            if (_disposed) {
                return;
            }

            _disposed = true;
            // Cancels a pending debounced save, so a change made less than 500 ms before Dispose
            // is not written by the debounce.
            _debounceCts?.Cancel();
            _debounceCts?.Dispose();
            // After this, SaveAsync throws ObjectDisposedException when it tries to wait on the
            // semaphore.
            _saveSemaphore.Dispose();
        }
    }
}

namespace SimOs.Models {
    using CommunityToolkit.Mvvm.ComponentModel;
    using System.Windows.Media;
    
    
    public class ConnectionStatusViewModel : ObservableObject {
        
        private string _connectionString;
        
        private Brush _connectionStatusIconColor;
        
        private System.Nullable<bool> _isConnectionStatusIconFilled;
        
        private System.Nullable<Wpf.Ui.Controls.SymbolRegular> _icon;
        
        /// <summary>
        /// Starts in the unknown state: gray colour and an unfilled icon. The icon is set through a
        /// numeric enum value.
        /// </summary>
        public ConnectionStatusViewModel() {
            this.ConnectionString = "Unknown";
            this.ConnectionStatusIconColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
            this.IsConnectionStatusIconFilled = new System.Nullable<bool>(false);
            this.Icon = new System.Nullable<Wpf.Ui.Controls.SymbolRegular>((Wpf.Ui.Controls.SymbolRegular)(58162));
        }
        
        public string ConnectionString {
            get => this._connectionString;
            set => this.SetProperty(ref this._connectionString, value);
        }
        
        public Brush ConnectionStatusIconColor {
            get => this._connectionStatusIconColor;
            set => this.SetProperty(ref this._connectionStatusIconColor, value);
        }
        
        public System.Nullable<bool> IsConnectionStatusIconFilled {
            get => this._isConnectionStatusIconFilled;
            set => this.SetProperty(ref this._isConnectionStatusIconFilled, value);
        }
        
        public System.Nullable<Wpf.Ui.Controls.SymbolRegular> Icon {
            get => this._icon;
            set => this.SetProperty(ref this._icon, value);
        }
    }
}
