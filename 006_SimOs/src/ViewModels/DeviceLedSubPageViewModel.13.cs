/*
 * Manages a device's LED profile page: it discards crash-recovery drafts, reacts to changes of
 * adapter, LED map, profile, brightness, basic-LED and express-mode properties, pauses and resumes
 * the live preview, drives the firmware idle animation, routes lighting groups through UltraLink,
 * and creates, saves or copies profiles. Most property handlers release or republish the live
 * profile override and persist settings only when device settings exist and the sidebar is not
 * being seeded. Recovery discards read the pending auto-save under _autoSaveGate, UltraLink
 * routing swaps its saved gate and lease under _ultraLinkRouteLock, and resume runs its
 * re-registration inside _pauseGate. Saves run inside ConfigurationSequence.RunExclusiveAsync with
 * guards that compare the draft, rules workspace and painting presentation against values captured
 * when the command started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SimOs.Attributes;
using SimOs.Core.Devices;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Profiles.Serialization;
using SimOs.Core.Led.Rules;
using SimOs.Core.Logging;
using SimOs.BrabeTec;
using SimOs.Models.Data.Commands.Led;
using SimOs.Models.Enums;
using SimOs.Resources.Strings;
using SimOs.Services.Sharing;
using SimOs.ViewModels.Led;
using Wpf.Ui.Controls;
using Microsoft.Extensions.Options;

namespace SimOs.ViewModels;

[ServiceRegistration(Lifetime.Transient)]
public partial class DeviceLedSubPageViewModel : ViewModelBase, IExternalLedImportTarget
{
    /// <summary>
    /// Removes the recovery entry currently offered to the user. A context-keyed entry is removed
    /// together with any pending auto-save for the same context. A legacy offer removes the legacy
    /// record. If an IO, access or JSON error occurs, the offer stays visible with the failure
    /// message so the user can retry. On success the offer is cleared and rebuilt from whatever is
    /// still stored.
    /// </summary>
    public void DiscardOfferedRecovery()
    {
        // Works on one local snapshot of the offer, so the later `with` copy and the null reset
        // refer to the same offer.
        var offer = RecoveryOffer;
        if (offer is null) return;
        try
        {
            if (offer.Entry is { } document)
            {
                bool cancelPending;
                lock (_autoSaveGate)
                {
                    // Only the comparison runs under _autoSaveGate. CancelPendingAutoSave is
                    // called after the lock is released.
                    cancelPending = _pendingRecovery?.Context == document.Context;
                }
                if (cancelPending)
                    CancelPendingAutoSave();
                // The predicate keeps newer drafts. Example: the offer is session S at revision 5.
                // A stored S entry at revision 5 or lower is removed, an S entry at revision 6 is
                // kept, and entries of other sessions for the context are kept.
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
            // The record copy keeps the offered entry and replaces only its message, so the prompt
            // stays up with the error.
            RecoveryOffer = offer with { Message = DeviceLedStrings.Recovery_DiscardFailedMessage };
            return;
        }
        // Clears the status only if it still shows this method's own failure text, so an unrelated
        // status message is left alone.
        if (StatusMessage == DeviceLedStrings.Recovery_DiscardFailedMessage)
            StatusMessage = null;
        RecoveryOffer = null;
        RefreshRecoveryOffer();
    }

    /// <summary>
    /// Returns true when nothing remains to discard or the matching entries were removed, and false
    /// when they could not be. It prefers the active _draftRecoveryContext and falls back to a
    /// context built from the current page. It removes only entries written under this instance's
    /// _recoverySessionId.
    /// </summary>
    public bool DiscardRecovery()
    {
        DeviceLedRecoveryContext? context;
        if (_draftRecoveryContext is { } active)
        {
            // If the device or the selected profile no longer matches the active context, it
            // refuses instead of deleting entries for a draft the page no longer shows.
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
            // With no usable context and no unsaved changes, nothing is discarded and the result
            // is true. With unsaved changes, any stored entry or legacy profile makes the call
            // fail, because the entry cannot be matched to this draft.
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
            // Unlike DiscardOfferedRecovery, this filter has no revision bound. Every entry this
            // session wrote for the context is removed.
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
        // The active context is cleared only after a successful removal. After a failure it stays
        // set, so a retry targets the same context.
        _draftRecoveryContext = null;
        return true;
    }

    /// <summary>
    /// Builds the recovery key from the device's persistent id, LedMapKey and the selected profile
    /// id. It returns false, with context null, when the device or its id is missing, the id is
    /// Guid.Empty, the map key is blank or no profile is selected.
    /// </summary>
    private bool TryGetRecoveryContext([NotNullWhen(true)] out DeviceLedRecoveryContext? context)
    {
        context = null;
        if (DeviceViewModel?.PersistentId is not { } deviceId || deviceId == Guid.Empty
            || string.IsNullOrWhiteSpace(LedMapKey) || SelectedProfile is not { } selected)
            return false;
        context = new DeviceLedRecoveryContext(deviceId, LedMapKey, selected.Id);
        return true;
    }

    /// <summary>
    /// Compares two profiles by serializing both with the shared LED profile serializer options and
    /// comparing the JSON ordinally. Equality therefore follows the serialized form, not reference
    /// identity. Two distinct instances that serialize to the same text count as equal.
    /// </summary>
    private static bool HasEquivalentContent(LedProfile left, LedProfile right)
    {
        var options = LedProfileSerializerOptions.Default;
        var l = System.Text.Json.JsonSerializer.Serialize(left, options);
        var r = System.Text.Json.JsonSerializer.Serialize(right, options);
        return string.Equals(l, r, StringComparison.Ordinal);
    }

    /// <summary>
    /// On an adapter switch, the live override is released first. UltraLink lighting ownership and
    /// driven groups are cleared, and a paused preview from the old adapter is resumed. The
    /// override is republished only after the inspection context has been refreshed for the new
    /// adapter.
    /// </summary>
    partial void OnDeviceAdapterChanged(SimOsUsbDeviceAdapter value)
    {
        ReleaseLiveProfileOverride();
        RulesWorkspace.ClearUltraLinkLightingOwner();
        Sidebar.SetUltraLinkDrivenGroups([]);
        if (IsPreviewPaused) ResumeView();
        RefreshInspectionContext();
        PublishLiveProfileOverride();
    }

    /// <summary>
    /// Keeps a pause only when the paused capture map projects the same as the new map. Otherwise
    /// the preview resumes and the displayed snapshot is dropped. Painting and PhaseLayerInspection
    /// are created on the first non-null map, then reused through SetMap, and torn down when the
    /// map becomes null.
    /// </summary>
    partial void OnLedMapChanged(LedMap? value)
    {
        // Example: if the preview is paused and the new map projects differently from
        // _pausedCaptureMap, samePausedMap is false, so the view resumes and the snapshot is
        // cleared. If the preview is not paused, samePausedMap is false and the snapshot is always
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
            if (Painting is null)
            {
                Painting = new LedRulePaintingViewModel(RulesWorkspace, map);
                PhaseLayerInspection = new LedPhaseLayerInspectionViewModel(RulesWorkspace, Painting);
                PhaseLayerInspection.PropertyChanged += OnPhaseLayerInspectionPropertyChanged;
                // Edit-session handlers are attached only while navigation is not suspended.
                // ResumeView attaches them later in the same condition.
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
                // Receives the snapshot after the null reset above, so it is null unless a
                // matching pause kept it.
                PhaseLayerInspection.Snapshot = DisplayedPreviewSnapshot;
            }
            else
            {
                Painting.SetMap(map);
            }
        }
        else if (Painting is not null)
        {
            // Unsubscribes every handler before Dispose, then nulls the property and raises the
            // change, so bindings stop reading the disposed inspector.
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
        // These refreshes run after Painting has been created, updated or removed, so owners,
        // coverage and colors are derived from the final map.
        RefreshPaintingOwnerChoices();
        SyncPaintingPresentationFocus();
        OnPropertyChanged(nameof(EligiblePaintingOwners));
        OnPropertyChanged(nameof(HasPaintingSpatialPositions));
        OnPropertyChanged(nameof(PaintingSpatialCoverage));
        OnPropertyChanged(nameof(CanIdentifyPaintingLed));
        RefreshPaintingPreviewColors();
        RefreshPaintingAssignmentKinds();
        RefreshInspectionContext();
        PublishLiveProfileOverride();
    }

    /// <summary>
    /// The three brightness handlers differ only in the static setter, which writes the value
    /// UpdateBrightnessLimit has clamped into that board's own setting.
    /// </summary>
    partial void OnTelemetryLedBrightnessPercentChanged(double value) =>
        UpdateBrightnessLimit(value, static (settings, clamped) => settings.TelemetryLedBrightnessPercent = clamped);

    partial void OnButtonLedBrightnessPercentChanged(double value) =>
        UpdateBrightnessLimit(value, static (settings, clamped) => settings.ButtonLedBrightnessPercent = clamped);

    partial void OnMatrixLedBrightnessPercentChanged(double value) =>
        UpdateBrightnessLimit(value, static (settings, clamped) => settings.MatrixLedBrightnessPercent = clamped);

    /// <summary>
    /// A pause survives only if the paused snapshot's profile id equals the new selection. Example:
    /// paused on profile A, selecting A keeps the pause and selecting B resumes it. If the snapshot
    /// has no profile id, any non-null selection resumes. While _isUpdatingSavedRecord is set, the
    /// method stops after that check. A profile with a null Name is not loaded.
    /// </summary>
    partial void OnSelectedProfileChanged(LedProfile? value)
    {
        if (IsPreviewPaused
            && (DisplayedPreviewSnapshot?.Context.ProfileId is { } pausedProfileId
                ? pausedProfileId != value?.Id
                : value is not null))
        {
            ResumeView();
        }
        if (_isUpdatingSavedRecord) return;
        ReleaseLiveProfileOverride();
        if (value is { Name: not null } profile)
        {
            LoadColorsFromProfile(profile);
            ShowSnackbar(DeviceLedStrings.Snackbar_LedProfileTitle,
                string.Format(DeviceLedStrings.Snackbar_ProfileLoaded, profile.Name),
                ControlAppearance.Info);
            if (DeviceAdapter is { } adapter)
            {
                // Records the selection on the device settings and clears the cleared flag before
                // applying, so the stored state matches what is sent to the device.
                if (_deviceSettings is { } selectedDeviceSettings)
                {
                    selectedDeviceSettings.SelectedLedProfileId = profile.Id;
                    selectedDeviceSettings.ExpressMode = IsExpressMode;
                    selectedDeviceSettings.LedProfileSelectionCleared = false;
                }
                // The apply task is discarded rather than awaited. The mode is Express or Advanced
                // according to IsExpressMode at the time of the change.
                _ = _ledProfileSelector.ApplyAsync(
                    adapter,
                    IsExpressMode ? LedProfileMode.Express : LedProfileMode.Advanced,
                    profile.Id);
            }
            PublishLiveProfileOverride();
        }
    }

    partial void OnIsLivePreviewEnabledChanged(bool value)
    {
        // The debounce is stopped whenever preview is turned off, even during read-only navigation
        // suspension. Applying the state and publishing the override are skipped during that
        // suspension.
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
            // The _isSeedingSidebar guard stops values loaded into the sidebar from being written
            // back as user changes.
            PersistSettingAsync(settings => settings.ParkedLedAnimation = value);
        }
        // Passes true only when a telemetry dispatcher exists and reports stale data. A missing
        // dispatcher counts as not stale.
        QueueParkedLedAnimationUpdate(_telemetryDispatcher?.IsStale == true);
    }

    /// <summary>
    /// This handler and the basic-LED handlers below it each write exactly one BasicLed setting
    /// through UpdateBasicLedSettings.
    /// </summary>
    partial void OnSelectedBasicPaletteChanged(LedPaletteCardViewModel? value) =>
        UpdateBasicLedSettings(settings => settings.BasicLedPaletteId = value?.Palette.Id);

    partial void OnIsBasicSolidColorModeChanged(bool value) =>
        UpdateBasicLedSettings(settings => settings.BasicLedUseSolidColor = value);

    partial void OnBasicSolidColorChanged(System.Windows.Media.Color value)
    {
        // While a color edit is in progress (_basicColorEditDepth above zero), each change only
        // marks the edit pending and requests a frame to apply the runtime state. The setting is
        // not persisted per change.
        if (_basicColorEditDepth > 0 && _deviceSettings is not null && !_isSeedingSidebar)
        {
            _basicColorEditPending = true;
            _basicColorFrameScheduler.Request(() => ApplyBasicLedRuntimeState(true));
            return;
        }
        // Outside an edit, the color is persisted from R, G and B only, so alpha is not stored.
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
        // Output ownership is read before anything changes. When both the live output adapter and
        // its owner are set, the device profile is not refreshed here.
        var ultraLinkOwnsOutput = _liveOutputAdapter is not null && _liveOutputOwner is not null;
        if (_deviceSettings is not null && !_isSeedingSidebar)
        {
            PersistSettingAsync(settings => settings.ExpressMode = value);
            ApplyBasicLedRuntimeState();
        }
        PublishLiveProfileOverride();
        if (!ultraLinkOwnsOutput && _deviceSettings is not null && !_isSeedingSidebar)
        {
            DeviceAdapter?.RefreshLedProfile();
        }
        // A status is shown only when leaving express mode (value false) while the rules workspace
        // holds rules the user authored.
        if (!value && RulesWorkspace.HasUserAuthoredRules)
        {
            StatusMessage = DeviceLedStrings.Status_WorkspaceEnabledWithRules;
        }
    }

    [RelayCommand]
    private async Task PauseViewAsync()
    {
        // Does nothing if the device is disconnected or the preview is already paused.
        if (DeviceAdapter?.IsConnected != true || IsPreviewPaused)
        {
            return;
        }
        // IsPausingView is raised and the command's CanExecute is re-evaluated around the forced
        // preview, then both are restored in finally.
        IsPausingView = true;
        PauseViewCommand.NotifyCanExecuteChanged();
        try
        {
            await PreviewColorsAsync(force: true);
            // The pause is committed only if the forced preview left a status message. That text
            // then becomes the snackbar body. With no status, the view stays live.
            if (StatusMessage is not { } status)
            {
                return;
            }
            IsPreviewPaused = true;
            if (Painting is not null)
            {
                // The map is remembered only when Painting exists. OnLedMapChanged compares later
                // maps against it to decide whether the pause survives.
                _pausedCaptureMap = LedMap;
            }
            OnPropertyChanged(nameof(PreviewPauseActionText));
            OnPropertyChanged(nameof(PreviewLiveAnimationsVisible));
            RefreshPausedPreview();
            ShowSnackbar(DeviceLedStrings.Snackbar_LedProfileTitle, status, ControlAppearance.Primary);
        }
        finally
        {
            IsPausingView = false;
            PauseViewCommand.NotifyCanExecuteChanged();
        }
    }

    [RelayCommand]
    private void RefreshPausedPreview()
    {
        // Does nothing unless the preview is paused, capture is allowed, the preview is shown,
        // Painting exists and no preview is loading.
        if (!IsPreviewPaused || !CanCapturePreview || !ShowPreview || Painting is null || isPreviewLoading)
        {
            return;
        }
        StatusMessage = null;
        OnPropertyChanged(nameof(DisplayedColors));
    }

    /// <summary>
    /// User-initiated resume: carefully reconnects the Device Page's feature gates,
    /// navigation freeze, live preview, and the pause-lifetime preview controls that
    /// were suspended by <see cref="NotifyNavigationSuspended"/>.
    /// </summary>
    [RelayCommand]
    private void ResumeView()
    {
        // Does nothing unless the preview is paused and capture is possible.
        if (!IsPreviewPaused || !CanCapturePreview)
        {
            return;
        }
        IsPreviewPaused = false;
        _pausedCaptureMap = null;
        DisplayedPreviewSnapshot = null;
        if (Painting is not null && !_isNavigationSuspended)
        {
            PhaseLayerInspection?.Snapshot = null;
        }
        OnPropertyChanged(nameof(DisplayedColors));
        OnPropertyChanged(nameof(PreviewPauseActionText));
        OnPropertyChanged(nameof(PreviewLiveAnimationsVisible));
        // The adjustment freeze is lifted only while the sidebar currently shows this page.
        if (object.ReferenceEquals(Sidebar.View, this) && IsLivePreviewFreezeAvailable)
        {
            SetAdjustmentFreeze(false);
        }
        // If the gate is missing or cannot be entered, the visual pause state is already cleared
        // above, but the feature gates, handlers and navigation-suspended flags below are left
        // unchanged.
        if (_pauseGate?.TryEnter() != true)
        {
            return;
        }
        var resumed = true;
        try
        {
            // Registers the sidebar feature gate only once per page, and only when it owns at
            // least one feature id.
            if (!_facadeRegistered && SidebarFeatureIds is { Count: > 0 } ownedFeatures)
            {
                RegisterFeatureGate(ownedFeatures);
                _facadeRegistered = true;
            }
            // The previous device-feature lease is released before new gates are acquired.
            _deviceFeatureLease?.Release();
            AcquireDeviceFeatureGates();
            if (object.ReferenceEquals(Sidebar.View, this) && IsLivePreviewFreezeAvailable)
            {
                SetNavigationFreeze(false);
            }
            if (Painting is not null && !_isNavigationSuspended)
            {
                // Removing and then re-adding each handler leaves exactly one subscription whether
                // or not one existed. Removing a handler that was never attached does nothing in
                // C#.
                Painting.EditSessionStarted -= OnEditSessionStarted;
                Painting.EditSessionEnded -= OnEditSessionEnded;
                PhaseLayerInspection?.EditSessionStarted -= OnEditSessionStarted;
                PhaseLayerInspection?.EditSessionEnded -= OnEditSessionEnded;
                Painting.EditSessionStarted += OnEditSessionStarted;
                Painting.EditSessionEnded += OnEditSessionEnded;
                PhaseLayerInspection?.EditSessionStarted += OnEditSessionStarted;
                PhaseLayerInspection?.EditSessionEnded += OnEditSessionEnded;
            }
            // Live preview is switched back on only if navigation suspension turned it off.
            if (_wasLivePreviewSuspendedForNavigation)
            {
                _wasLivePreviewSuspendedForNavigation = false;
                IsLivePreviewEnabled = true;
            }
            // Capture is resumed only if this page paused it for navigation under
            // PreviewLiveCapturePauseOwner. The owner is cleared before the adapter call.
            if (_wasPreviewLiveCapturePausedForNavigation
                && DeviceAdapter is SimOsUsbDeviceAdapter previewAdapter
                && string.Equals(_previewLiveCaptureOwner, PreviewLiveCapturePauseOwner, StringComparison.Ordinal))
            {
                _wasPreviewLiveCapturePausedForNavigation = false;
                _previewLiveCaptureOwner = null;
                previewAdapter.ResumeLedLiveCapture(PreviewLiveCapturePauseOwner);
            }
            RefreshSidebarRouteBadge();
            RefreshNavigationState();
        }
        catch
        {
            // Resume may already have partly succeeded (flags cleared, owner released).
            // Never reset a running preview back to a paused state — that stale flag is
            // what allowed a second, extra Pause to run. The pass stays running.
            resumed = false;
        }
        finally
        {
            // Exit receives false when any step threw, so the gate gets the failed outcome while
            // the preview stays running.
            _pauseGate.Exit(resumed);
        }
    }

    /// <summary>
    /// Toggles the transient LED colors editor, which edits the board <i>brightness</i>
    /// limits. Firmware never answers the limit query, so the values always start from the
    /// full brightness Init loads and are saved only by the user.
    /// </summary>
    [RelayCommand]
    private void ToggleLedBrightnessEditor() => ShowLedBrightnessEditor = !ShowLedBrightnessEditor;

    /// <summary>
    /// IsFirmwareIdleActionRunning is shared with the save command, so neither command starts while
    /// the other is running. The packet is sent without Save. On a lock timeout the detail becomes
    /// the telemetry-busy text. The status badge properties are raised before the snackbar shows
    /// the result.
    /// </summary>
    [RelayCommand]
    private async Task PreviewFirmwareIdleAnimationAsync()
    {
        if (IsFirmwareIdleActionRunning)
        {
            return;
        }
        IsFirmwareIdleActionRunning = true;
        try
        {
            var command = new DesktopIdleCommand { Animation = FirmwareIdleAnimation };
            var status = await SendFirmwareIdlePacketAsync(command, logTag: "firmware-idle-preview");
            if (status.LockTimedOut)
            {
                status = status with { Detail = DeviceLedStrings.Snackbar_TelemetryLedBusy };
            }
            OnPropertyChanged(nameof(FirmwareIdleStatusBadgeLabel));
            OnPropertyChanged(nameof(FirmwareIdleStatusBadgeAppearance));
            OnPropertyChanged(nameof(FirmwareIdleStatusText));
            ShowSnackbar(
                DeviceLedStrings.Snackbar_LedProfileTitle,
                status.Detail,
                status.Succeeded ? ControlAppearance.Primary : ControlAppearance.Danger);
        }
        finally
        {
            IsFirmwareIdleActionRunning = false;
        }
    }

    [RelayCommand]
    private async Task SaveFirmwareIdleAnimationAsync()
    {
        if (IsFirmwareIdleActionRunning)
        {
            return;
        }
        IsFirmwareIdleActionRunning = true;
        try
        {
            // The animation is stored in device settings before the packet is sent, so it is kept
            // even if the send fails.
            _deviceSettings?.SetFirmwareIdleAnimation(FirmwareIdleAnimation);

            var command = new DesktopIdleCommand { Animation = FirmwareIdleAnimation, Save = true };
            var status = await SendFirmwareIdlePacketAsync(command, logTag: "firmware-idle-save");
            // A lock timeout during save shows the matrix-busy text instead of the telemetry-busy
            // text used by the preview.
            if (status.LockTimedOut)
            {
                status = status with { Detail = DeviceLedStrings.Status_MatrixControlBusy };
            }
            OnPropertyChanged(nameof(FirmwareIdleStatusBadgeLabel));
            OnPropertyChanged(nameof(FirmwareIdleStatusBadgeAppearance));
            OnPropertyChanged(nameof(FirmwareIdleStatusText));
            ShowSnackbar(
                DeviceLedStrings.Snackbar_LedProfileTitle,
                status.Detail,
                status.Succeeded ? ControlAppearance.Primary : ControlAppearance.Danger);
        }
        finally
        {
            IsFirmwareIdleActionRunning = false;
        }
    }

    [RelayCommand]
    private void AddIndividualLedRule() => CreateIndividualRuleFromContext(includeMapKey: false);

    [RelayCommand]
    private async Task RetryLedMapAsync() => await OnRetryMap();

    /// <summary>
    /// With a group name and a resolvable inspection endpoint, configuration is delegated directly
    /// to the sidebar. Otherwise routing needs exactly one scanned device on this LED map, lighting
    /// groups beyond the built-in ones, and ownership of any previously saved gate. Only then is
    /// the old lease ended and the route configured.
    /// </summary>
    [RelayCommand]
    private async Task ConfigureUltraLinkLightingAsync(string? groupName)
    {
        if (!string.IsNullOrWhiteSpace(groupName)
            && TryResolveInspectionEndpoint(out _, out var configuredMapKey))
        {
            await Sidebar.ConfigureUltraLinkLightingAsync(configuredMapKey, groupName);
            return;
        }

        if (LedMapKey is null || DeviceAdapter is null)
        {
            return;
        }

        var active = new List<(string Key, string Name, Guid Id)>();
        await foreach (var device in DeviceAdapter.ScanAllAsync())
        {
            // CanUseRgbSharing belongs to this page, not to the scanned device. When it is false,
            // no device is collected and the guidance reports a count of 0.
            if (DeviceViewModel?.CanUseRgbSharing == true && device.LedMapKey == LedMapKey)
            {
                active.Add((device.SerialNumber ?? device.Path, device.DeviceName, device.InstanceId));
            }
        }
        // Example: two scanned devices with the same LedMapKey give a count of 2, so the
        // ambiguous-target guidance is shown and nothing is routed.
        if (active.Count != 1)
        {
            Sidebar.UltraLinkGuidance =
                string.Format(DeviceLedStrings.Route_UltraLinkAmbiguousTargetFormat, active.Count);
            return;
        }

        var target = active[0];
        await EnsureSidebarFacadeAsync();
        IReadOnlyList<string> groups = Array.Empty<string>();
        // Each yielded list replaces the previous one, so groups holds the last snapshot. An empty
        // stream leaves the empty array, and All is then true, which shows the no-physical-groups
        // guidance.
        await foreach (var item in RulesWorkspace.LightingGroups!.DiscoverAsync())
        {
            groups = item;
        }
        // If no group beyond the built-in ones is present, routing is refused with the
        // no-physical-groups guidance.
        if (groups.All(group => DetailedModeOptions.BuiltInGroups.Contains(group)))
        {
            Sidebar.UltraLinkGuidance = DeviceLedStrings.Route_UltraLinkNoPhysicalGroups;
            return;
        }

        SimOsUsbDeviceAdapter? originalAdapter;
        string? originalGate;
        CancellationTokenSource? originalLease;
        lock (_ultraLinkRouteLock)
        {
            // Under the lock, the saved gate and lease are taken and cleared from the fields, and
            // the route version is incremented. The saved original adapter is reset only when no
            // route is active.
            originalAdapter = DeviceAdapter;
            originalGate = _ultraLinkOriginalGate;
            originalLease = _ultraLinkOriginalLease;
            _ultraLinkOriginalGate = null;
            _ultraLinkOriginalLease = null;
            _ultraLinkLatestRouteVersion++;
            if (!_ultraLinkRouteActive)
            {
                _ultraLinkOriginalAdapter = null;
            }
        }
        if (originalGate is not null)
        {
            // Looks for the device id to hand the previous gate to. First it tries the current
            // adapter's id if the registry has settings for it, then a unique serial-number match,
            // then a unique map-key match.
            Guid? originalCandidateId = DeviceAdapter?.DeviceId is { } currentId
                && DeviceRegistry.TryGetSettings(currentId, out _)
                    ? currentId
                    : null;
            if (originalCandidateId is null && !string.IsNullOrWhiteSpace(DeviceAdapter?.SerialNumber))
            {
                foreach (var candidateId in DeviceRegistry.KnownDeviceIds)
                {
                    if (!DeviceRegistry.TryGetSettings(candidateId, out var candidateSettings)
                        || candidateSettings.SerialNumber != DeviceAdapter.SerialNumber)
                    {
                        continue;
                    }
                    // A second device with the same serial number clears the candidate and stops
                    // the loop. Duplicates yield no id, and the map-key fallback runs instead.
                    if (originalCandidateId is not null)
                    {
                        originalCandidateId = null;
                        break;
                    }
                    originalCandidateId = candidateId;
                }
            }
            // Last fallback: the single device whose map key equals the old gate. No id is chosen
            // when none or more than one device matches.
            originalCandidateId ??= DeviceRegistry.KnownDeviceIds.Where(id =>
                DeviceRegistry.TryGetSettings(id, out var settings)
                && settings.LedMapKey == originalGate)
                .Select(id => (Guid?)id).Take(2).ToList() is [var onlyGateId] ? onlyGateId : null;
            // If ownership of the previous gate cannot be taken, the method stops with a conflict
            // status before the old lease is touched.
            if (!SidebarGateCoordinator.TryTakeOwnership(
                    DeviceRegistry, originalCandidateId, originalGate))
            {
                StatusMessage = DeviceLedStrings.Route_UltraLinkOwnershipConflict;
                return;
            }
        }
        // The old lease is cancelled and then disposed only after ownership has been confirmed.
        originalLease?.Cancel();
        originalLease?.Dispose();
        await Sidebar.ConfigureUltraLinkLightingAsync(LedMapKey, target.Key, result =>
        {
            // Groups reported by the route replace the discovered list only when the endpoint's
            // group name is in that list (ordinal match).
            if (!string.IsNullOrWhiteSpace(result.Endpoint.LightingGroupName)
                && groups.Contains(result.Endpoint.LightingGroupName, StringComparer.Ordinal))
            {
                groups = result.Groups;
            }
        }, beginEditSession: false);
        IReadOnlySet<string> drivenGroups;
        lock (_ultraLinkRouteLock)
        {
            // While a route is active, a copy of its driven groups is taken under the lock.
            // Otherwise the workspace's set is used.
            drivenGroups = _ultraLinkRouteActive
                ? new HashSet<string>(_ultraLinkDrivenGroups, StringComparer.Ordinal)
                : RulesWorkspace.UltraLinkDrivenGroups;
        }
        Sidebar.SetUltraLinkDrivenGroups(drivenGroups);
        AvailableLightingGroups = groups;
        RefreshUltraLinkDrivenGroups();
        // The reserved-groups status lists the driven groups comma-separated, and appears only
        // when at least one group is driven.
        if (drivenGroups.Count > 0)
        {
            StatusMessage = string.Format(
                DeviceLedStrings.Status_RoutingReserved, string.Join(", ", drivenGroups));
        }
    }

    [RelayCommand(CanExecute = nameof(CanCreateProfile))]
    private async Task CreateProfileAsync()
    {
        // The user must confirm discarding unsaved changes before a new profile is created.
        if (!await ConfirmDiscardUnsavedChangesAsync(() => true))
        {
            return;
        }

        var created = await _ledProfileSaver.CreateAndSaveAsync(LedMapKey, null);
        if (created is not null)
        {
            // The draft's device id prefers the identity id from the LED map keys and falls back
            // to the settings' DeviceId. It is null when no device settings are loaded.
            Guid? profileDeviceId = _deviceSettings is not null
                ? _ledMapKeys.GetIdentityId(_deviceSettings) ?? _deviceSettings.DeviceId
                : null;
            string? serialNumber = _deviceSettings?.SerialNumber;
            if (_deviceSettings is not null)
            {
                _deviceSettings.SelectedLedProfileId = created.Id;
                _deviceSettings.LedProfileSelectionCleared = false;
            }
            DeviceViewModel?.NotifyLedProfilesChanged();
            // The new profile is loaded with the current session generation and device id as its
            // draft identity, plus the original serial number.
            LoadColorsFromProfile(created, draftIdentity: (_sessionGeneration, profileDeviceId), originalSerialNumber: serialNumber);
            LedVisualizerMode?.LoadFromMapFile(created.LedMap);
            await PublishColorsAsync();
            DeviceAdapter?.RefreshLedProfile();
        }
    }

    [RelayCommand]
    private void ApplyTheme(LedPaletteCardViewModel? theme)
    {
        if (theme is null)
        {
            return;
        }

        // A null theme is ignored. Otherwise its colors go into the active draft, and are shown
        // live only when live preview is effectively enabled.
        SelectedColorTheme = theme;
        TryLoadThemeColorsToActiveDraft(theme.Palette.Colors, live: IsLivePreviewEffectivelyEnabled);
    }

    [RelayCommand(CanExecute = nameof(CanSaveProfile))]
    private async Task SaveProfileAsync()
    {
        // Session generation, selected profile, theme and phase layers are captured first. The
        // guards below compare against these values to detect edits made while the save was
        // waiting.
        var draftIdentity = (_sessionGeneration, currentSelectedProfileId: SelectedProfile?.Id,
            selectedColorTheme: SelectedColorTheme, phaseLayers: CaptureDraftPhaseLayers());
        if (LedMapKey is null || SelectedProfile is null)
        {
            return;
        }

        // The current map is recorded as the editing map before colors are gathered from the
        // current state.
        _editingColorMap = LedMap;
        UpdateColorsFromCurrentState();
        IsSaving = true;
        try
        {
            // The telemetry lock is requested with a one-second timeout, and the configuration
            // sequence with a thirty-second timeout.
            await using (_telemetryDispatcher?.LockScopeAsync(new TimeSpan(0, 0, 1)))
            {
                var hostGenerationMetadata = GetRuleSetGenerationMetadata();
                var editorGenerationMetadata = SimOs.Core.Led.Rules.LedRuleGenerationMetadata.CreateEditorManualRules();
            if (!await ConfigurationSequence.RunExclusiveAsync(
                new TimeSpan(0, 0, 30), TimeSpan.Zero,
                Task.FromCanceled<bool>(new CancellationToken(true)),
                async _ =>
                {
                    // The target is prepared with guards for session cancellation, theme identity
                    // and phase-layer equality. prepareProfile writes phase layers and express
                    // colors into the profile. beforeSave validates the rule state, and afterSaved
                    // records the selection.
                    var target = await _ledProfileSaver.PrepareCurrentContextAtomicAsync(
                        authorRecord => ApplyAuthorRecordMetadataToDraft(authorRecord, draftIdentity.currentSelectedProfileId),
                        epochGuard: _ => !_isClosing.IsCancellationRequested && !_sessionCancellation.Token.IsCancellationRequested,
                        colorThemeGuard: () => object.ReferenceEquals(SelectedColorTheme, draftIdentity.selectedColorTheme),
                        phaseLayerGuard: () => PhaseLayerDraftEquals(CaptureDraftPhaseLayers(), draftIdentity.phaseLayers),
                        prepareProfile: profile =>
                        {
                            // The colors editor is a scratch experiment and never
                            // touches authored rules. The theme color palette view is
                            // a separate visualization and is also not persisted.
                            LoadPhaseLayerDraftState(ref profile);

                            // Express mode owns zone coloring: preserve a committed
                            // express block or seed a neutral fallback. Grid colors stay
                            // in EditorColors and are transient scratch.
                            ExpressColorWorkflow.CommitTransientColors(
                                ExpressColors, DeviceProfile, LedMapKey!,
                                _renderSessionGeneration.Current, CommitEditorTransientColors, profile);
                        },
                        beforeSave: profile =>
                        {
                        // Throws when the generation epoch, the host metadata instance captured at
                        // the start of the save, the document epoch or the document integrity of
                        // the profile's rule set does not match the live rules workspace.
                        var hostGeneration = RulesWorkspace.GenerationEpoch;
                        var documentEpoch = RulesWorkspace.DocumentEpoch;
                        var currentHostMetadata = GetRuleSetGenerationMetadata();
                        if (hostGeneration != RulesWorkspace.GenerationEpoch
                            || !object.ReferenceEquals(hostGenerationMetadata, currentHostMetadata)
                            || documentEpoch != RulesWorkspace.DocumentEpoch
                            || !RulesWorkspace.HasDocumentIntegrity(new SimOs.Core.Led.Rules.LedRuleDocument(profile.RuleSet)))
                        {
                            throw new InvalidOperationException("Live LED rule metadata or document changed before save.");
                        }
                        // When the painting editor exists, its metadata, bound host, history
                        // fingerprint, presentation epochs and presentation profile id must all
                        // still match the profile being saved. Any mismatch throws
                        // InvalidOperationException.
                        if (Painting is not null)
                        {
                            if (editorGenerationMetadata != Painting.QueryHostGenerationMetadata(LedMapKey, profile.Id))
                                throw new InvalidOperationException("Editor-correlated LED rule metadata changed before save.");
                            if (!ReferenceEquals(RulesWorkspace, Painting.QueryBoundHost(profile.Id)))
                                throw new InvalidOperationException("Editor-correlated LED rules no longer belong to the saved profile.");
                            if (Painting.CaptureHistoryFingerprint() != RulesWorkspace.HistoryFingerprint)
                                throw new InvalidOperationException("Editor-correlated LED history changed before save.");
                            if (_paintingPresentationEpoch != _paintingPresentation.Epoch
                                || _paintingOwnerChoicesEpoch != _paintingPresentation.Epoch
                                || !EqualityComparer<Guid?>.Default.Equals(_paintingPresentationProfileId, profile.Id))
                                throw new InvalidOperationException("Editor-correlated LED presentation changed before save.");
                        }
                        },
                        afterSaved: profile =>
                        {
                            // Runs after the save: it stores rule state, selects the saved profile
                            // on the device settings, notifies profile listeners and refreshes the
                            // inspection context.
                            SaveRuleSetState(profile);
                            if (_deviceSettings is not null)
                            {
                                _deviceSettings.SelectedLedProfileId = profile.Id;
                                _deviceSettings.LedProfileSelectionCleared = false;
                            }
                            DeviceViewModel?.NotifyLedProfilesChanged();
                            RefreshInspectionContext();
                        },
                        conflictCancellation: _sessionCancellation.Token);
                    // A null target shows the creation-failed snackbar and returns false from the
                    // sequence.
                    if (target is null)
                    {
                        ShowSnackbar(
                            DeviceLedStrings.Snackbar_LedProfileTitle,
                            DeviceLedStrings.Snackbar_LedProfileCreationFailed,
                            ControlAppearance.Danger);
                        return false;
                    }
                    DeviceAdapter?.RefreshLedProfile();
                    return true;
                },
                current => current,
                () =>
                {
                    // This callback reloads the phase-layer document for the current painting
                    // owner in advanced mode with an open editor, then shows the creation-failed
                    // snackbar.
                    if (!_isBasicMode && Painting is not null && PhaseLayerInspection is not null)
                    {
                        ApplyPhaseLayerDocument(
                            PaintingRules.LoadPhaseLayerDocument(PaintingOwner?.LedId),
                            true);
                        StatusMessage = DeviceLedStrings.Recovery_DiscardFailedMessage;
                    }
                    ShowSnackbar(
                        DeviceLedStrings.Snackbar_LedProfileTitle,
                        DeviceLedStrings.Snackbar_LedProfileCreationFailed,
                        ControlAppearance.Danger);
                },
                cancelAsync: () =>
                {
                    // This callback clears the editing map and pending colors, then starts a fresh
                    // preview.
                    _editingColorMap = null;
                    PendingColors = null;
                    return _ = PreviewColorsAsync();
                }))
            {
                // A false result from the sequence is reported as a save conflict.
                ShowSnackbar(
                    DeviceLedStrings.Snackbar_LedProfileTitle,
                    DeviceLedStrings.Snackbar_LedProfileSaveConflict,
                    ControlAppearance.Danger);
            }
            }
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelectedProfile))]
    private async Task SaveAsCopyAsync()
    {
        // Copies the profile under a newly generated id. The guards are the same as for a save,
        // combined into one check. beforeSave checks only epochs, document integrity and the bound
        // host, without the metadata, fingerprint and presentation checks used by
        // SaveProfileAsync.
        var draftIdentity = (_sessionGeneration, currentSelectedProfileId: SelectedProfile?.Id,
            selectedColorTheme: SelectedColorTheme, phaseLayers: CaptureDraftPhaseLayers());
        var copyTargetId = Guid.NewGuid();
        if (await ConfigurationSequence.RunExclusiveAsync(
            new TimeSpan(0, 0, 30), TimeSpan.Zero,
            Task.FromCanceled<bool>(new CancellationToken(true)),
            async _ => await _ledProfileSaver.SaveAsCopyAtomicAsync(ColorDraftGeneration,
                newTargetId: copyTargetId,
                authorRecord: authorRecord => ApplyAuthorRecordMetadataToDraft(authorRecord,
                    draftIdentity.currentSelectedProfileId),
                mutateDraft: profile =>
                {
                    // The colors editor is a scratch experiment and never
                    // touches authored rules. The theme color palette view is
                    // a separate visualization and is also not persisted.
                    LoadPhaseLayerDraftState(ref profile);
                    ExpressColorWorkflow.CommitTransientColors(
                        ExpressColors, DeviceProfile, LedMapKey!,
                        _renderSessionGeneration.Current, CommitEditorTransientColors, profile);
                },
                guard: () => object.ReferenceEquals(SelectedColorTheme, draftIdentity.selectedColorTheme)
                    && !_isClosing.IsCancellationRequested && !_sessionCancellation.Token.IsCancellationRequested
                    && PhaseLayerDraftEquals(CaptureDraftPhaseLayers(), draftIdentity.phaseLayers),
                beforeSave: profile =>
                {
                    var hostGeneration = RulesWorkspace.GenerationEpoch;
                    var documentEpoch = RulesWorkspace.DocumentEpoch;
                    if (hostGeneration != RulesWorkspace.GenerationEpoch
                        || documentEpoch != RulesWorkspace.DocumentEpoch
                        || !RulesWorkspace.HasDocumentIntegrity(new SimOs.Core.Led.Rules.LedRuleDocument(profile.RuleSet)))
                    {
                        throw new InvalidOperationException("Live LED rule metadata or document changed before save.");
                    }
                    if (Painting is not null && !ReferenceEquals(RulesWorkspace, Painting.QueryBoundHost(profile.Id)))
                        throw new InvalidOperationException("Editor-correlated LED rules no longer belong to the saved profile.");
                },
                conflictCancellation: _sessionCancellation.Token)) is { } copy)
        {
            // The recovery target is moved to the copy before the selection and rule state switch
            // to it.
            await AdvanceRecoveryTargetAsync(copy);
            if (_deviceSettings is not null && copy is not null)
            {
                _deviceSettings.SelectedLedProfileId = copy.Id;
                _deviceSettings.LedProfileSelectionCleared = false;
            }
            DeviceViewModel?.NotifyLedProfilesChanged();
            if (copy is not null)
            {
                // Rules and phase layers are reloaded from the saved copy, so the editor shows
                // what was stored.
                LoadRuleSetState(copy.RuleSet);
                LoadPhaseLayerDocument(copy);
                RefreshInspectionContext();
                StatusMessage = DeviceLedStrings.Status_RuntimeAppliedMirrorFailed;
            }
            return;
        }
        // A null copy, or a sequence that produced none, shows the creation-failed snackbar.
        ShowSnackbar(
            DeviceLedStrings.Snackbar_LedProfileTitle,
            DeviceLedStrings.Snackbar_LedProfileCreationFailed,
            ControlAppearance.Danger);
    }
}
