/*
 * Declares the fields of a view model class: readonly references to the services it is given, a
 * few numeric and boolean constants, and mutable flags, counters, cancellation sources and cached
 * objects. Fields marked [ObservableProperty] are turned by the CommunityToolkit.Mvvm source
 * generator into public properties whose setters raise PropertyChanged, and that generated code is
 * why the class has to be partial. The class derives from ViewModelBase and implements
 * IExternalLedImportTarget.
 */
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core;
using SimOs.Core.Dashboard.Design;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.FirmwareGate;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.GameTelemetry;
using SimOs.Core.Led;
using SimOs.Core.Led.Encoders;
using SimOs.Core.Led.Engine;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.Led.Profiles.Importing;
using SimOs.Core.Led.Templates;
using SimOs.Core.Logging;
using SimOs.Core.Visualizer.Models;
using SimOs.Core.Visualizer.Services;
using SimOs.Models;
using SimOs.Models.Data;
using SimOs.Models.Interfaces;
using SimOs.Services;
using SimOs.Services.Account;
using SimOs.Services.Catalog;
using SimOs.Services.Library;
using SimOs.Services.Sharing;
using SimOs.ViewModels.Led;
using SimOs.ViewModels.Led.Effects;
using Wpf.Ui;

namespace SimOs.ViewModels;

[ServiceRegistration(Lifetime.Transient, false, null, null)]
public partial class DeviceLedSubPageViewModel : ViewModelBase, IExternalLedImportTarget
{
    /// <summary>
    /// The default width equals the minimum, so an unset sidebar opens at its narrowest allowed
    /// size.
    /// </summary>
    private const double DefaultSidebarWidth = 420;
    /// <summary>
    /// Together with MaximumSidebarWidth this gives an allowed band of 420 to 520, which is 100
    /// units of play.
    /// </summary>
    private const double MinimumSidebarWidth = 420;
    private const double MaximumSidebarWidth = 520;
    private const bool ParkedLedAnimationSupported = false;
    /// <summary>
    /// 500 milliseconds is half a second.
    /// </summary>
    private const int AutoSaveDebounceMilliseconds = 500;
    /// <summary>
    /// Each service field is readonly, so the C# compiler allows it to be assigned only in a field
    /// initializer or a constructor, and the reference stays fixed after construction.
    /// </summary>
    private readonly IDeviceManagerService _deviceManagerService;
    private readonly IDevicePersistence _devicePersistence;
    private readonly IProfileManager _profileManager;
    private readonly IDeviceLedProfileSelector _ledProfileSelector;
    private readonly TimeProvider _timeProvider;
    private readonly IDesignFrameScheduler _basicColorFrameScheduler;
    private readonly RegionMapRegistry _regionMapRegistry;
    private readonly LedMapRegistry _ledMaps;
    private readonly UltraLinkLightingPreferenceService _lightingPreferences;
    private readonly ProfileUndoService _undoService;
    private readonly LedEnginePreviewService _previewService;
    private readonly TelemetryDispatcher _telemetryDispatcher;
    private readonly IRuleTemplateLoader _templateLoader;
    private readonly IDefaultProfileBuilder _defaultProfileBuilder;
    private readonly IFirmwareGate _firmwareGate;
    private readonly IConfirmationDialogService _confirmationDialogService;
    private readonly ISimHubLedProfileImportPrompts _simHubImportPrompts;
    private readonly ISharePrompts _sharePrompts;
    private readonly ILibraryImportHost _libraryImportHost;
    private readonly ILedProfileImportService _ledProfileImportService;
    private readonly ILedImportRoute _ledImportRoute;
    private readonly IRuleSetSharePrompts _ruleSetSharePrompts;
    private readonly ICatalogPublishPrompt _catalogPublishPrompt;
    private readonly ICatalogApiClient _catalogClient;
    private readonly AccountHandleCache _accountHandleCache;
    private readonly ILedRuleSetImportService _ledRuleSetImportService;
    private readonly IFolderOpener _folderOpener;
    private readonly Action<string> _copyText;
    private readonly ApplicationCore _applicationCore;
    /// <summary>
    /// A WPF DispatcherTimer raises Tick on the thread of the Dispatcher it was created with. Being
    /// readonly, this one timer instance is kept for the object's whole life and can only be
    /// started and stopped, not replaced.
    /// </summary>
    private readonly DispatcherTimer _livePreviewDebounce;
    private readonly string _recoveryFilePath;
    private readonly ILoggerAdapter<DeviceLedSubPageViewModel> _logger;
    private readonly IThreadContextAwareSnackbarService _snackbarService;
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Unlike the service fields above, these two are not readonly, so they can be swapped after
    /// construction.
    /// </summary>
    private LiveTelemetrySource _liveTelemetrySource;
    private DeviceSettings _deviceSettings;

    private bool _isSeedingSidebar;
    private int _basicPersistenceAttempt;
    /// <summary>
    /// Bumped by each LoadProfilesAsync call; a load whose number is no longer current stops.
    /// </summary>
    private int _profileLoadGeneration;
    /// <summary>
    /// Guards AvailableProfiles while a load adds to it and picks from it.
    /// </summary>
    private readonly object _availableProfilesLock = new();
    private int _basicColorEditDepth;
    private bool _basicColorEditPending;
    private bool _isLoadingProfile;
    private bool _isSuspendedForReadOnlyNavigation;
    private bool _isPreviewHidden;
    private bool _isNavigationSuspended;
    private bool _isCleanedUp;
    private int _importsInPage;
    private SimOsUsbDeviceAdapter _readOnlyAdapter;
    private object _readOnlyDevice;
    private Wheel? _readOnlyWheel;
    private string _readOnlyMapKey;
    private Guid? _readOnlyProfileId;
    private Guid? _readOnlyAdapterProfileId;
    private bool _isLoadingFirmwareIdleAnimation;
    /// <summary>
    /// The generator names the property by capitalising this field's name, giving
    /// ParkedLedAnimationMode.
    /// </summary>
    [ObservableProperty]
    private ParkedLedAnimationMode parkedLedAnimationMode;
    private int _parkedLedAnimationGeneration;
    /// <summary>
    /// It starts null, so code that reads it must allow for no source having been created yet.
    /// </summary>
    private CancellationTokenSource? _autoSaveCts;
    /// <summary>
    /// Set to Task.CompletedTask at the start, so awaiting it before any write has begun finishes
    /// at once instead of meeting a null task.
    /// </summary>
    private Task _autoSaveWrite = Task.CompletedTask;
    private DeviceLedRecoveryEntry? _pendingRecovery;
    /// <summary>
    /// The generator turns this field into SelectedDevice. Its setter raises PropertyChanged only
    /// when the new value differs from the old one under the default equality comparer.
    /// </summary>
    [ObservableProperty]
    private DeviceViewModel selectedDevice;
    private DeviceLedRecoveryContext? _draftRecoveryContext;
    private object _liveOutputOwner;
    private UsbDeviceAdapterBase _liveOutputAdapter;
    private int _liveOutputConnectionGeneration;
    private Guid? _liveOutputProfileId;
    private string _liveOutputMapId;
    private bool _liveOutputDisplaced;
    private LedEnginePreviewService _pausedInspectionService;
    private PreviewEvaluationInput _pausedCaptureInput;
    private LedPreviewFrameSnapshot _pausedCaptureFrame;
    private LedMap? _pausedCaptureMap;
    /// <summary>
    /// Calling SetResult on a TaskCompletionSource completes its Task with that snapshot and
    /// resumes every awaiter. It starts null until one is created.
    /// </summary>
    private TaskCompletionSource<LedPreviewFrameSnapshot> _pendingPause;
    private LedPreviewFrameSnapshot _displayedPreviewSnapshot;
    private bool _isPreviewPaused;
    private bool _pauseEnabledDiagnostics;
    private CancellationTokenSource? _identifyCts;
    private UsbDeviceAdapterBase? _identifyAdapter;
    private object? _identifyOwner;
    private int _identifyConnectionGeneration;
    private long _recoveryGeneration;

    private FlagColorMapEffectEditorViewModel? _paintingFlagEditor;

    /// <summary>
    /// For a field with a leading underscore the generator drops the underscore and capitalises the
    /// rest, so _device becomes the property Device, and _deviceMapKey becomes DeviceMapKey.
    /// </summary>
    [ObservableProperty]
    private SimOsUsbDeviceAdapter _device;
    [ObservableProperty]
    private string _deviceMapKey;
    [ObservableProperty]
    private LedMap? _selectedMap;
    [ObservableProperty]
    private bool _isProfileForAnotherMap;
    [ObservableProperty]
    private IReadOnlyList<LedDotDisplayInfo> _deviceDots = [];
    [ObservableProperty]
    private bool _hasRegionMap;
    [ObservableProperty]
    private bool _isInitialized;
    [ObservableProperty]
    private bool _isConfigurable;
    [ObservableProperty]
    private string _statusSummary;
    [ObservableProperty]
    private LedProfile _profile;
    [ObservableProperty]
    private bool _isDirty;
    private LedProfile _committedSnapshot;
    private ProfileUndoEditorContext _editBoundaryContext;
    private LedProfile _profileBaseline;
    private string _savedProfileRevision;
    private long _draftRevision;
    private long _saveGeneration;

    private bool _isUpdatingSavedRecord;
    /// <summary>
    /// ErrorText and HasError are generated as two separate properties, and nothing in their
    /// declarations keeps one in step with the other.
    /// </summary>
    [ObservableProperty]
    private string _errorText;
    [ObservableProperty]
    private bool _hasError;
    [ObservableProperty]
    private bool _isPreviewVisible;

    private int _activeProfileSaves;
    private int _liveEditDepth;
    private bool _liveEditPending;
    private bool _lastTabSelectionsPersistPending;
    private bool _isSyncingSelection;
    private readonly ITelemetryProcessingService _telemetryProcessing;
    private AppConfiguration _subscribedAppConfig;
    private INotifyPropertyChanged _subscribedTelemetryManager;
    [ObservableProperty]
    private LedPaletteCardViewModel _selectedPaletteModel = null!;
}
