/*
 * Backs the firmware sub-page of one device. It reads the device's connection state and USB
 * adapter, shows the current and latest firmware versions, and drives update checks, flashing in
 * DFU and bootloader modes, flashing a catalog version, recovery-controller actions and a
 * reboot-into-recovery loop. InitializeAsync wires the page to a DeviceViewModel, looks up the
 * adapter by AdapterId and attaches the update manager that matches the adapter type; Cleanup
 * removes those subscriptions. Handlers that react to device, manager or progress events marshal
 * through the dispatcher captured at construction before they change bound properties. Most
 * enablement is computed from a few state properties (the three mode flags, IsConnected,
 * UpdateState) and refreshed through change-notification attributes and the OnPropertyChanged
 * override. Multi-step flashes run as ordered TaskOperation steps in a foreground task dialog, and
 * the step closures pass the downloaded file path from one step to the next.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Threading;
using Microsoft.Win32;
using SimOs.Core;
using SimOs.Core.Installer;
using SimOs.Core.Logging;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.State;
using SimOs.Core.Network;
using SimOs.Core.TaskDialog;
using SimOs.Models;
using SimOs.Models.Enums;
using SimOs.Models.Exceptions;
using SimOs.Services;
using SimOs.Shared.Devices;
using Wpf.Ui.Controls;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SimOs.Core.Localization;
using SimOs.Resources.Strings;
using SimOs.Views.Pages.Device;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SimOs.ViewModels;

/// <summary>
/// Firmware sub-page ViewModel with proper MVVM pattern
/// </summary>
[ServiceRegistration(Lifetime.Scoped)]
public partial class DeviceFirmwareSubPageViewModel : ViewModelBase
{
    /// <summary>
    /// Compared case-insensitively with the extension of a dragged file in
    /// EvaluateFirmwareFileDrop, so "FW.HEX" is accepted as well as "fw.hex".
    /// </summary>
    private const string FirmwareFileExtension = ".hex";

    /// <summary>
    /// Source of AppConfiguration: the firmware release channel, the developer-mode flag and the
    /// last firmware folder, which BrowseForFirmwareFile reads and ApplySelectedFirmwareFile
    /// writes.
    /// </summary>
    private readonly ApplicationCore _applicationCore;
    /// <summary>
    /// Runs the blocking installer update in StartUpdateAsync; its boolean result decides between
    /// Complete and Failed.
    /// </summary>
    private readonly IComponentUpdateService _componentUpdateService;
    /// <summary>
    /// The positional-match, older-version and reboot-into-recovery prompts go through this
    /// service, and each caller continues only when it yields true; ConfirmLeaveDuringUpdateAsync
    /// hands its answer back to its caller.
    /// </summary>
    private readonly IConfirmationDialogService _confirmationDialogService;
    /// <summary>
    /// Supplies the adapter for an adapter id, the device list that IsDeviceRemoved checks, and
    /// ArmDeviceReturn when flashing starts or completes.
    /// </summary>
    private readonly IDeviceManagerService _deviceManagerService;
    /// <summary>
    /// Invoke on this dispatcher blocks the calling thread until the UI work has run, so a handler
    /// returns only after the bound properties have changed.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Queried directly for download info in the DFU branch of the update check and in the
    /// DownloadLatest flash steps, and also used as the version catalog when none is injected.
    /// </summary>
    private readonly IxtadorApiClient _ixtadorApiClient;
    /// <summary>
    /// Fixed at construction. Alpha turns off update checks, limits the flash modes to ManualFlash
    /// and swaps the automatic-update controls for the alpha notice.
    /// </summary>
    private readonly ReleaseType _releaseType;
    /// <summary>
    /// Starts, finds and forgets reboot-into-recovery loops; FindRun lets a newly opened page pick
    /// up a loop already started for the same device.
    /// </summary>
    private readonly IRecoveryRebootService _recoveryRebootService;
    /// <summary>
    /// Runs each multi-step flash as a foreground TaskOperation and is awaited until the dialog
    /// ends.
    /// </summary>
    private readonly ITaskDialogService _taskDialogService;

    /// <summary>
    /// After a DFU flash, waits for the wheel to come back and returns the firmware version it
    /// reports, which the last flash step shows.
    /// </summary>
    private readonly PostFlashWheelVerifier _postFlashWheelVerifier;
    private readonly ILoggerAdapter _logger;
    /// <summary>
    /// Optional; when null, RefreshFirmwareVersionPickerAsync treats manufacturing mode as off, so
    /// the version picker is never offered.
    /// </summary>
    private readonly ManufacturingModeSetting? _manufacturingMode;
    /// <summary>
    /// Lists catalog versions for the picker; the internal constructor falls back to the API client
    /// when none is passed.
    /// </summary>
    private readonly IFirmwareVersionCatalog _versionCatalog;
    /// <summary>
    /// At most one of these three fields is non-null: AttachUpdateManager detaches all of them
    /// before setting the one that matches the adapter type, and AttachedUpdateManager returns
    /// whichever is set.
    /// </summary>
    private SimOsFirmwareUpdateManager? _firmwareUpdateManager;
    private UnifiedControllerFirmwareUpdateManager? _ucFirmwareUpdateManager;
    private LegacyFirmwareUpdateManager? _legacyFirmwareUpdateManager;

    // DFU download details — populated by the update check while in DFU mode.
    private string? _dfuDownloadUrl;
    /// <summary>
    /// Both fields are set by the DFU branch of CheckForUpdatesCoreAsync from the "Link" and "File"
    /// entries, and only when the response also holds a "Version".
    /// </summary>
    private string? _dfuDownloadFileName;

    // Recovery reboot loop the current run belongs to; the cancel command points at it.
    private RecoveryRebootRun? _recoveryRebootRun;

    /// <summary>
    /// The wheels a plugged-in recovery controller can be steered toward.
    /// </summary>
    public IReadOnlyList<WheelType> RecoveryProfiles { get; } =
    [
        WheelType.Artemis,
        WheelType.Interlock,
        WheelType.HyperP1RevB,
        WheelType.HyperSl,
        WheelType.FpeV2,
        WheelType.GxlV2,
        WheelType.X29,
        WheelType.GtMax32,
        WheelType.HyperP1,
        WheelType.FpeV1VoCore,
        WheelType.GxlV1,
        WheelType.GtMax32RevB
    ];

    /// <summary>
    /// Filled by RefreshFirmwareVersionPickerAsync only while manufacturing mode is on and cleared
    /// when it turns off; the same instance is kept, so bindings stay attached.
    /// </summary>
    public ObservableCollection<FirmwareVersionInfo> FirmwareVersions { get; } = new();

    /// <summary>
    /// The public constructor takes the release type from ApplicationCore.GetAppReleaseType and
    /// passes null for the time provider and version catalog, so the internal constructor falls
    /// back to TimeProvider.System and the API client.
    /// </summary>
    public DeviceFirmwareSubPageViewModel(
        IDeviceManagerService deviceManagerService,
        ApplicationCore applicationCore,
        IxtadorApiClient ixtadorApiClient,
        ITaskDialogService taskDialogService,
        IComponentUpdateService componentUpdateService,
        IConfirmationDialogService confirmationDialogService,
        IRecoveryRebootService? recoveryRebootService = null,
        ILoggerAdapter<DeviceFirmwareSubPageViewModel>? logger = null,
        ManufacturingModeSetting? manufacturingMode = null,
        LegacySettingsImportViewModel? legacySettingsImport = null)
        : this(
            deviceManagerService,
            applicationCore,
            ixtadorApiClient,
            taskDialogService,
            componentUpdateService,
            confirmationDialogService,
            ApplicationCore.GetAppReleaseType(),
            recoveryRebootService,
            logger,
            null,
            manufacturingMode,
            null,
            legacySettingsImport)
    {
    }

    /// <summary>
    /// Takes the release type, time provider and version catalog explicitly; every optional service
    /// gets a fallback built here, so the fields below are never null except the manufacturing
    /// setting and the import prompt.
    /// </summary>
    internal DeviceFirmwareSubPageViewModel(
        IDeviceManagerService deviceManagerService,
        ApplicationCore applicationCore,
        IxtadorApiClient ixtadorApiClient,
        ITaskDialogService taskDialogService,
        IComponentUpdateService componentUpdateService,
        IConfirmationDialogService confirmationDialogService,
        ReleaseType releaseType,
        IRecoveryRebootService? recoveryRebootService = null,
        ILoggerAdapter? logger = null,
        TimeProvider? timeProvider = null,
        ManufacturingModeSetting? manufacturingMode = null,
        IFirmwareVersionCatalog? versionCatalog = null,
        LegacySettingsImportViewModel? legacySettingsImport = null)
    {
        LegacyImport = legacySettingsImport;
        if (LegacyImport is not null)
        {
            // The import prompt can open the firmware update itself: OpenFirmwareUpdateAsync
            // starts the update when one is ready and otherwise runs a check.
            LegacyImport.OpenFirmwareUpdate = OpenFirmwareUpdateAsync;
            // IsBusy changes on the import decide whether the recovery controls are hidden, so the
            // page listens to the prompt's own notifications.
            LegacyImport.PropertyChanged += OnLegacyImportPropertyChanged;
        }
        _deviceManagerService = deviceManagerService;
        _logger = logger ?? new LoggerAdapter<DeviceFirmwareSubPageViewModel>(NullLoggerFactory.Instance);
        _manufacturingMode = manufacturingMode;
        _versionCatalog = versionCatalog ?? ixtadorApiClient;
        // The verifier's waits use the injected clock, or the system clock when none is given.
        _postFlashWheelVerifier = new PostFlashWheelVerifier(deviceManagerService, _logger, timeProvider ?? TimeProvider.System);
        // Without an injected service, a new RecoveryRebootService is built on the same device
        // manager.
        _recoveryRebootService = recoveryRebootService
            ?? new RecoveryRebootService(deviceManagerService);
        _applicationCore = applicationCore;
        _ixtadorApiClient = ixtadorApiClient;
        _taskDialogService = taskDialogService;
        _componentUpdateService = componentUpdateService;
        _confirmationDialogService = confirmationDialogService;
        // The UI thread's dispatcher — the manager progress callbacks fire on
        // background tasks, so they marshal through this.
        _dispatcher = Dispatcher.CurrentDispatcher;
        _releaseType = releaseType;
        // Registers this page's resource strings with EnumDisplayNames so enum values shown on the
        // page can be looked up in them.
        EnumDisplayNames.Register(DeviceFirmwareStrings.ResourceManager);

        // Initialize DFU modes based on release type
        InitializeDfuModes();
    }

    /// <summary>
    /// Gets or sets the device view model
    /// </summary>
    [ObservableProperty]
    public partial DeviceViewModel? DeviceViewModel { get; set; }

    /// <summary>
    /// Re-evaluates the recovery controls when a settings import starts or finishes.
    /// </summary>
    private void OnLegacyImportPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsBusy matters here: ShowRecoveryModeControls reads LegacyImport.IsBusy, and the
        // generated notifications cannot see a change on another object.
        if (e.PropertyName == nameof(LegacySettingsImportViewModel.IsBusy))
            OnPropertyChanged(nameof(ShowRecoveryModeControls));
    }


    /// <summary>
    /// Starts the update when CanStartUpdate holds; otherwise runs a user-requested check, so the
    /// prompt always triggers one of the two.
    /// </summary>
    private Task OpenFirmwareUpdateAsync() => CanStartUpdate ? StartUpdateCommand.ExecuteAsync(null) : CheckForUpdatesCommand.ExecuteAsync(null);

    /// <summary>
    /// Gets or sets the device adapter
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEnterDfuCard))]
    public partial IUsbDeviceAdapter? DeviceAdapter { get; set; }

    /// <summary>
    /// Gets or sets the current firmware version
    /// </summary>
    [ObservableProperty]
    public partial string CurrentFirmwareVersion { get; set; } = DeviceFirmwareStrings.Version_Unknown;

    /// <summary>
    /// Gets or sets the latest firmware version
    /// </summary>
    [ObservableProperty]
    public partial string LatestFirmwareVersion { get; set; } = DeviceFirmwareStrings.Version_NotChecked;

    /// <summary>
    /// Gets or sets whether an update is available
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartUpdate))]
    public partial bool IsUpdateAvailable { get; set; }

    /// <summary>
    /// Whether device is in DFU mode (uses SimOS manager)
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDfuModeControls))]
    [NotifyPropertyChangedFor(nameof(ShowAppModeControls))]
    [NotifyPropertyChangedFor(nameof(ShowAutomaticUpdateControls))]
    [NotifyPropertyChangedFor(nameof(ShowAlphaUpdateNotice))]
    [NotifyPropertyChangedFor(nameof(ShowEnterDfuCard))]
    [NotifyPropertyChangedFor(nameof(CanStartUpdate))]
    [NotifyPropertyChangedFor(nameof(CanFlashDfu))]
    [NotifyPropertyChangedFor(nameof(ShowFlashPanel))]
    [NotifyPropertyChangedFor(nameof(CanFlash))]
    public partial bool IsInDfuMode { get; set; }

    /// <summary>
    /// Whether device is in bootloader mode (for legacy devices - uses custom firmware)
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBootloaderModeControls))]
    [NotifyPropertyChangedFor(nameof(ShowAppModeControls))]
    [NotifyPropertyChangedFor(nameof(ShowAutomaticUpdateControls))]
    [NotifyPropertyChangedFor(nameof(ShowAlphaUpdateNotice))]
    [NotifyPropertyChangedFor(nameof(ShowEnterDfuCard))]
    [NotifyPropertyChangedFor(nameof(CanFlashBootloader))]
    [NotifyPropertyChangedFor(nameof(ShowFlashPanel))]
    [NotifyPropertyChangedFor(nameof(CanFlash))]
    [NotifyPropertyChangedFor(nameof(FlashPanelHeader))]
    [NotifyPropertyChangedFor(nameof(FlashPanelDescription))]
    [NotifyPropertyChangedFor(nameof(FlashCommand))]
    [NotifyPropertyChangedFor(nameof(ExitButtonLabel))]
    public partial bool IsInBootloaderMode { get; set; }

    /// <summary>
    /// Whether device is in recovery mode — firmware that booted without running its application.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAppModeControls))]
    [NotifyPropertyChangedFor(nameof(ShowAutomaticUpdateControls))]
    [NotifyPropertyChangedFor(nameof(ShowAlphaUpdateNotice))]
    [NotifyPropertyChangedFor(nameof(ShowEnterDfuCard))]
    [NotifyPropertyChangedFor(nameof(ShowRecoveryModeControls))]
    [NotifyPropertyChangedFor(nameof(CanEnterBootloaderFromRecovery))]
    [NotifyPropertyChangedFor(nameof(CanSelectRecoveryProfile))]
    public partial bool IsInRecoveryMode { get; set; }

    /// <summary>The firmware version and channel name for the recovery card, or 'Not reported'.</summary>
    [ObservableProperty]
    public partial string RecoveryFirmwareText { get; set; } = DeviceFirmwareStrings.Recovery_Detail_NotReported;

    /// <summary>The wheel's build line for the recovery card, or 'Not reported'.</summary>
    [ObservableProperty]
    public partial string RecoveryBuildText { get; set; } = DeviceFirmwareStrings.Recovery_Detail_NotReported;

    /// <summary>The wheel's reset cause for the recovery card, or 'Not reported'.</summary>
    [ObservableProperty]
    public partial string RecoveryResetReasonText { get; set; } = DeviceFirmwareStrings.Recovery_Detail_NotReported;

    /// <summary>The wheel's failed-boot count for the recovery card, or 'Not reported'.</summary>
    [ObservableProperty]
    public partial string RecoveryFailedBootsText { get; set; } = DeviceFirmwareStrings.Recovery_Detail_NotReported;

    /// <summary>The wheel's recovery reason for the recovery card, or 'Not reported'.</summary>
    [ObservableProperty]
    public partial string RecoveryReasonText { get; set; } = DeviceFirmwareStrings.Recovery_Detail_NotReported;

    /// <summary>The profile id to steer the recovery controller toward.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSelectRecoveryProfile))]
    public partial WheelType? SelectedRecoveryProfile { get; set; }

    /// <summary>
    /// True while SelectRecoveryProfileAsync awaits the controller; through
    /// CanEnterBootloaderFromRecovery it disables both recovery commands, so a second request
    /// cannot start mid-call.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSelectRecoveryProfile))]
    [NotifyPropertyChangedFor(nameof(CanEnterBootloaderFromRecovery))]
    public partial bool IsSelectingRecoveryProfile { get; set; }

    /// <summary>Whether this is a legacy device (Artemis) that requires manual bootloader mode entry.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBootloaderInstructions))]
    [NotifyPropertyChangedFor(nameof(ShowEnterDfuCard))]
    public partial bool IsLegacyDevice { get; set; }

    /// <summary>
    /// Whether the device is currently connected
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartUpdate))]
    [NotifyPropertyChangedFor(nameof(ShowEnterDfuCard))]
    [NotifyPropertyChangedFor(nameof(CanEnterBootloaderFromRecovery))]
    [NotifyPropertyChangedFor(nameof(CanSelectRecoveryProfile))]
    public partial bool IsConnected { get; set; }

    /// <summary>
    /// Connection mode text
    /// </summary>
    [ObservableProperty]
    public partial string ConnectionModeText { get; set; } = DeviceFirmwareStrings.ConnectionMode_Disconnected;

    /// <summary>
    /// Gets or sets the firmware update state
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpdating))]
    [NotifyPropertyChangedFor(nameof(ShowProgressSection))]
    [NotifyPropertyChangedFor(nameof(CanNavigateAway))]
    [NotifyPropertyChangedFor(nameof(CanStartUpdate))]
    [NotifyPropertyChangedFor(nameof(CanCancelUpdate))]
    [NotifyPropertyChangedFor(nameof(ShowDfuModeControls))]
    [NotifyPropertyChangedFor(nameof(ShowAppModeControls))]
    [NotifyPropertyChangedFor(nameof(ShowAutomaticUpdateControls))]
    [NotifyPropertyChangedFor(nameof(ShowAlphaUpdateNotice))]
    [NotifyPropertyChangedFor(nameof(ShowBootloaderModeControls))]
    [NotifyPropertyChangedFor(nameof(ShowEnterDfuCard))]
    [NotifyPropertyChangedFor(nameof(ShowRecoveryModeControls))]
    [NotifyPropertyChangedFor(nameof(CanEnterBootloaderFromRecovery))]
    [NotifyPropertyChangedFor(nameof(CanSelectRecoveryProfile))]
    [NotifyPropertyChangedFor(nameof(CanFlashDfu))]
    [NotifyPropertyChangedFor(nameof(CanFlashBootloader))]
    [NotifyPropertyChangedFor(nameof(ShowFlashPanel))]
    [NotifyPropertyChangedFor(nameof(CanFlash))]
    public partial FirmwareUpdateState UpdateState { get; set; }

    /// <summary>
    /// Gets or sets the progress value
    /// </summary>
    [ObservableProperty]
    public partial double ProgressValue { get; set; }

    /// <summary>
    /// Gets or sets the maximum progress value
    /// </summary>
    [ObservableProperty]
    public partial double ProgressMax { get; set; } = 100;

    /// <summary>
    /// Gets or sets the progress text
    /// </summary>
    [ObservableProperty]
    public partial string ProgressText { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the progress detail text
    /// </summary>
    [ObservableProperty]
    public partial string ProgressDetailText { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets whether to show DFU help
    /// </summary>
    [ObservableProperty]
    public partial bool ShowDfuHelp { get; set; }

    /// <summary>
    /// Gets or sets whether progress is indeterminate
    /// </summary>
    [ObservableProperty]
    public partial bool IsProgressIndeterminate { get; set; }

    /// <summary>
    /// Selected firmware file path for manual flashing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanFlashManually))]
    [NotifyPropertyChangedFor(nameof(CanFlashDfu))]
    [NotifyPropertyChangedFor(nameof(CanFlashBootloader))]
    [NotifyPropertyChangedFor(nameof(CanFlash))]
    public partial string? SelectedFirmwareFilePath { get; set; }

    /// <summary>
    /// User-friendly name of the selected firmware file.
    /// </summary>
    [ObservableProperty]
    public partial string? SelectedFirmwareFileName { get; set; }

    /// <summary>
    /// Whether a drag is hovering over the firmware card's drop surface.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFirmwareDropAccepted))]
    [NotifyPropertyChangedFor(nameof(ShowFirmwareDropRejected))]
    public partial bool IsFirmwareFileDragActive { get; set; }

    /// <summary>
    /// Whether the dragged content would be accepted as a firmware file.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFirmwareDropAccepted))]
    [NotifyPropertyChangedFor(nameof(ShowFirmwareDropRejected))]
    public partial bool CanAcceptFirmwareFileDrag { get; set; }

    /// <summary>
    /// Names the reason a dragged file would be rejected, or empty when it would be accepted.
    /// </summary>
    [ObservableProperty]
    public partial string FirmwareFileDropRejectionReason { get; set; } = string.Empty;

    /// <summary>
    /// Whether legacy Artemis firmware is detected.
    /// </summary>
    [ObservableProperty]
    public partial bool IsRunningLegacyFirmware { get; set; }

    /// <summary>
    /// Message about legacy firmware requirements.
    /// </summary>
    [ObservableProperty]
    public partial string LegacyFirmwareMessage { get; set; } = string.Empty;

    /// <summary>
    /// The DFU flash mode currently selected by the user.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanFlashDfu))]
    [NotifyPropertyChangedFor(nameof(CanFlashBootloader))]
    [NotifyPropertyChangedFor(nameof(ShowDfuDownloadLatest))]
    [NotifyPropertyChangedFor(nameof(ShowDfuManualFlash))]
    [NotifyPropertyChangedFor(nameof(ShowDfuVersionRepository))]
    [NotifyPropertyChangedFor(nameof(CanFlash))]
    public partial DfuFlashMode SelectedDfuMode { get; set; }

    /// <summary>
    /// Labels for DFU mode radio options.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<DfuFlashMode> AvailableDfuModes { get; set; } = new();

    /// <summary>
    /// Whether to show download latest option.
    /// </summary>
    public bool ShowDfuDownloadLatest => SelectedDfuMode == DfuFlashMode.DownloadLatest;

    /// <summary>
    /// Whether to show manual flash option.
    /// </summary>
    public bool ShowDfuManualFlash => SelectedDfuMode == DfuFlashMode.ManualFlash;

    /// <summary>
    /// Whether to show the version repository option.
    /// </summary>
    public bool ShowDfuVersionRepository => SelectedDfuMode == DfuFlashMode.VersionRepository;

    /// <summary>
    /// Whether the firmware-version picker is offered at all (only while manufacturing mode is on).
    /// When off, no catalog is fetched and no version flash is possible.
    /// </summary>
    [ObservableProperty]
    public partial bool IsFirmwareVersionPickerAvailable { get; set; }

    /// <summary>
    /// The picker panel renders only while in application mode (not DFU or bootloader), the picker
    /// is enabled, and an app-mode manager is attached.
    /// </summary>
    public bool ShowAppModeVersionPicker =>
        IsFirmwareVersionPickerAvailable
        && ShowAppModeControls
        && (_firmwareUpdateManager is not null || _ucFirmwareUpdateManager is not null);

    /// <summary>
    /// The Flash button runs a chosen version only once one is actually selected.
    /// </summary>
    public bool CanFlashChosenVersion =>
        ShowAppModeVersionPicker
        && IsConnected
        && SelectedFirmwareVersion is not null;

    /// <summary>
    /// The DFU flash-mode panel shown in download/bootloader mode — the bootloader panel never
    /// includes the version-repository chooser.
    /// </summary>
    public IEnumerable<DfuFlashMode> FlashPanelModes =>
        IsInBootloaderMode
            ? AvailableDfuModes.Where(mode => mode != DfuFlashMode.VersionRepository).ToList()
            : AvailableDfuModes;

    /// <summary>
    /// Flashes the version chosen in the picker through the attached app-mode manager.
    /// </summary>
    [RelayCommand]
    private async Task FlashChosenVersionAsync()
    {
        // Re-checks the same predicate the button binds to, because the command can also be run
        // without the button; the pattern captures the selection once, so later picker changes do
        // not affect this run.
        if (!CanFlashChosenVersion || SelectedFirmwareVersion is not { } chosen)
            return;

        // A version that ChosenFirmwareVersion cannot parse fails here, before any prompt or
        // dialog appears.
        if (ChosenFirmwareVersion.ParseVersion(chosen) is null)
        {
            UpdateState = FirmwareUpdateState.Failed;
            ProgressText = DeviceFirmwareStrings.VersionPicker_Unavailable;
            return;
        }

        // Positional-match prompt first, then the older-version prompt; declining either returns
        // without changing any state.
        if (!await ConfirmPositionalMatchAsync() || !await ConfirmFirmwareVersionChoiceAsync())
            return;

        // Adapter and managers are read into locals once, so the step below works with the objects
        // attached when the user confirmed, even if a later detach nulls the fields.
        var adapter = DeviceAdapter;
        var simOsManager = _firmwareUpdateManager;
        var ucManager = _ucFirmwareUpdateManager;

        var operation = new TaskOperation
        {
            Title = DeviceFirmwareStrings.TaskOperation_DfuTitle,
            WelcomeMessage = DeviceFirmwareStrings.TaskOperation_DfuWelcomeMessage,
            SuccessTitle = DeviceFirmwareStrings.TaskOperation_SuccessTitle,
            SuccessMessage = DeviceFirmwareStrings.TaskOperation_DfuSuccessMessage,
            ErrorTitle = DeviceFirmwareStrings.TaskOperation_ErrorTitle,
            ErrorMessage = DeviceFirmwareStrings.TaskOperation_ErrorMessage,
            AllowBackground = false,
            StopOnError = true,
            CancelOnDialogClose = false,
            IsInfoBarDismissable = false,
            Steps =
            [
                new TaskOperationStep
                {
                    Title = DeviceFirmwareStrings.VersionPicker_DownloadStepTitle,
                    Description = DeviceFirmwareStrings.VersionPicker_DownloadStepDescription,
                    ExecuteAsync = async (ctx, progress, ct) =>
                    {
                        // A SimOS adapter goes through the SimOS manager and a unified controller
                        // through its own; each manager gets the chosen version, an interaction
                        // service bound to its adapter and the dialog's progress before
                        // StartUpdateAsync runs.
                        if (adapter is SimOsUsbDeviceAdapter simOsAdapter && simOsManager is not null)
                        {
                            simOsManager.UseChosenVersion(chosen);
                            simOsManager.SetDeviceInteractionService(new SimOsDeviceInteractionService(simOsAdapter));
                            simOsManager.SetProgress(progress);
                            await simOsManager.StartUpdateAsync();
                        }
                        else if (adapter is UnifiedControllerUsbDeviceAdapter ucAdapter && ucManager is not null)
                        {
                            ucManager.UseChosenVersion(chosen);
                            ucManager.SetDeviceInteractionService(new UnifiedControllerDeviceInteractionService(ucAdapter));
                            ucManager.SetProgress(progress);
                            await ucManager.StartUpdateAsync();
                        }
                        else
                        {
                            // Any other adapter, or a matching adapter whose manager was not
                            // attached, fails the step with the no-device message.
                            throw new FirmwareUpdateException(DeviceFirmwareStrings.FlashFailure_NoDevice);
                        }
                    }
                }
            ]
        };

        // The dialog runs in the foreground with no cancellation token; afterwards an automatic
        // check refreshes the shown versions for what is now on the device.
        await _taskDialogService.RunAsync(operation, TaskDisplayMode.Foreground, default);
        await CheckForUpdatesCoreAsync(UpdateCheckTrigger.Automatic);
    }

    /// <summary>
    /// The firmware version chosen in the picker.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanFlashDfu))]
    [NotifyPropertyChangedFor(nameof(CanFlash))]
    public partial FirmwareVersionInfo? SelectedFirmwareVersion { get; set; }

    /// <summary>
    /// A note shown when no firmware versions could be listed, else empty.
    /// </summary>
    [ObservableProperty]
    public partial string FirmwareVersionMessage { get; set; } = string.Empty;

    /// <summary>
    /// User-requested update check.
    /// </summary>
    [RelayCommand]
    private Task CheckForUpdatesAsync() => CheckForUpdatesCoreAsync(UpdateCheckTrigger.UserRequested);

    private async Task CheckForUpdatesCoreAsync(UpdateCheckTrigger trigger)
    {
        // Alpha builds never check and return before touching UpdateState, so the progress section
        // stays as it was.
        if (_releaseType == ReleaseType.Alpha)
            return;

        // Without an adapter there is nothing to query, and the state is left unchanged.
        if (DeviceAdapter is null)
            return;

        // Set before the first await, so IsUpdating, CanStartUpdate and the Cancel button react
        // while the check runs; CanCancelUpdate allows cancelling this state.
        UpdateState = FirmwareUpdateState.CheckingForUpdates;
        ProgressText = DeviceFirmwareStrings.Progress_CheckingForUpdates;
        IsProgressIndeterminate = true;

        try
        {
            // Both flags stay false for adapter types no branch handles, which then end with the
            // no-updates text.
            var updateAvailable = false;
            var checkSuppressed = false;

            if (DeviceAdapter is SimOsUsbDeviceAdapter simOsAdapter && _firmwareUpdateManager is not null)
            {
                // The version is queried when the adapter has none yet or the manager has no
                // reference; a 500 ms pause follows the query before the adapter's version is read
                // again.
                if (string.IsNullOrEmpty(simOsAdapter.FirmwareVersion) ||
                    _firmwareUpdateManager.ReferenceVersion is null)
                {
                    ProgressText = DeviceFirmwareStrings.Progress_QueryingFirmwareVersion;
                    await simOsAdapter.GetFwVersionAsync();
                    await Task.Delay(500);
                }

                // Fall back to 0.0.0.0 if the version is still unknown.
                _firmwareUpdateManager.ReferenceVersion ??= new Version(0, 0, 0, 0);

                // When suppressed, LatestFirmwareVersion keeps its previous text and the final
                // progress line says the check was skipped.
                checkSuppressed = FirmwareUpdateCheckPolicy.SuppressesAutomaticCheck(
                    _firmwareUpdateManager.ReferenceVersion, trigger);

                ProgressText = DeviceFirmwareStrings.Progress_CheckingForUpdates;

                // Same fixed folder argument as the DFU branch plus the configured release
                // channel; the version and release-type properties read below are taken from the
                // manager after this call.
                updateAvailable = await _firmwareUpdateManager.HasUpdateAvailableAsync(
                    "2", _applicationCore.AppConfiguration.FirmwareReleaseChannel, trigger);

                // The shown text is the adapter version, a space and the manager's current release
                // type; an empty adapter version keeps the old text.
                if (!string.IsNullOrEmpty(simOsAdapter.FirmwareVersion))
                    CurrentFirmwareVersion = $"{simOsAdapter.FirmwareVersion} {_firmwareUpdateManager.CurrentReleaseType}";

                if (updateAvailable)
                    LatestFirmwareVersion = $"{_firmwareUpdateManager.NewVersion} {_firmwareUpdateManager.NewReleaseType}";
                else if (!checkSuppressed)
                    LatestFirmwareVersion = string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        DeviceFirmwareStrings.Version_UpToDateFormat,
                        $"{_firmwareUpdateManager.CurrentVersion} {_firmwareUpdateManager.CurrentReleaseType}");
            }
            else if (DeviceAdapter is UnifiedControllerUsbDeviceAdapter ucAdapter && _ucFirmwareUpdateManager is not null)
            {
                // Same flow as the SimOS branch, without the pause after the version query.
                if (string.IsNullOrEmpty(ucAdapter.FirmwareVersion) ||
                    _ucFirmwareUpdateManager.ReferenceVersion is null)
                {
                    ProgressText = DeviceFirmwareStrings.Progress_QueryingFirmwareVersion;
                    await ucAdapter.GetFwVersion();
                }

                // Keeps a reference set earlier, such as the zero set by MigrateToSimOsAsync; only
                // a missing reference becomes 0.0.0.0.
                _ucFirmwareUpdateManager.ReferenceVersion ??= new Version(0, 0, 0, 0);

                checkSuppressed = FirmwareUpdateCheckPolicy.SuppressesAutomaticCheck(
                    _ucFirmwareUpdateManager.ReferenceVersion, trigger);

                ProgressText = DeviceFirmwareStrings.Progress_CheckingForUpdates;

                updateAvailable = await _ucFirmwareUpdateManager.HasUpdateAvailableAsync(
                    "2", _applicationCore.AppConfiguration.FirmwareReleaseChannel, trigger);

                if (!string.IsNullOrEmpty(ucAdapter.FirmwareVersion))
                    CurrentFirmwareVersion = $"{ucAdapter.FirmwareVersion} {_ucFirmwareUpdateManager.CurrentReleaseType}";

                if (updateAvailable)
                    LatestFirmwareVersion = $"{_ucFirmwareUpdateManager.NewVersion} {_ucFirmwareUpdateManager.NewReleaseType}";
                else if (!checkSuppressed)
                    LatestFirmwareVersion = string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        DeviceFirmwareStrings.Version_UpToDateFormat,
                        $"{_ucFirmwareUpdateManager.CurrentVersion} {_ucFirmwareUpdateManager.CurrentReleaseType}");
            }
            else if (DeviceAdapter is LegacyUsbDeviceAdapter legacyAdapter && _legacyFirmwareUpdateManager is not null)
            {
                // Unlike the other branches, the legacy reference is rebuilt from the adapter's
                // version string on every check: "3.1.0" parses to 3.1.0, while text
                // Version.TryParse rejects gives 0.0.0.0.
                if (string.IsNullOrEmpty(legacyAdapter.FirmwareVersion))
                {
                    ProgressText = DeviceFirmwareStrings.Progress_QueryingFirmwareVersion;
                    await legacyAdapter.GetFwVersion();
                    await Task.Delay(500);
                }

                // Set reference version from current firmware
                if (!string.IsNullOrEmpty(legacyAdapter.FirmwareVersion) &&
                    Version.TryParse(legacyAdapter.FirmwareVersion, out var parsedVersion))
                {
                    _legacyFirmwareUpdateManager.ReferenceVersion = parsedVersion;
                }
                else
                {
                    // If version unknown, use 0.0.0.0 to ensure any update is detected
                    _legacyFirmwareUpdateManager.ReferenceVersion = new Version(0, 0, 0, 0);
                }

                checkSuppressed = FirmwareUpdateCheckPolicy.SuppressesAutomaticCheck(
                    _legacyFirmwareUpdateManager.ReferenceVersion, trigger);

                ProgressText = DeviceFirmwareStrings.Progress_CheckingForUpdates;

                // Check for updates using the bootloader firmware folder ("0")
                updateAvailable = await _legacyFirmwareUpdateManager.HasUpdateAvailableAsync(
                    "0", _applicationCore.AppConfiguration.FirmwareReleaseChannel, trigger);

                if (!string.IsNullOrEmpty(legacyAdapter.FirmwareVersion))
                    CurrentFirmwareVersion = $"{legacyAdapter.FirmwareVersion} {_legacyFirmwareUpdateManager.CurrentReleaseType}";

                if (updateAvailable)
                    LatestFirmwareVersion = $"{_legacyFirmwareUpdateManager.NewVersion} {_legacyFirmwareUpdateManager.NewReleaseType}";
                else if (!checkSuppressed)
                    LatestFirmwareVersion = string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        DeviceFirmwareStrings.Version_UpToDateFormat,
                        $"{_legacyFirmwareUpdateManager.CurrentVersion} {_legacyFirmwareUpdateManager.CurrentReleaseType}");
            }
            else if (IsInDfuMode)
            {
                // In DFU mode without existing managers - check for firmware download
                var releaseChannel = (int)_applicationCore.AppConfiguration.FirmwareReleaseChannel;
                // The release channel is sent as its enum number in text, for example an enum
                // value of 1 becomes "1".
                var dfuInfo = await _ixtadorApiClient.GetFirmwareVersionAsync("2", releaseChannel.ToString());
                // The API answer is a string dictionary; only a "Version" entry counts as an
                // update, and it is shown as is, without a release type.
                if (dfuInfo is not null && dfuInfo.TryGetValue("Version", out var dfuVersion))
                {
                    LatestFirmwareVersion = dfuVersion;
                    updateAvailable = true;
                    // "Link" and "File" are optional; TryGetValue leaves the field null when an
                    // entry is absent.
                    dfuInfo.TryGetValue("Link", out _dfuDownloadUrl);
                    dfuInfo.TryGetValue("File", out _dfuDownloadFileName);
                }
            }

            // Results are written only after every await has finished; an exception skips this
            // block and goes to the catch.
            IsUpdateAvailable = updateAvailable;
            UpdateState = FirmwareUpdateState.Idle;
            // A suppressed check takes priority over both the update-available and the no-updates
            // text.
            if (checkSuppressed)
                ProgressText = DeviceFirmwareStrings.Progress_DeveloperFirmwareSkipped;
            else
                ProgressText = updateAvailable ? DeviceFirmwareStrings.Progress_UpdateAvailable : DeviceFirmwareStrings.Progress_NoUpdatesAvailable;

            // Refresh the flash buttons once the check has completed.
            OnPropertyChanged(nameof(CanFlashDfu));
            OnPropertyChanged(nameof(CanFlash));

            if (DeviceViewModel is not null)
            {
                // Mirrors the result onto the DeviceViewModel, whose check status follows the
                // three-way choice below.
                DeviceViewModel.IsUpdateAvailable = updateAvailable;
                // A check that was skipped per policy knows nothing — show 'Not checked', not 'Up to date'.
                DeviceViewModel.FirmwareCheckStatus = checkSuppressed
                    ? FirmwareCheckStatus.NotChecked
                    : updateAvailable ? FirmwareCheckStatus.UpdateAvailable : FirmwareCheckStatus.UpToDate;
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a failed version query or network error, marks the check
            // Failed and shows the exception message; IsUpdateAvailable keeps its previous value.
            UpdateState = FirmwareUpdateState.Failed;
            ProgressText = string.Format(System.Globalization.CultureInfo.CurrentCulture, DeviceFirmwareStrings.Progress_CheckFailedFormat, ex.Message);
            if (DeviceViewModel is not null)
                DeviceViewModel.FirmwareCheckStatus = FirmwareCheckStatus.Error;
        }
        finally
        {
            // Runs on success and on failure, so the bar never stays indeterminate after a check.
            IsProgressIndeterminate = false;
        }
    }

    /// <summary>
    /// Start the firmware update process
    /// </summary>
    [RelayCommand]
    private async Task StartUpdateAsync()
    {
        // Set before the blocking run, so IsUpdating is true, CanStartUpdate is false and
        // CanNavigateAway blocks leaving the page meanwhile.
        UpdateState = FirmwareUpdateState.Downloading;
        try
        {
            // The two boolean arguments are passed as given; a false result and any exception both
            // end as Failed.
            var launched = await _componentUpdateService.RunBlockingAsync(
                   InstallerComponentFlags.FirmwareUpdate,
                   false,
                   true);
            UpdateState = launched ? FirmwareUpdateState.Complete : FirmwareUpdateState.Failed;
        }
        catch (Exception)
        {
            UpdateState = FirmwareUpdateState.Failed;
        }

        // Re-arm the update check for the newly flashed firmware.
        await CheckForUpdatesCoreAsync(UpdateCheckTrigger.Automatic);
    }

    /// <summary>
    /// Manager events are marshalled with Invoke. A DFU-help change copies the manager's flag into
    /// ShowDfuHelp and returns early; any other change refreshes CanCancelUpdate only when it
    /// touches CanAbort or IsUpdating.
    /// </summary>
    private void OnUpdateManagerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SimOsFirmwareUpdateManager.DisplayDfuHelp) ||
            e.PropertyName == nameof(UnifiedControllerFirmwareUpdateManager.DisplayDfuHelp))
        {
            // The flag is read only when the sender is an IUpdateManager; otherwise the event is
            // dropped.
            if (sender is IUpdateManager updateManager)
            {
                _dispatcher.Invoke(() => ShowDfuHelp = updateManager.DisplayDfuHelp);
            }

            return;
        }

        if (AffectsCancelAvailability(e.PropertyName))
        {
            _dispatcher.Invoke(NotifyCancelAvailabilityChanged);
        }
    }

    /// <summary>
    /// Legacy managers are subscribed to this handler instead, which forwards only the changes that
    /// affect cancelling.
    /// </summary>
    private void OnLegacyUpdateManagerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (AffectsCancelAvailability(e.PropertyName))
        {
            _dispatcher.Invoke(NotifyCancelAvailabilityChanged);
        }
    }

    /// <summary>Whether a manager property change affects the Cancel button's availability.</summary>
    private static bool AffectsCancelAvailability(string? propertyName) =>
        propertyName is nameof(IUpdateManager.CanAbort) or nameof(IUpdateManager.IsUpdating);

    /// <summary>
    /// CanCancelUpdate reads the attached manager's state, which the generated notifications cannot
    /// track, so its change is raised by hand.
    /// </summary>
    private void NotifyCancelAvailabilityChanged() => OnPropertyChanged(nameof(CanCancelUpdate));

    /// <summary>
    /// Cancel the firmware update process
    /// </summary>
    [RelayCommand]
    private void CancelUpdate()
    {
        // Routed through CanCancelUpdate — the same predicate the Cancel button's IsEnabled uses.
        if (!CanCancelUpdate)
            return;
        // The attached manager, if any, is asked to abort; the page then returns to Idle at once,
        // without waiting for the manager's own state to change.
        AttachedUpdateManager?.AbortUpdate();
        UpdateState = FirmwareUpdateState.Idle;
        IsProgressIndeterminate = false;
        ProgressText = DeviceFirmwareStrings.Progress_UpdateCancelled;
    }

    /// <summary>
    /// Whether the firmware update state indicates an active operation (checking, downloading, or flashing).
    /// </summary>
    public bool IsUpdating => UpdateState is FirmwareUpdateState.CheckingForUpdates
        or FirmwareUpdateState.Downloading
        or FirmwareUpdateState.Flashing
        or FirmwareUpdateState.WaitingForDfuDevice
        or FirmwareUpdateState.BlockedByHardwareMismatch;

    /// <summary>
    /// Whether the progress section should be visible.
    /// </summary>
    public bool ShowProgressSection => UpdateState != FirmwareUpdateState.Idle;

    /// <summary>
    /// Whether navigating away from the firmware page is safe. Blocked while an update is running,
    /// unless that same device is already gone.
    /// </summary>
    public bool CanNavigateAway => !IsUpdating || IsDeviceRemoved;

    /// <summary>
    /// True only when a device is set and the service's device list exists but no longer contains
    /// it; a null list counts as the device still present, so navigation stays blocked.
    /// </summary>
    private bool IsDeviceRemoved
    {
        get
        {
            var device = DeviceViewModel;
            var known = _deviceManagerService.Devices;
            return device is not null && known is not null && !known.Contains(device);
        }
    }

    /// <summary>
    /// Whether the start update button should be enabled: an update is available, the device is
    /// connected, no update is running, and the device is not in DFU mode.
    /// </summary>
    public bool CanStartUpdate => IsUpdateAvailable && IsConnected && !IsUpdating && !IsInDfuMode;

    /// <summary>
    /// Whether the cancel update button should be enabled. Flashing can never be cancelled; a running
    /// attached manager decides for itself; otherwise checking and waiting for the DFU device can be.
    /// </summary>
    public bool CanCancelUpdate
    {
        get
        {
            // Trace: Flashing gives false; Downloading with an attached manager whose IsUpdating
            // is true gives that manager's CanAbort; Downloading with no running manager gives
            // false; CheckingForUpdates or WaitingForDfuDevice gives true.
            if (UpdateState == FirmwareUpdateState.Flashing)
                return false;

            // An attached manager that is running decides whether it can abort.
            if (AttachedUpdateManager is { IsUpdating: true } attached)
                return attached.CanAbort;

            return UpdateState is FirmwareUpdateState.CheckingForUpdates or FirmwareUpdateState.WaitingForDfuDevice;
        }
    }

    /// <summary>
    /// Whether manual firmware flashing can be started (requires DFU mode and an existing file selection).
    /// </summary>
    public bool CanFlashManually => IsInDfuMode
                                     && !string.IsNullOrEmpty(SelectedFirmwareFilePath)
                                     && !IsUpdating;

    /// <summary>
    /// Per mode: DownloadLatest needs nothing more, ManualFlash needs a chosen path and
    /// VersionRepository a picked version; whether the file still exists is checked only when
    /// flashing.
    /// </summary>
    public bool CanFlashDfu => IsInDfuMode
                               && !IsUpdating
                               && SelectedDfuMode switch
                               {
                                   DfuFlashMode.DownloadLatest => true,
                                   DfuFlashMode.ManualFlash => !string.IsNullOrEmpty(SelectedFirmwareFilePath),
                                   DfuFlashMode.VersionRepository => SelectedFirmwareVersion is not null,
                                   _ => false
                               };

    /// <summary>
    /// Hidden while any running state holds, so the flash panel disappears during a check or a
    /// flash.
    /// </summary>
    public bool ShowDfuModeControls => IsInDfuMode && !IsUpdating;

    public bool ShowBootloaderModeControls => IsInBootloaderMode && !IsUpdating;

    /// <summary>
    /// Same rules as CanFlashDfu without the repository mode, which the bootloader panel does not
    /// offer.
    /// </summary>
    public bool CanFlashBootloader => IsInBootloaderMode
                                       && !IsUpdating
                                       && SelectedDfuMode switch
                                       {
                                           DfuFlashMode.DownloadLatest => true,
                                           DfuFlashMode.ManualFlash => !string.IsNullOrEmpty(SelectedFirmwareFilePath),
                                           _ => false
                                       };

    /// <summary>
    /// Shown for a legacy adapter until its connection state becomes bootloader mode.
    /// </summary>
    public bool ShowBootloaderInstructions => IsLegacyDevice && !IsInBootloaderMode;

    /// <summary>
    /// True when the device is in none of the three special modes and nothing runs; a disconnected
    /// device also meets this, since IsConnected is not part of it.
    /// </summary>
    public bool ShowAppModeControls => !IsInDfuMode && !IsInBootloaderMode && !IsInRecoveryMode && !IsUpdating;
    /// <summary>
    /// Whenever ShowAppModeControls is true, exactly one of these two is true, split on whether the
    /// build is Alpha.
    /// </summary>
    public bool ShowAutomaticUpdateControls => ShowAppModeControls && _releaseType != ReleaseType.Alpha;
    public bool ShowAlphaUpdateNotice => ShowAppModeControls && _releaseType == ReleaseType.Alpha;

    /// <summary>Whether the recovery controls show — hidden while a settings import runs.</summary>
    public bool ShowRecoveryModeControls => IsInRecoveryMode && !IsUpdating && LegacyImport?.IsBusy != true;

    /// <summary>The settings import prompt shown with the firmware controls, if any.</summary>
    public LegacySettingsImportViewModel? LegacyImport { get; }

    /// <summary>Whether re-steering the recovery controller is possible now.</summary>
    public bool CanEnterBootloaderFromRecovery => IsInRecoveryMode && IsConnected && !IsUpdating && !IsSelectingRecoveryProfile;

    /// <summary>Whether a recovery profile is chosen and can be sent to the recovery controller now.</summary>
    public bool CanSelectRecoveryProfile => CanEnterBootloaderFromRecovery && SelectedRecoveryProfile is not null;


    /// <summary>
    /// Whether to show the developer-only manual "Enter DFU Mode" card.
    /// </summary>
    public bool ShowEnterDfuCard => IsConnected
        && !IsInDfuMode
        && !IsInBootloaderMode
        && !IsInRecoveryMode
        && !IsLegacyDevice
        && !IsUpdating
        && DeviceAdapter is null or SimOsUsbDeviceAdapter or UnifiedControllerUsbDeviceAdapter
        && _applicationCore.AppConfiguration.EnableDeveloperMode;

    /// <summary>True while the reboot loop is running, including its waits between boots.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRebootIntoRecoveryCard))]
    public partial bool IsRebootingIntoRecovery { get; set; }

    /// <summary>A retry notice while the wheel keeps coming back normally, or empty.</summary>
    [ObservableProperty]
    public partial string RebootIntoRecoveryStatusText { get; set; } = string.Empty;

    /// <summary>
    /// Whether the reboot-into-recovery action can show right now: the feature is available, the
    /// card's conditions hold, and the attached wheel actually supports Restart.
    /// </summary>
    public bool ShowRebootIntoRecoveryCard =>
        IsRebootingIntoRecovery
        || (RecoveryRebootAvailability.IsAvailable && ShowEnterDfuCard && WheelAcceptsRestart);

    /// <summary>
    /// Only a SimOS adapter that reports RestartCapability qualifies; unified-controller and legacy
    /// adapters never do.
    /// </summary>
    private bool WheelAcceptsRestart =>
        DeviceAdapter is SimOsUsbDeviceAdapter { } simOs && simOs.HasCapability<RestartCapability>();

    /// <summary>Whether the flash panel is shown (in either DFU or bootloader mode).</summary>
    public bool ShowFlashPanel => ShowDfuModeControls || ShowBootloaderModeControls;

    /// <summary>
    /// While a drag hovers, exactly one of accepted and rejected shows; neither shows once
    /// ClearFirmwareFileDragOver resets the flags.
    /// </summary>
    public bool ShowFirmwareDropAccepted => IsFirmwareFileDragActive && CanAcceptFirmwareFileDrag;

    public bool ShowFirmwareDropRejected => IsFirmwareFileDragActive && !CanAcceptFirmwareFileDrag;

    /// <summary>Heading for the flash panel — DFU vs bootloader differ.</summary>
    public string FlashPanelHeader => IsInBootloaderMode
        ? DeviceFirmwareStrings.FlashPanel_BootloaderHeader
        : DeviceFirmwareStrings.FlashPanel_DfuHeader;

    /// <summary>Description for the flash panel — DFU vs bootloader differ.</summary>
    public string FlashPanelDescription => IsInBootloaderMode
        ? DeviceFirmwareStrings.FlashPanel_BootloaderDescription
        : DeviceFirmwareStrings.FlashPanel_DfuDescription;

    /// <summary>The shared "Flash" button runs whichever flash the current mode enables — DFU in DFU mode, the custom bootloader protocol in bootloader mode.</summary>
    public IRelayCommand FlashCommand => IsInBootloaderMode ? FlashBootloaderCommand : FlashDfuCommand;

    /// <summary>
    /// Switches on the same flag as FlashCommand, so the shared button's enabled state always
    /// belongs to the command it runs.
    /// </summary>
    public bool CanFlash => IsInBootloaderMode ? CanFlashBootloader : CanFlashDfu;

    /// <summary>Label for the flash panel's exit button, matching the device the panel is actually for.</summary>
    public string ExitButtonLabel => IsInBootloaderMode
        ? DeviceFirmwareStrings.FlashPanel_ResetDeviceButton
        : DeviceFirmwareStrings.FlashPanel_ExitDfuButton;

    /// <summary>The one update manager currently attached, if any.</summary>
    private IUpdateManager? AttachedUpdateManager =>
        (IUpdateManager?)_firmwareUpdateManager
        ?? (IUpdateManager?)_ucFirmwareUpdateManager
        ?? _legacyFirmwareUpdateManager;

    /// <summary>
    /// Alpha gets only ManualFlash and selects it; other builds offer DownloadLatest and
    /// ManualFlash and leave SelectedDfuMode as it is. VersionRepository is added later by
    /// RefreshFirmwareVersionPickerAsync when manufacturing mode is on.
    /// </summary>
    private void InitializeDfuModes()
    {
        if (_releaseType == ReleaseType.Alpha)
        {
            AvailableDfuModes = new ObservableCollection<DfuFlashMode> { DfuFlashMode.ManualFlash };
            SelectedDfuMode = DfuFlashMode.ManualFlash;
            return;
        }

        AvailableDfuModes = new ObservableCollection<DfuFlashMode> { DfuFlashMode.DownloadLatest, DfuFlashMode.ManualFlash };
    }

    /// <summary>
    /// async void because it is an event handler. The refresh always runs on the dispatcher thread:
    /// directly when already there, otherwise through InvokeAsync, where Unwrap awaits the refresh
    /// itself and not just its dispatch.
    /// </summary>
    private async void OnManufacturingModeChanged(object? sender, EventArgs e)
    {
        if (_dispatcher.CheckAccess())
            await RefreshFirmwareVersionPickerAsync();
        else
            await _dispatcher.InvokeAsync<Task>(RefreshFirmwareVersionPickerAsync).Task.Unwrap();
    }

    /// <summary>
    /// Switching off removes the repository mode, the selection and the list; switching on adds the
    /// mode once and loads the catalog. The early return while already available stops a second
    /// load, and the check after the await drops results that arrive after a switch-off.
    /// </summary>
    private async Task RefreshFirmwareVersionPickerAsync()
    {
        if (!(_manufacturingMode?.IsEnabled ?? false))
        {
            IsFirmwareVersionPickerAvailable = false;
            AvailableDfuModes.Remove(DfuFlashMode.VersionRepository);
            // If the removed mode was selected, the first remaining one is chosen, so
            // [DownloadLatest, ManualFlash] selects DownloadLatest; an empty list falls back to
            // the enum default.
            if (SelectedDfuMode == DfuFlashMode.VersionRepository)
                SelectedDfuMode = AvailableDfuModes.Count > 0 ? AvailableDfuModes[0] : default;
            // FlashPanelModes is computed from the collection, so its change is raised here by
            // hand.
            OnPropertyChanged(nameof(FlashPanelModes));
            SelectedFirmwareVersion = null;
            FirmwareVersions.Clear();
            FirmwareVersionMessage = string.Empty;
            return;
        }

        if (IsFirmwareVersionPickerAvailable)
            return;

        // Set before the await, so a refresh that starts meanwhile sees the flag and returns
        // early.
        IsFirmwareVersionPickerAvailable = true;
        if (!AvailableDfuModes.Contains(DfuFlashMode.VersionRepository))
        {
            AvailableDfuModes.Add(DfuFlashMode.VersionRepository);
            OnPropertyChanged(nameof(FlashPanelModes));
        }

        IReadOnlyList<FirmwareVersionInfo> versions;
        try
        {
            // A catalog failure is logged as a warning and treated as an empty list, which shows
            // the unavailable note instead of failing the page.
            versions = await _versionCatalog.GetAllFirmwareVersionsAsync(DeviceOsType.SimOs);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Could not list firmware versions: {0}", ex.Message);
            versions = Array.Empty<FirmwareVersionInfo>();
        }

        // The picker may have been switched off while the catalog was loading.
        if (!IsFirmwareVersionPickerAvailable)
            return;

        FirmwareVersions.Clear();
        foreach (var version in versions)
            FirmwareVersions.Add(version);

        // An empty result, from the server or from a failure, sets the unavailable note; any entry
        // clears it.
        FirmwareVersionMessage = FirmwareVersions.Count == 0 ? DeviceFirmwareStrings.VersionPicker_Unavailable : string.Empty;
    }

    /// <summary>
    /// Asks for confirmation when the chosen version is older than the current firmware (or, when
    /// that is unknown, than the newest listed version).
    /// </summary>
    internal async Task<bool> ConfirmFirmwareVersionChoiceAsync()
    {
        // No selection, or a selection whose version does not parse, never prompts.
        var chosen = SelectedFirmwareVersion;
        if (chosen is null || !Version.TryParse(chosen.Version, out var chosenVersion))
            return true;

        Version? reference = null;
        // Takes the first word of the shown version, so "1.4.0 Beta" gives 1.4.0. If that does not
        // parse, the highest parseable catalog version is used instead: 1.1, 1.3 and 1.2 give 1.3.
        var parts = CurrentFirmwareVersion.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || !Version.TryParse(parts[0], out reference))
        {
            foreach (var info in FirmwareVersions)
            {
                if (Version.TryParse(info.Version, out var listed) && (reference is null || listed > reference))
                    reference = listed;
            }
        }

        // No reference at all, or a choice equal to or newer than it, goes ahead without asking;
        // choosing 1.2 against 1.4 prompts.
        if (reference is null || chosenVersion >= reference)
            return true;

        // The destructive prompt names both versions, and its answer is returned as is.
        return await _confirmationDialogService.ConfirmDestructiveAsync(
            DeviceFirmwareStrings.VersionPicker_OlderTitle,
            string.Format(CultureInfo.CurrentCulture, DeviceFirmwareStrings.VersionPicker_OlderMessageFormat, chosen.Version, reference),
            string.Format(CultureInfo.CurrentCulture, DeviceFirmwareStrings.VersionPicker_OlderFlashButtonFormat, chosen.Version),
            null);
    }

    /// <summary>
    /// Downloads a chosen firmware version and verifies it against its published checksum.
    /// </summary>
    internal async Task<string> DownloadChosenVersionAsync(
        AsyncDownloader downloader,
        FirmwareVersionInfo version,
        string downloadDirectory,
        IProgress<ProgressReport> progress,
        CancellationToken cancellationToken)
    {
        // The catalog checksum is wrapped as a SHA256 entry, with a missing value passed as empty.
        // When no usable checksum comes back, the method throws before creating the folder or the
        // file.
        var publishedChecksum = UpdateChecksumVerifier.ReadPublishedChecksum(
            new Dictionary<string, string> { ["SHA256"] = version.Checksum ?? string.Empty });
        if (publishedChecksum is null)
            throw new FirmwareUpdateException(DeviceFirmwareStrings.FlashFailure_NoChecksum);

        Directory.CreateDirectory(downloadDirectory);
        // Path.GetFileName keeps only the part after the last directory separator, so the file
        // lands directly in downloadDirectory; an empty name becomes firmware.hex.
        var fileName = Path.GetFileName(version.FileName);
        var targetPath = Path.Combine(downloadDirectory, string.IsNullOrEmpty(fileName) ? "firmware.hex" : fileName);

        bool downloaded;
        // FileMode.Create overwrites an earlier file with the same name. The stream is closed at
        // the end of this block, before verification reads the file.
        await using (var stream = new FileStream(targetPath, FileMode.Create))
        {
            downloaded = await downloader.DownloadFileAsync(version.DownloadUrl, stream, progress, cancellationToken);
        }

        // A failed download or a checksum mismatch deletes the file before throwing, so no
        // unverified firmware is left at the target path.
        if (!downloaded)
        {
            File.Delete(targetPath);
            throw new FirmwareUpdateException(DeviceFirmwareStrings.Update_DownloadFailed);
        }

        if (!UpdateChecksumVerifier.VerifyDownload(_logger, "Firmware", targetPath, publishedChecksum))
        {
            File.Delete(targetPath);
            throw new FirmwareUpdateException(DeviceFirmwareStrings.Update_ChecksumMismatch);
        }

        // The returned path becomes firmwareFilePath for the flash step in FlashDfuAsync.
        return targetPath;
    }

    /// <summary>
    /// The order matters. The picker is refreshed before any device wiring, so it works even
    /// without a device. Each handler is removed before it is added, so calling this twice never
    /// doubles handlers. The adapter is looked up before UpdateDeviceInfo, which reads it. The
    /// automatic check runs last, only for a connected device outside DFU mode.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_manufacturingMode is not null)
        {
            _manufacturingMode.Changed -= OnManufacturingModeChanged;
            _manufacturingMode.Changed += OnManufacturingModeChanged;
        }

        await RefreshFirmwareVersionPickerAsync();

        if (DeviceViewModel is null)
            return;

        DeviceViewModel.PropertyChanged -= OnDeviceViewModelPropertyChanged;
        DeviceViewModel.PropertyChanged += OnDeviceViewModelPropertyChanged;

        // Reattaches to a reboot loop already known for this device, or to none; a run found here
        // that has already finished is shown and forgotten at once.
        AttachRecoveryRebootRun(_recoveryRebootService.FindRun(DeviceViewModel));

        DeviceAdapter = _deviceManagerService.GetUsbDeviceAdapterById(DeviceViewModel.AdapterId);
        UpdateDeviceInfo();
        CheckForLegacyFirmware();

        if (DeviceAdapter is not null)
        {
            DeviceAdapter.PropertyChanged -= OnDeviceAdapterPropertyChanged;
            DeviceAdapter.PropertyChanged += OnDeviceAdapterPropertyChanged;
            AttachUpdateManager();
        }

        if (!IsInDfuMode && IsConnected)
            await CheckForUpdatesCoreAsync(UpdateCheckTrigger.Automatic);
    }

    /// <summary>
    /// Undoes the subscriptions made by InitializeAsync, RefreshDeviceAdapter and
    /// AttachUpdateManager, and stops watching a reboot run without cancelling it.
    /// </summary>
    public void Cleanup()
    {
        if (_manufacturingMode is not null)
            _manufacturingMode.Changed -= OnManufacturingModeChanged;

        if (DeviceViewModel is not null)
            DeviceViewModel.PropertyChanged -= OnDeviceViewModelPropertyChanged;

        if (DeviceAdapter is not null)
            DeviceAdapter.PropertyChanged -= OnDeviceAdapterPropertyChanged;

        DetachUpdateManagers();
        DetachRecoveryRebootRun();
    }

    private void OnDeviceViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A connection change refreshes the state and re-fetches the adapter on the dispatcher,
        // then runs an automatic check only for a connected, non-DFU device with nothing running.
        // Invoke returns the lambda's task without awaiting it, so the check goes on on the UI
        // thread after this handler returns.
        if (e.PropertyName == nameof(DeviceViewModel.ConnectionState))
        {
            _dispatcher.Invoke<Task>(async () =>
            {
                UpdateDeviceInfo();
                if (DeviceViewModel is not null)
                    RefreshDeviceAdapter();

                // Checks are held back while the reboot loop runs, even when the wheel reconnects
                // between its boots.
                if (IsConnected && !IsInDfuMode && !IsUpdating && !IsRebootingIntoRecovery)
                    await CheckForUpdatesCoreAsync(UpdateCheckTrigger.Automatic);
            });
            return;
        }

        // An adapter id change alone re-fetches the adapter without an update check.
        if (e.PropertyName == nameof(DeviceViewModel.AdapterId))
            _dispatcher.Invoke(RefreshDeviceAdapter);
    }

    /// <summary>
    /// Moves the adapter handler from the old adapter to the new one; when no adapter is found,
    /// every manager is detached, so AttachedUpdateManager becomes null.
    /// </summary>
    private void RefreshDeviceAdapter()
    {
        if (DeviceViewModel is null)
            return;

        if (DeviceAdapter is not null)
            DeviceAdapter.PropertyChanged -= OnDeviceAdapterPropertyChanged;

        DeviceAdapter = _deviceManagerService.GetUsbDeviceAdapterById(DeviceViewModel.AdapterId);

        if (DeviceAdapter is not null)
        {
            DeviceAdapter.PropertyChanged += OnDeviceAdapterPropertyChanged;
            AttachUpdateManager();
        }
        else
        {
            DetachUpdateManagers();
        }

        UpdateDeviceInfo();
        CheckForLegacyFirmware();
    }

    /// <summary>
    /// Detach runs first, so switching adapters never leaves a handler on the previous manager. Any
    /// other adapter type gets no manager. CanCancelUpdate is refreshed last because the attached
    /// manager feeds it.
    /// </summary>
    private void AttachUpdateManager()
    {
        DetachUpdateManagers();

        if (DeviceAdapter is SimOsUsbDeviceAdapter simOsAdapter)
        {
            var manager = simOsAdapter.SimOsFirmwareUpdateManager;
            _firmwareUpdateManager = manager;
            manager.PropertyChanged += OnUpdateManagerPropertyChanged;
        }
        else if (DeviceAdapter is UnifiedControllerUsbDeviceAdapter ucAdapter)
        {
            // The unified-controller adapter exposes its manager through a property with the same
            // name as on the SimOS adapter.
            var manager = ucAdapter.SimOsFirmwareUpdateManager;
            _ucFirmwareUpdateManager = manager;
            manager.PropertyChanged += OnUpdateManagerPropertyChanged;
        }
        else if (DeviceAdapter is LegacyUsbDeviceAdapter legacyAdapter)
        {
            var manager = legacyAdapter.FirmwareUpdateManager;
            _legacyFirmwareUpdateManager = manager;
            manager.PropertyChanged += OnLegacyUpdateManagerPropertyChanged;
        }

        NotifyCancelAvailabilityChanged();
    }

    /// <summary>
    /// Each field is nulled after its handler is removed; when nothing is attached, this only
    /// raises the CanCancelUpdate change.
    /// </summary>
    private void DetachUpdateManagers()
    {
        if (_firmwareUpdateManager is not null)
        {
            _firmwareUpdateManager.PropertyChanged -= OnUpdateManagerPropertyChanged;
            _firmwareUpdateManager = null;
        }

        if (_ucFirmwareUpdateManager is not null)
        {
            _ucFirmwareUpdateManager.PropertyChanged -= OnUpdateManagerPropertyChanged;
            _ucFirmwareUpdateManager = null;
        }

        if (_legacyFirmwareUpdateManager is not null)
        {
            _legacyFirmwareUpdateManager.PropertyChanged -= OnLegacyUpdateManagerPropertyChanged;
            _legacyFirmwareUpdateManager = null;
        }

        NotifyCancelAvailabilityChanged();
    }

    private void OnDeviceAdapterPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Property names are matched as literal strings. A connection or report change rebuilds
        // the device info; a firmware version change only re-evaluates the reboot card, whose
        // visibility depends on the adapter's capabilities.
        if (e.PropertyName is "IsConnected" or "Report")
            UiThreadPost.Run(_dispatcher, UpdateDeviceInfo);

        if (e.PropertyName == "FirmwareVersion")
            UiThreadPost.Run(_dispatcher, () => OnPropertyChanged(nameof(ShowRebootIntoRecoveryCard)));
    }

    /// <summary>
    /// Turns a recovery controller's report into the texts of the recovery card.
    /// </summary>
    internal static RecoveryCardText DescribeRecoveryReport(RecoveryWheelReport? report)
    {
        // Static mapping with no instance state. A null report gives the unknown recovery-mode
        // version text and the not-reported text in all five fields.
        var notReported = DeviceFirmwareStrings.Recovery_Detail_NotReported;
        if (report is null)
        {
            return new RecoveryCardText(
                DeviceFirmwareStrings.Version_UnknownRecoveryMode,
                notReported, notReported, notReported, notReported, notReported);
        }

        var firmware = notReported;
        var currentFirmwareVersion = DeviceFirmwareStrings.Version_UnknownRecoveryMode;
        // A version of 2.1.0 with a release type gives firmware "2.1.0" plus the release-type
        // name, and that text is put into the recovery-mode version format; without a release
        // type, just "2.1.0".
        if (report.FirmwareVersion is { } version)
        {
            firmware = report.ReleaseType is { } releaseType
                ? $"{version} {ApplicationCore.GetReleaseTypeName(releaseType)}"
                : version.ToString();
            currentFirmwareVersion = string.Format(CultureInfo.CurrentUICulture, DeviceFirmwareStrings.Version_RecoveryMode_Format, firmware);
        }

        // Known reset causes get their own text, an unlisted enum value gets the unknown-cause
        // text, and null gets the not-reported text.
        var resetReason = report.ResetReason switch
        {
            null => notReported,
            McuResetReason.PowerOn => DeviceFirmwareStrings.Recovery_ResetReason_PowerOn,
            McuResetReason.Software => DeviceFirmwareStrings.Recovery_ResetReason_Software,
            McuResetReason.Watchdog => DeviceFirmwareStrings.Recovery_ResetReason_Watchdog,
            McuResetReason.Fault => DeviceFirmwareStrings.Recovery_ResetReason_Fault,
            _ => DeviceFirmwareStrings.Recovery_ResetReason_Unknown
        };

        // A null boot reason wins over everything. Otherwise a blank chip shows the no-model text
        // whatever the boot reason; the listed reasons map one to one, and any other reason shows
        // the selected-profile text.
        var reason = report.BootReason is not { } bootReason
            ? notReported
            : report.IsBlankChip
                ? DeviceFirmwareStrings.Recovery_Reason_NoModelSet
                : bootReason switch
                {
                    WheelBootReason.InvalidProfileRecord => DeviceFirmwareStrings.Recovery_Reason_InvalidProfileRecord,
                    WheelBootReason.UnsupportedProfile => DeviceFirmwareStrings.Recovery_Reason_UnsupportedProfile,
                    WheelBootReason.FailedBootLimit => DeviceFirmwareStrings.Recovery_Reason_FailedBootLimit,
                    _ => DeviceFirmwareStrings.Recovery_Reason_SelectedProfile
                };

        var build = string.IsNullOrEmpty(report.BuildId) ? notReported : report.BuildId;
        // Zero failed boots prints as "0"; only null is reported as not reported.
        var failedBoots = report.FailedBoots is { } count
            ? count.ToString(CultureInfo.CurrentUICulture)
            : notReported;

        return new RecoveryCardText(currentFirmwareVersion, firmware, build, resetReason, failedBoots, reason);
    }

    /// <summary>
    /// Derives the mode flags from the single ConnectionState, so at most one of the three mode
    /// flags is true, then fills the version texts by adapter type. Runs after every connection,
    /// adapter or report change.
    /// </summary>
    private void UpdateDeviceInfo()
    {
        if (DeviceViewModel is null)
            return;

        var state = DeviceViewModel.ConnectionState;
        // Transitioning and Reconnecting count as not connected.
        IsConnected = state is DeviceConnectionState.ConnectedAppMode
            or DeviceConnectionState.ConnectedDfuMode
            or DeviceConnectionState.ConnectedBootloaderMode
            or DeviceConnectionState.ConnectedRecoveryMode;
        IsInDfuMode = state == DeviceConnectionState.ConnectedDfuMode;
        IsInBootloaderMode = state == DeviceConnectionState.ConnectedBootloaderMode;
        IsInRecoveryMode = state == DeviceConnectionState.ConnectedRecoveryMode;
        // Set from the adapter type, not the state, so a legacy adapter keeps the flag in every
        // mode.
        IsLegacyDevice = DeviceAdapter is LegacyUsbDeviceAdapter;

        ConnectionModeText = state switch
        {
            DeviceConnectionState.ConnectedAppMode => DeviceFirmwareStrings.ConnectionMode_AppMode,
            DeviceConnectionState.ConnectedDfuMode => DeviceFirmwareStrings.ConnectionMode_Dfu,
            DeviceConnectionState.ConnectedBootloaderMode => DeviceFirmwareStrings.ConnectionMode_Bootloader,
            DeviceConnectionState.ConnectedRecoveryMode => DeviceFirmwareStrings.ConnectionMode_Recovery,
            DeviceConnectionState.Transitioning => DeviceFirmwareStrings.ConnectionMode_Transitioning,
            DeviceConnectionState.Reconnecting => DeviceFirmwareStrings.ConnectionMode_Reconnecting,
            _ => DeviceFirmwareStrings.ConnectionMode_Disconnected
        };

        // The version text is the adapter version plus the manager's release type when both exist,
        // the bare adapter version otherwise, and the unknown text when the adapter has none. An
        // existing NewVersion also restores the latest version and IsUpdateAvailable without a new
        // check.
        if (DeviceAdapter is SimOsUsbDeviceAdapter simOsAdapter)
        {
            var manager = simOsAdapter.SimOsFirmwareUpdateManager;
            if (!string.IsNullOrEmpty(simOsAdapter.FirmwareVersion) && manager?.CurrentReleaseType != null)
                CurrentFirmwareVersion = simOsAdapter.FirmwareVersion + " " + manager.CurrentReleaseType;
            else
                CurrentFirmwareVersion = simOsAdapter.FirmwareVersion ?? DeviceFirmwareStrings.Version_Unknown;

            if (manager?.NewVersion != null)
            {
                LatestFirmwareVersion = $"{manager.NewVersion} {manager.NewReleaseType}";
                IsUpdateAvailable = manager.IsUpdateAvailable;
            }
        }
        else if (DeviceAdapter is UnifiedControllerUsbDeviceAdapter ucAdapter)
        {
            var manager = ucAdapter.SimOsFirmwareUpdateManager;
            if (!string.IsNullOrEmpty(ucAdapter.FirmwareVersion) && manager?.CurrentReleaseType != null)
                CurrentFirmwareVersion = ucAdapter.FirmwareVersion + " " + manager.CurrentReleaseType;
            else
                CurrentFirmwareVersion = ucAdapter.FirmwareVersion ?? DeviceFirmwareStrings.Version_Unknown;

            if (manager?.NewVersion != null)
            {
                LatestFirmwareVersion = $"{manager.NewVersion} {manager.NewReleaseType}";
                IsUpdateAvailable = manager.IsUpdateAvailable;
            }
        }
        else if (DeviceAdapter is LegacyUsbDeviceAdapter legacyAdapter)
        {
            var manager = legacyAdapter.FirmwareUpdateManager;
            if (!string.IsNullOrEmpty(legacyAdapter.FirmwareVersion) && manager.CurrentReleaseType != null)
                CurrentFirmwareVersion = legacyAdapter.FirmwareVersion + " " + manager.CurrentReleaseType;
            else
                CurrentFirmwareVersion = legacyAdapter.FirmwareVersion ?? DeviceFirmwareStrings.Version_Unknown;

            if (manager.NewVersion != null)
            {
                LatestFirmwareVersion = $"{manager.NewVersion} {manager.NewReleaseType}";
                IsUpdateAvailable = manager.IsUpdateAvailable;
            }
        }
        else if (DeviceAdapter is DfuUsbDeviceAdapter)
        {
            CurrentFirmwareVersion = DeviceFirmwareStrings.Version_UnknownDfuMode;
        }
        else if (DeviceAdapter is BootloaderUsbDeviceAdapter)
        {
            CurrentFirmwareVersion = DeviceFirmwareStrings.Version_UnknownBootloaderMode;
        }
        else if (DeviceAdapter is RecoveryUsbDeviceAdapter recoveryAdapter)
        {
            // The whole recovery card is rebuilt from the latest report each time, so a field that
            // stops being reported goes back to the not-reported text.
            var text = DescribeRecoveryReport(recoveryAdapter.Report);
            CurrentFirmwareVersion = text.CurrentFirmwareVersion;
            RecoveryFirmwareText = text.Firmware;
            RecoveryBuildText = text.Build;
            RecoveryResetReasonText = text.ResetReason;
            RecoveryFailedBootsText = text.FailedBoots;
            RecoveryReasonText = text.Reason;

            // Preselect the profile the controller reports, when it is one we offer.
            if (SelectedRecoveryProfile is null
                && recoveryAdapter.Report?.CompanionProfileId is { } profileId
                && RecoveryProfiles.Contains((WheelType)profileId))
            {
                SelectedRecoveryProfile = (WheelType)profileId;
            }
        }
        else
        {
            // Any other adapter, and a null one, shows the unknown version; the recovery texts
            // keep their last values.
            CurrentFirmwareVersion = DeviceFirmwareStrings.Version_Unknown;
        }
    }

    /// <summary>
    /// Only a unified-controller adapter sets the legacy-firmware flag and message; every other
    /// adapter, including none, clears both.
    /// </summary>
    private void CheckForLegacyFirmware()
    {
        if (DeviceAdapter is UnifiedControllerUsbDeviceAdapter)
        {
            IsRunningLegacyFirmware = true;
            LegacyFirmwareMessage = DeviceFirmwareStrings.LegacyFirmware_Message;
            return;
        }

        IsRunningLegacyFirmware = false;
        LegacyFirmwareMessage = string.Empty;
    }

    [RelayCommand]
    private void BrowseForFirmwareFile()
    {
        // The dialog opens in the folder of the last chosen firmware file when one is stored.
        var dialog = new OpenFileDialog
        {
            Filter = DeviceFirmwareStrings.FlashPanel_FileDialogFilter,
            Title = DeviceFirmwareStrings.FlashPanel_FileDialogTitle,
            InitialDirectory = _applicationCore.AppConfiguration.LastAccessedFirmwareFile ?? string.Empty
        };

        // ShowDialog returns a nullable bool, and only an explicit true applies the file, so
        // cancelling or closing keeps the old selection.
        if (dialog.ShowDialog() == true)
            ApplySelectedFirmwareFile(dialog.FileName);
    }

    /// <summary>
    /// Shared by browsing and dropping. Stores the file's folder for the next dialog and raises the
    /// flash predicates that depend on the path.
    /// </summary>
    private void ApplySelectedFirmwareFile(string filePath)
    {
        SelectedFirmwareFilePath = filePath;
        SelectedFirmwareFileName = Path.GetFileName(filePath);
        _applicationCore.AppConfiguration.LastAccessedFirmwareFile = Path.GetDirectoryName(filePath);
        OnPropertyChanged(nameof(CanFlashManually));
        OnPropertyChanged(nameof(CanFlashDfu));
        OnPropertyChanged(nameof(CanFlash));
    }

    /// <summary>
    /// Called while a drag hovers: a null or empty list resets the drag state, otherwise the drop
    /// is judged and any rejection reason is shown.
    /// </summary>
    public void UpdateFirmwareFileDragOver(IReadOnlyList<string>? filePaths)
    {
        if (filePaths is null || filePaths.Count <= 0)
        {
            ClearFirmwareFileDragOver();
            return;
        }

        IsFirmwareFileDragActive = true;
        CanAcceptFirmwareFileDrag = EvaluateFirmwareFileDrop(filePaths, out var rejectionReason);
        FirmwareFileDropRejectionReason = rejectionReason;
    }

    public void ClearFirmwareFileDragOver()
    {
        IsFirmwareFileDragActive = false;
        CanAcceptFirmwareFileDrag = false;
        FirmwareFileDropRejectionReason = string.Empty;
    }

    /// <summary>
    /// The hover state is cleared first, so the overlay goes away whether or not the drop is taken.
    /// Only the first path is used, and it is the only one, since more than one is rejected. A
    /// taken drop switches to ManualFlash when that mode is offered, so a flash uses the dropped
    /// file.
    /// </summary>
    public bool TryAcceptFirmwareFileDrop(IReadOnlyList<string>? filePaths)
    {
        ClearFirmwareFileDragOver();
        if (filePaths is null || filePaths.Count <= 0 || !EvaluateFirmwareFileDrop(filePaths, out _))
            return false;

        ApplySelectedFirmwareFile(filePaths[0]);
        if (SelectedDfuMode != DfuFlashMode.ManualFlash && AvailableDfuModes.Contains(DfuFlashMode.ManualFlash))
            SelectedDfuMode = DfuFlashMode.ManualFlash;

        return true;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure names the reason: a running update, then
    /// more than one file, then the extension. Two .hex files are rejected as multiple files, not
    /// as the wrong type.
    /// </summary>
    private bool EvaluateFirmwareFileDrop(IReadOnlyList<string> filePaths, out string rejectionReason)
    {
        if (IsUpdating)
        {
            rejectionReason = DeviceFirmwareStrings.FirmwareDrop_UpdateRunning;
            return false;
        }

        if (filePaths.Count > 1)
        {
            rejectionReason = DeviceFirmwareStrings.FirmwareDrop_MultipleFiles;
            return false;
        }

        if (!string.Equals(Path.GetExtension(filePaths[0]), FirmwareFileExtension, StringComparison.OrdinalIgnoreCase))
        {
            rejectionReason = DeviceFirmwareStrings.FirmwareDrop_WrongExtension;
            return false;
        }

        rejectionReason = string.Empty;
        return true;
    }

    /// <summary>
    /// Asks for confirmation when the device was only matched by its position.
    /// </summary>
    private async Task<bool> ConfirmPositionalMatchAsync()
    {
        // Nothing to confirm unless the device is flagged as matched only by position; a null
        // device passes.
        if (DeviceViewModel?.IsPositionalMatch != true)
            return true;

        var displayName = DeviceViewModel.DisplayName;
        return await _confirmationDialogService.ConfirmDestructiveAsync(
            DeviceFirmwareStrings.PositionalMatch_Title,
            string.Format(CultureInfo.CurrentCulture, DeviceFirmwareStrings.PositionalMatch_MessageFormat, displayName),
            string.Format(CultureInfo.CurrentCulture, DeviceFirmwareStrings.PositionalMatch_FlashButtonFormat, displayName),
            null);
    }

    /// <summary>
    /// Flashes the selected file directly on the DFU adapter, without the task dialog, reporting
    /// progress into this page's own properties. Each failed precondition sets Failed with its own
    /// message, and the positional prompt comes before the file checks.
    /// </summary>
    [RelayCommand]
    private async Task FlashManuallyAsync()
    {
        if (DeviceAdapter is not DfuUsbDeviceAdapter dfuAdapter)
        {
            UpdateState = FirmwareUpdateState.Failed;
            ProgressText = DeviceFirmwareStrings.Progress_NotInDfuMode;
            return;
        }

        if (!await ConfirmPositionalMatchAsync())
            return;

        if (string.IsNullOrEmpty(SelectedFirmwareFilePath))
        {
            UpdateState = FirmwareUpdateState.Failed;
            ProgressText = DeviceFirmwareStrings.Progress_NoFirmwareFileSelected;
            return;
        }

        if (!File.Exists(SelectedFirmwareFilePath))
        {
            UpdateState = FirmwareUpdateState.Failed;
            ProgressText = DeviceFirmwareStrings.Progress_FirmwareFileMissing;
            return;
        }

        try
        {
            UpdateState = FirmwareUpdateState.Flashing;
            ProgressText = DeviceFirmwareStrings.Progress_PreparingFirmware;
            IsProgressIndeterminate = true;

            // Each report is applied on the UI thread through Invoke. A total of zero or less
            // falls back to 100, so the bar keeps a positive maximum.
            var progress = new Progress<ProgressReport>(report =>
            {
                _dispatcher.Invoke(() =>
                {
                    ProgressValue = report.Current;
                    ProgressMax = report.Total > 0 ? report.Total : 100;
                    ProgressText = report.LeftText ?? DeviceFirmwareStrings.Progress_Flashing;
                    ProgressDetailText = report.RightText ?? string.Empty;
                    IsProgressIndeterminate = report.IsIndeterminate;
                });
            });

            // The file is loaded before the check: IsReadyToFlash false after loading is reported
            // as an invalid file format.
            await dfuAdapter.SetFirmwareFile(SelectedFirmwareFilePath);
            dfuAdapter.SetProgress(progress);

            if (!dfuAdapter.IsReadyToFlash)
                throw new InvalidOperationException(DeviceFirmwareStrings.TaskOperation_InvalidFileFormatError);

            IsProgressIndeterminate = false;
            await dfuAdapter.FlashDevice(false);

            // Completion arms the device return through OnUpdateStateChanged, as the earlier
            // Flashing state did.
            UpdateState = FirmwareUpdateState.Complete;
            ProgressText = DeviceFirmwareStrings.Progress_FlashCompleteRebooting;
        }
        catch (Exception ex)
        {
            UpdateState = FirmwareUpdateState.Failed;
            ProgressText = string.Format(CultureInfo.CurrentCulture, DeviceFirmwareStrings.Progress_FlashFailedFormat, ex.Message);
        }
    }

    /// <summary>
    /// Builds an ordered step list: an optional download step (latest or chosen version), the flash
    /// step and a wait for the wheel to come back. The step lambdas share the locals
    /// firmwareFilePath and downloadedVersion, so a download step must run before the flash step
    /// reads them. Returns without a dialog when the selected mode's inputs are missing.
    /// </summary>
    [RelayCommand]
    private async Task FlashDfuAsync()
    {
        if (DeviceAdapter is not DfuUsbDeviceAdapter dfuAdapter)
            return;

        if (!await ConfirmPositionalMatchAsync())
            return;

        var steps = new List<TaskOperationStep>();
        string? firmwareFilePath = null;
        string? downloadedVersion = null;

        if (SelectedDfuMode == DfuFlashMode.DownloadLatest)
        {
            var capturedApiClient = _ixtadorApiClient;
            var capturedAppCore = _applicationCore;
            steps.Add(new TaskOperationStep
            {
                Title = DeviceFirmwareStrings.TaskOperation_CheckLatestTitle,
                Description = DeviceFirmwareStrings.TaskOperation_CheckLatestDescription,
                ExecuteAsync = async (ctx, progress, ct) =>
                {
                    // A response without a non-empty "Link" fails the step; a missing "File" or
                    // one with directory parts is reduced to its name or replaced by firmware.hex.
                    var releaseChannel = (int)capturedAppCore.AppConfiguration.FirmwareReleaseChannel;
                    var info = await capturedApiClient.GetFirmwareVersionAsync("2", releaseChannel.ToString());
                    if (info is null || !info.TryGetValue("Link", out var link) || string.IsNullOrEmpty(link))
                        throw new InvalidOperationException(DeviceFirmwareStrings.TaskOperation_NoDownloadInfoError);

                    info.TryGetValue("File", out var fileName);
                    fileName = Path.GetFileName(fileName);
                    if (string.IsNullOrEmpty(fileName))
                        fileName = "firmware.hex";

                    // Downloads go to a fixed folder under the user's documents, created when
                    // absent; an earlier file with the same name is overwritten.
                    var downloadDirectory = Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "Downloads");
                    Directory.CreateDirectory(downloadDirectory);
                    var targetPath = Path.Combine(downloadDirectory, fileName);

                    var downloader = ctx.ServiceProvider.GetRequiredService<AsyncDownloader>();
                    await using var fs = new FileStream(targetPath, FileMode.Create);
                    // The path and the response's "Version" are stored only after a successful
                    // download, for the flash and wait steps.
                    if (!await downloader.DownloadFileAsync(link, fs, progress, ct))
                        throw new FirmwareUpdateException(DeviceFirmwareStrings.Update_DownloadFailed);
                    firmwareFilePath = targetPath;
                    downloadedVersion = info.GetValueOrDefault("Version");
                }
            });
        }
        else if (SelectedDfuMode == DfuFlashMode.ManualFlash)
        {
            // Manual mode needs an existing file; without one the command returns with no dialog
            // and no message.
            if (string.IsNullOrEmpty(SelectedFirmwareFilePath) || !File.Exists(SelectedFirmwareFilePath))
                return;

            firmwareFilePath = SelectedFirmwareFilePath;
        }
        else if (SelectedDfuMode == DfuFlashMode.VersionRepository
                 && IsFirmwareVersionPickerAvailable
                 && SelectedFirmwareVersion is { } chosenVersion)
        {
            // The older-version prompt comes before the dialog opens; the download itself runs
            // inside the dialog.
            if (!await ConfirmFirmwareVersionChoiceAsync())
                return;

            steps.Add(new TaskOperationStep
            {
                Title = DeviceFirmwareStrings.VersionPicker_DownloadStepTitle,
                Description = DeviceFirmwareStrings.VersionPicker_DownloadStepDescription,
                ExecuteAsync = async (ctx, progress, ct) =>
                {
                    var downloader = ctx.ServiceProvider.GetRequiredService<AsyncDownloader>();
                    firmwareFilePath = await DownloadChosenVersionAsync(
                        downloader,
                        chosenVersion,
                        Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "Downloads"),
                        progress,
                        ct);
                    // The catalog's version string becomes the expected version for the wait step.
                    downloadedVersion = chosenVersion.Version;
                }
            });
        }
        else
        {
            return;
        }

        // The flash step looks the adapter up again: it may have been replaced since the dialog opened.
        var adapterId = dfuAdapter.Id;
        steps.Add(new TaskOperationStep
        {
            Title = DeviceFirmwareStrings.TaskOperation_FlashStepTitle,
            Description = DeviceFirmwareStrings.TaskOperation_FlashStepDescription,
            ExecuteAsync = async (ctx, progress, ct) =>
            {
                // Guards against reaching the flash with no path set by an earlier step.
                if (string.IsNullOrEmpty(firmwareFilePath))
                    throw new InvalidOperationException(DeviceFirmwareStrings.TaskOperation_NoFirmwareFileError);

                if (_deviceManagerService.GetUsbDeviceAdapterById(adapterId) is not DfuUsbDeviceAdapter currentAdapter)
                    throw new FirmwareUpdateException(DeviceFirmwareStrings.FlashFailure_DfuAdapterMissing);

                // The warning bar is posted before loading the file and cleared only after
                // FlashDevice returns.
                ctx.PostDialogInfoBar(
                    DeviceFirmwareStrings.TaskOperation_DoNotDisconnectTitle,
                    DeviceFirmwareStrings.TaskOperation_DoNotDisconnectMessage,
                    InfoBarSeverity.Error);

                await currentAdapter.SetFirmwareFile(firmwareFilePath);
                currentAdapter.SetProgress(progress);

                if (!currentAdapter.IsReadyToFlash)
                    throw new InvalidOperationException(DeviceFirmwareStrings.TaskOperation_InvalidFileFormatError);

                await currentAdapter.FlashDevice(false);
                ctx.ClearDialogInfoBar();
            }
        });

        // These identifiers are read before the dialog runs, while the DFU adapter is still
        // current, and handed to the verifier to recognise the wheel when it returns.
        var wheelId = DeviceViewModel?.PersistentId;
        var serialNumber = dfuAdapter.Device?.SerialNumber;
        var dfuTreePath = dfuAdapter.UsbTreePath;
        steps.Add(new TaskOperationStep
        {
            Title = DeviceFirmwareStrings.TaskOperation_WaitForWheelStepTitle,
            Description = DeviceFirmwareStrings.TaskOperation_WaitForWheelStepDescription,
            ExecuteAsync = async (ctx, progress, ct) =>
            {
                // The expected version comes from the download when it parses, otherwise from the
                // file name; for a manual flash downloadedVersion is null, so only the file name
                // is used.
                var expectedVersion = Version.TryParse(downloadedVersion, out var parsedVersion)
                    ? parsedVersion
                    : FirmwareFileName.TryParseVersion(firmwareFilePath);

                var wheelVersion = await _postFlashWheelVerifier.WaitForWheelAsync(
                    new FlashedWheel(wheelId, serialNumber, null, dfuTreePath),
                    expectedVersion,
                    progress,
                    ct);

                ctx.PostDialogInfoBar(
                    string.Empty,
                    string.Format(CultureInfo.CurrentCulture, DeviceFirmwareStrings.TaskOperation_WheelFirmwareVersion_Format, wheelVersion),
                    InfoBarSeverity.Success);
            }
        });

        // Same dialog settings as the chosen-version flash: foreground only, not cancelled by
        // closing, info bar not dismissable.
        var operation = new TaskOperation
        {
            Title = DeviceFirmwareStrings.TaskOperation_DfuTitle,
            WelcomeMessage = DeviceFirmwareStrings.TaskOperation_DfuWelcomeMessage,
            SuccessTitle = DeviceFirmwareStrings.TaskOperation_SuccessTitle,
            SuccessMessage = DeviceFirmwareStrings.TaskOperation_DfuSuccessMessage,
            ErrorTitle = DeviceFirmwareStrings.TaskOperation_ErrorTitle,
            ErrorMessage = DeviceFirmwareStrings.TaskOperation_ErrorMessage,
            AllowBackground = false,
            StopOnError = true,
            CancelOnDialogClose = false,
            IsInfoBarDismissable = false,
            Steps = steps
        };

        await _taskDialogService.RunAsync(operation, TaskDisplayMode.Foreground, default);
    }

    /// <summary>
    /// Bootloader counterpart of FlashDfuAsync: download-latest or a manual file, then a flash
    /// step, with no repository mode and no wait-for-wheel step. The flash step uses the adapter
    /// captured when the command started rather than looking it up again.
    /// </summary>
    [RelayCommand]
    private async Task FlashBootloaderAsync()
    {
        if (DeviceAdapter is not BootloaderUsbDeviceAdapter bootloaderAdapter)
            return;

        if (!await ConfirmPositionalMatchAsync())
            return;

        var steps = new List<TaskOperationStep>();
        string? firmwareFilePath = null;

        if (SelectedDfuMode == DfuFlashMode.DownloadLatest)
        {
            var capturedApiClient = _ixtadorApiClient;
            var capturedAppCore = _applicationCore;
            steps.Add(new TaskOperationStep
            {
                Title = DeviceFirmwareStrings.TaskOperation_CheckLatestTitle,
                Description = DeviceFirmwareStrings.TaskOperation_CheckLatestLegacyDescription,
                ExecuteAsync = async (ctx, progress, ct) =>
                {
                    var releaseChannel = (int)capturedAppCore.AppConfiguration.FirmwareReleaseChannel;
                    // The latest info is requested with a different fixed folder argument than the
                    // DFU path, and only the file path is kept, no version.
                    var info = await capturedApiClient.GetFirmwareVersionAsync("0", releaseChannel.ToString());
                    if (info is null || !info.TryGetValue("Link", out var link) || string.IsNullOrEmpty(link))
                        throw new InvalidOperationException(DeviceFirmwareStrings.TaskOperation_NoDownloadInfoError);

                    info.TryGetValue("File", out var fileName);
                    fileName = Path.GetFileName(fileName);
                    if (string.IsNullOrEmpty(fileName))
                        fileName = "firmware.hex";

                    var downloadDirectory = Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "Downloads");
                    Directory.CreateDirectory(downloadDirectory);
                    var targetPath = Path.Combine(downloadDirectory, fileName);

                    var downloader = ctx.ServiceProvider.GetRequiredService<AsyncDownloader>();
                    await using var fs = new FileStream(targetPath, FileMode.Create);
                    if (!await downloader.DownloadFileAsync(link, fs, progress, ct))
                        throw new FirmwareUpdateException(DeviceFirmwareStrings.Update_DownloadFailed);
                    firmwareFilePath = targetPath;
                }
            });
        }
        else if (SelectedDfuMode == DfuFlashMode.ManualFlash)
        {
            if (string.IsNullOrEmpty(SelectedFirmwareFilePath) || !File.Exists(SelectedFirmwareFilePath))
                return;

            firmwareFilePath = SelectedFirmwareFilePath;
        }
        else
        {
            return;
        }

        var capturedAdapter = bootloaderAdapter;
        steps.Add(new TaskOperationStep
        {
            Title = DeviceFirmwareStrings.TaskOperation_FlashStepTitle,
            Description = DeviceFirmwareStrings.TaskOperation_FlashStepLegacyDescription,
            ExecuteAsync = async (ctx, progress, ct) =>
            {
                if (string.IsNullOrEmpty(firmwareFilePath))
                    throw new InvalidOperationException(DeviceFirmwareStrings.TaskOperation_NoFirmwareFileError);

                ctx.PostDialogInfoBar(
                    DeviceFirmwareStrings.TaskOperation_DoNotDisconnectTitle,
                    DeviceFirmwareStrings.TaskOperation_DoNotDisconnectMessage,
                    InfoBarSeverity.Error);

                await capturedAdapter.SetFirmwareFile(firmwareFilePath);
                capturedAdapter.SetProgress(progress);

                if (!capturedAdapter.IsReadyToFlash)
                    throw new InvalidOperationException(DeviceFirmwareStrings.TaskOperation_InvalidFileFormatError);

                await capturedAdapter.FlashDevice(false);
                ctx.ClearDialogInfoBar();
            }
        });

        var operation = new TaskOperation
        {
            Title = DeviceFirmwareStrings.TaskOperation_BootloaderTitle,
            WelcomeMessage = DeviceFirmwareStrings.TaskOperation_BootloaderWelcomeMessage,
            SuccessTitle = DeviceFirmwareStrings.TaskOperation_SuccessTitle,
            SuccessMessage = DeviceFirmwareStrings.TaskOperation_BootloaderSuccessMessage,
            ErrorTitle = DeviceFirmwareStrings.TaskOperation_ErrorTitle,
            ErrorMessage = DeviceFirmwareStrings.TaskOperation_ErrorMessage,
            AllowBackground = false,
            StopOnError = true,
            CancelOnDialogClose = false,
            IsInfoBarDismissable = false,
            Steps = steps
        };

        await _taskDialogService.RunAsync(operation, TaskDisplayMode.Foreground, default);
    }

    [RelayCommand]
    private async Task EnterDfuModeAsync()
    {
        // Only SimOS and unified-controller adapters are told to enter DFU; any other adapter
        // leaves this command doing nothing.
        if (DeviceAdapter is SimOsUsbDeviceAdapter simOsAdapter)
            await simOsAdapter.SetEnterDfuAsync();
        else if (DeviceAdapter is UnifiedControllerUsbDeviceAdapter ucAdapter)
            await ucAdapter.SetEnterDfu();
    }

    [RelayCommand]
    private async Task RebootIntoRecoveryAsync()
    {
        // Refused while a loop already runs or the feature is unavailable; the restart capability
        // is checked again here, at run time.
        if (!RecoveryRebootAvailability.IsAvailable || IsRebootingIntoRecovery)
            return;

        var device = DeviceViewModel;
        if (device is null || !WheelAcceptsRestart)
            return;

        if (!await _confirmationDialogService.ConfirmAsync(
                DeviceFirmwareStrings.RebootIntoRecovery_ConfirmTitle,
                DeviceFirmwareStrings.RebootIntoRecovery_ConfirmMessage,
                DeviceFirmwareStrings.RebootIntoRecovery_ConfirmButton,
                null))
        {
            return;
        }

        // The run is attached before awaiting, so its progress shows while the command waits;
        // ShowRecoveryRebootRun shows the outcome, not this method.
        var run = _recoveryRebootService.Start(device);
        AttachRecoveryRebootRun(run);
        await run.Completion;
    }

    [RelayCommand]
    private void CancelRebootIntoRecovery()
    {
        // Cancels whichever run is attached, including one picked up in InitializeAsync; does
        // nothing when none is.
        _recoveryRebootRun?.Cancel();
    }

    /// <summary>
    /// Any outcome not listed, including cancellation, gets the cancelled text.
    /// </summary>
    internal static string DescribeRecoveryRebootOutcome(RecoveryRebootOutcome outcome) => outcome switch
    {
        RecoveryRebootOutcome.EnteredRecovery => DeviceFirmwareStrings.RebootIntoRecovery_Entered,
        RecoveryRebootOutcome.RebootRejected => DeviceFirmwareStrings.RebootIntoRecovery_Rejected,
        RecoveryRebootOutcome.TimedOut => DeviceFirmwareStrings.RebootIntoRecovery_TimedOut,
        RecoveryRebootOutcome.CameBackNormally => DeviceFirmwareStrings.RebootIntoRecovery_CameBackNormally,
        RecoveryRebootOutcome.UnexpectedMode => DeviceFirmwareStrings.RebootIntoRecovery_UnexpectedMode,
        _ => DeviceFirmwareStrings.RebootIntoRecovery_Cancelled
    };

    /// <summary>
    /// Attaching the same run again does nothing; a different run replaces the old one and is shown
    /// at once, so a run that has already finished is handled immediately.
    /// </summary>
    private void AttachRecoveryRebootRun(RecoveryRebootRun? run)
    {
        if (ReferenceEquals(run, _recoveryRebootRun))
            return;

        DetachRecoveryRebootRun();
        if (run is null)
            return;

        _recoveryRebootRun = run;
        run.PropertyChanged += OnRecoveryRebootRunPropertyChanged;
        ShowRecoveryRebootRun(run);
    }

    private void DetachRecoveryRebootRun()
    {
        if (_recoveryRebootRun is null)
            return;

        _recoveryRebootRun.PropertyChanged -= OnRecoveryRebootRunPropertyChanged;
        _recoveryRebootRun = null;
    }

    private void OnRecoveryRebootRunPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Events from a run that is no longer attached are ignored.
        if (sender is RecoveryRebootRun run && ReferenceEquals(run, _recoveryRebootRun))
            ShowRecoveryRebootRun(run);
    }

    private void ShowRecoveryRebootRun(RecoveryRebootRun run)
    {
        // While the run has no outcome it is still going. Status text appears only after the first
        // reboot: CurrentReboot 2 fills the progress format with 2 and the constant 3.
        if (run.Outcome is not { } outcome)
        {
            IsRebootingIntoRecovery = true;
            RebootIntoRecoveryStatusText = run.CurrentReboot > 0
                ? string.Format(CultureInfo.CurrentUICulture, DeviceFirmwareStrings.RebootIntoRecovery_Progress, run.CurrentReboot, 3)
                : string.Empty;
            return;
        }

        // A finished run is detached and handed to Forget before its outcome is shown; only
        // EnteredRecovery counts as Complete, every other outcome as Failed.
        DetachRecoveryRebootRun();
        _recoveryRebootService.Forget(run);
        IsRebootingIntoRecovery = false;
        RebootIntoRecoveryStatusText = string.Empty;
        UpdateState = outcome == RecoveryRebootOutcome.EnteredRecovery ? FirmwareUpdateState.Complete : FirmwareUpdateState.Failed;
        ProgressText = DescribeRecoveryRebootOutcome(outcome);
    }

    [RelayCommand]
    private async Task EnterBootloaderFromRecoveryAsync()
    {
        // Only a false result changes the page, to Failed with its message; success leaves the
        // page state as it is.
        if (DeviceAdapter is not RecoveryUsbDeviceAdapter recoveryAdapter)
            return;

        if (!await recoveryAdapter.EnterBootloaderAsync())
        {
            UpdateState = FirmwareUpdateState.Failed;
            ProgressText = DeviceFirmwareStrings.Progress_EnterBootloaderFailed;
        }
    }

    [RelayCommand]
    private async Task SelectRecoveryProfileAsync()
    {
        if (DeviceAdapter is not RecoveryUsbDeviceAdapter recoveryAdapter || SelectedRecoveryProfile is not { } profile)
            return;

        IsSelectingRecoveryProfile = true;
        try
        {
            if (!await recoveryAdapter.SelectProfileAsync(profile))
            {
                UpdateState = FirmwareUpdateState.Failed;
                ProgressText = DeviceFirmwareStrings.Progress_RecoveryProfileFailed;
            }
        }
        finally
        {
            // Cleared in finally, so an exception does not leave both recovery commands disabled.
            IsSelectingRecoveryProfile = false;
        }
    }

    [RelayCommand]
    private async Task ExitDfuModeAsync()
    {
        // Marking the device Transitioning before the reset makes IsConnected false and clears the
        // mode flags once the device raises its change and UpdateDeviceInfo runs, so the flash
        // panel hides right away.
        if (DeviceAdapter is DfuUsbDeviceAdapter dfuAdapter)
        {
            if (DeviceViewModel is not null)
                DeviceViewModel.ConnectionState = DeviceConnectionState.Transitioning;
            await dfuAdapter.ResetDevice();
        }
        else if (DeviceAdapter is BootloaderUsbDeviceAdapter bootloaderAdapter)
        {
            if (DeviceViewModel is not null)
                DeviceViewModel.ConnectionState = DeviceConnectionState.Transitioning;
            await bootloaderAdapter.ResetDevice();
        }
    }

    [RelayCommand]
    private async Task MigrateToSimOsAsync()
    {
        // Only for a unified controller with an attached manager. The zero reference makes the
        // check treat any release as newer, and when one is found the installer update in
        // StartUpdateAsync runs.
        if (DeviceAdapter is not UnifiedControllerUsbDeviceAdapter)
            return;

        if (_ucFirmwareUpdateManager is not null)
        {
            // Treat the current firmware as 0.0.0.0 so any SimOS release counts as an update.
            _ucFirmwareUpdateManager.ReferenceVersion = new Version(0, 0, 0, 0);
            // Uses the same trigger as a manual check.
            await CheckForUpdatesCoreAsync(UpdateCheckTrigger.UserRequested);
            if (IsUpdateAvailable)
                await StartUpdateAsync();
        }
    }

    [RelayCommand]
    private void DismissProgress()
    {
        // Only finished states, plus UpdateAvailable, can be dismissed; a running check or flash
        // cannot be hidden this way.
        if (UpdateState is FirmwareUpdateState.UpdateAvailable or FirmwareUpdateState.Complete or FirmwareUpdateState.Failed)
        {
            UpdateState = FirmwareUpdateState.Idle;
            ProgressText = string.Empty;
            ProgressDetailText = string.Empty;
        }
    }

    /// <summary>
    /// Adds the cascades the generated attributes cannot express, because they depend on computed
    /// properties, fields or other objects. Raising a derived name calls this again, but none of
    /// those names is in any list here, so the recursion stops after one level.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // ShowEnterDfuCard changes arrive through the attributes on its inputs; this forwards them
        // to the reboot card, which depends on it.
        if (e.PropertyName is nameof(ShowEnterDfuCard) or nameof(DeviceAdapter))
            OnPropertyChanged(nameof(ShowRebootIntoRecoveryCard));

        // Every property input of ShowAppModeVersionPicker and CanFlashChosenVersion is listed, so
        // both are raised together whenever one of them may change.
        if (e.PropertyName is nameof(IsFirmwareVersionPickerAvailable)
            or nameof(IsConnected)
            or nameof(IsInDfuMode)
            or nameof(UpdateState)
            or nameof(IsInBootloaderMode)
            or nameof(IsInRecoveryMode)
            or nameof(DeviceAdapter)
            or nameof(SelectedFirmwareVersion))
        {
            OnPropertyChanged(nameof(ShowAppModeVersionPicker));
            OnPropertyChanged(nameof(CanFlashChosenVersion));
        }

        if (e.PropertyName == nameof(IsInBootloaderMode))
        {
            OnPropertyChanged(nameof(FlashPanelModes));
            // Entering bootloader mode with the repository mode selected moves to the first other
            // mode, since the bootloader panel does not offer it: [DownloadLatest, ManualFlash,
            // VersionRepository] gives DownloadLatest.
            if (IsInBootloaderMode && SelectedDfuMode == DfuFlashMode.VersionRepository)
                SelectedDfuMode = AvailableDfuModes.FirstOrDefault(mode => mode != DfuFlashMode.VersionRepository);
        }
    }

    /// <summary>
    /// Returns the user's answer about leaving while an update runs; the caller decides what to do
    /// with it.
    /// </summary>
    public Task<bool> ConfirmLeaveDuringUpdateAsync() =>
        _confirmationDialogService.ConfirmAsync(
            DeviceFirmwareStrings.LeaveDuringUpdate_Title,
            DeviceFirmwareStrings.LeaveDuringUpdate_Message,
            DeviceFirmwareStrings.LeaveDuringUpdate_LeaveButton,
            DeviceFirmwareStrings.LeaveDuringUpdate_StayButton);

    /// <summary>
    /// Keeps the import prompt pointed at the same device as this page, including null.
    /// </summary>
    partial void OnDeviceViewModelChanged(DeviceViewModel? value)
    {
        if (LegacyImport is not null)
            LegacyImport.Device = value;
    }

    /// <summary>
    /// The import prompt refreshes whenever the adapter is replaced, including when it becomes
    /// null.
    /// </summary>
    partial void OnDeviceAdapterChanged(IUsbDeviceAdapter? value)
    {
        LegacyImport?.Refresh();
    }

    /// <summary>
    /// Flashing and Complete arm the device manager's return to the Firmware section for this
    /// device's id, which is null when no device is set; a finished reboot into recovery also
    /// reaches Complete and arms it.
    /// </summary>
    partial void OnUpdateStateChanged(FirmwareUpdateState value)
    {
        if (value is FirmwareUpdateState.Flashing or FirmwareUpdateState.Complete)
            _deviceManagerService.ArmDeviceReturn(DeviceViewModel?.PersistentId, DevicePageSection.Firmware);
    }
}

/// <summary>
/// Plain value holding the six texts DescribeRecoveryReport produces; UpdateDeviceInfo copies each
/// into its recovery property.
/// </summary>
public sealed record RecoveryCardText(
    string CurrentFirmwareVersion,
    string Firmware,
    string Build,
    string ResetReason,
    string FailedBoots,
    string Reason);
