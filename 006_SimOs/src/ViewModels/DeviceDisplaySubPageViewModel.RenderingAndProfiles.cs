/*
 * Drives the wheel-display page's dashboard sharing commands, its dashboard preview and its
 * display profiles. The preview resolution comes from the device's frame producer, else from the
 * dashboard presenter bound to this device, else from a fixed preview-only size. There are two
 * preview renderers: a live one that redraws on every tick from game or sample telemetry, and a
 * static one for single frames. Each is rebuilt when that resolution changes. Control edits are
 * recorded into Draft, which feeds undo, redo, revert and save. Profile create, rename, delete and
 * switch go through the device persistence service, then the cached settings and the Profiles list
 * are rebuilt. The _isRestoringSnapshot and _isSwitchingProfile flags stop these programmatic
 * control writes from being read back as user edits or user profile choices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Display;
using SimOs.Core.Display.Preview;
using SimOs.Core.Display.Profiles;
using SimOs.Core.GameTelemetry.Presenters;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Services;
using SimOs.Services.Library;
using SimOs.Services.Sharing;
using SimOs.Resources.Strings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SimOs.ViewModels
{
    /// <summary>
    /// ViewModel for the sub-page under Connected Device.
    /// Configures display parameters and effects for the wheel.
    /// </summary>
    [ServiceRegistration(Lifetime.Singleton)]
    public partial class DeviceDisplaySubPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Both bulk commands use the same predicate, so they are enabled only while a library
        /// import host is present.
        /// </summary>
        [RelayCommand(CanExecute = nameof(HasLibraryImportHost))]
        private void BulkImport()
        {
            // When no adapter or wheel is attached, the LED map key is passed on as null.
            _libraryImportHost?.Open(Array.Empty<string>(), DeviceAdapter?.Wheel?.LedMapKey);
        }

        [RelayCommand(CanExecute = nameof(HasLibraryImportHost))]
        private void BulkExport()
        {
            _libraryImportHost?.ShowItems(DeviceAdapter?.Wheel?.LedMapKey);
        }

        /// <summary>
        /// CanExecute predicate shared by BulkImport and BulkExport.
        /// </summary>
        private bool HasLibraryImportHost() => _libraryImportHost != null;

        // ===== Dashboard Layout Sharing =====

        [RelayCommand]
        private async Task ImportDashboardAsync()
        {
            // The picker is shown only when an import service exists. A missing picker service, a
            // missing import service or a null path from the picker all end the command here.
            var path = _dashboardImport is null ? null : _dashboardSharePrompts?.PickDashboardImportFile();
            if (path is null)
            {
                return;
            }

            // Only cancellation is caught and logged. Any other exception from the import goes out
            // to the command.
            try
            {
                // The null-forgiving operator holds here, because path can only be non-null when
                // _dashboardImport was non-null.
                await _dashboardImport!.ImportFromFileAsync(path, CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                _logger?.LogInformation("Importing the dashboard file {0} was canceled", path);
            }
        }

        /// <summary>
        /// Enabled only while CanExportDashboard holds, meaning an export service exists and a
        /// layout id is selected.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanExportDashboard))]
        private async Task ExportDashboardAsync()
        {
            if (_dashboardExport is null)
            {
                return;
            }

            // If the selected id matches no available layout, for example a stale id, nothing is
            // exported.
            var layout = AvailableLayouts.FirstOrDefault(layout => layout.Id == SelectedLayoutId);
            if (layout is not null)
            {
                await _dashboardExport.ExportAsync(layout, CancellationToken.None);
            }
        }

        /// <summary>
        /// Needs both an export service and a non-empty selected layout id.
        /// </summary>
        private bool CanExportDashboard() => _dashboardExport != null && !string.IsNullOrEmpty(SelectedLayoutId);

        /// <summary>
        /// Without a dashboard manager, the previous AvailableLayouts value is kept unchanged.
        /// </summary>
        private void RefreshAvailableLayouts()
        {
            if (_dashboardManager != null)
            {
                AvailableLayouts = _dashboardManager.AvailableLayouts;
            }
        }

        /// <summary>
        /// Reloads the layout list after every import, whatever the outcome holds.
        /// </summary>
        private void OnDashboardImported(object? sender, DashboardImportOutcome outcome) => RefreshAvailableLayouts();

        // ===== Dashboard Preview Methods =====

        [RelayCommand]
        private void ShowDashboardPreview() => PreviewView = DisplayPreviewView.Dashboard;

        [RelayCommand]
        private void ShowIdlePreview() => PreviewView = DisplayPreviewView.IdleScreen;

        /// <summary>
        /// Resolution the preview renders at. Taken from the frame producer's
        /// configuration once the device reports it, else from the dashboard
        /// presenter's frame configuration, else the fixed preview-only size.
        /// </summary>
        private (int Width, int Height) GetPreviewFrameSize()
        {
            // Preview-only has no device; its fixed geometry is the fallback.
            if (IsPreviewOnly)
            {
                return PreviewOnlySize;
            }

            // The producer when the device's capabilities have been accepted, else the
            // presenter that owns the device's renderer.
            var accepted = DeviceAdapter?.DisplayBundle?.FrameProducer.Configuration
                           ?? FindDashboardPresenter()?.FrameConfig;
            // Rejects a null configuration and any non-positive dimension. For example, a reported
            // 0x480 falls back to PreviewOnlySize.
            return accepted is { Width: > 0, Height: > 0 }
                ? (accepted.Width, accepted.Height)
                : PreviewOnlySize;
        }

        /// <summary>
        /// Records the requested size before calling the factory, so the size is stored even when
        /// no factory is set and null is returned.
        /// </summary>
        private IDashboardRenderService? CreateLiveRenderer()
        {
            var (width, height) = GetPreviewFrameSize();
            // Guards the factory against a non-positive size.
            if (width <= 0 || height <= 0)
            {
                return null;
            }

            _liveRendererSize = (width, height);
            return _livePreviewRendererFactory?.Create(width, height);
        }

        /// <summary>
        /// Rebuilds the live renderer when the preview size moves. For example, a renderer built at
        /// the preview-only size is disposed once the device reports its own configuration.
        /// </summary>
        private void EnsureLiveRenderer()
        {
            var (width, height) = GetPreviewFrameSize();
            // An invalid size never disposes the existing renderer; only a valid, different size
            // does.
            if (_liveRenderer is not null && width > 0 && height > 0 && (width, height) != _liveRendererSize)
            {
                _liveRenderer.Dispose();
                _liveRenderer = null;
            }

            // Creates a renderer on first use, after a size change, or after an earlier creation
            // returned null. The result may still be null.
            _liveRenderer ??= CreateLiveRenderer();
        }

        /// <summary>
        /// Resetting the clock means the next live session's sample telemetry starts again from
        /// zero elapsed time.
        /// </summary>
        private void StopLivePreview()
        {
            _liveTimer?.Stop();
            _liveClock.Reset();
            _liveRenderer?.Dispose();
            _liveRenderer = null;
            _isLiveFromGame = false;
        }

        /// <summary>
        /// Runs once per live tick. Telemetry comes from the fresh game frame, else the loaded
        /// sample generator at the elapsed time, else a fixed sample race state. It is sent to the
        /// wheel before any rendering, so the hardware gets data even while the preview renderer is
        /// not ready.
        /// </summary>
        internal void AdvanceLivePreview(TimeSpan elapsed)
        {
            if (!IsLivePreviewOn)
            {
                return;
            }

            var fresh = _telemetryDispatcher.GetFreshFrame();
            // Raises the status-text change only on a transition. For example, when a game starts
            // sending frames, the flag flips to true and the text is re-read once.
            if (_isLiveFromGame != (fresh is not null))
            {
                _isLiveFromGame = fresh is not null;
                OnPropertyChanged(nameof(PreviewStatusText));
            }

            var telemetry = fresh
                            ?? (SampleTelemetryGenerator.IsLoaded
                               ? SampleTelemetryGenerator.At(elapsed)
                               : SampleRaceState.Create());
            ShowOnWheel(telemetry);

            EnsureLiveRenderer();
            // A missing or uninitialised renderer skips this tick's picture; the next tick tries
            // again.
            if (_liveRenderer is not { IsInitialized: true })
            {
                return;
            }

            // The layout is set before every render, so a change of selection shows on the next
            // frame.
            _liveRenderer.PreviewLayoutId = SelectedLayoutKey;
            // A null frame leaves the previous preview image in place.
            if (_liveRenderer.RenderFrameForPreview(telemetry) is { } frame)
            {
                DashboardPreview = frame;
                IsPreviewAvailable = true;
            }
        }

        /// <summary>
        /// While live preview runs, the live path is used with the clock's elapsed time, so a
        /// refresh matches the running animation.
        /// </summary>
        private void RenderPreview()
        {
            if (IsLivePreviewOn)
            {
                AdvanceLivePreview(_liveClock.Elapsed);
                return;
            }

            // Not animating: render a single frame from the sample race state.
            RenderPreview(SampleRaceState.Create());
        }

        private void RenderPreview(TelemetryData telemetry)
        {
            try
            {
                // The wheel update and the render both run on the UI dispatcher.
                _uiDispatcher.Invoke(() =>
                {
                    // The wheel hardware renders from telemetry regardless of which
                    // rasteriser is drawn on screen.
                    ShowOnWheel(telemetry);

                    // Uses the long-lived static renderer, not the live one, for single frames.
                    if (GetStaticRenderer() is not { IsInitialized: true } renderer)
                    {
                        return;
                    }

                    renderer.PreviewLayoutId = SelectedLayoutKey;
                    if (renderer.RenderFrameForPreview(telemetry) is { } frame)
                    {
                        DashboardPreview = frame;
                        IsPreviewAvailable = true;
                    }
                });
            }
            catch
            {
                // Preview rendering should not throw to UI thread
            }
        }

        /// <summary>
        /// The renderer for a picture that is not animating, at the resolution the
        /// device runs at, held for the life of the ViewModel.
        /// Re-created only when that resolution changes.
        /// </summary>
        private IDashboardRenderService? GetStaticRenderer()
        {
            var (width, height) = GetPreviewFrameSize();

            // A size change disposes the old renderer and detaches its event before a new one is
            // built.
            if (_staticRenderer is not null && (width, height) != _staticRendererSize)
            {
                DisposeStaticRenderer();
            }

            // Creation happens only at a valid size. The size is stored with the renderer, so the
            // next call can spot a change.
            if (_staticRenderer is null && width > 0 && height > 0)
            {
                _staticRenderer = _livePreviewRendererFactory?.Create(width, height);
                _staticRendererSize = (width, height);

                if (_staticRenderer is not null)
                {
                    // Frames the renderer publishes later through PreviewFrameUpdated reach the
                    // preview through this handler.
                    _staticRenderer.PreviewFrameUpdated += OnStaticPreviewFrameUpdated;
                }
            }

            return _staticRenderer;
        }

        private void OnStaticPreviewFrameUpdated()
        {
            // Ignored while live preview runs, so static frames cannot overwrite the animated
            // ones.
            if (!IsLivePreviewOn && _staticRenderer?.LatestPreviewFrame is { } frame)
            {
                DashboardPreview = frame;
                IsPreviewAvailable = true;
            }
        }

        /// <summary>
        /// Detaches the handler before disposing, so the disposed renderer keeps no reference back
        /// to this ViewModel.
        /// </summary>
        private void DisposeStaticRenderer()
        {
            if (_staticRenderer is not null)
            {
                _staticRenderer.PreviewFrameUpdated -= OnStaticPreviewFrameUpdated;
            }

            _staticRenderer?.Dispose();
            _staticRenderer = null;
        }

        /// <summary>
        /// Matches the presenter by reference to this page's adapter. Returns null when no
        /// presenter is bound to it.
        /// </summary>
        private DashboardGameTelemetryPresenter? FindDashboardPresenter()
            => _telemetryDispatcher.GetPresenters()
                .OfType<DashboardGameTelemetryPresenter>()
                .FirstOrDefault(p => ReferenceEquals(p.Adapter, DeviceAdapter));

        /// <summary>
        /// Sends only the values that differ from the presenter's requested state, so unchanged
        /// settings cause no device calls.
        /// </summary>
        private async Task ApplyDisplaySettingsDeltaAsync(DashboardGameTelemetryPresenter presenter)
        {
            var (desiredBrightness, desiredTouchEnabled, desiredTargetFps) = presenter.RequestedDisplayState;
            // Clamping before the byte cast keeps out-of-range values from wrapping. For example,
            // 300 becomes 255 and -5 becomes 0.
            var brightness = (byte)Math.Clamp(DisplayBrightness, 0, 255);
            if (desiredBrightness != brightness)
            {
                presenter.SetBrightness(brightness);
            }

            if (desiredTouchEnabled != IsTouchEnabled)
            {
                presenter.SetTouchEnabled(IsTouchEnabled);
            }

            // Target FPS is the only awaited setter, and it runs after brightness and touch.
            var targetFps = EffectiveDisplayTargetFps;
            if (desiredTargetFps != targetFps)
            {
                await presenter.SetTargetFpsAsync(targetFps);
            }
        }

        /// <summary>
        /// Logs any failure of the device action instead of letting it fault the caller.
        /// </summary>
        private async Task ApplyAsync(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                _logger?.LogError("Failed to apply the display settings to the device: {Error}", ex);
            }
        }

        /// <summary>
        /// Records the current control values, changed by <paramref name="change"/>, as a
        /// draft edit under <paramref name="key"/>. A preview that holds no device has no settings.
        /// </summary>
        private void RecordEdit(string key, Func<DisplaySettingsSnapshot, DisplaySettingsSnapshot> change)
        {
            // Skips recording while initialising and while a snapshot restore writes the controls,
            // since those setters would otherwise record themselves as edits. It also skips for
            // preview-only pages and when there is no display.
            if (_isInitializing || _isRestoringSnapshot || IsPreviewOnly || !HasDisplay)
            {
                return;
            }

            // The change is applied to the current draft state and handed to Draft under the given
            // key.
            Draft.Edit(key, change(Draft.Current));
        }

        /// <summary>
        /// Every draft change refreshes the save-state properties and re-queries all four draft
        /// commands.
        /// </summary>
        private void OnDraftChanged(object? sender, EventArgs e)
        {
            OnPropertyChanged(nameof(HasUnsavedChanges));
            OnPropertyChanged(nameof(SaveStateText));
            SaveCommand.NotifyCanExecuteChanged();
            UndoCommand.NotifyCanExecuteChanged();
            RedoCommand.NotifyCanExecuteChanged();
            RevertCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Show a settings state on the controls without reading them as edits to make.
        /// </summary>
        internal Task ApplySnapshotAsync(DisplaySettingsSnapshot snapshot)
        {
            ArgumentNullException.ThrowIfNull(snapshot);

            // The flag is cleared in finally, so a throwing setter cannot leave edit recording
            // switched off.
            _isRestoringSnapshot = true;
            try
            {
                IsDisplayEnabled = snapshot.DisplayEnabled;
                DisplayBrightness = snapshot.Brightness;
                MjpegEnabled = snapshot.MjpegEnabled;
                PartialUpdatesEnabled = snapshot.PartialUpdatesEnabled;
                DisplayTargetFps = snapshot.TargetFps;
                IsTouchEnabled = snapshot.TouchEnabled;

                // Layout and colorway are applied only when the snapshot names a layout; otherwise
                // the current selection stays. The colorway is set after the layout.
                if (snapshot.DashboardLayoutId is { } layoutId)
                {
                    SelectedLayoutId = layoutId;
                    SelectedColorwayId = snapshot.DashboardColorwayId;
                }

                SelectIdleScreen(snapshot.IdleSelection);
            }
            finally
            {
                _isRestoringSnapshot = false;
            }

            // All work is synchronous, so the returned task has already completed.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Write the active profile, then make it the saved baseline.
        /// Hardware is already on this state, so nothing crosses the USB link.
        /// </summary>
        [RelayCommand(CanExecute = nameof(HasUnsavedChanges))]
        private async Task SaveAsync()
        {
            // Without a persistence id there is nowhere to write, so the save is reported as
            // failed.
            if (PersistenceDeviceId is not { } deviceId)
            {
                SaveFailed = true;
                return;
            }

            // Draft and wheel name are captured before the await. What is written and what is
            // marked saved are therefore the same snapshot.
            var snapshot = Draft.Current;
            var wheelName = WheelName;

            try
            {
                // Inside the update, the default profile is ensured first, then the snapshot is
                // stored into the active profile.
                var settings = await _devicePersistence.UpdateDeviceSettingsAsync(deviceId, s =>
                {
                    DisplayProfileCatalog.EnsureDefault(s, wheelName, DeviceDisplayStrings.Profile_DefaultNameFormat);
                    DisplayProfileCatalog.SaveActive(s, snapshot);
                });

                // On success, the returned settings replace the cache, the draft baseline moves to
                // the saved snapshot, and the list is rebuilt.
                _deviceSettings = settings;
                Draft.MarkSaved(snapshot);
                SaveFailed = false;
                ReplaceProfiles();
            }
            catch (Exception ex)
            {
                _logger?.LogError("Failed to save display settings for {DeviceId}: {Error}", deviceId, ex);
                SaveFailed = true;
            }
        }

        /// <summary>
        /// ApplySnapshotAsync finishes before it returns, so discarding its task loses nothing.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanUndo))]
        private void Undo() => _ = ApplySnapshotAsync(Draft.Undo());

        [RelayCommand(CanExecute = nameof(CanRedo))]
        private void Redo() => _ = ApplySnapshotAsync(Draft.Redo());

        [RelayCommand(CanExecute = nameof(HasUnsavedChanges))]
        private void Revert() => _ = ApplySnapshotAsync(Draft.Revert());

        /// <summary>
        /// CanExecute predicates for the Undo and Redo commands.
        /// </summary>
        private bool CanUndo() => Draft.CanUndo;

        private bool CanRedo() => Draft.CanRedo;

        /// <summary>
        /// Pointer reached the coalescing window's end - one dragged slider is one step.
        /// </summary>
        public void EndBrightnessDrag() => Draft.EndCoalescing();

        /// <summary>
        /// Stored settings with the default profile guaranteed to exist.
        /// Called when the device connects: a brand-new device has no profiles
        /// yet, and the default profile is what makes saving practical.
        /// Controls keep the values the device reported; nothing is applied,
        /// since connecting is not an edit.
        /// </summary>
        private async Task SeedDefaultProfileAsync(Guid deviceId)
        {
            // Records whether the device had no stored profiles before the local cache is given a
            // default.
            var wheelName = WheelName;
            var left = _deviceSettings.DisplayProfiles is not { Count: > 0 };

            // Gives the local cache a default profile first, even if the write below fails.
            DisplayProfileCatalog.EnsureDefault(_deviceSettings, wheelName, DeviceDisplayStrings.Profile_DefaultNameFormat);

            // Only a device that had no profiles is written to storage.
            if (left)
            {
                try
                {
                    var settings = await _devicePersistence.UpdateDeviceSettingsAsync(deviceId, s =>
                        DisplayProfileCatalog.EnsureDefault(s, wheelName, DeviceDisplayStrings.Profile_DefaultNameFormat));

                    // A null result from persistence keeps the locally ensured cache.
                    _deviceSettings = settings ?? _deviceSettings;
                }
                catch (Exception ex)
                {
                    _logger?.LogError("Failed to store the default display profile for {DeviceId}: {Error}", deviceId, ex);
                }
            }

            // Ensures the default again on whichever settings object is now cached, so the list
            // always includes it.
            DisplayProfileCatalog.EnsureDefault(_deviceSettings, wheelName, DeviceDisplayStrings.Profile_DefaultNameFormat);
            ReplaceProfiles();
        }

        private void ReplaceProfiles()
        {
            // The flag is raised while SelectedProfile is assigned, marking this change as a
            // rebuild rather than a user's profile choice.
            _isSwitchingProfile = true;
            try
            {
                // Null settings give an empty profile list.
                var stored = _deviceSettings?.DisplayProfiles ?? new List<DisplayProfile>();
                Profiles.Clear();
                foreach (var profile in stored)
                {
                    Profiles.Add(profile);
                }

                // Selects the profile whose id matches the active profile id, or null when none
                // matches.
                SelectedProfile = stored.FirstOrDefault(p => p.Id == _deviceSettings?.ActiveDisplayProfileId);
            }
            finally
            {
                _isSwitchingProfile = false;
            }
        }

        /// <summary>
        /// Marks the window while the switch is undecided, so the control cannot be
        /// changed again in the meantime.
        /// </summary>
        private async Task SwitchProfileAsync(DisplayProfile? from, DisplayProfile to)
        {
            // IsSwitchingProfile is the visible busy state; the _isSwitchingProfile field is the
            // separate flag used around selection writes.
            _switchTarget = to;
            IsSwitchingProfile = true;
            try
            {
                await RunProfileSwitchAsync(from, to);
            }
            finally
            {
                IsSwitchingProfile = false;
                _switchTarget = null;
            }
        }

        /// <summary>
        /// Save or revert the outgoing profile, make the incoming one active and loaded,
        /// then show its settings on the controls.
        /// </summary>
        private async Task RunProfileSwitchAsync(DisplayProfile? from, DisplayProfile to)
        {
            // If there is no device id, or the user declines to leave, the selection is put back
            // to the outgoing profile under the flag.
            if (PersistenceDeviceId is not { } deviceId || !await ConfirmLeaveAsync())
            {
                _isSwitchingProfile = true;
                SelectedProfile = from;
                _isSwitchingProfile = false;
                return;
            }

            try
            {
                // ConfirmLeaveAsync has already saved or discarded every settings change in
                // flight, so nothing of the previous profile is pending in the document.
                var settings = await _devicePersistence.UpdateDeviceSettingsAsync(deviceId, s =>
                    DisplayProfileCatalog.Activate(s, to.Id));

                _deviceSettings = settings;
            }
            catch (Exception ex)
            {
                _logger?.LogError("Failed to switch the display profile for {DeviceId}: {Error}", deviceId, ex);
                // On failure, the list is rebuilt from the unchanged cache, so the selection goes
                // back to the previously active profile.
                ReplaceProfiles();
                return;
            }

            ReplaceProfiles();
            // The target profile is expected in the returned settings; First throws if it is
            // absent.
            var stored = _deviceSettings!.DisplayProfiles.First(p => p.Id == to.Id);
            // Shows the incoming profile's stored settings, then makes them the draft baseline, so
            // they are not pending edits.
            await ApplySnapshotAsync(stored.Settings);
            Draft.Reset(stored.Settings);
        }

        /// <summary>
        /// Confirm leaving a page that holds unsaved changes. <see langword="true"/> lets
        /// the navigation proceed; <see langword="false"/> cancels it.
        /// </summary>
        /// <remarks>
        /// Without a dialog service the changes are discarded.
        /// </remarks>
        public async Task<bool> ConfirmLeaveAsync()
        {
            // With no unsaved changes, navigation proceeds at once.
            if (!Draft.IsDirty)
            {
                return true;
            }

            // Without a dialog service the choice is Discard.
            var choice = _confirmationDialogService is null
                ? SaveChangesChoice.Discard
                : await _confirmationDialogService.ConfirmSaveChangesAsync(
                    DeviceDisplayStrings.UnsavedDialog_Title,
                    DeviceDisplayStrings.UnsavedDialog_Message,
                    DeviceDisplayStrings.UnsavedDialog_Discard);

            switch (choice)
            {
                case SaveChangesChoice.Save:
                    // A save counts as success only if the draft is clean afterwards. A failed
                    // save leaves it dirty, which returns false and cancels the navigation.
                    await SaveAsync();
                    return !Draft.IsDirty;

                case SaveChangesChoice.Discard:
                    // Discarding puts the saved baseline back on the controls and resets the draft
                    // to it.
                    var saved = Draft.Saved;
                    await ApplySnapshotAsync(saved);
                    Draft.Reset(saved);
                    return true;

                // Any other choice keeps the user on the page.
                default:
                    return false;
            }
        }

        /// <summary>
        /// New profile, starting from the current controls (a copy of the active
        /// profile). Its name is assigned, so the rename editor opens on it.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanCreateProfile))]
        private async Task NewProfileAsync()
        {
            // Both a device id and cached settings are required, since the name below is derived
            // from the cache.
            if (PersistenceDeviceId is not { } deviceId || _deviceSettings is null)
            {
                return;
            }

            // The new name is computed from the cached settings before the update runs.
            var name = DisplayProfileCatalog.NextName(_deviceSettings, DeviceDisplayStrings.Profile_NewBaseName);
            var current = Draft.Current;

            try
            {
                // The new profile is created from the current draft state.
                var updated = await _devicePersistence.UpdateDeviceSettingsAsync(deviceId, s =>
                    DisplayProfileCatalog.Create(s, name, current));

                _deviceSettings = updated;
            }
            catch (Exception ex)
            {
                _logger?.LogError("Failed to create a display profile for {DeviceId}: {Error}", deviceId, ex);
                return;
            }

            ReplaceProfiles();

            // The new profile carries the current control values: keep them as the saved
            // baseline rather than reading the profile change back as a pending edit.
            Draft.Reset(current);

            // StartRenameProfile acts on SelectedProfile, which ReplaceProfiles has just set to
            // the active profile, and it does nothing for a default profile.
            StartRenameProfile();
        }

        [RelayCommand(CanExecute = nameof(CanModifySelectedProfile))]
        private void StartRenameProfile()
        {
            // The default profile cannot be renamed.
            if (SelectedProfile is not { IsDefault: false } profile)
            {
                return;
            }

            ProfileRenameText = profile.Name;
            ProfileNameError = null;
            IsRenamingProfile = true;
        }

        [RelayCommand(CanExecute = nameof(CanCommitRenameProfile))]
        private async Task CommitRenameProfileAsync()
        {
            // The editor is closed first, so every exit path below leaves it closed.
            IsRenamingProfile = false;

            if (PersistenceDeviceId is not { } deviceId || _deviceSettings is null
                || SelectedProfile is not { IsDefault: false } profile)
            {
                return;
            }

            // Comparison is ordinal, so a case-only change such as "Track" to "track" is still
            // written.
            var name = ProfileRenameText.Trim();
            if (string.Equals(name, profile.Name, StringComparison.Ordinal))
            {
                return;
            }

            try
            {
                var settings = await _devicePersistence.UpdateDeviceSettingsAsync(deviceId, s =>
                    DisplayProfileCatalog.Rename(s, profile.Id, name));

                _deviceSettings = settings;
            }
            catch (Exception ex)
            {
                _logger?.LogError("Failed to rename the display profile for {DeviceId}: {Error}", deviceId, ex);
                return;
            }

            ReplaceProfiles();
        }

        /// <summary>
        /// Commit is allowed only while renaming and while no name error is shown.
        /// </summary>
        private bool CanCommitRenameProfile() => IsRenamingProfile && ProfileNameError is null;

        [RelayCommand]
        private void CancelRenameProfile() => IsRenamingProfile = false;

        [RelayCommand(CanExecute = nameof(CanModifySelectedProfile))]
        private async Task DeleteProfileAsync()
        {
            // Only a non-default selected profile can be deleted.
            if (PersistenceDeviceId is not { } deviceId
                || SelectedProfile is not { IsDefault: false } profile)
            {
                return;
            }

            // Deleting the active profile makes its predecessor active in the document;
            // load that snapshot rather than leaving the deleted profile's values showing.
            if (!await ConfirmLeaveAsync())
            {
                return;
            }

            // Without a dialog service, deletion goes ahead without a confirmation prompt.
            var confirmed = _confirmationDialogService is null
                || await _confirmationDialogService.ConfirmDestructiveAsync(
                    DeviceDisplayStrings.Profile_DeleteTitle,
                    string.Format(CultureInfo.CurrentCulture, DeviceDisplayStrings.Profile_DeleteMessageFormat, profile.Name),
                    DeviceDisplayStrings.Profile_DeleteConfirm);
            if (!confirmed)
            {
                return;
            }

            // Filled by the update callback with what Delete returns. It stays null if the update
            // fails first.
            DisplayProfile? active = null;
            try
            {
                var updated = await _devicePersistence.UpdateDeviceSettingsAsync(deviceId, s =>
                    active = DisplayProfileCatalog.Delete(s, profile.Id));

                _deviceSettings = updated;
            }
            catch (Exception ex)
            {
                _logger?.LogError("Failed to delete the display profile for {DeviceId}: {Error}", deviceId, ex);
                return;
            }

            // Closes any open rename editor, since its profile may be the one just deleted.
            IsRenamingProfile = false;
            ReplaceProfiles();

            // When Delete names the profile that is now active, its settings are shown and become
            // the draft baseline.
            if (active is not null)
            {
                await ApplySnapshotAsync(active.Settings);
                Draft.Reset(active.Settings);
            }
        }

        // Points Ownership at the new device and resets the takeover state
        // when the device changes.
        partial void OnDeviceAdapterChanging(IUsbDeviceAdapter? value)
        {
            // The previous device's ownership event is detached before the reference is replaced.
            if (Ownership is { } previous)
            {
                previous.Changed -= OnOwnershipChanged;
            }

            // A null adapter leaves Ownership null; otherwise the ownership state for the new
            // adapter is subscribed below.
            Ownership = value is null ? null : OutputOwnershipState.For(value);

            if (Ownership is { } next)
            {
                next.Changed += OnOwnershipChanged;
            }
        }

        partial void OnDeviceAdapterChanged(IUsbDeviceAdapter? value)
        {
            // Takeover state starts over for each new adapter, and screen-ownership dependents are
            // notified.
            TakeoverState = DisplayTakeoverState.None;
            NotifyScreenOwnershipChanged();
        }

        /// <summary>
        /// Whenever HasDisplay flips, the wheel preview's availability is re-announced.
        /// </summary>
        partial void OnHasDisplayChanged(bool value) => NotifyWheelPreviewAvailability();
    }
}
