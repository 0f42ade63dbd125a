/*
 * Backs a device's display sub-page, registered with a singleton lifetime. It holds the services
 * for dashboards, idle screens, sharing, telemetry and LED source switching, and exposes flags the
 * view binds to. Only device persistence and the telemetry dispatcher are required. Device
 * manager, application core and telemetry processing fall back to the app's service lookup when
 * not injected, and the other services may stay null. Ownership events are posted to the UI
 * dispatcher captured at construction, and a one-time subscription to the application
 * configuration turns its property changes into notifications here.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core;
using SimOs.Core.Dashboard.Services;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Display;
using SimOs.Core.Display.IdleScreens;
using SimOs.Core.Display.Profiles;
using SimOs.Core.GameTelemetry;
using SimOs.Core.GameTelemetry.Presenters;
using SimOs.Core.Logging;
using SimOs.Core.Troubleshooting;
using SimOs.Models;
using SimOs.Services;
using SimOs.Services.Library;
using SimOs.Services.Sharing;

namespace SimOs.ViewModels;

[ServiceRegistration(Lifetime.Singleton, false, null, null)]
public partial class DeviceDisplaySubPageViewModel : ViewModelBase
{
    private readonly IDashboardManager _dashboardManager;
    private readonly IDevicePersistence _devicePersistence;
    private readonly TelemetryDispatcher _telemetryDispatcher;
    private readonly IDeviceManagerService _deviceManagerService;
    private readonly ApplicationCore _applicationCore;
    private readonly IdleScreenLibrary _idleScreenLibrary;
    private readonly IIdleScreenEditorLauncher _idleScreenEditorLauncher;
    private readonly IConfirmationDialogService _confirmationDialogService;
    private readonly ILoggerAdapter<DeviceDisplaySubPageViewModel> _logger;
    private readonly ILivePreviewRendererFactory _livePreviewRendererFactory;
    private readonly IDashboardImportService _dashboardImport;
    private readonly IDashboardExportService _dashboardExport;
    private readonly IDashboardSharePrompts _dashboardSharePrompts;
    private readonly IDashboardTrust _dashboardTrust;
    private readonly Wpf.Ui.INavigationService _navigationService;
    private readonly ILibraryImportHost _libraryImportHost;
    private readonly ITelemetryProcessingService _telemetryProcessing;
    private readonly ILedSourceSwitcher _ledSourceSwitcher;
    private readonly ILedSourceSetupCheckPrompt _ledSourceSetupCheckPrompt;
    private readonly Dispatcher _uiDispatcher;
    private DeviceSettings _deviceSettings;
    private bool _isInitializing;
    private bool _isRestoringSnapshot;
    private bool _isSettingDefaultColorway;
    private bool _isSwitchingProfile;
    private DisplayProfile _switchTarget;
    private bool _isRebuildingIdleScreenOptions;
    private bool _idleScreenLibrarySubscribed;
    private Guid? _pendingNewIdleScreenId;
    private DispatcherTimer _liveTimer;
    private IDashboardRenderService _liveRenderer;
    private IDashboardRenderService _staticRenderer;
    private (int, int) _staticRendererSize;
    private (int, int) _liveRendererSize;
    private bool _isCleaningUp;
    private bool _isLiveFromGame;
    private IDashboardScreenPreview _wheelPreviewTarget;
    private IDashboardRenderService _subscribedRenderService;
    private DashboardGameTelemetryPresenter _subscribedGiveUpPresenter;
    private bool _dashboardManagerSubscribed;
    private bool _dashboardTrustSubscribed;
    /// <summary>
    /// Holds the configuration instance already subscribed to; a non-null value keeps
    /// EnsureAppConfigurationSubscription from attaching a second handler.
    /// </summary>
    private AppConfiguration _subscribedAppConfig;
    private bool _presentersSubscribed;

    private readonly Stopwatch _liveClock = new Stopwatch();
    private IdleScreenSelection _idleScreenSelection = IdleScreenSelection.BuiltIn;

    /// <summary>
    /// Exactly two frame-rate options are offered, 30 and 60.
    /// </summary>
    public IReadOnlyList<int> FrameRateChoices { get; } = [30, 60];

    /// <summary>
    /// Draft is non-null from construction, seeded from a snapshot built with null settings, and
    /// only this class can replace it.
    /// </summary>
    internal DisplaySettingsDraft Draft { get; private set; } =
        new DisplaySettingsDraft(DisplaySettingsSnapshot.FromSettings(null));

    /// <summary>
    /// Starts as a completed task, so awaiting ProfileSwitch before any switch has run returns at
    /// once.
    /// </summary>
    internal Task ProfileSwitch { get; private set; } = Task.CompletedTask;

    public DeviceDisplaySubPageViewModel(
        IDevicePersistence devicePersistence,
        TelemetryDispatcher telemetryDispatcher,
        IDashboardManager dashboardManager = null,
        IDeviceManagerService deviceManagerService = null,
        ApplicationCore applicationCore = null,
        IdleScreenLibrary idleScreenLibrary = null,
        IIdleScreenEditorLauncher idleScreenEditorLauncher = null,
        IConfirmationDialogService confirmationDialogService = null,
        ILoggerAdapter<DeviceDisplaySubPageViewModel> logger = null,
        ILivePreviewRendererFactory livePreviewRendererFactory = null,
        IDashboardImportService dashboardImport = null,
        IDashboardExportService dashboardExport = null,
        IDashboardSharePrompts dashboardSharePrompts = null,
        IDashboardTrust dashboardTrust = null,
        Wpf.Ui.INavigationService navigationService = null,
        ILibraryImportHost libraryImportHost = null,
        OnlineFeatures onlineFeatures = null,
        ITelemetryProcessingService telemetryProcessing = null,
        ILedSourceSwitcher ledSourceSwitcher = null,
        ILedSourceSetupCheckPrompt ledSourceSetupCheckPrompt = null)
    {
        _ledSourceSwitcher = ledSourceSwitcher;
        _ledSourceSetupCheckPrompt = ledSourceSetupCheckPrompt;
        _telemetryProcessing = telemetryProcessing;
        _libraryImportHost = libraryImportHost;
        // The OnlineFeatures instance is not stored. Only its sharing flag is copied, and later
        // changes to IsSharingOn alone are tracked through WPF's weak PropertyChangedEventManager,
        // so the source holds no strong reference to this view model.
        if (onlineFeatures != null)
        {
            IsDashboardSharingVisible = onlineFeatures.IsSharingOn;
            PropertyChangedEventManager.AddHandler(
                onlineFeatures,
                OnOnlineFeaturesSharingChanged,
                nameof(OnlineFeatures.IsSharingOn));
        }
        // These two dependencies throw ArgumentNullException when missing; every other service may
        // remain null and is checked where it is used.
        _devicePersistence = devicePersistence ?? throw new ArgumentNullException(nameof(devicePersistence));
        _telemetryDispatcher = telemetryDispatcher ?? throw new ArgumentNullException(nameof(telemetryDispatcher));
        _dashboardManager = dashboardManager;
        _deviceManagerService = deviceManagerService;
        _applicationCore = applicationCore;
        _idleScreenLibrary = idleScreenLibrary;
        _idleScreenEditorLauncher = idleScreenEditorLauncher;
        _confirmationDialogService = confirmationDialogService;
        _logger = logger;
        _livePreviewRendererFactory = livePreviewRendererFactory;
        _dashboardImport = dashboardImport;
        _dashboardExport = dashboardExport;
        _dashboardSharePrompts = dashboardSharePrompts;
        _dashboardTrust = dashboardTrust;
        _navigationService = navigationService;
        // Application.Current is null when no WPF Application exists, and then the dispatcher of
        // the constructing thread is used instead.
        _uiDispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
    }

    private void OnOnlineFeaturesSharingChanged(object sender, PropertyChangedEventArgs e)
    {
        // Events whose sender is not an OnlineFeatures are ignored.
        if (sender is OnlineFeatures features)
        {
            IsDashboardSharingVisible = features.IsSharingOn;
        }
    }

    private IDeviceManagerService ResolveDeviceManagerService()
    {
        // An injected instance wins; otherwise the service is looked up on every call rather than
        // cached, and the same pattern holds for the two resolvers below.
        return _deviceManagerService ?? App.GetService<IDeviceManagerService>();
    }

    private ApplicationCore ResolveApplicationCore()
    {
        return _applicationCore ?? App.GetService<ApplicationCore>();
    }

    private ITelemetryProcessingService ResolveTelemetryProcessing()
    {
        return _telemetryProcessing ?? App.GetService<ITelemetryProcessingService>();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewStatusInfoBarMessage))]
    [NotifyPropertyChangedFor(nameof(ShowPreviewStatusInfoBar))]
    public partial DeviceViewModel DeviceViewModel { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PreviewStatusInfoBarMessage))]
    [NotifyPropertyChangedFor(nameof(ShowPreviewStatusInfoBar))]
    [NotifyPropertyChangedFor(nameof(ShowTakeDisplayFromSimHubAction))]
    [NotifyPropertyChangedFor(nameof(TakeDisplayFromSimHubActionText))]
    [NotifyPropertyChangedFor(nameof(IsPreviewOnly))]
    [NotifyPropertyChangedFor(nameof(ShowDeviceSettings))]
    [NotifyPropertyChangedFor(nameof(ShowProfileBar))]
    [NotifyPropertyChangedFor(nameof(CanManageIdleScreens))]
    [NotifyCanExecuteChangedFor(nameof(NewIdleScreenCommand))]
    [NotifyCanExecuteChangedFor(nameof(TakeDisplayFromSimHubCommand))]
    [NotifyCanExecuteChangedFor(nameof(NewProfileCommand))]
    [NotifyPropertyChangedFor(nameof(IsScreenHeldBySimHub))]
    public partial IUsbDeviceAdapter DeviceAdapter { get; set; }

    public OutputOwnershipState Ownership { get; private set; }

    /// <summary>
    /// A null Ownership fails the pattern match, so this is false until ownership is known. Only
    /// the three SimHub owner values count as held.
    /// </summary>
    public bool IsScreenHeldBySimHub =>
        Ownership?.Screen is ScreenOwner.SimHubByLedSource or ScreenOwner.SimHubOnAuto or ScreenOwner.SimHubOnSimOs;

    /// <summary>
    /// Requires both that the display process gave up and that the recorded reason is InUse; a
    /// give-up for any other reason does not count.
    /// </summary>
    private bool IsDisplayInUse =>
        DisplayProcessGaveUp && DisplayUnavailableReason == DisplayUnavailableReason.InUse;

    private void OnOwnershipChanged(object sender, EventArgs e)
    {
        // Only events from the current Ownership object are handled, so a replaced ownership
        // instance that still raises events has no effect.
        if (!ReferenceEquals(sender, Ownership))
        {
            return;
        }

        UiThreadPost.Run(_uiDispatcher, () =>
        {
            // A display marked Taken is reset to None once SimHub holds the screen or is the LED
            // source.
            if (TakeoverState == DisplayTakeoverState.Taken
                && (IsScreenHeldBySimHub || IsLedSourceSimHub))
            {
                TakeoverState = DisplayTakeoverState.None;
            }
            OnPropertyChanged(nameof(IsScreenHeldBySimHub));
            NotifyScreenOwnershipChanged();
        });
    }

    /// <summary>
    /// With no adapter the page only previews. DeviceAdapter's attributes raise change
    /// notifications for this and the properties derived from it.
    /// </summary>
    public bool IsPreviewOnly => DeviceAdapter == null;

    public bool ShowDeviceSettings => !IsPreviewOnly && HasDisplay;

    public bool ShowProfileBar => HasDisplay && !IsPreviewOnly;

    public bool IsTelemetryProcessingEnabled
    {
        // Reads as enabled when the application core or its configuration is unavailable.
        get => ResolveApplicationCore()?.AppConfiguration?.TelemetryEnabled ?? true;
        set
        {
            AppConfiguration config = ResolveApplicationCore()?.AppConfiguration;
            ITelemetryProcessingService processing = ResolveTelemetryProcessing();
            // The setter does nothing when either the configuration or the processing service is
            // missing, or when the value already matches. The configuration itself is not written
            // here.
            if (config == null || processing == null || config.TelemetryEnabled == value)
            {
                return;
            }
            // Not awaited, so the setter returns before the service finishes. The getter keeps
            // reading the configuration, and its TelemetryEnabled change raises this notification
            // again.
            _ = processing.SetEnabledAsync(value);
            OnPropertyChanged(nameof(IsTelemetryProcessingEnabled));
        }
    }

    private void EnsureAppConfigurationSubscription()
    {
        // Repeat calls return early once subscribed. A missing configuration leaves the field
        // null, so a later call tries again.
        if (_subscribedAppConfig != null)
        {
            return;
        }
        AppConfiguration config = ResolveApplicationCore()?.AppConfiguration;
        if (config == null)
        {
            return;
        }
        _subscribedAppConfig = config;
        config.PropertyChanged += OnAppConfigurationPropertyChanged;
    }

    private void OnAppConfigurationPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Maps configuration property names to this view model's notifications, and any other name
        // raises nothing. For example, a TelemetryEnabled change refreshes
        // IsTelemetryProcessingEnabled.
        if (e.PropertyName == nameof(AppConfiguration.TelemetryEnabled))
        {
            OnPropertyChanged(nameof(IsTelemetryProcessingEnabled));
            return;
        }
        // Compared by string literal rather than nameof, so renaming that configuration property
        // would silently stop the ShowRenderIsolationSettingsLink refresh.
        if (e.PropertyName == "IsolateDashboardRendering")
        {
            OnPropertyChanged(nameof(ShowRenderIsolationSettingsLink));
        }
    }
}
