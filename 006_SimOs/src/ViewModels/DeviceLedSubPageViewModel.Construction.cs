/*
 * Builds the lighting page's view model and keeps its child panels in step with one profile being
 * edited. The constructor stores its services, fills in defaults for missing optional ones, and
 * subscribes to events from the sidebar, rules workspace, per-LED grid, palette manager, preview
 * service, firmware gate, lighting preferences and telemetry dispatcher. Every edit event goes
 * through OnProfileEdited, which refreshes painting state, marks the profile unsaved, records undo
 * or defers it, and schedules preview and auto-save. Edit sessions can nest through a depth
 * counter, and one undo entry is written when the outermost session ends. Visualizer selections
 * are turned into cluster-qualified group ids and passed on to the sidebar, workspace and palette
 * manager.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using SimOs.Core;
using SimOs.Core.Dashboard.Design;
using SimOs.Core.Devices.Core;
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
using SimOs.Core.Visualizer.Modes;
using SimOs.Core.Visualizer.Services;
using SimOs.Models.Data;
using SimOs.Models.Enums;
using SimOs.Models.Interfaces;
using SimOs.Services;
using SimOs.Services.Catalog;
using SimOs.Services.Account;
using SimOs.Services.Library;
using SimOs.Services.Sharing;
using SimOs.Resources.Strings;
using SimOs.ViewModels.Catalog;
using SimOs.ViewModels.Led;
using SimOs.Views.Controls.Led;
using WinMediaColor = System.Windows.Media.Color;

namespace SimOs.ViewModels;

/// <summary>
/// ViewModel for the lighting page content.
/// </summary>
[ServiceRegistration(Lifetime.Transient)]
public partial class DeviceLedSubPageViewModel : ViewModelBase, IExternalLedImportTarget
{
    private readonly List<PendingRuleSetOrigin> _pendingRuleSetOrigins = new();

    /// <summary>
    /// Only two parked modes are offered, Breathing and Off, each paired with its localized label.
    /// </summary>
    public IReadOnlyList<KeyValuePair<ParkedLedAnimationMode, string>> ParkedLedAnimations { get; } =
        [
            new(ParkedLedAnimationMode.Breathing, DeviceLedStrings.Basic_Parked_Breathing),
            new(ParkedLedAnimationMode.Off, DeviceLedStrings.Basic_Parked_Off),
        ];

    /// <summary>
    /// Localized display-text catalogue for the firmware Idle effects. Same Key/Value
    /// shape as <see cref="ParkedLedAnimations"/> so the page binds it identically.
    /// </summary>
    public IReadOnlyList<KeyValuePair<FirmwareIdleEffect, string>> FirmwareIdleEffects { get; } =
        [
            new(FirmwareIdleEffect.Off, DeviceLedStrings.FirmwareIdle_Effect_Off),
            new(FirmwareIdleEffect.AuroraFlow, DeviceLedStrings.FirmwareIdle_Effect_AuroraFlow),
            new(FirmwareIdleEffect.KnightRider, DeviceLedStrings.FirmwareIdle_Effect_KnightRider),
            new(FirmwareIdleEffect.RadarSweep, DeviceLedStrings.FirmwareIdle_Effect_RadarSweep),
            new(FirmwareIdleEffect.LiquidRise, DeviceLedStrings.FirmwareIdle_Effect_LiquidRise),
            new(FirmwareIdleEffect.Supernova, DeviceLedStrings.FirmwareIdle_Effect_Supernova),
            new(FirmwareIdleEffect.Heartbeat, DeviceLedStrings.FirmwareIdle_Effect_Heartbeat),
            new(FirmwareIdleEffect.TopDown, DeviceLedStrings.FirmwareIdle_Effect_TopDown),
            new(FirmwareIdleEffect.Diagonal, DeviceLedStrings.FirmwareIdle_Effect_Diagonal),
        ];

    /// <summary>
    /// Color-theme catalogue for the firmware Idle effects. Same
    /// Key/Value shape as <see cref="FirmwareIdleEffects"/>.
    /// </summary>
    public IReadOnlyList<KeyValuePair<FirmwareIdleColorTheme, string>> FirmwareIdleColorThemes { get; } =
        [
            new(FirmwareIdleColorTheme.Suzuki, DeviceLedStrings.FirmwareIdle_Theme_Suzuki),
            new(FirmwareIdleColorTheme.Ascent, DeviceLedStrings.FirmwareIdle_Theme_Ascent),
            new(FirmwareIdleColorTheme.Prime, DeviceLedStrings.FirmwareIdle_Theme_Prime),
            new(FirmwareIdleColorTheme.Tkx, DeviceLedStrings.FirmwareIdle_Theme_Tkx),
            new(FirmwareIdleColorTheme.Phantom, DeviceLedStrings.FirmwareIdle_Theme_Phantom),
            new(FirmwareIdleColorTheme.Kitt, DeviceLedStrings.FirmwareIdle_Theme_Kitt),
            new(FirmwareIdleColorTheme.Miami, DeviceLedStrings.FirmwareIdle_Theme_Miami),
            new(FirmwareIdleColorTheme.Glacier, DeviceLedStrings.FirmwareIdle_Theme_Glacier),
            new(FirmwareIdleColorTheme.Matrix, DeviceLedStrings.FirmwareIdle_Theme_Matrix),
            new(FirmwareIdleColorTheme.SolarFlare, DeviceLedStrings.FirmwareIdle_Theme_SolarFlare),
        ];

    /// <summary>
    /// Initial idle settings: the Ascent theme and a breathe duration of 8 decaseconds, which is 80
    /// seconds.
    /// </summary>
    private SimOs.Models.Data.FirmwareIdleColorTheme _selectedFirmwareIdleColorTheme = SimOs.Models.Data.FirmwareIdleColorTheme.Ascent;
    private int _firmwareIdleBreatheDurationDecaseconds = 8;
    private WinMediaColor _basicColor = WinMediaColor.FromRgb(0, 160, 160);
    /// <summary>
    /// Every collapsible section of the page starts expanded.
    /// </summary>
    private bool _isBasicSectionExpanded = true;
    private bool _isFirmwareIdleSectionExpanded = true;
    private bool _isRulesSectionExpanded = true;
    private bool _isPaintingSectionExpanded = true;
    private bool _isPaletteSectionExpanded = true;
    private bool _isPreviewSectionExpanded = true;
    private bool _isAdvancedSectionExpanded = true;

    /// <summary>
    /// These painting views are replaced as whole objects through their private setters, not
    /// changed in place. The dictionaries use ordinal comparison, so their string keys are
    /// case-sensitive.
    /// </summary>
    public IReadOnlyList<LedPaintingOwnerChoice> PaintingOwnerChoices { get; private set; } =
        Array.Empty<LedPaintingOwnerChoice>();
    public IReadOnlyDictionary<string, WinMediaColor> PaintingPreviewColors { get; private set; } =
        new Dictionary<string, WinMediaColor>(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, LedPaintingAssignmentKind> PaintingAssignmentKinds { get; private set; } =
        new Dictionary<string, LedPaintingAssignmentKind>(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, bool> PaintingIncludedLeds { get; private set; } =
        new Dictionary<string, bool>(StringComparer.Ordinal);

    /// <summary>
    /// Starts true, so a new instance counts as having unsaved changes until something clears the
    /// flag.
    /// </summary>
    private bool _hasUnsavedChanges = true;
    /// <summary>
    /// Starting brightness levels in percent: 80 for high, 30 for medium and 30 for low.
    /// </summary>
    private double _brightnessHighPercent = 80d;
    private double _brightnessMediumPercent = 30d;
    private double _brightnessLowPercent = 30d;
    private LedVisualizerMode _ledVisualizerMode = new();
    private ObservableCollection<LedProfile> _profiles = new();
    private string _statusText = string.Empty;
    private bool _isLivePreviewEnabled = true;
    private readonly object _manualLedWriteSync = new();
    private readonly object _identifyGate = new();
    private readonly object _previewDisplayGate = new();
    /// <summary>
    /// Keyed by reference equality, so two adapter objects that compare equal by value are still
    /// counted separately. Each entry holds a count and the earlier active flag.
    /// </summary>
    private readonly Dictionary<IUsbDeviceAdapter, (int Count, bool PreviousActive)> _manualLedWrites = new(ReferenceEqualityComparer.Instance);
    private readonly List<LedBrightness> _pendingLedBrightnessDeviceEchoes = [];

    private readonly Lock _autoSaveGate = new();
    /// <summary>
    /// Starts as an already completed task, so anything that awaits or continues from it goes ahead
    /// at once.
    /// </summary>
    private Task _recoveryWriteTail = Task.CompletedTask;
    /// <summary>
    /// CreateVersion7 gives a time-ordered GUID, and each instance gets a fresh one.
    /// </summary>
    private Guid _recoverySessionId = Guid.CreateVersion7();

    /// <summary>
    /// The first ten parameters are required. All later ones are optional, and the body either
    /// supplies a default for them or turns off the features that need them.
    /// </summary>
    public DeviceLedSubPageViewModel(
        IDeviceManagerService deviceManagerService,
        IProfileManager profileManager,
        IDevicePersistence devicePersistence,
        RegionMapRegistry regionMapRegistry,
        ProfileUndoService undoService,
        LedRuleEngine ruleEngine,
        LedSidebarViewModel sidebar,
        LedRulesWorkspaceViewModel rulesWorkspace,
        LedPerLedGridViewModel perLedGrid,
        LedPaletteManagerViewModel paletteManager,
        IRuleTemplateLoader? templateLoader = null,
        LedEnginePreviewService? previewService = null,
        TelemetryDispatcher? telemetryDispatcher = null,
        LiveTelemetryLookupService? liveTelemetryLookup = null,
        IDefaultProfileBuilder? defaultProfileBuilder = null,
        IFirmwareGate? firmwareGate = null,
        IThreadContextAwareSnackbarService? snackbarService = null,
        IConfirmationDialogService? confirmationDialogService = null,
        ApplicationCore? applicationCore = null,
        LedMapRegistry? ledMaps = null,
        string? recoveryFilePath = null,
        ILoggerAdapter<DeviceLedSubPageViewModel>? logger = null,
        Wpf.Ui.INavigationService? navigationService = null,
        ISimHubLedProfileImportPrompts? simHubImportPrompts = null,
        IDeviceLedProfileSelector? ledProfileSelector = null,
        TimeProvider? timeProvider = null,
        UltraLinkLightingPreferenceService? lightingPreferences = null,
        IDesignFrameScheduler? basicColorFrameScheduler = null,
        ISharePrompts? sharePrompts = null,
        ILedProfileImportService? ledProfileImportService = null,
        IFolderOpener? folderOpener = null,
        Action<string>? copyText = null,
        ILedImportRoute? ledImportRoute = null,
        IRuleSetSharePrompts? ruleSetSharePrompts = null,
        ILedRuleSetImportService? ledRuleSetImportService = null,
        ICatalogPublishPrompt? catalogPublishPrompt = null,
        ICatalogApiClient? catalogClient = null,
        AccountHandleCache? accountHandleCache = null,
        ILibraryImportHost? libraryImportHost = null,
        CatalogNavigationViewModel? catalogNavigation = null,
        ITelemetryProcessingService? telemetryProcessing = null)
    {
        _telemetryProcessing = telemetryProcessing;
        CatalogNavigation = catalogNavigation;
        _libraryImportHost = libraryImportHost;
        _catalogClient = catalogClient;
        _accountHandleCache = accountHandleCache;
        _sharePrompts = sharePrompts;
        _catalogPublishPrompt = catalogPublishPrompt;
        _ledProfileImportService = ledProfileImportService;
        _ledImportRoute = ledImportRoute;
        _ruleSetSharePrompts = ruleSetSharePrompts;
        _ledRuleSetImportService = ledRuleSetImportService;
        _folderOpener = folderOpener;
        // If no delegate is passed in, copied text goes to the WPF clipboard.
        _copyText = copyText ?? (text => Clipboard.SetText(text));
        _logger = logger;
        _basicColorFrameScheduler = basicColorFrameScheduler ?? new CompositionTargetFrameScheduler();
        // The fallback selector is given the same profile manager and persistence as this view
        // model, and null for its last two arguments.
        _ledProfileSelector = ledProfileSelector ?? new DeviceLedProfileSelector(profileManager, devicePersistence, null, null);
        _navigationService = navigationService;
        // A null, empty or whitespace-only path falls back to DefaultRecoveryFilePath.
        _recoveryFilePath = string.IsNullOrWhiteSpace(recoveryFilePath) ? DefaultRecoveryFilePath : recoveryFilePath;
        _deviceManagerService = deviceManagerService;
        _profileManager = profileManager;
        _devicePersistence = devicePersistence;
        _regionMapRegistry = regionMapRegistry;
        _ledMaps = ledMaps;
        _undoService = undoService;
        _telemetryDispatcher = telemetryDispatcher;
        _templateLoader = templateLoader;
        _defaultProfileBuilder = defaultProfileBuilder;
        _firmwareGate = firmwareGate;
        _snackbarService = snackbarService;
        _confirmationDialogService = confirmationDialogService;
        _simHubImportPrompts = simHubImportPrompts;
        _applicationCore = applicationCore;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // The fallback is resolved from the app's service container only when Application.Current
        // is the App type. In any other host the preferences stay null and are never subscribed.
        _lightingPreferences = lightingPreferences
            ?? (Application.Current is App ? App.GetService<UltraLinkLightingPreferenceService>() : null);

        if (_lightingPreferences != null)
        {
            _lightingPreferences.Changed += OnLightingPreferenceChanged;
        }

        if (_firmwareGate != null)
        {
            _firmwareGate.StatusChanged += OnFirmwareGateStatusChanged;
        }

        if (liveTelemetryLookup != null)
        {
            // These are static assignments, so they affect every LedRuleEditorViewModel, and the
            // most recently built page view model replaces earlier lookups.
            LedRuleEditorViewModel.LiveNumericLookup = liveTelemetryLookup.GetNumeric;
            LedRuleEditorViewModel.LiveStringLookup = liveTelemetryLookup.GetString;
        }

        // The handlers are attached before ApplyLivePreviewState, so any buffer or snapshot change
        // that call causes is already observed. The field's default makes live preview start
        // enabled.
        _previewService = previewService ?? new LedEnginePreviewService(ruleEngine, null, null);
        _previewService.BufferChanged += OnPreviewBufferChanged;
        _previewService.SnapshotChanged += OnPreviewSnapshotChanged;
        ApplyLivePreviewState(IsLivePreviewEnabled);

        Sidebar = sidebar;
        // Sharing is always wired. Import is offered only when both the share prompts and the
        // profile import service exist; otherwise the handler stays null.
        Sidebar.Presets.ShareHandler = ShareColorwayAsync;
        Sidebar.Presets.ImportHandler = sharePrompts != null && ledProfileImportService != null
            ? new Func<Task>(ImportColorwayAsync)
            : null;

        RulesWorkspace = rulesWorkspace;
        RulesWorkspace.ShareRulesHandler = ShareRulesFromWorkspaceAsync;
        RulesWorkspace.InsertRulesHandler = InsertRulesFromPickerAsync;
        // Capability flags depend on which optional services were supplied. Inserting rules is
        // also blocked while the profile manager is in safe mode.
        RulesWorkspace.CanShareRules = ruleSetSharePrompts != null;
        RulesWorkspace.PublishRulesHandler = PublishRulesFromWorkspaceAsync;
        RulesWorkspace.CanPublishRules = ruleSetSharePrompts != null && catalogPublishPrompt != null;
        RulesWorkspace.CatalogNavigation = catalogNavigation;
        RulesWorkspace.RefreshCatalogAvailabilityHandler = RefreshCatalogAvailabilityAsync;
        RulesWorkspace.CanInsertRules = ruleSetSharePrompts != null && ledRuleSetImportService != null && !profileManager.IsSafeMode;

        PerLedGrid = perLedGrid;
        PaletteManager = paletteManager;
        // Colorways are synced once now and again whenever the built-in palette list changes.
        PaletteManager.BuiltInPalettes.CollectionChanged += (_, _) => SyncSidebarColorways();
        SyncSidebarColorways();

        Sidebar.PropertyChanged += OnSidebarPropertyChanged;
        // Base colors, per-LED edits and rule changes all go to OnProfileEdited. All three panels
        // report session start and end, so undo entries can be grouped.
        Sidebar.BaseColorsChanged += OnProfileEdited;
        Sidebar.QuickPaletteChanged += OnQuickPaletteChanged;
        Sidebar.EditSessionStarted += OnEditSessionStarted;
        Sidebar.EditSessionEnded += OnEditSessionEnded;
        PerLedGrid.PerLedEdited += OnProfileEdited;
        PerLedGrid.EditSessionStarted += OnEditSessionStarted;
        PerLedGrid.EditSessionEnded += OnEditSessionEnded;
        RulesWorkspace.RuleChanged += OnProfileEdited;
        RulesWorkspace.EditSessionStarted += OnEditSessionStarted;
        RulesWorkspace.EditSessionEnded += OnEditSessionEnded;
        RulesWorkspace.RuleEditors.CollectionChanged += OnRuleEditorsCollectionChanged;
        RulesWorkspace.PropertyChanged += OnRulesWorkspacePropertyChanged;
        Sidebar.SelectedGroupNames.CollectionChanged += (_, _) => SyncSelectionToWorkspaceAndVisualizer();

        // The visualizer mode is subscribed only when it is present, so selections made in the 3D
        // view flow back into the sidebar.
        if (LedVisualizerMode != null)
        {
            LedVisualizerMode.PropertyChanged += OnVisualizerModePropertyChanged;
        }

        // A DispatcherTimer ticks on the dispatcher of the thread that created it, so the
        // constructor must run on the UI thread. Each restart of the timer pushes the preview back
        // by 250 ms.
        _livePreviewDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _livePreviewDebounce.Tick += OnLivePreviewDebounce;
        _previewService.RulesEvaluated += OnRulesEvaluated;

        if (_telemetryDispatcher != null)
        {
            _telemetryDispatcher.StaleStateChanged += OnTelemetryStaleStateChanged;
        }
    }

    private void OnRulesEvaluated(object? sender, LedPreviewActivityEventArgs activity)
    {
        // Results from a publication that has since been replaced are dropped. The workspace also
        // gets a check it can repeat later, because a newer publication may arrive while it is
        // still handling this one.
        if (!_previewService.IsCurrentPublication(activity.PublicationVersion))
        {
            return;
        }

        RulesWorkspace.OnRulesEvaluated(
            activity.Evaluation,
            activity.PublicationVersion,
            () => _previewService.IsCurrentPublication(activity.PublicationVersion));
    }

    private void OnVisualizerModePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The handler acts only on changes to the selected groups, and only when an LED map is
        // loaded. It returns early while _isSyncingSelection is set, so a selection this class is
        // pushing does not bounce back.
        if (e.PropertyName != "SelectedLedGroups"
            || LedVisualizerMode == null
            || LedMap is not { } map
            || _isSyncingSelection)
        {
            return;
        }

        var selectedIds = ResolveVisualizerSelectionToQualifiedIds(LedVisualizerMode.SelectedLedGroups, map);
        var offsetsById = new Dictionary<string, IReadOnlyList<int>>(StringComparer.OrdinalIgnoreCase);
        // Offsets are kept only for a group id that resolves to exactly one qualified id. A bare
        // name such as "Rpm" found in both a "Left" and a "Right" cluster resolves to two ids, so
        // its offsets are dropped.
        foreach (var (groupId, offsets) in LedVisualizerMode.GetSelectedLedOffsets())
        {
            var resolved = ResolveVisualizerSelectionToQualifiedIds([groupId], map);
            if (resolved is { Count: 1 } && resolved[0] is { } qualifiedId)
            {
                offsetsById[qualifiedId] = offsets;
            }
        }

        // The finally block clears the flag even if SetSelectedGroups throws, so a later selection
        // change is not ignored for good.
        _isSyncingSelection = true;
        try
        {
            Sidebar.SetSelectedGroups(selectedIds, offsetsById);
        }
        finally
        {
            _isSyncingSelection = false;
        }

        // The workspace and palette manager get the sidebar's selection after the update, not the
        // raw ids. The palette manager receives a copy of it.
        RulesWorkspace.ReplaceSelectedGroupIds(Sidebar.SelectedGroupNames);
        PaletteManager.CurrentSelection = [.. Sidebar.SelectedGroupNames];
        PaletteManager.NotifySelectionChanged();
    }

    /// <summary>
    /// A selected id that contains a dot is compared with the full "cluster.group" name, and a bare
    /// id with the group name in every cluster. Both comparisons ignore case, clusters without a
    /// name are skipped, and duplicates are dropped. For example, ["rpm", "Left.Rpm"] on a map with
    /// clusters Left and Right that both hold Rpm gives "Left.Rpm", "Right.Rpm", and the second id
    /// adds nothing new.
    /// </summary>
    internal static List<string> ResolveVisualizerSelectionToQualifiedIds(IReadOnlyList<string> selectedIds, LedMap map)
    {
        var result = new List<string>();
        foreach (var selectedId in selectedIds)
        {
            foreach (var cluster in map.Clusters)
            {
                if (cluster.Name == null)
                {
                    continue;
                }

                foreach (var group in cluster.Groups)
                {
                    var qualifiedId = cluster.Name + "." + group.Name;
                    var matches = selectedId.Contains(".", StringComparison.Ordinal)
                        ? string.Equals(qualifiedId, selectedId, StringComparison.OrdinalIgnoreCase)
                        : string.Equals(group.Name, selectedId, StringComparison.OrdinalIgnoreCase);
                    if (matches && !result.Contains(qualifiedId, StringComparer.OrdinalIgnoreCase))
                    {
                        result.Add(qualifiedId);
                    }
                }
            }
        }

        return result;
    }

    private void OnProfileEdited(object? sender, EventArgs e)
    {
        // Events raised while a profile is being loaded are not user edits, so they change neither
        // the undo history nor the unsaved flag.
        if (_isLoadingProfile)
        {
            return;
        }

        // The context is captured before the owner may be cleared below, so undoing returns to the
        // owner that was selected before the edit.
        var editorContext = CaptureEditorContext();
        // If the edit made the selected owner rule unavailable, the selection is cleared so
        // painting no longer targets it.
        if (RulesWorkspace.SelectedOwnerRuleId is { } ownerRuleId
            && RulesWorkspace.GetOwnerAvailability(ownerRuleId) != LedOwnerAvailability.Available)
        {
            RulesWorkspace.SelectOwner(null);
        }

        RefreshPaintingOwnerChoices();
        SyncPaintingPresentationFocus();
        OnPropertyChanged(nameof(EligiblePaintingOwners));
        RecoveryOffer = null;
        HasUnsavedChanges = true;
        RefreshPaintingAssignmentKinds();
        RefreshPaintingPreviewColors();
        // The draft revision goes up on every accepted edit, including each step inside a live
        // session.
        _draftRevision++;
        RefreshInspectionContext();
        OnPropertyChanged(nameof(IsPausedPreviewEarlierEdit));

        // Inside a live edit session, such as a drag, undo is only marked pending.
        // OnEditSessionEnded then writes a single entry for the whole session.
        if (_liveEditDepth > 0)
        {
            _liveEditPending = true;
        }
        else
        {
            RecordUndoEntry(editorContext);
        }

        // The visualizer preview is rebuilt at once and the live override published, while the
        // engine preview and auto-save are scheduled for later.
        RecomputeVisualizerPreview();
        PublishLiveProfileOverride();
        ScheduleLivePreview();
        ScheduleAutoSave();
    }

    private void OnEditSessionStarted(object? sender, EventArgs e)
    {
        // Only the outermost session captures the context, so nested starts keep the state from
        // before the first one.
        if (_liveEditDepth == 0)
        {
            _editBoundaryContext = CaptureEditorContext();
        }

        _liveEditDepth++;
    }

    private void OnEditSessionEnded(object? sender, EventArgs e)
    {
        // An end with no matching start is ignored, which keeps the depth from going below zero.
        if (_liveEditDepth == 0)
        {
            return;
        }

        _liveEditDepth--;
        if (_liveEditDepth > 0)
        {
            return;
        }

        // A session with no edits adds no undo entry. One that had edits adds exactly one, using
        // the context from the session's start.
        if (_liveEditPending)
        {
            _liveEditPending = false;
            RecordUndoEntry(_editBoundaryContext);
        }

        _editBoundaryContext = null;

        // Saving the last tab selections may be put off during a session, and it is carried out
        // here once the outermost session closes.
        if (_lastTabSelectionsPersistPending)
        {
            _lastTabSelectionsPersistPending = false;
            PersistLastTabSelections();
        }
    }

    private void RecordUndoEntry(ProfileUndoEditorContext? editorContext)
    {
        // Nothing is recorded until a profile is selected and a committed snapshot exists to push.
        if (SelectedProfile == null || _committedSnapshot == null)
        {
            return;
        }

        // The pushed snapshot is the state before the edit. The committed snapshot is then rebuilt
        // from the current state, so the next entry starts from here.
        _undoService.PushSnapshot(_committedSnapshot, editorContext);
        _committedSnapshot = BuildProfileFromCurrentState(SelectedProfile.Name, SelectedProfile.Id);
        NotifyUndoRedoChanged();
    }

    private ProfileUndoEditorContext CaptureEditorContext()
    {
        // When Painting is null, the presentation and phase are null and the all-phases flag is
        // false.
        return new ProfileUndoEditorContext(
            RulesWorkspace.SelectedOwnerRuleId,
            Painting?.SelectedPresentationId,
            Painting?.SelectedPhaseId,
            Painting?.PhaseScope == LedPaintingPhaseScope.AllPhases);
    }

    private void RestoreEditorContext(ProfileUndoEditorContext? context)
    {
        // A null context leaves the editor as it is.
        if (context == null)
        {
            return;
        }

        RulesWorkspace.SelectOwner(context.OwnerRuleId);
        // Painting receives an empty string instead of null when no owner rule was selected.
        Painting?.SelectOwner(context.OwnerRuleId ?? string.Empty);
        // The presentation is restored only if one was captured; otherwise the current one is
        // kept.
        if (context.PresentationId is { } presentationId)
        {
            SelectedPaintingPresentationId = presentationId;
        }

        Painting?.SelectPhase(
            context.PhaseId,
            context.AllPhases ? LedPaintingPhaseScope.AllPhases : LedPaintingPhaseScope.SelectedPhase);
        // The phase layer inspection is refreshed last, after the owner, presentation and phase
        // are all back in place.
        PhaseLayerInspection?.Refresh();
    }
}
