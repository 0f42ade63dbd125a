/*
 * Manages the LED editor's side work: probing a single LED on the device, writing manual LED
 * frames, revert, undo and redo, the live-preview debounce, persisting device settings, and
 * crash-recovery drafts. Each edit schedules a debounced recovery write. Those writes run one
 * after another through a chained tail task, and a generation counter lets later edits make
 * earlier writes stale. When a page loads, RefreshRecoveryOffer reads the recovery document and
 * builds at most one offer per key for the whole process. RestoreFromRecoveryAsync reads the file
 * again and checks that the entry is unchanged before applying it. Identification keeps a single
 * active probe under _identifyGate, and that probe holds a manual-override lease tied to an owner
 * object and the adapter's connection generation.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using LibUsbDotNet;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;
using Sentry;
using SimOs.Core;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.GameTelemetry;
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Logging;
using SimOs.Models.Data.Commands.Led;
using SimOs.Resources.Strings;
using SimOs.Services;
using SimOs.Services.Sharing;
using SimOs.ViewModels.Led;
using Wpf.Ui.Controls;
using Microsoft.Win32;

namespace SimOs.ViewModels
{
    /// <summary>
    /// ViewModel for the device LED control page.
    /// Provides LED profile selection, color editing per cluster, and device control.
    /// </summary>
    public partial class DeviceLedSubPageViewModel : ViewModelBase, IExternalLedImportTarget
    {
        /// <summary>
        /// Settable and static, so every instance that reads it sees the same location for the
        /// recovery JSON document.
        /// </summary>
        public static string DefaultRecoveryFilePath { get; set; } = Path.Combine(
            UserDocuments.Folder, "IXTADOR simOS", "DeviceLedRecovery", "recovery.json");

        /// <summary>
        /// Guards ShownRecoveryOffers, which all instances in the process share.
        /// </summary>
        private static readonly Lock RecoveryOfferGate = new();
        /// <summary>
        /// Holds each recovery offer key that has already been shown in this process, so the same
        /// offer appears at most once. Keys are compared without regard to case.
        /// </summary>
        private static readonly HashSet<string> ShownRecoveryOffers = new(StringComparer.OrdinalIgnoreCase);

        private sealed record PendingRuleSetOrigin(
            Guid ProfileId,
            ShareImportOrigin Origin,
            string PackageSha256,
            DateTimeOffset InsertedAt,
            IReadOnlyList<string> RuleIds);

        /// <summary>
        /// Lights one LED white on the device for 350 ms so the user can find it physically. For
        /// example, if the map's groups cover hardware indices 0 to 11 and the LED resolves to
        /// index 5, a 12-slot frame is sent with slot 5 white and the other slots at their default
        /// value.
        /// </summary>
        [RelayCommand]
        public async Task IdentifyLedAsync(string? ledId)
        {
            // Does nothing, and sets no status, when LED rule painting is unavailable.
            if (!LedRulePaintingAvailability.IsAvailable)
            {
                return;
            }

            var adapter = DeviceAdapter;
            // The probe needs a connected adapter, a loaded map, a selected profile, no read-only
            // suspension, and a map that belongs to this device.
            if (adapter is not { IsConnected: true }
                || LedMap is not { } forwardMap
                || SelectedProfile is not { } forwardProfile
                || _isSuspendedForReadOnlyNavigation
                || !IsCurrentMapForDevice(adapter, forwardMap, forwardProfile))
            {
                StatusMessage = DeviceLedStrings.Status_DeviceNotConnectedCannotProbe;
                return;
            }
            var telemetry = _telemetryDispatcher;
            // Only a dispatcher whose presenters are disabled blocks the probe. A null dispatcher
            // passes this check.
            if (telemetry is { PresentersEnabled: false })
            {
                StatusMessage = DeviceLedStrings.Status_TelemetryOffProbeBlocked;
                return;
            }

            // Indices outside 0 to 255 are rejected, like unresolved ids, without any status
            // message.
            var resolution = LedMapIdentityResolver.Resolve(forwardMap, forwardMap.Id, ledId);
            if (resolution.Status != LedIdentityResolutionStatus.Resolved
                || resolution.HardwareIndex is < 0 or > 255)
            {
                return;
            }

            // Finds the highest hardware index across all groups. DefaultIfEmpty(-1) turns a map
            // with no indices into -1, which the range check below rejects.
            var hardwareCount = forwardMap.GetAllGroups().SelectMany(group => group.Indices).DefaultIfEmpty(-1).Max();
            if (hardwareCount is < 0 or > 255)
            {
                return;
            }
            // The length is the highest index plus one, so the resolved index and every mapped
            // index fit in the frame.
            var colors = new RgbColor[hardwareCount + 1];
            colors[resolution.HardwareIndex] = new RgbColor(255, 255, 255);
            // The generation is captured so the lease and the send fail if the device reconnects
            // in the meantime.
            var generation = adapter.ConnectionGeneration;
            var owner = new object();
            var cancellation = new CancellationTokenSource();
            // A new probe cancels the one before it, so only the latest probe owns the
            // _identifyCts slot.
            lock (_identifyGate)
            {
                _identifyCts?.Cancel();
                _identifyCts = cancellation;
            }
            // If acquisition fails, CompleteIdentification still runs to clear the slot and
            // dispose the source.
            if (!adapter.TryAcquireManualLedOverride(owner, generation))
            {
                CompleteIdentification(cancellation);
                return;
            }
            bool registered;
            // Checks again under the lock, because a newer probe may have replaced or cancelled
            // this one while the override was being acquired. Only the winner records the adapter,
            // owner and generation used for release.
            lock (_identifyGate)
            {
                registered = ReferenceEquals(_identifyCts, cancellation) && !cancellation.IsCancellationRequested;
                if (registered)
                {
                    _identifyAdapter = adapter;
                    _identifyOwner = owner;
                    _identifyConnectionGeneration = generation;
                }
            }
            // This probe lost the race, so it gives back the override it just took.
            if (!registered)
            {
                adapter.TryReleaseManualLedOverride(owner, generation);
                CompleteIdentification(cancellation);
                return;
            }

            try
            {
                // Confirms that the adapter, map clusters (compared by reference), profile and
                // device mapping have not changed since the probe started, so a stale frame is
                // never sent.
                if (cancellation.IsCancellationRequested
                    || DeviceAdapter != adapter
                    || LedMap is not { } identityMap
                    || !ReferenceEquals(identityMap.Clusters, forwardMap.Clusters)
                    || SelectedProfile?.Id != forwardProfile.Id
                    || !IsCurrentMapForDevice(adapter, identityMap, forwardProfile))
                {
                    return;
                }
                // Any outcome other than Success ends the probe without a status message. The
                // finally block still releases the lease.
                var sendOutcome = await adapter.SendOwnedManualLedDataAsync(
                    owner,
                    generation,
                    colors);
                if (sendOutcome != LedFrameSendOutcome.Success)
                {
                    return;
                }
                StatusMessage = string.Format(CultureInfo.CurrentCulture, DeviceLedStrings.Status_ProbingLed,
                    resolution.HardwareIndex, resolution.GroupName, resolution.LogicalIndex);
                // Holds the white LED for 350 ms on _timeProvider. A newer probe cancels the
                // token, and the resulting OperationCanceledException is swallowed below.
                await Task.Delay(TimeSpan.FromMilliseconds(350), _timeProvider, cancellation.Token);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Runs on every path after registration, including a failed send or cancellation,
                // so the lease is never left held.
                ReleaseIdentificationLease(cancellation, adapter, owner, generation);
            }
        }

        /// <summary>
        /// Clears the recorded owner only when this probe still holds the slot. It then releases
        /// the override and refreshes output. If a newer probe took over and this one was
        /// cancelled, it only refreshes the profile output when manual output is available.
        /// </summary>
        private void ReleaseIdentificationLease(
            CancellationTokenSource cancellation,
            UsbDeviceAdapterBase adapter,
            object owner,
            int generation)
        {
            bool ownsIdentification;
            // Read before CompleteIdentification disposes the source.
            var cancelled = cancellation.IsCancellationRequested;
            lock (_identifyGate)
            {
                ownsIdentification = ReferenceEquals(_identifyCts, cancellation)
                    && ReferenceEquals(_identifyOwner, owner);
                if (ownsIdentification)
                {
                    _identifyAdapter = null;
                    _identifyOwner = null;
                }
            }
            CompleteIdentification(cancellation);
            if (ownsIdentification)
            {
                adapter.TryReleaseManualLedOverrideAndRefresh(owner, generation);
            }
            else if (cancelled)
            {
                adapter.RefreshLedProfileIfManualOutputAvailable();
            }
        }

        /// <summary>
        /// Empties the shared slot only when it still points at this source, so a newer probe's
        /// source is never cleared. The given source is always disposed. Each probe path reaches
        /// this method exactly once.
        /// </summary>
        private void CompleteIdentification(CancellationTokenSource cancellation)
        {
            lock (_identifyGate)
            {
                if (ReferenceEquals(_identifyCts, cancellation))
                {
                    _identifyCts = null;
                }
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Sends one manual frame. Owned adapters get a per-call lease, and isContextCurrent and
        /// requiredConnectionGeneration apply only to them. Other adapters use a per-adapter
        /// reference count instead.
        /// </summary>
        private async Task SendManualLedDataAsync(
            IUsbDeviceAdapter adapter,
            RgbColor[] colors,
            Func<bool>? isContextCurrent = null,
            int? requiredConnectionGeneration = null)
        {
            if (adapter is UsbDeviceAdapterBase ownedAdapter)
            {
                var generation = ownedAdapter.ConnectionGeneration;
                // A frame prepared for an earlier connection is dropped without sending.
                if (requiredConnectionGeneration is { } requiredGeneration
                    && generation != requiredGeneration)
                {
                    return;
                }
                var owner = new object();
                if (!ownedAdapter.TryAcquireManualLedOverride(owner, generation))
                {
                    return;
                }
                try
                {
                    await ownedAdapter.SendOwnedManualLedDataAsync(owner, generation, colors, isContextCurrent);
                }
                finally
                {
                    // If the release is refused, for example because the lease is no longer held,
                    // the profile output is still refreshed when possible.
                    if (!ownedAdapter.TryReleaseManualLedOverrideAndRefresh(owner, generation))
                    {
                        ownedAdapter.RefreshLedProfileIfManualOutputAvailable();
                    }
                }
                return;
            }

            // Counts overlapping writes per adapter and stores the flag value from before the
            // first write. For example, with the flag false, two overlapping writes go to
            // (1,false) with the flag set true, then (2,false). Finishing one leaves (1,false),
            // and finishing the last restores false and removes the entry.
            lock (_manualLedWriteSync)
            {
                if (_manualLedWrites.TryGetValue(adapter, out var activeWrites))
                {
                    _manualLedWrites[adapter] = (activeWrites.Count + 1, activeWrites.PreviousActive);
                }
                else
                {
                    _manualLedWrites.Add(adapter, (1, adapter.ManualLedOverrideActive));
                    adapter.ManualLedOverrideActive = true;
                }
            }
            try
            {
                await LedMessageSender.SendLedDataAsync(adapter, colors, LedWriteRole.Startup);
            }
            finally
            {
                lock (_manualLedWriteSync)
                {
                    var activeWrites = _manualLedWrites[adapter];
                    if (activeWrites.Count == 1)
                    {
                        adapter.ManualLedOverrideActive = activeWrites.PreviousActive;
                        _ = _manualLedWrites.Remove(adapter);
                    }
                    else
                    {
                        _manualLedWrites[adapter] = (activeWrites.Count - 1, activeWrites.PreviousActive);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing while a profile save is in flight, when the stored profile cannot be
        /// resolved, or when discarding the recovery draft fails. In those cases the editor state
        /// stays untouched.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanRevertProfile))]
        private void Revert()
        {
            if (SelectedProfile == null || Volatile.Read(ref _activeProfileSaves) != 0)
            {
                return;
            }

            var profile = TryResolveStoredProfile(SelectedProfile);
            if (profile == null)
            {
                return;
            }

            if (!DiscardRecovery())
            {
                return;
            }
            _saveGeneration++;
            LoadColorsFromProfile(profile);
            PublishLiveProfileOverride();
            StatusMessage = string.Format(CultureInfo.CurrentCulture, DeviceLedStrings.Status_Reverted, profile.Name);
            ScheduleLivePreview();
        }

        // ==================== Undo/Redo ====================

        [RelayCommand(CanExecute = nameof(CanUndo))]
        private void Undo()
        {
            if (SelectedProfile == null) return;
            // The current state goes to the undo service so the step can be redone.
            var currentProfile = BuildProfileFromCurrentState(SelectedProfile.Name, SelectedProfile.Id);
            if (_undoService.Undo(currentProfile, CaptureEditorContext(),
                out var restoredProfile, out var restoredEditorContext)
                && restoredProfile != null)
            {
                RestoreProfileState(restoredProfile, restoredEditorContext);
                // The dirty flag comes from comparing revision strings with the last saved
                // revision, so undoing back to the saved state clears it.
                HasUnsavedChanges = !string.Equals(
                    ProfileManager.GetProfileRevision(restoredProfile),
                    _savedProfileRevision,
                    StringComparison.Ordinal);
                NotifyUndoRedoChanged();
                PublishLiveProfileOverride();
                ScheduleLivePreview();
                // A dirty result schedules a recovery draft. A clean result cancels any pending
                // draft write and removes the stored draft.
                if (HasUnsavedChanges)
                {
                    ScheduleAutoSave();
                }
                else
                {
                    CancelPendingAutoSave();
                    DiscardRecovery();
                }
            }
        }

        [RelayCommand(CanExecute = nameof(CanRedo))]
        private void Redo()
        {
            if (SelectedProfile == null) return;
            // Mirrors Undo: the current state is handed over so the redo can itself be undone.
            var currentProfile = BuildProfileFromCurrentState(SelectedProfile.Name, SelectedProfile.Id);
            if (_undoService.Redo(currentProfile, CaptureEditorContext(),
                out var restoredProfile, out var restoredEditorContext)
                && restoredProfile != null)
            {
                RestoreProfileState(restoredProfile, restoredEditorContext);
                // Recomputed the same way as in Undo, so redoing onto the saved revision also
                // counts as clean.
                HasUnsavedChanges = !string.Equals(
                    ProfileManager.GetProfileRevision(restoredProfile),
                    _savedProfileRevision,
                    StringComparison.Ordinal);
                NotifyUndoRedoChanged();
                PublishLiveProfileOverride();
                ScheduleLivePreview();
                if (HasUnsavedChanges)
                {
                    ScheduleAutoSave();
                }
                else
                {
                    CancelPendingAutoSave();
                    DiscardRecovery();
                }
            }
        }

        private void NotifyUndoRedoChanged()
        {
            // Both the bound properties and the commands' CanExecute are refreshed, because the
            // buttons depend on both.
            OnPropertyChanged(nameof(CanUndo));
            OnPropertyChanged(nameof(CanRedo));
            UndoCommand.NotifyCanExecuteChanged();
            RedoCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Restarts the debounce timer for the live preview when it is enabled and visible.
        /// </summary>
        public void ScheduleLivePreview()
        {
            if (!IsLivePreviewEnabled || _isSuspendedForReadOnlyNavigation || _isPreviewHidden)
            {
                return;
            }

            // Stopping and restarting resets the interval, so a burst of edits produces one
            // preview after the last edit.
            _livePreviewDebounce.Stop();
            _livePreviewDebounce.Start();
        }

        private void OnLivePreviewDebounce(object? sender, EventArgs e)
        {
            _livePreviewDebounce.Stop();
            // The conditions are checked again because preview could have been disabled, hidden or
            // suspended during the debounce. The preview runs without being awaited.
            if (IsLivePreviewEnabled && !_isSuspendedForReadOnlyNavigation && !_isPreviewHidden)
            {
                _ = PreviewColorsAsync();
            }
        }

        private void OnQuickPaletteChanged(object? sender, EventArgs e)
        {
            // Ignored while the sidebar is being seeded, so loading the palette does not write it
            // straight back.
            if (_deviceSettings is null || _isSeedingSidebar)
            {
                return;
            }

            // The snapshot is copied to a list before the lambda captures it, so later palette
            // edits cannot change what gets saved.
            var values = Sidebar.SnapshotQuickPalette().ToList();
            _ = PersistSettingAsync(settings => settings.QuickPaletteColors = values);
        }

        /// <summary>
        /// Applies the change to the in-memory settings first, then passes the same delegate to
        /// persistence for the stored copy. Status messages change only for basic-mode saves whose
        /// attempt number is still the latest, so an older attempt cannot overwrite a newer result.
        /// </summary>
        private async Task PersistSettingAsync(
            Action<DeviceSettings> change,
            bool reportBasicFailure = false,
            int basicAttempt = 0)
        {
            var settings = _deviceSettings;
            if (settings is null)
            {
                return;
            }

            change(settings);
            try
            {
                await _devicePersistence.UpdateDeviceSettingsAsync(settings.DeviceId, change);
                // On success, only the failure message this method sets is cleared. Any other
                // status is left alone.
                if (reportBasicFailure
                    && basicAttempt == Volatile.Read(ref _basicPersistenceAttempt)
                    && StatusMessage == DeviceLedStrings.Basic_SaveFailedStatus)
                {
                    StatusMessage = null;
                }
            }
            catch
            {
                if (reportBasicFailure && basicAttempt == Volatile.Read(ref _basicPersistenceAttempt))
                {
                    StatusMessage = DeviceLedStrings.Basic_SaveFailedStatus;
                }
            }
        }

        /// <summary>
        /// Counts recovery writes that the store accepted. It is incremented after the completion
        /// hook has been awaited.
        /// </summary>
        internal int RecoveryWriteCount { get; private set; }

        /// <summary>
        /// Optional hook, awaited after each accepted recovery write.
        /// </summary>
        internal Func<Task>? RecoveryWriteCompletedAsync { get; set; }

        private void ScheduleAutoSave()
        {
            // Skipped while a profile is loading, when no profile is selected, or when no recovery
            // context can be built.
            if (_isLoadingProfile || SelectedProfile == null || !TryGetRecoveryContext(out var context))
            {
                return;
            }

            var profile = BuildProfileFromCurrentState(SelectedProfile.Name, SelectedProfile.Id);
            _draftRecoveryContext = context;
            // The entry records the session id and draft revision that RestoreFromRecoveryAsync
            // later compares against the file.
            var entry = new DeviceLedRecoveryEntry(context, _recoverySessionId, _draftRevision, profile);
            var cts = new CancellationTokenSource();
            CancellationTokenSource? previous;
            // The token source is swapped and the generation advanced under the gate, so any write
            // already past its debounce sees that its generation is stale.
            using (_autoSaveGate.EnterScope())
            {
                previous = _autoSaveCts;
                _autoSaveCts = cts;
                _pendingRecovery = entry;
                _recoveryGeneration++;
            }

            // The previous source is cancelled outside the lock, which ends its debounce delay.
            previous?.Cancel();
            previous?.Dispose();
            var write = DebounceAndWriteRecoveryAsync(cts.Token);
            // The write task is stored so PendingAutoSaveWrite can return the latest write.
            using (_autoSaveGate.EnterScope())
            {
                _autoSaveWrite = write;
            }
        }

        internal Task PendingAutoSaveWrite
        {
            get
            {
                using (_autoSaveGate.EnterScope())
                {
                    // Returns a completed task when nothing has been scheduled yet.
                    return _autoSaveWrite ?? Task.CompletedTask;
                }
            }
        }

        private void CancelPendingAutoSave()
        {
            CancellationTokenSource? cancellation;
            using (_autoSaveGate.EnterScope())
            {
                cancellation = _autoSaveCts;
                _autoSaveCts = null;
                // Advancing the generation and clearing the pending entry makes a write already in
                // progress either find nothing or have its Upsert check return false.
                _recoveryGeneration++;
                _pendingRecovery = null;
            }
            cancellation?.Cancel();
            cancellation?.Dispose();
        }

        /// <summary>
        /// After the debounce, each write waits for the one before it through _recoveryWriteTail,
        /// so writes to the file run in order. A write saves the newest pending entry rather than
        /// the one it was scheduled with.
        /// </summary>
        private async Task DebounceAndWriteRecoveryAsync(CancellationToken cancellationToken)
        {
            try
            {
                // A newer ScheduleAutoSave cancels this delay, and the method returns before
                // joining the write chain.
                await Task.Delay(AutoSaveDebounceMilliseconds, cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                return;
            }

            var writeFinished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Task predecessor;
            using (_autoSaveGate.EnterScope())
            {
                predecessor = _recoveryWriteTail;
                // Becomes the new tail before it awaits its predecessor, so the next write waits
                // for this one.
                _recoveryWriteTail = writeFinished.Task;
            }
            try
            {
                await predecessor.ConfigureAwait(false);
                DeviceLedRecoveryEntry? entry;
                long generation;
                using (_autoSaveGate.EnterScope())
                {
                    entry = _pendingRecovery;
                    generation = _recoveryGeneration;
                }
                if (cancellationToken.IsCancellationRequested || entry == null)
                {
                    return;
                }
                // The callback reports whether this write is still the latest uncancelled one.
                // When Upsert returns false, the completion hook and the counter are skipped.
                if (!DeviceLedRecoveryStore.Upsert(
                    _recoveryFilePath,
                    entry,
                    () =>
                    {
                        using (_autoSaveGate.EnterScope())
                        {
                            return generation == _recoveryGeneration && !cancellationToken.IsCancellationRequested;
                        }
                    }))
                {
                    return;
                }
                var completed = RecoveryWriteCompletedAsync;
                if (completed is not null)
                {
                    await completed().ConfigureAwait(false);
                }
                RecoveryWriteCount++;
            }
            catch (OperationCanceledException)
            {
            }
            catch (IOException ex)
            {
                (_logger as ILoggerAdapter)?.LogWarning(
                    "Failed to write the LED recovery file at {0}: {1}",
                    _recoveryFilePath,
                    ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                (_logger as ILoggerAdapter)?.LogWarning(
                    "Failed to write the LED recovery file at {0}: {1}",
                    _recoveryFilePath,
                    ex.Message);
            }
            finally
            {
                // Always completes, even after an exception, so later writes in the chain do not
                // wait forever.
                writeFinished.TrySetResult();
            }
        }

        /// <summary>
        /// Returns the newest entry whose full context matches the current one, whose profile id
        /// matches, and whose content differs from the saved profile. Read or parse errors give
        /// false.
        /// </summary>
        public bool TryPeekRecovery(out LedProfile? recovered)
        {
            recovered = null;
            if (!TryGetRecoveryContext(out var context))
            {
                return false;
            }

            try
            {
                var candidate = DeviceLedRecoveryStore.Read(_recoveryFilePath).Entries
                    .LastOrDefault(candidate =>
                        candidate.Context == context
                        && candidate.Profile.Id == context.ProfileId
                        && !IsSavedRecovery(candidate));
                if (candidate == null)
                {
                    return false;
                }
                recovered = candidate.Profile;
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// An entry counts as saved only when its stored profile exists and has equivalent content.
        /// A deleted profile therefore leaves the draft recoverable.
        /// </summary>
        private bool IsSavedRecovery(DeviceLedRecoveryEntry entry)
        {
            var savedProfile = _profileManager.GetProfileById(entry.Context.ProfileId);
            return savedProfile is not null && HasEquivalentContent(savedProfile, entry.Profile);
        }

        public void RefreshRecoveryOffer()
        {
            var current = RecoveryOffer;
            // Keeps the existing offer while nothing relevant has changed: same device, same map
            // key, same profile, and no unsaved edits.
            if (current is not null
                && !HasUnsavedChanges
                && this.DeviceViewModel?.PersistentId == current.SeenDeviceId
                && string.Equals(LedMapKey, current.SeenMapKey, StringComparison.Ordinal)
                && SelectedProfile?.Id == current.SeenProfileId)
            {
                return;
            }

            RecoveryOffer = null;
            // After the offer is cleared, no new offer is built while loading, while there are
            // unsaved edits, or when the device has no persistent id.
            if (IsLoading || HasUnsavedChanges || this.DeviceViewModel?.PersistentId is not Guid deviceId)
            {
                return;
            }

            DeviceLedRecoveryDocument document;
            try
            {
                document = DeviceLedRecoveryStore.Read(_recoveryFilePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                (_logger as ILoggerAdapter)?.LogWarning(
                    "Failed to read the LED recovery file at {0}: {1}",
                    _recoveryFilePath,
                    ex.Message);
                return;
            }
            var candidates = document.Entries
                .Where(candidate => candidate.Context.DeviceId == deviceId && !IsSavedRecovery(candidate))
                .ToList();
            // Prefers an entry for the current map key and selected profile. Otherwise it falls
            // back to the device's newest unsaved entry.
            var entry = candidates
                .LastOrDefault(candidate =>
                    string.Equals(candidate.Context.MapKey, LedMapKey, StringComparison.Ordinal)
                    && SelectedProfile?.Id == candidate.Context.ProfileId)
                ?? candidates.LastOrDefault();
            // A legacy profile in the document still produces an offer when no entry matches.
            if (entry is null && document.LegacyProfile is null)
            {
                return;
            }

            // True only when the entry targets the loaded map and selected profile, the stored
            // profile is compatible with that map, and the draft's content differs from it.
            var differs = entry is not null
                && entry.Profile.Id == entry.Context.ProfileId
                && LedMap.HasValue
                && SelectedProfile?.Id == entry.Context.ProfileId
                && string.Equals(
                    LedMapKey,
                    entry.Context.MapKey,
                    StringComparison.Ordinal)
                && _profileManager.GetProfileById(entry.Context.ProfileId) is { } storedProfile
                && IsProfileCompatible(storedProfile, entry.Context.MapKey)
                && !HasEquivalentContent(storedProfile, entry.Profile);
            // Chooses the message. For example, if an entry exists and differs is false, the
            // stored profile exists, and the map key matches a loaded map, the DifferentProfile
            // message is used.
            var message = entry is null
                ? DeviceLedStrings.Recovery_LegacyMessage
                : !differs
                ? _profileManager.GetProfileById(entry.Context.ProfileId) is null
                    ? string.Format(CultureInfo.CurrentCulture, DeviceLedStrings.Recovery_MissingProfileMessage, entry.Profile.Name)
                    : string.Equals(LedMapKey, entry.Context.MapKey, StringComparison.Ordinal) && LedMap.HasValue
                    ? string.Format(CultureInfo.CurrentCulture, DeviceLedStrings.Recovery_DifferentProfileMessage, entry.Profile.Name)
                    : string.Format(CultureInfo.CurrentCulture, DeviceLedStrings.Recovery_DifferentMapMessage, entry.Profile.Name)
                : string.Format(CultureInfo.CurrentCulture, DeviceLedStrings.Recovery_MatchingMessage, entry.Profile.Name);
            // The session id and differs are part of the key, so each distinct draft state is
            // offered once per process. The legacy offer is keyed only by file path.
            var offerKey = entry is null
                ? _recoveryFilePath + ":legacy"
                : $"{_recoveryFilePath}:{entry.Context.DeviceId}:{entry.Context.MapKey}:{entry.Context.ProfileId}:{entry.SessionId}:{differs}";
            using (RecoveryOfferGate.EnterScope())
            {
                if (!ShownRecoveryOffers.Add(offerKey))
                {
                    return;
                }
            }
            RecoveryOffer = new DeviceLedRecoveryOffer(
                entry,
                entry is null,
                differs,
                message,
                deviceId,
                LedMapKey,
                SelectedProfile?.Id);
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. It requires the offer's context to
        /// equal the current one, no unsaved edits, a loaded map, and a compatible stored profile.
        /// </summary>
        public Task<bool> RestoreFromRecoveryAsync()
        {
            StatusMessage = null;
            if (RecoveryOffer is not { } offer || !offer.CanRestore || offer.Entry is not { } entry
                || !TryGetRecoveryContext(out var context)
                || context != entry.Context
                || HasUnsavedChanges
                || !LedMap.HasValue
                || _profileManager.GetProfileById(context.ProfileId) is not { } currentProfile
                || !IsProfileCompatible(currentProfile, context.MapKey))
            {
                return ReportRecoveryRestoreFailure(DeviceLedStrings.Recovery_ChangedMessage);
            }

            DeviceLedRecoveryEntry? current;
            try
            {
                // Reads the file again so a draft written after the offer was built, which has a
                // different revision, is rejected below instead of being restored.
                current = DeviceLedRecoveryStore.Read(_recoveryFilePath).Entries.FirstOrDefault(candidate =>
                    candidate.Context == context && candidate.SessionId == entry.SessionId);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                (_logger as ILoggerAdapter)?.LogWarning(
                    "Failed to read the LED recovery file at {0}: {1}",
                    _recoveryFilePath,
                    ex.Message);
                return ReportRecoveryRestoreFailure(DeviceLedStrings.Recovery_ReadFailedMessage);
            }
            if (current is null
                || current.Profile.Id != context.ProfileId
                || current.SessionId != entry.SessionId
                || current.DraftRevision != entry.DraftRevision)
            {
                return ReportRecoveryRestoreFailure(DeviceLedStrings.Recovery_ChangedMessage);
            }

            // The current state is pushed first, so the restore can be undone.
            _undoService.PushSnapshot(
                BuildProfileFromCurrentState(currentProfile.Name, currentProfile.Id),
                CaptureEditorContext());
            // Adopting the draft's session and context makes later autosaves update this same
            // entry.
            _recoverySessionId = current.SessionId;
            _draftRecoveryContext = current.Context;
            // Taking the maximum keeps the draft revision from going backwards after a restore.
            _draftRevision = Math.Max(_draftRevision, current.DraftRevision);
            RestoreProfileState(current.Profile);
            HasUnsavedChanges = true;
            NotifyUndoRedoChanged();
            RecoveryOffer = null;
            return Task.FromResult(true);
        }

        /// <summary>
        /// Reports the reason in both the status and a copy of the offer, so the offer stays
        /// visible with the explanation.
        /// </summary>
        private Task<bool> ReportRecoveryRestoreFailure(string message)
        {
            StatusMessage = message;
            var offer = RecoveryOffer;
            if (offer is not null)
            {
                RecoveryOffer = offer with { Message = message };
            }
            return Task.FromResult(false);
        }

        /// <summary>
        /// The offer key stays in ShownRecoveryOffers, so RefreshRecoveryOffer does not show the
        /// same offer again in this process.
        /// </summary>
        public void PostponeRecovery() => RecoveryOffer = null;
    }
}
