/*
 * Manages the LED subpage's live device output, its navigation lifecycle, crash recovery and
 * paused preview. PublishLiveProfileOverride claims the device's live LED output for the current
 * draft and ReleaseLiveProfileOverride gives it up; the two share the _liveOutput fields, and most
 * property-change hooks at the end call release and then publish, so any change of adapter, map,
 * profile or mode rebinds the claim. SuspendForNavigation and ResumeForNavigation detach and
 * reattach event wiring, and the read-only variants record the device context so resume can detect
 * that it changed. Recovery writes wait for the previous write in _recoveryWriteTail and use a
 * generation check under _autoSaveGate. Pausing the preview waits on a TaskCompletionSource in
 * _pendingPause, which is completed either immediately or by OnPreviewSnapshotChanged, and display
 * updates are serialized by _previewDisplayGate.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Led;
using SimOs.Core.Led.Engine;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Serialization;
using SimOs.Core.Logging;
using SimOs.Models.Data.Commands.Led;
using SimOs.Services.Sharing;
using SimOs.ViewModels.Led;
using Wpf.Ui.Controls;
using DeviceLedStrings = SimOs.Resources.Strings.DeviceLedStrings;

namespace SimOs.ViewModels;

public partial class DeviceLedSubPageViewModel : ViewModelBase, IExternalLedImportTarget
{
    /// <summary>
    /// Publishes the current draft to the connected device as its live LED
    /// profile, or releases this page's claim when the device, map or page
    /// state no longer allows live output.
    /// </summary>
    private void PublishLiveProfileOverride()
    {
        // Each property is read once, so every check below and the publish itself use the same
        // adapter and profile.
        var adapter = DeviceAdapter;
        var profile = SelectedProfile;
        // If any condition fails, the claim is released rather than leaving stale output on the
        // hardware. The failing cases are: a missing adapter, profile or map; a disconnected
        // device; a map that is not the device's current one; live preview off; express mode;
        // loading; or read-only suspension.
        if (adapter is null || profile is null || LedMap is not { } map ||
            !adapter.IsConnected ||
            !IsCurrentMapForDevice(adapter, map, profile) ||
            !IsLivePreviewEnabled || IsExpressMode || IsLoading ||
            _isSuspendedForReadOnlyNavigation)
        {
            ReleaseLiveProfileOverride();
            return;
        }
        // Once another output has displaced an existing claim, edits stop publishing until
        // ReleaseLiveProfileOverride clears the flag. That happens on an adapter, map or profile
        // change, or when a condition above fails.
        if (_liveOutputDisplaced)
            return;

        var generation = adapter.ConnectionGeneration;
        // The claim is reused only if the adapter instance, connection generation, profile id and
        // map id all match. For example, a reconnect that moves the generation from 3 to 4 makes
        // canSwitch false, so the old claim is released and a new one is bound.
        var canSwitch = ReferenceEquals(_liveOutputAdapter, adapter) &&
                        _liveOutputConnectionGeneration == generation &&
                        _liveOutputProfileId == profile.Id &&
                        string.Equals(_liveOutputMapId, map.Id, StringComparison.Ordinal);
        if (!canSwitch)
        {
            ReleaseLiveProfileOverride();
            // A new object serves as the owner token for this binding and is passed to the adapter
            // on every publish and release.
            _liveOutputOwner = new object();
            _liveOutputAdapter = adapter;
            _liveOutputConnectionGeneration = generation;
            _liveOutputProfileId = profile.Id;
            _liveOutputMapId = map.Id;
        }

        // The published profile is built from the editor's current, possibly unsaved, state and
        // carries no UltraLink overlay.
        var livePreview = BuildProfileFromCurrentState(profile.Name, profile.Id);
        // Ownership is requested only when a new binding was just set up. An existing binding is
        // updated in place.
        if (!adapter.TryPublishLiveLedProfile(
                _liveOutputOwner!, generation, livePreview, takeOwnership: !canSwitch))
        {
            // A vendor/manual output is authoritative now. Keep the immutable
            // key/profile/map binding so another edit/switch with the same
            // Guid and map id cannot silently reclaim hardware; reconnect or
            // an explicit presentation change must rebind deliberately.
            _liveOutputDisplaced = canSwitch;
            // With the owner and adapter cleared, a later ReleaseLiveProfileOverride makes no
            // adapter call for this binding.
            _liveOutputOwner = null;
            _liveOutputAdapter = null;
        }
    }

    /// <summary>
    /// Accepts the map only if it belongs to the wheel attached now. The wheel's map key must be
    /// non-blank and equal to the page's LedMapKey, the profile must be compatible with that key,
    /// and the map must have an id.
    /// </summary>
    private bool IsCurrentMapForDevice(
        UsbDeviceAdapterBase adapter,
        LedMap map,
        LedProfile profile)
    {
        var mapKey = adapter.Wheel?.LedMapKey;
        if (string.IsNullOrWhiteSpace(mapKey) ||
            string.IsNullOrWhiteSpace(map.Id) ||
            !string.Equals(mapKey, LedMapKey, StringComparison.Ordinal) ||
            !IsProfileCompatible(profile, mapKey)) return false;
        // With a map registry, the registered map for the key must have the same id and the very
        // same Clusters object. A map rebuilt under the same id with a different clusters object
        // therefore counts as not current.
        if (_ledMaps is { } maps)
        {
            var currentMap = maps.TryGetLedMap(mapKey);
            return currentMap is { } current &&
                   string.Equals(current.Id, map.Id, StringComparison.Ordinal) &&
                   ReferenceEquals(current.Clusters, map.Clusters);
        }

        // Without a map registry, the map id must match the wheel's map key.
        return string.Equals(map.Id, mapKey, StringComparison.Ordinal);
    }

    /// <summary>
    /// Cancels any pending LED identification, then releases this page's
    /// live-output claim, if any, and asks the adapter to refresh its output.
    /// </summary>
    private void ReleaseLiveProfileOverride()
    {
        // Any identification override is released together with the live claim.
        CancelIdentification();
        var adapter = _liveOutputAdapter;
        var owner = _liveOutputOwner;
        var generation = _liveOutputConnectionGeneration;
        // The fields are cleared before the adapter call, so the page's state already reads as
        // unclaimed. Clearing _liveOutputDisplaced here is what lets publishing resume after a
        // displacement.
        _liveOutputAdapter = null;
        _liveOutputOwner = null;
        _liveOutputProfileId = null;
        _liveOutputMapId = null;
        _liveOutputDisplaced = false;
        // The adapter is called only when a claim existed, so repeated releases are harmless.
        if (adapter is not null && owner is not null)
            adapter.TryReleaseLiveLedProfileAndRefresh(owner, generation);
    }

    /// <summary>
    /// Records the current device, wheel, map and profile context, stops the
    /// live preview and releases the device live-output override, while
    /// leaving the subpage's event wiring in place.
    /// </summary>
    public void SuspendForReadOnlyNavigation()
    {
        // Repeated calls return early, so the context recorded on the first call is the one
        // ResumeFromReadOnlyNavigation compares against.
        if (_isSuspendedForReadOnlyNavigation)
            return;

        _readOnlyAdapter = DeviceAdapter;
        _readOnlyDevice = DeviceViewModel;
        _readOnlyWheel = DeviceAdapter?.Wheel;
        // When there is no wheel, the key falls back to the page's LedMapKey.
        // ResumeFromReadOnlyNavigation computes the same expression for its comparison.
        _readOnlyMapKey = DeviceAdapter?.Wheel?.LedMapKey ?? LedMapKey;
        _readOnlyProfileId = SelectedProfile?.Id;
        _readOnlyAdapterProfileId = DeviceAdapter?.SelectedLedProfileId;
        // Set before the release below. While it is true, PublishLiveProfileOverride only
        // releases, so nothing republishes until resume clears it.
        _isSuspendedForReadOnlyNavigation = true;
        OnPropertyChanged(nameof(CanIdentifyPaintingLed));
        // Stops any pending debounced preview push so no update lands after suspension.
        _livePreviewDebounce.Stop();
        ApplyLivePreviewState(false);
        ReleaseLiveProfileOverride();
    }

    /// <summary>
    /// Hiding stops the debounce and turns the preview off. Unhiding restores it only when not
    /// read-only suspended, then recomputes and reschedules. The device live-output claim is not
    /// touched either way.
    /// </summary>
    public void SetPreviewHidden(bool hidden)
    {
        if (_isPreviewHidden == hidden)
            return;
        _isPreviewHidden = hidden;
        if (hidden)
        {
            _livePreviewDebounce.Stop();
            ApplyLivePreviewState(false);
            return;
        }

        if (_isSuspendedForReadOnlyNavigation)
            return;
        ApplyLivePreviewState(IsLivePreviewEnabled);
        RecomputeVisualizerPreview();
        ScheduleLivePreview();
    }

    /// <summary>
    /// Detaches the subpage's import routing, event wiring and live
    /// telemetry. Idempotent; <see cref="ResumeForNavigation"/> rebinds it.
    /// </summary>
    public void SuspendForNavigation()
    {
        // Import routing and the import event are detached before the idempotence check, so they
        // are removed on every call. ResumeForNavigation likewise attaches them before its own
        // check.
        _ledImportRoute?.Detach(this);
        if (_ledProfileImportService is not null)
            _ledProfileImportService.ProfileImported -= OnProfileImported;

        // Everything below runs once per suspension; the flag is set only at the end.
        if (_isNavigationSuspended)
            return;

        // The context is recorded and the live output released before any handlers are removed.
        SuspendForReadOnlyNavigation();
        if (DeviceViewModel is { } detachedDevice)
            detachedDevice.PropertyChanged -= OnDeviceViewModelPropertyChanged;
        if (DeviceAdapter is { } detachedAdapter)
            detachedAdapter.PropertyChanged -= OnDeviceAdapterPropertyChanged;
        if (_lightingPreferences is not null)
            _lightingPreferences.Changed -= OnLightingPreferenceChanged;
        if (_firmwareGate is not null)
            _firmwareGate.StatusChanged -= OnFirmwareGateStatusChanged;
        // Detach from the shared preview service; its telemetry source is
        // replaced by an idle one below and the live source is disposed.
        _previewService.RulesEvaluated -= OnRulesEvaluated;
        _previewService.BufferChanged -= OnPreviewBufferChanged;
        _previewService.SnapshotChanged -= OnPreviewSnapshotChanged;
        if (_telemetryDispatcher is not null)
            _telemetryDispatcher.StaleStateChanged -= OnTelemetryStaleStateChanged;
        if (_subscribedAppConfig is not null)
        {
            _subscribedAppConfig.PropertyChanged -= OnAppConfigurationPropertyChanged;
            _subscribedAppConfig = null;
        }

        DetachTelemetryManager();
        // The idle source is installed before the live one is disposed, so the preview service is
        // no longer pointing at the live source when it is disposed.
        _previewService.TelemetrySource = new IdlePreviewTelemetrySource();
        _liveTelemetrySource?.Dispose();
        _liveTelemetrySource = null;
        Sidebar.PropertyChanged -= OnSidebarPropertyChanged;
        Sidebar.BaseColorsChanged -= OnProfileEdited;
        Sidebar.QuickPaletteChanged -= OnQuickPaletteChanged;
        Sidebar.EditSessionStarted -= OnEditSessionStarted;
        Sidebar.EditSessionEnded -= OnEditSessionEnded;
        PerLedGrid.PerLedEdited -= OnProfileEdited;
        PerLedGrid.EditSessionStarted -= OnEditSessionStarted;
        PerLedGrid.EditSessionEnded -= OnEditSessionEnded;
        // Painting and PhaseLayerInspection are created and torn down together in OnLedMapChanged,
        // so checking Painting covers both.
        if (Painting is not null)
        {
            Painting.EditSessionStarted -= OnEditSessionStarted;
            Painting.EditSessionEnded -= OnEditSessionEnded;
            PhaseLayerInspection.EditSessionStarted -= OnEditSessionStarted;
            PhaseLayerInspection.EditSessionEnded -= OnEditSessionEnded;
        }
        DetachPaintingFlagEditor();
        RulesWorkspace.RuleChanged -= OnProfileEdited;
        RulesWorkspace.EditSessionStarted -= OnEditSessionStarted;
        RulesWorkspace.EditSessionEnded -= OnEditSessionEnded;
        RulesWorkspace.RuleEditors.CollectionChanged -= OnRuleEditorsCollectionChanged;
        RulesWorkspace.PropertyChanged -= OnRulesWorkspacePropertyChanged;
        _isNavigationSuspended = true;
    }

    /// <summary>
    /// Re-establishes the subpage's bindings removed by
    /// <see cref="SuspendForNavigation"/> and refreshes the UltraLink preview.
    /// </summary>
    public void ResumeForNavigation()
    {
        // Once the page is cleaned up, nothing is reattached.
        if (_isCleanedUp)
            return;

        _ledImportRoute?.Attach(this);
        if (_ledProfileImportService is not null)
        {
            // Removing before adding keeps exactly one subscription. This block runs even when the
            // page was never suspended.
            _ledProfileImportService.ProfileImported -= OnProfileImported;
            _ledProfileImportService.ProfileImported += OnProfileImported;
        }

        // The rewiring below runs only after SuspendForNavigation has removed these handlers,
        // which is why several are added without a prior removal.
        if (!_isNavigationSuspended)
            return;
        _isNavigationSuspended = false;
        // Read-only suspension is cleared directly here, without the context comparison that
        // ResumeFromReadOnlyNavigation performs.
        _isSuspendedForReadOnlyNavigation = false;
        if (_lightingPreferences is not null)
        {
            _lightingPreferences.Changed -= OnLightingPreferenceChanged;
            _lightingPreferences.Changed += OnLightingPreferenceChanged;
        }
        OnPropertyChanged(nameof(CanIdentifyPaintingLed));

        if (DeviceViewModel is { } attachedDevice)
        {
            attachedDevice.PropertyChanged -= OnDeviceViewModelPropertyChanged;
            attachedDevice.PropertyChanged += OnDeviceViewModelPropertyChanged;
        }
        if (DeviceAdapter is { } attachedAdapter)
        {
            attachedAdapter.PropertyChanged -= OnDeviceAdapterPropertyChanged;
            attachedAdapter.PropertyChanged += OnDeviceAdapterPropertyChanged;
        }
        // These handlers are added without a prior removal. They rely on the suspended-flag guard
        // above, since SuspendForNavigation removed them before setting that flag.
        _previewService.RulesEvaluated += OnRulesEvaluated;
        _previewService.BufferChanged += OnPreviewBufferChanged;
        _previewService.SnapshotChanged += OnPreviewSnapshotChanged;
        if (_telemetryDispatcher is not null)
            _telemetryDispatcher.StaleStateChanged += OnTelemetryStaleStateChanged;
        Sidebar.PropertyChanged += OnSidebarPropertyChanged;
        Sidebar.BaseColorsChanged += OnProfileEdited;
        Sidebar.QuickPaletteChanged += OnQuickPaletteChanged;
        Sidebar.EditSessionStarted += OnEditSessionStarted;
        Sidebar.EditSessionEnded += OnEditSessionEnded;
        PerLedGrid.PerLedEdited += OnProfileEdited;
        PerLedGrid.EditSessionStarted += OnEditSessionStarted;
        PerLedGrid.EditSessionEnded += OnEditSessionEnded;
        if (Painting is not null)
        {
            Painting.EditSessionStarted += OnEditSessionStarted;
            Painting.EditSessionEnded += OnEditSessionEnded;
            PhaseLayerInspection.EditSessionStarted += OnEditSessionStarted;
            PhaseLayerInspection.EditSessionEnded += OnEditSessionEnded;
        }
        RulesWorkspace.RuleChanged += OnProfileEdited;
        RulesWorkspace.EditSessionStarted += OnEditSessionStarted;
        RulesWorkspace.EditSessionEnded += OnEditSessionEnded;
        RulesWorkspace.RuleEditors.CollectionChanged += OnRuleEditorsCollectionChanged;
        RulesWorkspace.PropertyChanged += OnRulesWorkspacePropertyChanged;
        SyncPaintingPresentationFocus();
        if (_firmwareGate is not null)
            _firmwareGate.StatusChanged += OnFirmwareGateStatusChanged;

        RefreshUltraLinkPreview();
    }

    /// <summary>
    /// Synchronous form of <see cref="SuspendForDeviceRemovalAsync"/>.
    /// </summary>
    public void SuspendForDeviceRemoval() =>
        SuspendForDeviceRemovalAsync().GetAwaiter().GetResult();

    /// <summary>
    /// Suspends the live preview and, if there are unsaved changes, writes a
    /// recovery entry carrying the full unsaved draft once earlier recovery
    /// writes have finished. I/O and access failures are logged and swallowed.
    /// </summary>
    internal async Task SuspendForDeviceRemovalAsync()
    {
        // The save generation advances even when no recovery entry is written below.
        _saveGeneration++;
        SuspendForReadOnlyNavigation();
        // Nothing is written when the draft is clean, when no profile is selected, or when no
        // recovery context exists (no persistent device id, or a blank map key).
        if (!HasUnsavedChanges || SelectedProfile is null ||
            !TryGetRecoveryContext(out var context))
        {
            return;
        }

        // Any queued auto-save is cancelled before the full draft is captured here.
        CancelPendingAutoSave();

        // The draft is captured before the await, so edits made while waiting for earlier writes
        // are not part of this entry.
        var baseline = BuildProfileFromCurrentState(SelectedProfile.Name, SelectedProfile.Id);
        var entryForClosure = new DeviceLedRecoveryEntry(
            context,
            _recoverySessionId,
            _draftRevision,
            baseline);

        Task writeBefore;
        long generation;
        // The tail task and the generation are read together under the lock, so they describe the
        // same moment.
        lock (_autoSaveGate)
        {
            writeBefore = _recoveryWriteTail;
            generation = _recoveryGeneration;
        }
        // Waiting for the earlier write keeps the two upserts from overlapping.
        // ConfigureAwait(false) means the rest may continue off the UI thread, which is why it
        // only uses the captured entry, the file path and the logger.
        await writeBefore.ConfigureAwait(false);

        try
        {
            // The store consults isCurrent to decide whether the write still applies. For example,
            // if the captured generation is 5 and _recoveryGeneration has since become 6, the
            // callback returns false and the count below does not change.
            if (DeviceLedRecoveryStore.Upsert(
                    _recoveryFilePath,
                    entryForClosure,
                    isCurrent: () =>
                    {
                        lock (_autoSaveGate)
                            return generation == _recoveryGeneration;
                    }))
            {
                // Counts only the writes that the store reports as done.
                RecoveryWriteCount++;
            }
        }
        catch (IOException exception)
        {
            ((ILoggerAdapter?)_logger)?.LogWarning(
                "Failed to write the LED recovery file at {0}: {1}",
                _recoveryFilePath,
                exception.Message);
        }
        catch (UnauthorizedAccessException exception)
        {
            ((ILoggerAdapter?)_logger)?.LogWarning(
                "Failed to write the LED recovery file at {0}: {1}",
                _recoveryFilePath,
                exception.Message);
        }
    }

    /// <summary>
    /// Restores the live preview after read-only navigation. If the device,
    /// wheel, map or profile changed, leaves the preview suspended, reports
    /// this in the status message and returns false.
    /// </summary>
    public bool ResumeFromReadOnlyNavigation()
    {
        // The device view-model and adapter are compared by reference. The profile check covers
        // both the page's selection and the adapter's selected profile id. For example, choosing
        // another profile on the device while the page was away sets profileChanged and makes the
        // method return false.
        var identityChanged = !ReferenceEquals(DeviceViewModel, _readOnlyDevice) ||
                              !ReferenceEquals(DeviceAdapter, _readOnlyAdapter);
        var wheelChanged = DeviceAdapter?.Wheel != _readOnlyWheel;
        var mapChanged = !string.Equals(
            DeviceAdapter?.Wheel?.LedMapKey ?? LedMapKey,
            _readOnlyMapKey,
            StringComparison.Ordinal);
        var profileChanged = SelectedProfile?.Id != _readOnlyProfileId ||
                             DeviceAdapter?.SelectedLedProfileId != _readOnlyAdapterProfileId;
        // On failure the read-only flag stays set, so the preview and the live output remain
        // suspended.
        if (identityChanged || wheelChanged || mapChanged || profileChanged)
        {
            StatusMessage = DeviceLedStrings.Status_PreviewSuspendedContextChanged;
            return false;
        }

        // Cleared before publishing, because PublishLiveProfileOverride only releases while this
        // flag is set.
        _isSuspendedForReadOnlyNavigation = false;
        ApplyLivePreviewState(IsLivePreviewEnabled);
        RecomputeVisualizerPreview();
        PublishLiveProfileOverride();
        ScheduleLivePreview();
        return true;
    }

    /// <summary>
    /// Rebuilds the current draft with the UltraLink overlay and hands it,
    /// with the current map, to the shared preview service.
    /// </summary>
    private void RecomputeVisualizerPreview()
    {
        // The preview, unlike the live device output, includes the UltraLink overlay. Rule
        // activity is invalidated before the new draft is handed over.
        if (SelectedProfile is null || LedMap is null)
            return;

        var profile = WithUltraLinkOverlay(BuildProfileFromCurrentState(
            SelectedProfile.Name, SelectedProfile.Id));
        RulesWorkspace.InvalidateRuleActivity();
        var context = CreatePreviewContext(profile, LedMap.Value);
        // A context is available only with an adapter and a map id. It ties the draft to a device,
        // map, profile and revision; without it, only the profile and map are set.
        if (context is not null)
            _previewService.SetDraft(profile, LedMap.Value, context);
        else
            _previewService.SetProfileAndMap(profile, LedMap.Value);
    }

    private LedPreviewContext? CreatePreviewContext(LedProfile profile, LedMap map)
    {
        var adapter = DeviceAdapter;
        // The device part of the context is the adapter id formatted with the D specifier, a
        // colon, then the connection generation. The same device after a reconnect therefore
        // yields a different context.
        return adapter is null || map.Id is null
            ? null
            : new LedPreviewContext(
                $"{adapter.Id:D}:{adapter.ConnectionGeneration}",
                map.Id,
                profile.Id,
                _draftRevision);
    }

    /// <summary>
    /// The inspection context is null unless both a profile and a map are present.
    /// </summary>
    private void RefreshInspectionContext()
    {
        if (PhaseLayerInspection is not null)
        {
            PhaseLayerInspection.CurrentContext =
                SelectedProfile is { } profile && LedMap is { } map
                ? CreatePreviewContext(profile, map)
                : null;
        }
    }

    /// <summary>
    /// The exact complete frame currently presented to the user, independently
    /// of which client owns the shared preview timeline.
    /// </summary>
    public LedPreviewFrameSnapshot? DisplayedPreviewSnapshot
    {
        get => _displayedPreviewSnapshot;
        private set
        {
            // The cascade below runs only when the snapshot reference actually changes.
            if (SetProperty(ref _displayedPreviewSnapshot, value))
            {
                RefreshInspectionContext();
                if (PhaseLayerInspection is not null)
                    PhaseLayerInspection.Snapshot = value;
                RefreshPaintingPreviewColors();
                OnPropertyChanged(nameof(IsPausedPreviewEarlierEdit));
                OnPropertyChanged(nameof(IsPreviewTelemetryStale));
                OnPropertyChanged(nameof(IsPreviewInputUnavailable));
            }
        }
    }

    public bool IsPreviewPaused
    {
        get => _isPreviewPaused;
        private set => SetProperty(ref _isPreviewPaused, value);
    }

    /// <summary>
    /// Also true when the paused snapshot is null, because a null revision never equals
    /// _draftRevision.
    /// </summary>
    public bool IsPausedPreviewEarlierEdit => IsPreviewPaused &&
        DisplayedPreviewSnapshot?.Context.Revision != _draftRevision;

    /// <summary>
    /// A missing adapter counts as disconnected.
    /// </summary>
    public bool IsPreviewDeviceDisconnected => DeviceAdapter?.IsConnected != true;

    public bool IsPreviewTelemetryStale =>
        DisplayedPreviewSnapshot?.InputState == LedPreviewInputState.Stale;

    public bool IsPreviewInputUnavailable =>
        DisplayedPreviewSnapshot?.InputState is
            LedPreviewInputState.Unavailable or LedPreviewInputState.MissingContext;

    private void OnPreviewSnapshotChanged(
        object? sender,
        LedPreviewFrameSnapshot frame)
    {
        // Frames that are no longer the service's current one, or that were built for a map
        // projection other than the page's, are ignored. This lock is shared with the pause and
        // resume paths.
        lock (_previewDisplayGate)
        {
            if (!ReferenceEquals(_previewService.CurrentSnapshot, frame) ||
                !HasSameMapProjection(_previewService.Map, LedMap))
                return;
            // Only a frame with diagnostics and a scheduling engine can complete a pending pause.
            if (frame.Diagnostics is not null && frame.SchedulingEngine is not null)
                Volatile.Read(ref _pendingPause)?.TrySetResult(frame);
            // While paused, incoming frames do not replace the frozen one.
            if (!IsPreviewPaused)
                DisplayedPreviewSnapshot = frame;
        }
    }

    /// <summary>
    /// Freezes the displayed preview on the next current frame that carries
    /// diagnostics. Pausing only suspends presentation; the shared preview
    /// keeps running.
    /// </summary>
    [RelayCommand]
    private async Task PauseViewAsync()
    {
        // Returns without effect if already paused, if no profile, map or context is available, or
        // if a pause is already pending.
        if (IsPreviewPaused ||
            SelectedProfile is not { } profile ||
            LedMap is not { } map ||
            CreatePreviewContext(profile, map) is not { } expectedContext ||
            Volatile.Read(ref _pendingPause) is not null)
            return;

        // RunContinuationsAsynchronously keeps the rest of this method from running inline inside
        // TrySetResult, which OnPreviewSnapshotChanged calls while holding _previewDisplayGate.
        var requested = new TaskCompletionSource<LedPreviewFrameSnapshot>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Interlocked.Exchange(ref _pendingPause, requested)?.TrySetCanceled();
        // Records whether the pause itself turned diagnostics on. For example, if diagnostics were
        // already requested, this is false and RestoreDiagnosticsAfterPause later leaves them on.
        _pauseEnabledDiagnostics = !_previewService.DiagnosticsRequested;
        _previewService.DiagnosticsRequested = true;
        // If the current frame already has diagnostics and is still the current publication, the
        // pause completes at once. Otherwise it waits for OnPreviewSnapshotChanged.
        var (candidate, candidateRevision) = _previewService.CaptureCurrentSnapshot();
        if (candidate is not null && candidate.Diagnostics is not null &&
            candidate.SchedulingEngine is not null &&
            _previewService.IsCurrentPublication(candidateRevision))
            requested.TrySetResult(candidate);

        LedPreviewFrameSnapshot frame;
        try
        {
            frame = await requested.Task;
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from ResumeView or from another pause replacing this one.
            RestoreDiagnosticsAfterPause();
            return;
        }

        lock (_previewDisplayGate)
        {
            // CompareExchange clears the pending slot only if it still holds this request. The
            // pause is abandoned if it was replaced, if the frame is no longer current, if the
            // frame's context differs from the one expected (for example because the draft
            // revision moved while waiting), or if the frame has no evaluation input.
            if (!ReferenceEquals(
                    Interlocked.CompareExchange(ref _pendingPause, null, requested),
                    requested) ||
                !ReferenceEquals(_previewService.CurrentSnapshot, frame) ||
                frame.Context != expectedContext ||
                frame.EvaluationInput is not { } input)
            {
                RestoreDiagnosticsAfterPause();
                return;
            }

            IsPreviewPaused = true;
            // The frame, input and map are kept so that RefreshPausedPreview can re-evaluate
            // against them.
            _pausedCaptureFrame = frame;
            _pausedCaptureInput = input;
            _pausedCaptureMap = map;
            DisplayedPreviewSnapshot = frame;
            LoadDisplayedPreviewColors(frame);
            OnPropertyChanged(nameof(IsPausedPreviewEarlierEdit));
        }
    }

    /// <summary>
    /// Re-evaluates the current draft against the captured input in an
    /// isolated preview service created from the captured frame, leaving the
    /// shared preview untouched.
    /// </summary>
    [RelayCommand]
    private void RefreshPausedPreview()
    {
        // Requires an active pause with a captured input and frame, a profile and map, and a map
        // with the same projection as the captured one.
        if (!IsPreviewPaused ||
            _pausedCaptureInput is not { } previousInput ||
            SelectedProfile is not { } profile ||
            LedMap is not { } map ||
            _pausedCaptureFrame is not { } captureFrame ||
            !HasSameMapProjection(_pausedCaptureMap, map))
            return;

        var currentProfile = WithUltraLinkOverlay(BuildProfileFromCurrentState(
            profile.Name, profile.Id));
        var context = CreatePreviewContext(currentProfile, map);
        // Device, map and profile must match the captured frame; only the revision may differ.
        // That difference lets an edited draft be evaluated against the frozen input.
        if (context is null ||
            !string.Equals(captureFrame.Context.DeviceId, context.DeviceId, StringComparison.Ordinal) ||
            !string.Equals(captureFrame.Context.MapId, context.MapId, StringComparison.Ordinal) ||
            captureFrame.Context.ProfileId != context.ProfileId)
            return;

        // Each refresh disposes the previous isolated service and creates a new one from the
        // captured frame.
        _pausedInspectionService?.Dispose();
        _pausedInspectionService = _previewService.CreateIsolated(captureFrame);
        _pausedInspectionService.DiagnosticsRequested = true;
        _pausedInspectionService.SetDraft(
            currentProfile,
            map,
            context,
            previousInput.Snapshot());
        lock (_previewDisplayGate)
        {
            // Rechecked under the lock in case the view was resumed or re-paused meanwhile.
            if (!IsPreviewPaused || !ReferenceEquals(_pausedCaptureFrame, captureFrame))
                return;
            DisplayedPreviewSnapshot = _pausedInspectionService.CurrentSnapshot;
            LoadDisplayedPreviewColors(DisplayedPreviewSnapshot);
            OnPropertyChanged(nameof(IsPausedPreviewEarlierEdit));
        }
    }

    [RelayCommand]
    private void ResumeView()
    {
        // Cancelling the pending pause ends its await with cancellation, so a pause still waiting
        // never freezes the view.
        Interlocked.Exchange(ref _pendingPause, null)?.TrySetCanceled();
        _pausedInspectionService?.Dispose();
        _pausedInspectionService = null;
        _pausedCaptureInput = null;
        _pausedCaptureFrame = null;
        _pausedCaptureMap = null;
        RestoreDiagnosticsAfterPause();
        lock (_previewDisplayGate)
        {
            IsPreviewPaused = false;
            // After resuming, the view shows the shared service's current frame again.
            DisplayedPreviewSnapshot = _previewService.CurrentSnapshot;
            LoadDisplayedPreviewColors(DisplayedPreviewSnapshot);
            OnPropertyChanged(nameof(IsPausedPreviewEarlierEdit));
        }
    }

    private void RestoreDiagnosticsAfterPause()
    {
        // Diagnostics are turned off only if the pause turned them on. Clearing the flag makes
        // repeated calls do nothing.
        if (!_pauseEnabledDiagnostics)
            return;
        _pauseEnabledDiagnostics = false;
        _previewService.DiagnosticsRequested = false;
    }

    /// <summary>
    /// Cancels any pending LED identification and releases its manual
    /// override on the adapter, if present. Safe to call repeatedly.
    /// </summary>
    private void CancelIdentification()
    {
        UsbDeviceAdapterBase? releaseAdapter;
        object? releaseOwner;
        int releaseGeneration;
        // The state is swapped out under _identifyGate, and the adapter is called outside the
        // lock.
        lock (_identifyGate)
        {
            _identifyCts?.Cancel();
            _identifyCts = null;

            releaseAdapter = _identifyAdapter;
            releaseOwner = _identifyOwner;
            releaseGeneration = _identifyConnectionGeneration;
            _identifyAdapter = null;
            _identifyOwner = null;
        }

        // The generation is only used together with an owner, so the stale value left after
        // clearing does no harm.
        if (releaseAdapter is not null && releaseOwner is not null)
        {
            releaseAdapter.TryReleaseManualLedOverrideAndRefresh(
                releaseOwner, releaseGeneration);
        }
    }

    /// <summary>
    /// Discards the recovery data that was offered to the user. On failure the offer stays up with
    /// the failure message; on success the offer list is rebuilt.
    /// </summary>
    public void DiscardOfferedRecovery()
    {
        var offer = RecoveryOffer;
        if (offer is null) return;
        try
        {
            if (offer.Entry is { } document)
            {
                bool cancelPending;
                lock (_autoSaveGate)
                {
                    // The pending auto-save is cancelled only if it targets the same device, map
                    // and profile context.
                    cancelPending = _pendingRecovery?.Context == document.Context;
                }
                if (cancelPending)
                    CancelPendingAutoSave();
                // Removes the entry only if it comes from the offered session and its revision is
                // no newer than the offered one. For example, if revision 7 was offered and
                // revision 9 is stored, the stored entry is kept.
                DeviceLedRecoveryStore.Remove(_recoveryFilePath, document.Context,
                    current => current.SessionId == document.SessionId
                        && current.DraftRevision <= document.DraftRevision);
            }
            else if (offer.IsLegacy)
            {
                DeviceLedRecoveryStore.RemoveLegacy(_recoveryFilePath);
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException)
        {
            _logger?.LogWarning("Failed to discard the LED recovery file at {0}: {1}",
                _recoveryFilePath, ex.Message);
            StatusMessage = DeviceLedStrings.Recovery_DiscardFailedMessage;
            RecoveryOffer = offer with { Message = DeviceLedStrings.Recovery_DiscardFailedMessage };
            return;
        }
        // Clears the status only if it still shows this method's failure message.
        if (StatusMessage == DeviceLedStrings.Recovery_DiscardFailedMessage)
            StatusMessage = null;
        RecoveryOffer = null;
        RefreshRecoveryOffer();
    }

    /// <summary>
    /// Returns whether recovery data for the current draft can be treated as discarded.
    /// </summary>
    public bool DiscardRecovery()
    {
        DeviceLedRecoveryContext? context;
        if (_draftRecoveryContext is { } active)
        {
            // A recovered draft's context must still match the current device and profile.
            if (DeviceViewModel?.PersistentId != active.DeviceId
                || SelectedProfile?.Id != active.ProfileId)
            {
                StatusMessage = DeviceLedStrings.Recovery_DiscardFailedMessage;
                return false;
            }
            context = active;
        }
        else if (!TryGetRecoveryContext(out context))
        {
            // Without a recovery context, no entry can be targeted. With unsaved changes, any
            // entry or legacy profile in the file makes the discard fail. With a clean draft or an
            // empty file, it succeeds.
            if (HasUnsavedChanges)
            {
                try
                {
                    var existing = DeviceLedRecoveryStore.Read(_recoveryFilePath);
                    if (existing.Entries.Count > 0 || existing.LegacyProfile is not null)
                    {
                        StatusMessage = DeviceLedStrings.Recovery_DiscardFailedMessage;
                        return false;
                    }
                }
                catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
                    or System.Text.Json.JsonException)
                {
                    _logger?.LogWarning("Failed to read the LED recovery file at {0}: {1}",
                        _recoveryFilePath, ex.Message);
                    StatusMessage = DeviceLedStrings.Recovery_DiscardFailedMessage;
                    return false;
                }
            }
            if (StatusMessage == DeviceLedStrings.Recovery_DiscardFailedMessage)
                StatusMessage = null;
            return true;
        }
        try
        {
            bool cancelPending;
            lock (_autoSaveGate)
            {
                cancelPending = _pendingRecovery?.Context == context;
            }
            if (cancelPending)
                CancelPendingAutoSave();
            // Only entries for this context that were written by the current session are removed.
            DeviceLedRecoveryStore.Remove(_recoveryFilePath, context,
                entry => entry.SessionId == _recoverySessionId);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException)
        {
            _logger?.LogWarning("Failed to discard the LED recovery file at {0}: {1}",
                _recoveryFilePath, ex.Message);
            StatusMessage = DeviceLedStrings.Recovery_DiscardFailedMessage;
            return false;
        }
        if (StatusMessage == DeviceLedStrings.Recovery_DiscardFailedMessage)
            StatusMessage = null;
        // The recovered-draft link is dropped only after a successful removal.
        _draftRecoveryContext = null;
        return true;
    }

    private bool TryGetRecoveryContext([NotNullWhen(true)] out DeviceLedRecoveryContext? context)
    {
        context = null;
        // A recovery entry is keyed by a non-empty persistent device id, a non-blank map key and
        // the selected profile's id.
        if (DeviceViewModel?.PersistentId is not { } deviceId || deviceId == Guid.Empty
            || string.IsNullOrWhiteSpace(LedMapKey) || SelectedProfile is not { } selected)
            return false;
        context = new DeviceLedRecoveryContext(deviceId, LedMapKey, selected.Id);
        return true;
    }

    private static bool HasEquivalentContent(LedProfile left, LedProfile right)
    {
        // Two profiles count as equivalent when they serialize to identical JSON text with the
        // profile serializer options.
        var options = LedProfileSerializerOptions.Default;
        var l = System.Text.Json.JsonSerializer.Serialize(left, options);
        var r = System.Text.Json.JsonSerializer.Serialize(right, options);
        return string.Equals(l, r, StringComparison.Ordinal);
    }

    partial void OnDeviceAdapterChanged(SimOsUsbDeviceAdapter value)
    {
        // The old adapter's claim is released first, and UltraLink ownership and driven groups are
        // cleared.
        ReleaseLiveProfileOverride();
        RulesWorkspace.ClearUltraLinkLightingOwner();
        Sidebar.SetUltraLinkDrivenGroups([]);
        // The paused frame's context carries the old adapter's id, so a pause cannot survive the
        // change.
        if (IsPreviewPaused) ResumeView();
        RefreshInspectionContext();
        PublishLiveProfileOverride();
    }

    partial void OnLedMapChanged(LedMap? value)
    {
        // A pause survives only if the new map has the same projection as the captured one.
        // Otherwise the view is resumed, and when not paused at all the displayed snapshot is
        // cleared.
        var samePausedMap = IsPreviewPaused && HasSameMapProjection(_pausedCaptureMap, value);
        if (IsPreviewPaused && !samePausedMap)
        {
            ResumeView();
        }
        if (!samePausedMap)
        {
            DisplayedPreviewSnapshot = null;
        }
        ReleaseLiveProfileOverride();
        RulesWorkspace.SetMapContext(value?.Id);
        RefreshUltraLinkDrivenGroups();
        LedDotPositions = BuildLedDotPositions(value);
        LedVisualizerMode?.LoadLedPositions(value);
        if (value is { } map)
        {
            // Painting and inspection are created together on the first map. Their edit-session
            // handlers are attached only when not suspended, because ResumeForNavigation attaches
            // them later. The PropertyChanged handlers are attached either way.
            if (Painting is null)
            {
                Painting = new LedRulePaintingViewModel(RulesWorkspace, map);
                PhaseLayerInspection = new LedPhaseLayerInspectionViewModel(RulesWorkspace, Painting);
                PhaseLayerInspection.PropertyChanged += OnPhaseLayerInspectionPropertyChanged;
                if (!_isNavigationSuspended)
                {
                    Painting.EditSessionStarted += OnEditSessionStarted;
                    Painting.EditSessionEnded += OnEditSessionEnded;
                    PhaseLayerInspection.EditSessionStarted += OnEditSessionStarted;
                    PhaseLayerInspection.EditSessionEnded += OnEditSessionEnded;
                }
                Painting.PropertyChanged += OnPaintingPropertyChanged;
                OnPropertyChanged(nameof(Painting));
                OnPropertyChanged(nameof(PhaseLayerInspection));
                // The new inspection view starts from the frame already on display.
                PhaseLayerInspection.Snapshot = DisplayedPreviewSnapshot;
            }
            else
            {
                Painting.SetMap(map);
            }
        }
        else if (Painting is not null)
        {
            // With no map, both views are unsubscribed and dropped, and the inspection view is
            // disposed.
            if (PhaseLayerInspection is { } phaseInspection)
            {
                phaseInspection.EditSessionStarted -= OnEditSessionStarted;
                phaseInspection.EditSessionEnded -= OnEditSessionEnded;
                phaseInspection.PropertyChanged -= OnPhaseLayerInspectionPropertyChanged;
                phaseInspection.Dispose();
                PhaseLayerInspection = null;
                OnPropertyChanged(nameof(PhaseLayerInspection));
            }
            Painting.EditSessionStarted -= OnEditSessionStarted;
            Painting.EditSessionEnded -= OnEditSessionEnded;
            Painting.PropertyChanged -= OnPaintingPropertyChanged;
            Painting = null;
            OnPropertyChanged(nameof(Painting));
        }
        RefreshPaintingOwnerChoices();
        SyncPaintingPresentationFocus();
        OnPropertyChanged(nameof(EligiblePaintingOwners));
        OnPropertyChanged(nameof(HasPaintingSpatialPositions));
        OnPropertyChanged(nameof(PaintingSpatialCoverage));
        OnPropertyChanged(nameof(CanIdentifyPaintingLed));
        RefreshPaintingPreviewColors();
        RefreshPaintingAssignmentKinds();
        RefreshInspectionContext();
        // Publishing again binds the claim to the new map when the conditions allow it.
        PublishLiveProfileOverride();
    }

    /// <summary>
    /// Each brightness hook hands UpdateBrightnessLimit a setter for its own settings field.
    /// </summary>
    partial void OnTelemetryLedBrightnessPercentChanged(double value) =>
        UpdateBrightnessLimit(value, static (settings, clamped) => settings.TelemetryLedBrightnessPercent = clamped);

    partial void OnButtonLedBrightnessPercentChanged(double value) =>
        UpdateBrightnessLimit(value, static (settings, clamped) => settings.ButtonLedBrightnessPercent = clamped);

    partial void OnMatrixLedBrightnessPercentChanged(double value) =>
        UpdateBrightnessLimit(value, static (settings, clamped) => settings.MatrixLedBrightnessPercent = clamped);

    partial void OnSelectedProfileChanged(LedProfile? value)
    {
        // The pause ends if the new profile differs from the paused frame's profile. With no
        // paused snapshot, any non-null selection ends it.
        if (IsPreviewPaused
            && (DisplayedPreviewSnapshot?.Context.ProfileId is { } pausedProfileId
                ? pausedProfileId != value?.Id
                : value is not null))
        {
            ResumeView();
        }
        // While the saved record is being updated, no release, load or apply happens.
        if (_isUpdatingSavedRecord) return;
        ReleaseLiveProfileOverride();
        // A profile with a null name is neither loaded nor published.
        if (value is { Name: not null } profile)
        {
            LoadColorsFromProfile(profile);
            ShowSnackbar(DeviceLedStrings.Snackbar_LedProfileTitle,
                string.Format(DeviceLedStrings.Snackbar_ProfileLoaded, profile.Name),
                ControlAppearance.Info);
            if (DeviceAdapter is { } adapter)
            {
                if (_deviceSettings is { } selectedDeviceSettings)
                {
                    // The selection is stored in the device settings before the adapter is told to
                    // apply it.
                    selectedDeviceSettings.SelectedLedProfileId = profile.Id;
                    selectedDeviceSettings.ExpressMode = IsExpressMode;
                    selectedDeviceSettings.LedProfileSelectionCleared = false;
                }
                // The apply runs without being awaited. Express mode selects the Basic mode,
                // otherwise Advanced.
                _ = _ledProfileSelector.ApplyAsync(
                    adapter,
                    IsExpressMode ? LedProfileMode.Basic : LedProfileMode.Advanced,
                    profile.Id);
            }
            PublishLiveProfileOverride();
        }
    }

    partial void OnIsLivePreviewEnabledChanged(bool value)
    {
        // Disabling stops the debounce even while suspended. Enabling while suspended takes effect
        // only on resume.
        if (!value) _livePreviewDebounce.Stop();
        if (_isSuspendedForReadOnlyNavigation) return;

        ApplyLivePreviewState(value);
        PublishLiveProfileOverride();
        if (value)
        {
            PreviewColorsAsync();
        }
    }

    partial void OnParkedLedAnimationChanged(ParkedLedAnimationMode value)
    {
        if (_deviceSettings is not null && !_isSeedingSidebar)
        {
            // Settings are not written while the sidebar is being seeded.
            PersistSettingAsync(settings => settings.ParkedLedAnimation = value);
        }
        // The parked animation update is queued with whether telemetry is currently stale.
        QueueParkedLedAnimationUpdate(_telemetryDispatcher?.IsStale == true);
    }

    partial void OnSelectedBasicPaletteChanged(LedPaletteCardViewModel? value) =>
        UpdateBasicLedSettings(settings => settings.BasicLedPaletteId = value?.Palette.Id);

    partial void OnIsBasicSolidColorModeChanged(bool value) =>
        UpdateBasicLedSettings(settings => settings.BasicLedUseSolidColor = value);

    partial void OnBasicSolidColorChanged(System.Windows.Media.Color value)
    {
        // During an active color edit, changes are coalesced into one runtime update per frame and
        // marked pending, instead of persisting every step.
        if (_basicColorEditDepth > 0 && _deviceSettings is not null && !_isSeedingSidebar)
        {
            _basicColorEditPending = true;
            _basicColorFrameScheduler.Request(() => ApplyBasicLedRuntimeState(true));
            return;
        }
        UpdateBasicLedSettings(settings => settings.BasicLedSolidColor = new RgbColor(value.R, value.G, value.B));
    }

    partial void OnIsSpotterAlertEnabledChanged(bool value) =>
        UpdateBasicLedSettings(settings => settings.BasicLedSpotterEnabled = value);

    partial void OnIsPitLimiterAlertEnabledChanged(bool value) =>
        UpdateBasicLedSettings(settings => settings.BasicLedPitLimiterEnabled = value);

    partial void OnIsAbsAlertEnabledChanged(bool value) =>
        UpdateBasicLedSettings(settings => settings.BasicLedAbsEnabled = value);

    partial void OnIsTractionControlAlertEnabledChanged(bool value) =>
        UpdateBasicLedSettings(settings => settings.BasicLedTractionControlEnabled = value);

    partial void OnIsLowFuelAlertEnabledChanged(bool value) =>
        UpdateBasicLedSettings(settings => settings.BasicLedLowFuelEnabled = value);

    partial void OnIsDrsAlertEnabledChanged(bool value) =>
        UpdateBasicLedSettings(settings => settings.BasicLedDrsEnabled = value);

    partial void OnIsFlagsAlertEnabledChanged(bool value) =>
        UpdateBasicLedSettings(settings => settings.BasicLedFlagsEnabled = value);

    partial void OnIsExpressModeChanged(bool value)
    {
        // Ownership is read before the publish below, which releases the claim in express mode.
        var ultraLinkOwnsOutput = _liveOutputAdapter is not null && _liveOutputOwner is not null;
        if (_deviceSettings is not null && !_isSeedingSidebar)
        {
            PersistSettingAsync(settings => settings.ExpressMode = value);
            ApplyBasicLedRuntimeState();
        }
        PublishLiveProfileOverride();
        // When the page held the claim, its release already refreshed the adapter, so the extra
        // refresh runs only when it did not.
        if (!ultraLinkOwnsOutput && _deviceSettings is not null && !_isSeedingSidebar)
        {
            DeviceAdapter?.RefreshLedProfile();
        }
        // Leaving express mode with user-authored rules shows a status note.
        if (!value && RulesWorkspace.HasUserAuthoredRules)
        {
            StatusMessage = DeviceLedStrings.Status_WorkspaceEnabledWithRules;
        }
    }
}
