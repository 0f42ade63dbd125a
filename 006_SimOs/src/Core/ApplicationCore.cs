#region

using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SimOs.Core.CrashHandling;
using SimOs.Core.Dashboard.Services;
using SimOs.Core.Diagnostics;
using SimOs.Core.GameTelemetry;
using SimOs.Core.Led;
using SimOs.Core.Led.Palettes;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.Resources.Strings;
using SimOs.Values;
using Wpf.Ui.Controls;

#endregion

namespace SimOs.Core;

/// <summary>
///     Core application class that manages application configuration and settings.
///     Handles application title and version information.
/// </summary>
public class ApplicationCore : INotifyPropertyChanged
{
    #region Static Fields

    private static readonly Assembly? assemblyReference = Assembly.GetEntryAssembly();
    private string _applicationTitle = default!;
    private readonly string _version = default!;
    private readonly SimOs.Core.Dashboard.Services.IDashboardManager _dashboardManager;
    private readonly SimOs.Core.Led.LedMapRegistry _ledMaps;
    private readonly ILoggerAdapter<ApplicationCore> _logger;
    private readonly IPaletteManager _paletteManager;
    private readonly IProfileManager _profileManager;
    private readonly IServiceProvider _serviceProvider;
    private readonly TelemetryDispatcher _telemetryDispatcher;
    private readonly IGameTelemetryManager _gameTelemetryManager;

    #endregion

    #region Public Properties

    /// <summary>
    ///     Application title displayed in window headers.
    /// </summary>
    public string ApplicationTitle
    {
        get => _applicationTitle;
        set
        {
            if (value == _applicationTitle)
            {
                return;
            }

            _applicationTitle = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    ///     Application version string.
    /// </summary>
    public string Version
    {
        get => _version;
        // Only the constructor assigns this. PropertyChanged has no subscribers yet at that point,
        // so the notification raised here reaches no one.
        private init
        {
            if (value == _version)
            {
                return;
            }

            _version = value;
            OnPropertyChanged();
        }
    }

    public AppUpdateManager AppUpdateManager { get; }

    public static string ConfigurationFilePath => UserDocuments.Folder + @"\IXTADOR simOS\userConfiguration.json";

    /// <summary>
    /// Null until InitializeAsync has loaded the file. Members that read it, such as
    /// SetApplicationTitle and the update checks, must run after that load.
    /// </summary>
    public AppConfiguration AppConfiguration { get; private set; } = default!;

    /// <summary>
    /// True only when this startup's migration turned AutoNavigateToDevice on for the first time.
    /// It is never reset here.
    /// </summary>
    public bool AutoNavigateToDeviceMigrationNoticePending { get; private set; }

    public IGameTelemetryManager GameTelemetryManager
    {
        get => _gameTelemetryManager;
        private init
        {
            if (value == _gameTelemetryManager)
            {
                return;
            }

            _gameTelemetryManager = value;
            OnPropertyChanged();
        }
    }

    public IConfiguration Configuration { get; }

    #endregion

    #region Constructor

    public ApplicationCore(
        IServiceProvider serviceProvider,
        IConfiguration configuration,
        ILoggerAdapter<ApplicationCore> logger,
        IProfileManager profileManager,
        IPaletteManager paletteManager,
        AppUpdateManager appUpdateManager,
        SimOs.Core.GameTelemetry.IGameTelemetryManager gameTelemetryManager,
        TelemetryDispatcher telemetryDispatcher,
        SimOs.Core.Dashboard.Services.IDashboardManager dashboardManager,
        SimOs.Core.Led.LedMapRegistry ledMaps)
    {
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _profileManager = profileManager ?? throw new ArgumentNullException(nameof(profileManager));
        _paletteManager = paletteManager ?? throw new ArgumentNullException(nameof(paletteManager));
        _telemetryDispatcher = telemetryDispatcher ?? throw new ArgumentNullException(nameof(telemetryDispatcher));
        _dashboardManager = dashboardManager ?? throw new ArgumentNullException(nameof(dashboardManager));
        _ledMaps = ledMaps ?? throw new ArgumentNullException(nameof(ledMaps));

        // Initialize properties
        Version = GetBuildRevision(true);
        // Inject Services
        AppUpdateManager = appUpdateManager;
        // Gives the update manager a back-reference to this core before InitializeAsync calls into
        // it.
        AppUpdateManager.ApplicationCore = this;
        GameTelemetryManager = gameTelemetryManager;
    }

    #endregion

    #region Events

    public event PropertyChangedEventHandler? PropertyChanged;

    #endregion

    #region Methods

    public async Task InitializeAsync()
    {
        // 0. Register default LED maps before anything enumerates the registry.
        Constants.LedMaps.RegisterDefaultsInto(_ledMaps);

        // 1. Log the header information
        var startupInfo = new StringBuilder();
        // Read once so that loading, the migration save and the final log line all use the same
        // path.
        var configFile = ConfigurationFilePath;

        startupInfo.AppendLine($"IXTADOR simOS v{Version}")
            .AppendLine($"=========================================")
            .AppendLine($"==         Application Startup         ==")
            .AppendLine($"=========================================")
            .AppendLine($"Operating System: {Environment.OSVersion}")
            .AppendLine($".NET Runtime: {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}")
            .AppendLine($"Admin: {IsAdministrator()}")
            .AppendLine($"=========================================\r\n");

        _logger.LogInformation(startupInfo.ToString());

        // 2. Load configuration
        AppConfiguration = await AppConfiguration.LoadAsync(configFile, _logger).ConfigureAwait(false);

        // A user is "unmigrated" if they haven't been through any of the
        // auto-toggle migrations yet - track that before we flip the flags
        // so a sole migration change still gets persisted.
        bool thisUserIsUnmigrated = !AppConfiguration.AutoNavigateToDeviceMigrationCompleted ||
                                    !AppConfiguration.ThirdPartyDriverMitigationMigrationCompleted ||
                                    !AppConfiguration.TelemetrySourceAutoMigrationCompleted;

        // Capture whether the migration turns on AutoNavigateToDevice for the
        // first time, so an informational notice can be shown later.
        AutoNavigateToDeviceMigrationNoticePending = AppConfiguration.MigrateAutoNavigateToDeviceIfNeeded();

        // Install-level migrations, each applied once per install.
        if (AppConfiguration.MigrateThirdPartyDriverMitigationIfNeeded())
        {
            // Logged only when the migration reports that it changed this install's settings.
            _logger.LogInformation(
                "Turned on clearing third-party driver conflicts for this upgraded install.");
        }

        // Move this install's telemetry source from None to Auto.
        if (AppConfiguration.MigrateTelemetrySourceToAutoIfNeeded())
        {
            _logger.LogInformation(
                "Moved the telemetry source from None to Auto for this upgraded install.");
        }

        // The flag was captured before the migrations flipped anything. A configuration that
        // loaded with all three migrations already completed is not rewritten at startup.
        if (thisUserIsUnmigrated)
        {
            await AppConfiguration.SaveAsync(configFile).ConfigureAwait(false);
        }

        // Apply initial telemetry presenter state
        if (!AppConfiguration.TelemetryEnabled)
        {
            // Presenters are turned off before profiles, palettes and dashboards initialise.
            // InitializeTelemetryApiAsync also returns early when telemetry is disabled, so
            // nothing turns them back on during startup.
            _telemetryDispatcher.SetPresentersEnabled(false);
            _logger.LogInformation("Telemetry presenters disabled based on configuration.");
        }

        // Delete stale installer artifacts from Updates dir (self-cleanup after relaunch)
        await Task.Run(AppUpdateManager.DeleteDownloadedInstallers).ConfigureAwait(false);

        // Initialize components in sequence with dependency order
        await _profileManager.InitializeAsync().ConfigureAwait(false);
        await _paletteManager.InitializeAsync().ConfigureAwait(false);
        await _dashboardManager.InitializeAsync().ConfigureAwait(false);

        // 6. Setup event handlers
        AppConfiguration.PropertyChanged += (sender, e) =>
        {
            // Crash reporting is only stopped here, when the flag turns off. Turning it back on
            // does not restart it from this handler.
            if (e.PropertyName == nameof(AppConfiguration.CrashReportsEnabled) &&
                !AppConfiguration.CrashReportsEnabled)
            {
                CrashReporting.Stop();
            }

            // The title is rebuilt on every configuration property change, not only on
            // developer-mode changes.
            SetApplicationTitle();
        };

        // The handler only reacts to later changes, so the initial title has to be set explicitly.
        SetApplicationTitle();

        // 9. Log completion
        _logger.LogInformation($"Using configuration from: {configFile}");

        // Emit a static frame once at boot so consumers sync with the current state.
        if (AppConfiguration.TelemetryEnabled)
        {
            // Runs before the telemetry API is switched, so consumers get a frame even when no API
            // is selected or the switch fails.
            _telemetryDispatcher.EmitStaticFrame();
        }

        // 10. Initialize Telemetry API based on saved settings
        await InitializeTelemetryApiAsync();
    }

    /// <summary>
    /// Skips when telemetry is disabled, or when the selected API is null, empty or "None". A
    /// failing switch is logged and swallowed, so this task does not fault startup.
    /// </summary>
    private async Task InitializeTelemetryApiAsync()
    {
        if (!AppConfiguration.TelemetryEnabled)
        {
            _logger.LogInformation("Telemetry is disabled, skipping API initialization.");
            return;
        }

        var selectedApi = AppConfiguration.SelectedTelemetryApi;

        // The comparison with "None" is ordinal and case-sensitive.
        if (string.IsNullOrEmpty(selectedApi) || selectedApi == "None")
        {
            _logger.LogInformation($"No telemetry API selected (value: '{selectedApi ?? "null"}'), skipping initialization.");
            return;
        }

        try
        {
            // Let SwitchApiAsync handle presenter enabling/disabling.
            await GameTelemetryManager.SwitchApiAsync(selectedApi);
        }
        catch (Exception ex)
        {
            _logger.LogError($"Failed to initialize telemetry API '{selectedApi}': {ex.Message}\n{ex.StackTrace}");
            // Don't throw - telemetry initialization failure should not prevent app startup
        }
    }

    /// <summary>
    ///     Sets the application title dynamically.
    /// </summary>
    public void SetApplicationTitle()
    {
        // The title is assigned fresh each time, so the suffixes never pile up. Each differing
        // assignment raises PropertyChanged. Example for version 1.2.3.40123 without developer
        // mode: "IXTADOR simOS | 1.2.3 Developer 123 | DO NOT DISTRIBUTE".
        ApplicationTitle = "IXTADOR simOS | " + Version;
        // AppConfiguration must already be loaded when this runs.
        if (AppConfiguration.EnableDeveloperMode)
        {
            ApplicationTitle += " [Advanced Mode]";
        }

        if (GetAppReleaseType() == ReleaseType.Dev)
        {
            ApplicationTitle += " | DO NOT DISTRIBUTE";
        }
    }

    /// <summary>
    ///     Retrieves the build revision.
    /// </summary>
    /// <param name="includeBuildType">Whether to include build type information.</param>
    /// <returns>The build revision string.</returns>
    public string GetBuildRevision(bool includeBuildType = true)
    {
        return CurrentBuildRevision(includeBuildType);
    }

    /// <summary>
    ///     Static method to retrieve build revision.
    /// </summary>
    /// <param name="includeBuildType">Whether to include build type information.</param>
    /// <returns>The build revision string.</returns>
    public static string CurrentBuildRevision(bool includeBuildType)
    {
        var assemblyRevision = assemblyReference!.GetName().Version ?? new Version(0, 0, 0, 0);
        // The trailing space stays when includeBuildType is false. Example: 1.2.3.40123 gives
        // "1.2.3 " without the build type and "1.2.3 Developer 123" with it.
        var revision = new StringBuilder($"{assemblyRevision.Major}.{assemblyRevision.Minor}.{assemblyRevision.Build} ");
        if (includeBuildType)
        {
            revision.Append(CurrentBuildTypeString(false));
        }

        return revision.ToString();
    }

    /// <summary>
    ///     Enables advanced LED control by switching to iRacing presenter, which has full capabilities.
    /// </summary>
    public async Task DebugEnableAdvancedLEDControl()
    {
        _logger.LogInformation("Enabling advanced LED control...");
        try
        {
            await GameTelemetryManager.SwitchApiAsync("IRacing");
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to enable advanced LED control: {0}", ex.Message);
        }
    }

    /// <summary>
    ///     Gets the build type as a string.
    /// </summary>
    /// <param name="isShort">Whether to return a shortened version.</param>
    /// <returns>Build type string.</returns>
    public string GetBuildTypeString(bool isShort = false)
    {
        return CurrentBuildTypeString(isShort);
    }

    /// <summary>
    ///     Static method to get the build type of the running assembly as a string.
    /// </summary>
    /// <param name="isShort">Whether to return a shortened version.</param>
    /// <returns>Build type string.</returns>
    public static string CurrentBuildTypeString(bool isShort)
    {
        // The fourth version part, Revision, carries both the channel and the build number.
        var (channel, buildNumber) = SplitRevision((assemblyReference!.GetName().Version ?? new Version(0, 0, 0, 0)).Revision);
        return FormatBuildType(channel, buildNumber, isShort);
    }

    /// <summary>
    ///     Splits a build revision into its component parts. The encoding is
    ///     <c>channel * 10000 + buildNumber</c> (e.g. revision 40123 = Dev
    ///     build 123).
    /// </summary>
    /// <param name="revision">The revision number.</param>
    /// <returns>Channel identifier (leading digits) and build number (last four digits).</returns>
    internal static (int Channel, int BuildNumber) SplitRevision(int revision)
    {
        // 40123 gives (4, 123) and 123 gives (0, 123). A build number must stay below 10000, or it
        // spills into the channel: 10000 + 5 reads as channel 1, build 5.
        return (revision / 10000, revision % 10000);
    }

    /// <summary>
    ///     Formats the release-channel label for a given channel and build number.
    /// </summary>
    internal static string FormatBuildType(int channel, int buildNumber, bool isShort)
    {
        // Any unmatched channel, 0 included, is labelled Stable, and its build number is dropped.
        return channel switch
        {
            (int)ReleaseType.Alpha => isShort ? $"alpha {buildNumber}" : $"Alpha {buildNumber}",
            (int)ReleaseType.Beta => isShort ? $"beta {buildNumber}" : $"Beta {buildNumber}",
            (int)ReleaseType.ReleaseCandidate => isShort ? $"rc {buildNumber}" : $"Release Candidate {buildNumber}",
            (int)ReleaseType.Dev => isShort ? $"dev {buildNumber}" : $"Developer {buildNumber}",
            _ => isShort ? "stable" : "Stable"
        };
    }

    /// <summary>
    ///     Gets the release type name as a string.
    /// </summary>
    /// <param name="revisionString">The revision character identifier ('1', '2', '3', or '4').</param>
    /// <returns>Release type name: "alpha", "beta", "rc", "dev", or "stable" (revision 0 or any others).</returns>
    public static string GetReleaseTypeName(char revisionString)
    {
        // This overload matches literal digit characters. The int overload matches through the
        // ReleaseType values.
        return revisionString switch
        {
            '1' => "alpha",
            '2' => "beta",
            '3' => "rc",
            '4' => "dev",
            _ => "stable"
        };
    }

    /// <summary>
    ///     Gets the release type name as a string from an int revision value.
    /// </summary>
    /// <param name="revision">The revision number (1, 2, 3, 4, or others).</param>
    /// <returns>Release type name: "alpha", "beta", "rc", "dev", or "stable" (revision 0 or any others).</returns>
    public static string GetReleaseTypeName(int revision)
    {
        return revision switch
        {
            (int)ReleaseType.Alpha => "alpha",
            (int)ReleaseType.Beta => "beta",
            (int)ReleaseType.ReleaseCandidate => "rc",
            (int)ReleaseType.Dev => "dev",
            _ => "stable"
        };
    }

    /// <summary>
    ///     Instance method to get build type string.
    /// </summary>
    public string GetBuildTypeString(int buildTypeIdentifier, int revisionNumber, bool isShort = true)
    {
        // buildTypeIdentifier is the channel, as produced by SplitRevision. revisionNumber is the
        // build number within that channel.
        return FormatBuildType(buildTypeIdentifier, revisionNumber, isShort);
    }

    /// <summary>
    ///     Gets the current release type.
    /// </summary>
    /// <returns>Current release type enum value.</returns>
    public static ReleaseType GetAppReleaseType()
    {
        return ReleaseTypeOf(assemblyReference!.GetName().Version);
    }

    /// <summary>
    ///     Extracts the <see cref="ReleaseType"/> from a build version's revision.
    /// </summary>
    internal static ReleaseType ReleaseTypeOf(Version? version)
    {
        var (channel, _) = SplitRevision((version ?? new Version(0, 0, 0, 0)).Revision);
        // The cast does not validate its input. A channel with no named ReleaseType member still
        // becomes an enum value, matches none of the comparisons here, and is formatted as Stable.
        return (ReleaseType)channel;
    }

    /// <summary>
    ///     Gets the current release type as a string.
    /// </summary>
    /// <returns>Release type string ("0" for Stable, "1" for Alpha, "2" for Beta, "3" for RC, "4" for Dev).</returns>
    public static string GetAppReleaseTypeString()
    {
        var (channel, _) = SplitRevision((assemblyReference!.GetName().Version ?? new Version(0, 0, 0, 0)).Revision);
        // Returns the channel as decimal digits, e.g. "4" for revision 40123. This is the form
        // handed to the update manager.
        return channel.ToString();
    }

    /// <summary>
    ///     Checks if the current application is running alpha version.
    /// </summary>
    /// <returns>True if running alpha version, False otherwise.</returns>
    public static bool IsRunningAlpha => GetAppReleaseType() == ReleaseType.Alpha;

    /// <summary>
    ///     Checks if the current application is running Dev version.
    /// </summary>
    /// <returns>True if running Dev version, False otherwise.</returns>
    public static bool IsRunningDev => GetAppReleaseType() == ReleaseType.Dev;

    /// <summary>
    ///     Checks if an application update is available.
    /// </summary>
    /// <returns>True if update available, False otherwise.</returns>
    public Task<bool> GetIsUpdateAvailableAsync(CancellationToken cancellationToken = default)
    {
        // Dev and Alpha builds are internal previews that the update pipeline does not manage.
        if (IsRunningAlpha || IsRunningDev)
        {
            _logger.LogInformation("Skipping app update check: this is a {0} build.", GetReleaseTypeName((int)GetAppReleaseType()));
            return Task.FromResult(false);
        }

        // Always reported as an automatic check, never a manual one.
        return AppUpdateManager.HasUpdateAvailableAsync(GetAppReleaseTypeString(), AppConfiguration.AppReleaseChannel, UpdateCheckTrigger.Automatic, cancellationToken);
    }

    /// <summary>
    ///     Gets the version check details for the app update.
    /// </summary>
    /// <returns>Version check details, or an empty result if this is a dev/alpha build.</returns>
    public Task<UpdateVersionCheck> GetUpdateVersionCheckAsync(CancellationToken cancellationToken = default)
    {
        if (IsRunningAlpha || IsRunningDev)
        {
            // Alpha and dev builds never reach the update manager. They get this fixed result
            // instead.
            return Task.FromResult(new UpdateVersionCheck(false, false, false, true, null, null, null, null));
        }

        return AppUpdateManager.CheckVersionAsync(GetAppReleaseTypeString(), AppConfiguration.AppReleaseChannel, UpdateCheckTrigger.Automatic, cancellationToken);
    }

    /// <summary>
    ///     Re-executes the running EXE without the safe-mode flag and shuts
    ///     down this process. Mirrors <see cref="RunAsAdministrator"/>, but
    ///     without UAC: the same user is asking to leave safe mode, not to
    ///     escalate.
    ///
    ///     One-shot by design: the new process does not carry forward the
    ///     safe-mode argument, so the next launch is a fresh evaluation of
    ///     the strike counter.
    /// </summary>
    public bool RestartNormally()
    {
        // Falls back to the resource assembly's location when the process path is unavailable.
        string exe = Environment.ProcessPath ?? System.Windows.Application.ResourceAssembly.Location;
        var psi = new System.Diagnostics.ProcessStartInfo(exe)
        {
            UseShellExecute = false,
        };

        // Forward every user-supplied argument except --safe-mode (one-shot
        // semantics: the restarted instance is a normal launch that re-uses
        // any user flags).
        var args = Environment.GetCommandLineArgs()[1..];
        // The current process id is passed along with the remaining arguments to build the restart
        // command line.
        foreach (string a in SimOs.Core.Diagnostics.SafeStartCommandLine.BuildNormalRestartArguments(args, Environment.ProcessId))
        {
            psi.ArgumentList.Add(a);
        }

        try
        {
            // Disposing only releases this process's handle to the child. The new instance keeps
            // running.
            using var _ = System.Diagnostics.Process.Start(psi);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                     or InvalidOperationException
                                     or System.PlatformNotSupportedException)
        {
            // On failure this instance keeps running, and neither the strike counter nor the exit
            // reason is touched. The snackbar appears only if that service is registered.
            _logger.LogError("Restarting outside safe mode failed: {0}", ex.Message);
            _serviceProvider.GetService<SimOs.Models.Interfaces.IThreadContextAwareSnackbarService>()
                ?.Show(
                    ShellStrings.SafeMode_Offer_Title,
                    ShellStrings.SafeMode_RestartFailed,
                    ControlAppearance.Danger,
                    null,
                    TimeSpan.FromSeconds(5));
            return false;
        }

        // Reset so the next launch starts from strike 0. If the new
        // instance crashes again, the strike counter will re-fire.
        _serviceProvider.GetService<StartupGuard>()?.ResetCounter();
        // The counter reset and this exit reason happen only after the new process started, and
        // before this one shuts down.
        _serviceProvider.GetService<ExitReasonRecorder>()
            ?.Record(ExitReason.Restart, null);
        Application.Current.Shutdown();
        return true;
    }

    /// <summary>
    ///     Checks if the current user has administrative privileges.
    /// </summary>
    /// <returns>True if running as administrator, False otherwise.</returns>
    public bool IsAdministrator()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    ///     Returns the path of this install's first-run marker file, which
    ///     lives in the per-user app folder under the user's documents
    ///     (<c>Documents\IXTADOR simOS\notfirst</c>). The folder is created if needed.
    /// </summary>
    private static string GetFirstRunMarkerPath()
    {
        string dir = Path.Combine(UserDocuments.Folder, "IXTADOR simOS");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "notfirst");
    }

    /// <summary>
    ///     Checks if this is the first time setup by looking for the
    ///     <c>notfirst</c> marker file. A marker found in a legacy location
    ///     (the working directory or next to the executable) is moved into
    ///     the per-user app folder first.
    ///     Returns true when no marker is found; callers should treat true
    ///     as "show the setup wizard".
    /// </summary>
    public bool IsFirstTimeSetup()
    {
        string firstRunMarkerPath = GetFirstRunMarkerPath();
        if (!File.Exists(firstRunMarkerPath))
        {
            // The first entry is relative, so it resolves against the current working directory.
            // The second sits next to the executable. The first marker found wins, and it
            // overwrites any file at the target.
            foreach (string legacyMarkerDirectory in new[] { "notfirst", Path.Combine(AppContext.BaseDirectory, "notfirst") })
            {
                try
                {
                    if (File.Exists(legacyMarkerDirectory))
                    {
                        // A failed move is ignored. The final check then decides, so a marker that
                        // could not be moved still counts as first-time setup.
                        File.Move(legacyMarkerDirectory, firstRunMarkerPath, overwrite: true);
                        break;
                    }
                }
                catch
                {
                    // Continue checking the other legacy location before falling through to fresh-install detection.
                }
            }
        }

        // Checked again because a legacy marker may have just been moved into place.
        return !File.Exists(firstRunMarkerPath);
    }

    /// <summary>
    ///     Returns the <c>LastWriteTimeUtc</c> of the first-run marker, or
    ///     null when the marker does not exist.
    /// </summary>
    public DateTime? FirstTimeSetupCompletedUtc()
    {
        // Legacy locations are not consulted here. Building the path also creates the app folder,
        // even for this read-only query.
        string markerPath = GetFirstRunMarkerPath();
        if (!File.Exists(markerPath))
        {
            return null;
        }

        return File.GetLastWriteTimeUtc(markerPath);
    }

    /// <summary>
    ///     Marks the setup as completed by writing the <c>notfirst</c> marker
    ///     into the per-user app data directory.
    /// </summary>
    public void CompleteSetup()
    {
        // The file's content is irrelevant; its presence is the flag. Calling this again refreshes
        // LastWriteTimeUtc, which FirstTimeSetupCompletedUtc reports.
        File.WriteAllText(GetFirstRunMarkerPath(), string.Empty);
    }

    public static ImageSource GetImageResource(string imageName)
    {
        // An empty or null name returns an empty frozen image instead of throwing.
        if (string.IsNullOrEmpty(imageName))
        {
            var placeholder = new BitmapImage();
            placeholder.Freeze();
            return placeholder;
        }

        // Callers always get a non-null ImageSource. Resolution and decoding errors never
        // propagate from here.
        var image = new BitmapImage();
        try
        {
            var imageRef = $"pack://application:,,,/Assets/{imageName}";
            // A resource that is missing or cannot be found ends in the catch below.
            var si = Application.GetResourceStream(new Uri(imageRef));

            image.BeginInit();
            image.StreamSource = si.Stream;
            image.EndInit();
            // Freezing makes the bitmap usable from threads other than the one that created it.
            image.Freeze();
        }
        catch
        {
            // Swallow errors from malformed or missing resource paths
        }

        return image;
    }

    /// <summary>
    ///     Runs the current application as administrator.
    /// </summary>
    public void RunAsAdministrator()
    {
        var exePath = ResolveExecutablePath();
        // Shell execution takes a single argument string, so each argument is quoted here rather
        // than added to ArgumentList.
        var argsArray = Environment.GetCommandLineArgs().Skip(1).Select(QuoteIfNeeded);
        var arguments = string.Join(" ", argsArray);

        // The "runas" verb only takes effect through the shell, hence UseShellExecute must be
        // true. It triggers the UAC prompt.
        var start = new System.Diagnostics.ProcessStartInfo
        {
            UseShellExecute = true,
            WorkingDirectory = Environment.CurrentDirectory,
            FileName = exePath,
            Arguments = arguments,
            Verb = "runas"
        };

        try
        {
            // Declining the UAC prompt surfaces as an exception here. It is logged, and this instance keeps running.
            System.Diagnostics.Process.Start(start);
        }
        catch (Exception ex)
        {
            _logger.LogError("Could not start elevated instance.\r\n{0}", ex.StackTrace);
            return;
        }

        // This instance exits only once the elevated one has started, so the reason is recorded
        // only then.
        _serviceProvider.GetService<ExitReasonRecorder>()
            ?.Record(ExitReason.ElevatedRelaunch, null);
        Application.Current.Shutdown(0);
    }

    /// <summary>
    /// Elevation needs a real .exe. Fallbacks, in order: process path, main module, the .exe beside
    /// a launched .dll, the entry assembly's apphost in the base directory. Throws if none
    /// resolves.
    /// </summary>
    private static string ResolveExecutablePath()
    {
        // Prefer the actual host executable if available, else the main module file if it's an exe
        if (!string.IsNullOrEmpty(Environment.ProcessPath) && Environment.ProcessPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return Environment.ProcessPath;
        }

        var mainModule = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        if (!string.IsNullOrEmpty(mainModule) && mainModule.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return mainModule;
        }

        // If launched as `dotnet <Something>.dll`, derive the sibling .exe
        var firstArg = Environment.GetCommandLineArgs().FirstOrDefault();
        if (!string.IsNullOrEmpty(firstArg) && firstArg.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        {
            var full = Path.GetFullPath(firstArg);
            var exeBesideDll = Path.ChangeExtension(full, ".exe");
            if (File.Exists(exeBesideDll))
            {
                return exeBesideDll;
            }

            // As a final guess, try the apphost name next to the dependencies folder
            var baseDir = AppContext.BaseDirectory;
            var appHost = Assembly.GetEntryAssembly()?.GetName().Name ?? Path.GetFileNameWithoutExtension(full);
            var candidate = Path.Combine(baseDir, appHost + ".exe");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        // Last resort: look for any .exe near the current directory (should rarely happen)
        var baseDir2 = AppContext.BaseDirectory;
        var fallback = Assembly.GetEntryAssembly()?.GetName().Name ?? "app";
        // The pattern contains no wildcard, so at most the one exact file name matches.
        var exes = Directory.GetFiles(baseDir2, fallback + ".exe");
        if (exes.Length > 0)
        {
            return exes[0];
        }

        throw new InvalidOperationException("Unable to resolve application .exe path for elevation.");
    }

    /// <summary>
    /// Examples: empty gives "", a b gives "a b" in quotes, and say "hi" gives "say \"hi\"".
    /// Arguments with no space, tab or quote pass through unchanged.
    /// </summary>
    private static string QuoteIfNeeded(string arg)
    {
        if (string.IsNullOrEmpty(arg))
        {
            return "\"\"";
        }

        if (!arg.Contains(' ') && !arg.Contains('\t') && !arg.Contains('"'))
        {
            return arg;
        }

        return "\"" + arg.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    ///     Raises the PropertyChanged event.
    /// </summary>
    /// <param name="propertyName">Name of the changed property.</param>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion

}
