/*
 * Keeps the device display page's idle-screen choice in step with a shared screen library. It
 * builds the option list from two fixed entries plus the library's screens and runs the commands
 * that create, edit, duplicate, rename and delete custom screens. When a screen disappears, it
 * resets every selection that named it to the built-in screen. It also follows the device adapter,
 * its render service and the dashboard presenter, and from their state derives the preview status
 * message and the performance, layout and colorway pushes. The subscriptions held in
 * _subscribedRenderService and _subscribedGiveUpPresenter are swapped one at a time and are
 * released in Cleanup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using IdleScreenStrings = SimOs.Resources.Strings.DeviceDisplayStrings;
using DisplayStrings = SimOs.Resources.Strings.DeviceDisplayStrings;
using SimOs.Core.Display.IdleScreens;
using SimOs.Core.Display.Profiles;
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.State;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Display;
using static SimOs.Core.Display.UsbTreeWalker;
using SimOs.Core.GameTelemetry.Presenters;
using SimOs.Core.Logging;
using SimOs.Services;

namespace SimOs.ViewModels
{
    public partial class DeviceDisplaySubPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Rebuilds the idle-screen options after a shared library edit or deletion. A removed screen
        /// falls back to the built-in screen wherever it is still selected: the applied selection,
        /// the saved setting, and the unsaved edit.
        /// </summary>
        private void OnIdleScreenLibraryChanged()
        {
            // The whole reconciliation runs through the UI dispatcher, so the selection, the draft
            // and the option list are changed together on the dispatcher's thread.
            _uiDispatcher.Invoke(() =>
            {
                // RemovedIdleScreenIds returns a finished list, so resetting _idleScreenSelection
                // inside the loop cannot change what is being enumerated.
                foreach (Guid removedId in RemovedIdleScreenIds())
                {
                    // This is read before Draft.Rebase, because the rebase below can rewrite the
                    // saved selection to built-in, and then the check could no longer see that it
                    // named removedId.
                    bool savedSelectionWasRemoved = NamesIdleScreen(Draft.Saved.IdleSelection, removedId);
                    // The applied selection is not part of the draft, so it is reset here
                    // directly.
                    if (NamesIdleScreen(_idleScreenSelection, removedId))
                        _idleScreenSelection = IdleScreenSelection.BuiltIn;
                    // Each draft snapshot is mapped through this lambda; snapshots that name
                    // another screen, or no custom screen, are returned unchanged.
                    Draft.Rebase(snapshot => NamesIdleScreen(snapshot.IdleSelection, removedId)
                        ? snapshot.WithIdle(IdleScreenSelection.BuiltIn)
                        : snapshot);
                    // The store is written only when the saved setting named the removed screen.
                    // The task is discarded on purpose, because PersistIdleScreenFallbackAsync
                    // catches and logs its own failures.
                    if (savedSelectionWasRemoved)
                        _ = PersistIdleScreenFallbackAsync(removedId);
                }

                // Select the screen the editor just created.
                if (_pendingNewIdleScreenId is { } pendingId && _idleScreenLibrary?.Find(pendingId) is not null)
                {
                    // Cleared first, so a later library change cannot select the same new screen
                    // again. While the editor has not saved the screen, Find returns null and the
                    // id stays pending.
                    _pendingNewIdleScreenId = null;
                    var created = new IdleScreenSelection(IdleScreenChoice.Custom, pendingId);
                    _idleScreenSelection = created;
                    // Recorded as an unsaved edit under the "idle" key, the same key that the
                    // duplicate command uses.
                    RecordEdit("idle", snapshot => snapshot.WithIdle(created));
                }

                // The rebuild comes after every selection change above, so SelectedIdleScreen
                // resolves to the new screen or to the fallback, and the display then receives
                // that final choice.
                RebuildIdleScreenOptions();
                ApplyIdleScreenToDisplay();
            });
        }

        /// <summary>
        /// Only a Custom selection can name a screen, so the built-in and black-screen selections
        /// never match.
        /// </summary>
        private static bool NamesIdleScreen(IdleScreenSelection selection, Guid screenId) =>
            selection.Choice == IdleScreenChoice.Custom && selection.CustomScreenId == screenId;

        /// <summary>
        /// Gathers the custom ids of the applied, saved and draft selections, removes duplicates,
        /// and keeps those the library cannot find. Example: if the applied and saved selections
        /// name A, the draft names B, and the library holds only B, the result is [A]. With no
        /// library at all, every custom id counts as removed.
        /// </summary>
        private List<Guid> RemovedIdleScreenIds() =>
            new[] { _idleScreenSelection, Draft.Saved.IdleSelection, Draft.Current.IdleSelection }
                .Where(selection => selection.Choice == IdleScreenChoice.Custom)
                .Select(selection => selection.CustomScreenId)
                .OfType<Guid>()
                .Distinct()
                .Where(id => _idleScreenLibrary?.Find(id) is null)
                .ToList();

        /// <summary>
        /// The device a fallback is saved for: the live adapter, otherwise the loaded settings.
        /// </summary>
        private Guid? PersistenceDeviceId =>
            DeviceAdapter?.Id ?? _deviceSettings?.DeviceId;

        /// <summary>
        /// Persists the "built-in" fallback after an idle screen is deleted. Read-modify-write against
        /// the store, never from <see cref="_deviceSettings"/>, which may be stale.
        /// </summary>
        private async Task PersistIdleScreenFallbackAsync(Guid removedScreenId)
        {
            // With no adapter and no loaded settings there is no device to write to; the in-memory
            // fallback has already been applied by the caller.
            if (PersistenceDeviceId is not { } deviceId)
                return;

            try
            {
                // The store hands the current stored settings to the delegate, so the replacement
                // works on fresh data rather than on the cached copy.
                DeviceSettings? updated = await _devicePersistence.UpdateDeviceSettingsAsync(
                    deviceId,
                    settings => DisplayProfileCatalog.ReplaceRemovedIdleScreen(settings, removedScreenId));
                // The returned settings replace the cache; the result is typed as nullable and is
                // stored as it comes back.
                _deviceSettings = updated;
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, because the caller discards this task and
                // an exception would otherwise go unobserved.
                _logger?.LogError("Failed to save the idle screen fallback for {DeviceId}: {Error}",
                    deviceId, ex);
            }
        }

        /// <summary>
        /// Whether the command is enabled comes from CanManageIdleScreens; the body checks the
        /// library and the launcher again before it uses them.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanManageIdleScreens))]
        private void NewIdleScreen()
        {
            // Both services are needed: the library receives the screen later, and the launcher
            // opens the editor.
            if (_idleScreenLibrary is null || _idleScreenEditorLauncher is null)
                return;
            // The new document is not saved here; it exists only in the editor until the editor
            // saves it.
            IdleScreenDocument screen = IdleScreenDocument.CreateEmpty(NextIdleScreenName());
            // The id is remembered so that OnIdleScreenLibraryChanged selects the screen once it
            // shows up in the library.
            _pendingNewIdleScreenId = screen.Id;
            OpenIdleScreenEditor(screen);
        }

        [RelayCommand(CanExecute = nameof(IsCustomIdleScreenSelected))]
        private void EditIdleScreen()
        {
            // Does nothing when the selected option is not a custom screen, or when the library no
            // longer holds it.
            if (FindSelectedCustomIdleScreen() is { } screen)
                OpenIdleScreenEditor(screen);
        }

        /// <summary>
        /// Duplicates the selected screen into a new, selected screen.
        /// </summary>
        [RelayCommand(CanExecute = nameof(IsCustomIdleScreenSelected))]
        private void DuplicateIdleScreen()
        {
            // Needs both the library and a custom screen that still exists; otherwise the command
            // is a no-op.
            if (_idleScreenLibrary is null
                || FindSelectedCustomIdleScreen() is not { } source)
            {
                return;
            }

            // The record copy receives a fresh version-7 id, and so does each layer, so the copy
            // shares no ids with its source. Its other members are carried over by the with
            // expression.
            IdleScreenDocument copy = source with
            {
                Id = Guid.CreateVersion7(),
                Name = string.Format(CultureInfo.CurrentCulture,
                    IdleScreenStrings.IdleScreen_CopyNameFormat, source.Name),
                Layers = source.Layers.Select(layer => layer with { Id = Guid.CreateVersion7() }).ToArray()
            };
            // The selection points at the copy's id, not at the source.
            var duplicated = new IdleScreenSelection(IdleScreenChoice.Custom, copy.Id);
            // The selection is set before Save, so any rebuild that follows the save already
            // treats the copy as selected.
            _idleScreenSelection = duplicated;
            _idleScreenLibrary.Save(copy);
            RecordEdit("idle", snapshot => snapshot.WithIdle(duplicated));
        }

        [RelayCommand(CanExecute = nameof(IsCustomIdleScreenSelected))]
        private void StartRenameIdleScreen()
        {
            if (FindSelectedCustomIdleScreen() is not { } screen)
                return;
            // Seeds the rename box with the current name, so the user edits it rather than typing
            // it from scratch.
            IdleScreenRenameText = screen.Name;
            IsRenamingIdleScreen = true;
        }

        [RelayCommand(CanExecute = nameof(CanCommitRenameIdleScreen))]
        private void CommitRenameIdleScreen()
        {
            // Rename mode ends before any check, so the box closes even if the screen has vanished
            // in the meantime.
            IsRenamingIdleScreen = false;
            if (_idleScreenLibrary is null || FindSelectedCustomIdleScreen() is not { } screen)
                return;
            // Trimming runs after CanCommitRenameIdleScreen has already rejected blank text, so
            // the result is never empty.
            string name = IdleScreenRenameText.Trim();
            // The comparison is ordinal, so a change of case alone is saved. Example: " Track "
            // trims to "Track" and is not saved when the name is already "Track".
            if (!string.Equals(name, screen.Name, StringComparison.Ordinal))
                _idleScreenLibrary.Save(screen with { Name = name });
        }

        [RelayCommand]
        private void CancelRenameIdleScreen() => IsRenamingIdleScreen = false;

        [RelayCommand(CanExecute = nameof(IsCustomIdleScreenSelected))]
        private async Task DeleteIdleScreenAsync()
        {
            if (_idleScreenLibrary is null || FindSelectedCustomIdleScreen() is not { } screen)
                return;
            // Without a dialog service the screen is deleted with no prompt; a declined dialog
            // stops the deletion.
            if (_confirmationDialogService is not null && !await _confirmationDialogService.ConfirmDestructiveAsync(
                    IdleScreenStrings.IdleScreen_DeleteTitle,
                    string.Format(CultureInfo.CurrentCulture,
                        IdleScreenStrings.IdleScreen_DeleteMessageFormat, screen.Name)))
            {
                return;
            }

            // The library raises Changed; the fallback and option list follow in OnIdleScreenLibraryChanged.
            await _idleScreenLibrary.DeleteAsync(screen.Id);
        }

        /// <summary>
        /// Blank or whitespace-only text keeps the commit command disabled.
        /// </summary>
        private bool CanCommitRenameIdleScreen() => !string.IsNullOrWhiteSpace(IdleScreenRenameText);

        /// <summary>
        /// Works from the option shown in the list, not from _idleScreenSelection. It returns null
        /// when the option is not custom, the library is missing, or the screen is gone.
        /// </summary>
        private IdleScreenDocument? FindSelectedCustomIdleScreen() =>
            SelectedIdleScreen?.Selection is { Choice: IdleScreenChoice.Custom, CustomScreenId: { } id }
                ? _idleScreenLibrary?.Find(id)
                : null;

        /// <summary>
        /// Builds a default name that is unique regardless of case.
        /// </summary>
        private string NextIdleScreenName()
        {
            // With no library the set is empty, so the first candidate uses n = 1.
            HashSet<string> existing = _idleScreenLibrary?.Screens
                .Select(screen => screen.Name)
                .ToHashSet(StringComparer.CurrentCultureIgnoreCase) ?? [];
            // Starts one past the count and counts up. Example: with two screens it formats 3
            // first, and if that name is taken it tries 4. The loop ends because the set of names
            // is finite.
            int n = existing.Count + 1;
            while (true)
            {
                string candidate = string.Format(CultureInfo.CurrentCulture,
                    IdleScreenStrings.IdleScreen_NewNameFormat, n);
                if (!existing.Contains(candidate))
                    return candidate;
                n++;
            }
        }

        private void OpenIdleScreenEditor(IdleScreenDocument screen)
        {
            // The editor canvas takes the live presenter's frame size and falls back to 800 by 480
            // when there is no presenter or no frame configuration.
            SharedFrameConfiguration? sizing = FindDashboardPresenter()?.FrameConfig;
            _idleScreenEditorLauncher?.Open(screen, sizing?.Width ?? 800,
                sizing?.Height ?? 480);
        }

        private void RebuildIdleScreenOptions()
        {
            // The built-in entry is always first, so the options[0] fallback below is the built-in
            // screen.
            var options = new List<IdleScreenOption>
            {
                new(IdleScreenSelection.BuiltIn, IdleScreenStrings.IdleScreen_BuiltIn),
                new(new IdleScreenSelection(IdleScreenChoice.BlackScreen), IdleScreenStrings.IdleScreen_BlackScreen)
            };
            if (_idleScreenLibrary is not null)
            {
                // Custom screens follow in the order the library lists them, each labelled with
                // its current name.
                options.AddRange(_idleScreenLibrary.Screens.Select(screen =>
                    new IdleScreenOption(
                        new IdleScreenSelection(IdleScreenChoice.Custom, screen.Id),
                        screen.Name)));
            }

            // The flag stays raised only while the two properties are assigned, and finally lowers
            // it even if a setter throws.
            _isRebuildingIdleScreenOptions = true;
            try
            {
                IdleScreenOptions = options;
                // Matching uses selection equality. When the applied selection is not in the list,
                // for example a custom screen while no library is present, the built-in entry is
                // chosen, so the result is never null.
                SelectedIdleScreen = options.FirstOrDefault(option => option.Selection == _idleScreenSelection)
                    ?? options[0];
            }
            finally
            {
                _isRebuildingIdleScreenOptions = false;
            }
        }

        /// <summary>
        /// Falls back to the first option and then to the current value, so an empty option list
        /// leaves the selection unchanged.
        /// </summary>
        private void SelectIdleScreen(IdleScreenSelection selection)
        {
            // Always a catalog instance, never a transient option object.
            SelectedIdleScreen = IdleScreenOptions.FirstOrDefault(option => option.Selection == selection)
                ?? IdleScreenOptions.FirstOrDefault()
                ?? SelectedIdleScreen;
        }

        private void ApplyIdleScreenToDisplay()
        {
            // Without a render service there is nothing to draw the idle screen with, so the
            // preview is cleared.
            IDashboardRenderService? render = DeviceAdapter?.DisplayBundle?.RenderService;
            if (render is null)
            {
                IdleScreenPreview = null;
                return;
            }

            DashboardGameTelemetryPresenter? presenter = FindDashboardPresenter();
            if (presenter is not null)
            {
                // A live presenter receives the selection and applies it itself, instead of this
                // code writing to the render service.
                presenter.ApplyIdleScreenSelection(_idleScreenSelection);
            }
            else
            {
                // No live presenter owns this device - apply directly so switching to a
                // disconnected device's row still adopts its idle screen in the preview.
                _idleScreenSelection.ApplyTo(render);
            }

            // A snapshot is taken only once the renderer is initialized; until then the preview
            // shows nothing.
            IdleScreenPreview = render.IsInitialized ? render.RenderIdleScreenSnapshot() : null;
        }

        private void OnDeviceViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // ConnectionState or AdapterId changed on the DeviceViewModel, so the adapter
            // and its per-device services may have changed
            if (e.PropertyName == nameof(ViewModels.DeviceViewModel.ConnectionState) ||
                e.PropertyName == nameof(ViewModels.DeviceViewModel.AdapterId))
            {
                // The refresh runs through the UI dispatcher whichever thread raised the change.
                _uiDispatcher.Invoke(RefreshDeviceAdapter);
            }
        }

        private void RefreshDeviceAdapter()
        {
            // With no device row there is no AdapterId to look up.
            if (DeviceViewModel == null)
                return;

            IDeviceManagerService? deviceManager = ResolveDeviceManagerService();
            // Null when the manager cannot be resolved or holds no adapter with that id.
            DeviceAdapter = deviceManager?.GetUsbDeviceAdapterById(DeviceViewModel.AdapterId);

            if (DeviceAdapter == null)
            {
                // With no adapter, both subscriptions are dropped and the status flags are reset;
                // HasDisplay and the screen-type flags keep their last values.
                UnsubscribeFromActiveRenderService();
                UnsubscribeFromPresenterGiveUp();
                DisplaySettingsUnavailable = false;
                IsPhysicalDisplayIdle = false;
                NotifyPreviewStatusChanged();
                return;
            }

            // These values are worked out from the adapter before any presenter is consulted, so
            // they hold even when no presenter runs.
            HasDisplay = DashboardDisplaySupport.HasDashboardDisplay(DeviceAdapter);
            SupportsTouchInput = HasDisplay && DashboardDisplaySupport.OffersDashboardTouch(DeviceAdapter);
            // IsMpro and VoCoreFeatures are read from the adapter's frame producer, so they stay
            // false and null when the adapter has no display bundle.
            IsMProScreen = DeviceAdapter.DisplayBundle?.FrameProducer.IsMpro ?? false;
            ScreenFeatures = DeviceAdapter.DisplayBundle?.FrameProducer.VoCoreFeatures;

            DashboardGameTelemetryPresenter? presenter = FindDashboardPresenter();

            if (presenter != null)
            {
                // A live presenter clears the unavailable flag; without one, the flag keeps
                // whatever value an earlier apply left.
                DisplaySettingsUnavailable = false;
            }

            // Subscribing to a null presenter is a no-op, so an earlier presenter stays subscribed
            // until a different one appears.
            SubscribeToPresenterGiveUp(presenter);
            RefreshPhysicalDisplayState(presenter);
            // The screen counts as VoCore when the presenter detected one or the frame producer
            // reports MPro.
            IsVoCoreScreen = presenter?.DetectedDisplayType == DisplayType.VoCore || IsMProScreen;
            IsUsbd480NxScreen = presenter?.DetectedDisplayType == DisplayType.Usbd480Nx;
            // A live presenter knows whether the panel has touch. Without one, keep the
            // device-level answer.
            SupportsTouchInput = HasDisplay
                && DashboardDisplaySupport.OffersDashboardTouch(DeviceAdapter)
                && presenter?.DetectedDisplayHasTouch != false;

            // Settings are pushed only when both a presenter and loaded settings exist; the task
            // is discarded.
            if (presenter != null && _deviceSettings != null)
            {
                // Apply the effective settings to the live presenter.
                _ = ApplyDisplaySettingsDeltaAsync(presenter);
            }

            // The preview is rendered before the render service subscription, which then delivers
            // any later frames.
            RenderPreview();

            SubscribeToActiveRenderService();
            ApplyIdleScreenToDisplay();
            NotifyWheelPreviewAvailability();
        }

        private void SubscribeToActiveRenderService()
        {
            IDashboardRenderService? render = DeviceAdapter?.DisplayBundle?.RenderService;
            // Subscribing to the same service again is skipped, so the handler is never attached
            // twice.
            if (render == null || ReferenceEquals(render, _subscribedRenderService))
                return;

            // The previous service is released first, which also clears its PreviewRequested flag.
            UnsubscribeFromActiveRenderService();
            // Opt in: the render service hands over its finished frames only while this flag is set.
            render.PreviewRequested = true;
            render.PreviewFrameUpdated += OnPreviewFrameUpdated;
            _subscribedRenderService = render;
        }

        private void UnsubscribeFromActiveRenderService()
        {
            if (_subscribedRenderService == null)
                return;

            _subscribedRenderService.PreviewFrameUpdated -= OnPreviewFrameUpdated;
            _subscribedRenderService.PreviewRequested = false;
            _subscribedRenderService = null;
        }

        private void OnPreviewFrameUpdated()
        {
            // While live preview is on, frames from the render service are ignored.
            if (IsLivePreviewOn)
                return;

            // Only a frame that is present updates the preview and marks it as available.
            if (_subscribedRenderService?.LatestPreviewFrame is { } frame)
            {
                DashboardPreview = frame;
                IsPreviewAvailable = true;
            }
        }

        private void SubscribeToPresenterGiveUp(DashboardGameTelemetryPresenter? presenter)
        {
            // A null presenter or the one already subscribed leaves the existing subscription as
            // it is.
            if (presenter == null || ReferenceEquals(presenter, _subscribedGiveUpPresenter))
                return;

            // The old presenter's handlers are detached before the new one is attached.
            UnsubscribeFromPresenterGiveUp();
            presenter.DisplayProcessGaveUp += OnPresenterDisplayProcessGaveUp;
            // Also follow the presenter's give-up, display and idle state.
            presenter.PropertyChanged += OnPresenterPropertyChanged;

            // Assign directly, without dispatching.
            _subscribedGiveUpPresenter = presenter;
            // The current state is read once at subscription time, so a give-up that happened
            // earlier is not missed.
            DisplayProcessGaveUp = presenter.HasDisplayProcessGivenUp;
            DisplayUnavailableReason = presenter.UnavailableReason;
            RefreshPhysicalDisplayState(presenter);
        }

        private void UnsubscribeFromPresenterGiveUp()
        {
            if (_subscribedGiveUpPresenter == null)
                return;

            _subscribedGiveUpPresenter.DisplayProcessGaveUp -= OnPresenterDisplayProcessGaveUp;
            _subscribedGiveUpPresenter.PropertyChanged -= OnPresenterPropertyChanged;
            _subscribedGiveUpPresenter = null;
        }

        private void OnPresenterDisplayProcessGaveUp()
        {
            // The reason is read before dispatching and defaults to HandlerFailure when no
            // presenter is subscribed any more.
            DisplayUnavailableReason reason = _subscribedGiveUpPresenter?.UnavailableReason
                ?? DisplayUnavailableReason.HandlerFailure;
            // The state changes and the status notification run through the UI dispatcher.
            _uiDispatcher.Invoke(() =>
            {
                DisplayUnavailableReason = reason;
                DisplayProcessGaveUp = true;
                NotifyPreviewStatusChanged();
            });
        }

        /// <summary>
        /// Catches the presenter giving up or recovering through paths that do not raise the
        /// give-up event.
        /// </summary>
        private void SyncGiveUpState()
        {
            DashboardGameTelemetryPresenter? presenter = _subscribedGiveUpPresenter;
            // Acts only when the presenter's flag differs from the local one, which covers both a
            // give-up and a recovery.
            if (presenter is null || presenter.HasDisplayProcessGivenUp == DisplayProcessGaveUp)
                return;

            // The reason is set before the flag, matching the order used in
            // OnPresenterDisplayProcessGaveUp.
            DisplayUnavailableReason = presenter.UnavailableReason;
            DisplayProcessGaveUp = presenter.HasDisplayProcessGivenUp;
            RefreshPhysicalDisplayState(presenter);
        }

        private void OnPresenterPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Each property is handled on the UI dispatcher. The IsIdle refresh uses the currently
            // subscribed presenter, not the sender.
            if (e.PropertyName == nameof(DashboardGameTelemetryPresenter.HasDisplayProcessGivenUp))
                _uiDispatcher.Invoke(SyncGiveUpState);
            else if (e.PropertyName == nameof(DashboardGameTelemetryPresenter.IsDisplayInitialized))
                _uiDispatcher.Invoke(OnPresenterDisplayStartedOrStopped);
            else if (e.PropertyName == nameof(DashboardGameTelemetryPresenter.IsIdle))
                _uiDispatcher.Invoke(() => RefreshPhysicalDisplayState(_subscribedGiveUpPresenter));
        }

        /// <summary>
        /// Refreshes the preview and the wheel-preview availability when the presenter's display
        /// starts or stops.
        /// </summary>
        private void OnPresenterDisplayStartedOrStopped()
        {
            // Display start or stop can change both the preview and whether the wheel preview is
            // offered.
            RenderPreview();
            NotifyWheelPreviewAvailability();
        }

        private void RefreshPhysicalDisplayState(DashboardGameTelemetryPresenter? presenter)
        {
            // No presenter, or a presenter that is not idle, means the physical display is not
            // idle.
            IsPhysicalDisplayIdle = presenter?.IsIdle == true;
            NotifyPreviewStatusChanged();
        }

        /// <summary>
        /// Detaches this page from its device and resets it to default state; every handler
        /// attached elsewhere is removed here.
        /// </summary>
        public void Cleanup()
        {
            // The wheel preview is turned off before live preview is stopped.
            IsPreviewOnWheel = false;

            // The flag is raised only while IsLivePreviewOn is set to false, and finally lowers it
            // even if that setter throws.
            _isCleaningUp = true;
            try
            {
                IsLivePreviewOn = false;
            }
            finally
            {
                _isCleaningUp = false;
            }

            // Stopping the live preview and disposing the static renderer come before the
            // subscriptions are removed.
            StopLivePreview();

            DisposeStaticRenderer();

            _liveTimer = null;

            // Stops device row changes from triggering RefreshDeviceAdapter after cleanup.
            if (DeviceViewModel != null)
                DeviceViewModel.PropertyChanged -= OnDeviceViewModelPropertyChanged;

            UnsubscribeFromPresenters();

            UnsubscribeFromDashboardManager();
            UnsubscribeFromDashboardTrust();
            UnsubscribeFromIdleScreenLibrary();
            UnsubscribeFromActiveRenderService();
            UnsubscribeFromPresenterGiveUp();

            // Drop the departing device's draft and reset the visible controls to defaults.
            Draft.Changed -= OnDraftChanged;
            // A new draft built from null settings replaces the old one, and the handler is moved
            // across to it so the old draft no longer reaches this page.
            Draft = new DisplaySettingsDraft(DisplaySettingsSnapshot.FromSettings(null));
            Draft.Changed += OnDraftChanged;
            // The handler is called by hand because replacing the draft does not raise Changed.
            OnDraftChanged(Draft, EventArgs.Empty);

            DashboardPreview = null;
            IdleScreenPreview = null;
            DeviceAdapter = null;
            DisplaySettingsUnavailable = false;
            IsPhysicalDisplayIdle = false;

            // The cached settings are cleared last, after the draft has been reset.
            _deviceSettings = null;
        }

        /// <summary>
        /// The checks run in order and the first match wins. Example: a disconnected device with
        /// output disabled shows the disconnected message. Nothing is shown without a display or a
        /// preview.
        /// </summary>
        private string GetPreviewStatusInfoBarMessage()
        {
            if (!HasDisplay || !IsPreviewAvailable)
                return string.Empty;

            if (IsDeviceDisconnected())
                return DisplayStrings.Preview_StatusDisconnected;

            if (!IsDisplayEnabled)
                return DisplayStrings.Preview_StatusOutputDisabled;

            // Both DisplaySettingsUnavailable and DisplayProcessGaveUp lead to the same
            // unavailable message.
            if (DisplaySettingsUnavailable)
                return DisplayStrings.Preview_StatusUnavailable;

            if (DisplayProcessGaveUp)
                return DisplayStrings.Preview_StatusUnavailable;

            if (IsPhysicalDisplayIdle)
                return DisplayStrings.Preview_StatusIdle;

            if (IsDifferentLayoutLive())
                return DisplayStrings.Preview_StatusDifferentLayout;

            return string.Empty;
        }

        /// <summary>
        /// Only these two states count as disconnected, and a missing device row counts as
        /// connected.
        /// </summary>
        private bool IsDeviceDisconnected() => DeviceViewModel?.ConnectionState is
            DeviceConnectionState.NotConnected or DeviceConnectionState.Disconnected;

        /// <summary>
        /// True when the dashboard live on the screen is not the one selected here.
        /// </summary>
        private bool IsDifferentLayoutLive()
        {
            // Compares layout ids, not composed keys with a colorway.
            string? selected = SelectedLayoutId;
            // The presenter's feed key is split to its layout id. Without a presenter or a feed,
            // the dashboard manager's current layout is used.
            string? live = FindDashboardPresenter()?.RenderService.FeedLayoutId is { } feed
                ? DashboardColorways.SplitKey(feed).LayoutId
                : _dashboardManager?.CurrentLayout.Id;
            // An empty selected or live id never counts as a difference; the comparison is
            // ordinal.
            return !string.IsNullOrEmpty(selected)
                && !string.IsNullOrEmpty(live)
                && !selected.Equals(live, StringComparison.Ordinal);
        }

        private void NotifyPreviewStatusChanged()
        {
            // Both properties come from the same state, so they are raised together.
            OnPropertyChanged(nameof(PreviewStatusInfoBarMessage));
            OnPropertyChanged(nameof(ShowPreviewStatusInfoBar));
        }

        private void ApplyPerformanceToggleChange(string key, Func<DisplaySettingsSnapshot, DisplaySettingsSnapshot> change)
        {
            // Toggles are neither recorded nor applied during initialization or in preview-only
            // mode.
            if (_isInitializing || IsPreviewOnly)
                return;

            RecordEdit(key, change);
            // After the edit, so the apply below already carries it.
            ApplyAsync(async () =>
            {
                // A presenter receives both toggles and then the effective target frame rate.
                DashboardGameTelemetryPresenter? presenter = FindDashboardPresenter();
                if (presenter != null)
                {
                    await presenter.SetPerformanceTogglesAsync(MjpegEnabled, PartialUpdatesEnabled);
                    await presenter.SetTargetFpsAsync(EffectiveDisplayTargetFps);
                    return;
                }

                // Without a presenter, only the adapter's toggle flags are set; the frame rate is
                // not pushed on this path.
                if (DeviceAdapter != null)
                {
                    DeviceAdapter.DisplayMjpegEnabled = MjpegEnabled;
                    DeviceAdapter.DisplayPartialUpdatesEnabled = PartialUpdatesEnabled;
                    return;
                }

                // With neither a presenter nor an adapter, the change is recorded but cannot reach
                // the display, so the settings are marked unavailable.
                DisplaySettingsUnavailable = true;
            });
        }

        /// <summary>
        /// The layout and colorway key to push to the live presenter.
        /// </summary>
        private string? SelectedLayoutKey => !string.IsNullOrEmpty(SelectedLayoutId)
            ? DashboardColorways.ComposeKey(SelectedLayoutId, SelectedColorwayId)
            : SelectedLayoutId;

        /// <summary>
        /// The key goes to the presenter only when one is live; the preview and status are
        /// refreshed either way, because a layout change can change IsDifferentLayoutLive.
        /// </summary>
        private void ApplyLayoutSelection()
        {
            DashboardGameTelemetryPresenter? presenter = FindDashboardPresenter();
            if (presenter != null)
                presenter.DeviceLayoutId = SelectedLayoutKey;

            RenderPreview();
            NotifyPreviewStatusChanged();
        }

        /// <summary>
        /// Populates <see cref="AvailableColorways"/> for <see cref="SelectedLayoutId"/>.
        /// <paramref name="selectFirst"/> re-chooses the first colorway - used when the layout itself
        /// changes, so a value stored for the previous layout cannot leak across.
        /// </summary>
        private void RefreshAvailableColorways(bool selectFirst = false)
        {
            // The layout is looked up by SelectedLayoutId in AvailableLayouts.
            DashboardLayout? layout = AvailableLayouts.FirstOrDefault(layout => layout.Id == SelectedLayoutId);
            if (layout is null)
            {
                // An unknown layout empties the colorway list and leaves SelectedColorwayId
                // unchanged.
                AvailableColorways = [];
                return;
            }

            string? previous = SelectedColorwayId;
            AvailableColorways = layout.Colorways;

            // Keeps the previous colorway when selectFirst is false and the layout still offers
            // it; otherwise takes the first, or null when the layout has none. Example: the
            // previous colorway is "dark" and the new layout offers only "light", so "light" is
            // chosen.
            string? next = !selectFirst && layout.Colorways.Any(colorway => colorway.Id == previous)
                ? previous
                : layout.Colorways.FirstOrDefault()?.Id;

            // Assigning the layout itself must not count as a user change, or switching layouts in
            // the middle of an edit would be remembered as the colorway being reset to the default.
            _isSettingDefaultColorway = true;
            try
            {
                // The flag is lowered in finally, even if the setter throws.
                SelectedColorwayId = next;
            }
            finally
            {
                _isSettingDefaultColorway = false;
            }
        }
    }
}
