/*
 * Drives the lighting part of the UltraLink sub-page: while the page is active it listens for
 * device-settings and lighting-preference changes, and recomputes each encoder's lighting flags
 * from the adapter's LED map, its driven encoders and a resolved base ("lower") LED profile.
 * Opening the editor is asynchronous. Before its await, ConfigureEncoderLightingAsync snapshots
 * the navigation, device, connection and editor identity and claims `_lightingFocusRevision`;
 * afterwards it rechecks them and opens the editor only if none changed. Close and suspend bump
 * that revision to cancel an in-flight attach, and `_lightingAttachmentPending` stops preview
 * resumes and draft discards meanwhile. DisposeLighting clears all cached state so the next
 * refresh starts from scratch.
 */
using System.Collections.Frozen;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Led.Encoders;
using SimOs.Core.Led.Engine;
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Core.Led.Profiles;
using SimOs.Models;
using SimOs.Services;
using SimOs.ViewModels.Led;
using System.Windows.Media;

namespace SimOs.ViewModels;

public sealed partial class DeviceUltraLinkSubPageViewModel
{
    /// <summary>
    /// Holds a failure message when discarding a hidden draft fails; it is cleared when the editor
    /// opens, when the draft becomes clean, and on disposal.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLightingDraftRecoveryError))]
    public partial string LightingDraftRecoveryError { get; private set; }

    /// <summary>
    /// A missing editor counts as having no draft.
    /// </summary>
    public bool HasLightingDraft => LightingEditor?.IsDirty == true;

    /// <summary>
    /// A draft that exists while the editor panel is closed; only this state allows
    /// DiscardRetainedLightingDraftAsync to run.
    /// </summary>
    public bool HasHiddenLightingDraft => HasLightingDraft && !IsLightingEditorOpen;

    /// <summary>
    /// The error is only reported while the draft is hidden, and an empty string means no error.
    /// </summary>
    public bool HasLightingDraftRecoveryError =>
        HasHiddenLightingDraft && LightingDraftRecoveryError.Length > 0;

    /// <summary>
    /// `_lightingPreferences` and `_lightingPreviewService` may stay null, in which case
    /// RefreshLightingContext treats lighting as unavailable for every encoder.
    /// </summary>
    private void InitializeLightingServices(
        UltraLinkLightingPreferenceService preferences,
        LedEnginePreviewService previewService,
        LedMapRegistry maps,
        IProfileManager profiles,
        BasicLedProfileComposer basicComposer,
        SimOs.Core.GameTelemetry.TelemetryDispatcher telemetry,
        IConfirmationDialogService confirmation)
    {
        _lightingPreferences = preferences;
        _lightingPreviewService = previewService;
        _lightingMaps = maps;
        _lightingProfiles = profiles;
        _lightingBasicComposer = basicComposer;
        _lightingTelemetry = telemetry;
        _lightingConfirmation = confirmation;
    }

    /// <summary>
    /// Clearing the cached lower profile forces ResolveLightingLowerProfile to rebuild it on this
    /// visit. The store handlers are attached at most once, guarded by `_lightingStoreSubscribed`.
    /// </summary>
    private void BeginLightingNavigation()
    {
        _lightingRetained = false;
        _lightingLowerProfile = null;
        RefreshLightingContext();
        if (!_lightingStoreSubscribed)
        {
            _devicePersistence.DeviceSettingsUpdated += OnLightingDeviceSettingsUpdated;
            if (_lightingPreferences is not null)
                _lightingPreferences.Changed += OnCardDialLightingChanged;
            _lightingStoreSubscribed = true;
        }

        // An editor left open from a previous visit resumes its preview only when no attach is in
        // flight, because a pending attach resumes the preview itself when it completes.
        if (IsLightingEditorOpen && !_lightingAttachmentPending &&
            LightingEditor is { IsAvailable: true } openEditor)
            openEditor.Resume();
        OpenEditLightingIfAvailable();
    }

    private void SuspendLighting()
    {
        // Bumping the focus revision makes any in-flight ConfigureEncoderLightingAsync see a
        // mismatch after its await, so it does not open the editor.
        _lightingFocusRevision++;
        // A pending attach means the editor never finished opening, so the open flag is dropped
        // rather than left set for a half-attached editor.
        if (_lightingAttachmentPending)
            IsLightingEditorOpen = false;
        _lightingAttachmentPending = false;
        LightingEditor?.Suspend();
        if (_lightingStoreSubscribed)
        {
            _devicePersistence.DeviceSettingsUpdated -= OnLightingDeviceSettingsUpdated;
            if (_lightingPreferences is not null)
                _lightingPreferences.Changed -= OnCardDialLightingChanged;
            _lightingStoreSubscribed = false;
        }
    }

    internal async Task SuspendLightingForRetainedNavigationAsync()
    {
        // The retention flag is set before awaiting CleanupAsync, and ConfigureAwait(true) resumes
        // on the captured context.
        _lightingRetained = true;
        await CleanupAsync().ConfigureAwait(true);
    }

    internal void ReleaseLightingState()
    {
        // Clears retention and then tears everything down, which also drops any retained draft.
        _lightingRetained = false;
        DisposeLighting();
    }

    private void DisposeLighting()
    {
        SuspendLighting();
        var editor = LightingEditor;
        if (editor is not null)
        {
            // The handler is removed before disposal. Until LightingEditor is nulled,
            // OnLightingEditorPropertyChanged would still accept events from this editor.
            editor.PropertyChanged -= OnLightingEditorPropertyChanged;
            editor.Dispose();
        }
        LightingEditor = null;
        LightingDraftRecoveryError = string.Empty;
        _lightingMap = null;
        _lightingLowerProfile = _lightingSavedProfile = null;
        _lightingBasicSettings = null;
        _lightingMapClusters = null;
        _lightingDriven = Array.Empty<UltraLinkDrivenEncoder>();
        // With no remembered adapter id, the next RefreshLightingContext treats whatever adapter
        // it sees as new.
        _lightingAdapterId = null;
        IsLightingEditorOpen = false;
        LightingSegmentColors = System.Array.Empty<System.Windows.Media.Color>();
        DisposeCardDials();
    }

    private void RefreshLightingContext()
    {
        // The page does nothing while disposed or inactive. A missing prerequisite (non-USB
        // adapter, missing services, no LED map for the wheel's key) clears every row flag and
        // hides the editor without disposing it.
        if (_disposed || !_isNavigationActive)
            return;
        if (DeviceAdapter is not SimOsUsbDeviceAdapter adapter ||
            _lightingPreferences is null || _lightingPreviewService is null ||
            _lightingMaps?.TryGetLedMap(adapter.Wheel?.LedMapKey) is not { } map)
        {
            foreach (var row in Encoders)
            {
                row.HasLightingContribution = false;
                row.IsLightingProfileUnavailable = false;
                row.IsLightingStatusUnavailable = false;
                row.CanConfigureLighting = false;
            }
            RefreshCardDials(null, null, null);
            LightingEditor?.Suspend();
            IsLightingEditorOpen = false;
            return;
        }

        // A different adapter id means a different device, so all lighting state from the previous
        // one is discarded before continuing.
        if (_lightingAdapterId != adapter.Id)
        {
            DisposeLighting();
            _lightingAdapterId = adapter.Id;
            // Disposal detaches the store handlers; the page is still active, so they are attached
            // again.
            if (!_lightingStoreSubscribed)
            {
                _devicePersistence.DeviceSettingsUpdated += OnLightingDeviceSettingsUpdated;
                _lightingPreferences.Changed += OnCardDialLightingChanged;
                _lightingStoreSubscribed = true;
            }
        }
        _lightingMap = map;
        // Fresh status requires both adapter and device to report connected and a status to exist.
        // The `== true` comparisons treat a null connection state as not connected.
        _lightingActualFresh = adapter.IsConnected == true &&
            adapter.Device?.IsConnected == true &&
            adapter.UltralinkStatus is not null;
        // Only wheels that drive mode LEDs produce driven encoders; otherwise the list is empty
        // and no row gets a lighting contribution.
        _lightingDriven = UltraLinkModeLeds.DrivesModeLeds(adapter.Wheel)
            ? UltraLinkModeLeds.ResolveDrivenEncoders(
                map,
                adapter.UltralinkConfig,
                adapter.UltralinkStatus,
                adapter.Wheel)
            : Array.Empty<UltraLinkDrivenEncoder>();
        // Only driven encoders whose segments the overlay can address count. For example, three
        // driven encoders with one unaddressable give a set of two indexes.
        var drivenIndexes = _lightingDriven
            .Where(encoder => UltraLinkLightingOverlay.CanAddressSegments(map, encoder))
            .Select(encoder => encoder.EncoderIndex)
            .ToHashSet();
        // The lower profile is only looked up when at least one encoder contributes.
        var lowerProfile = drivenIndexes.Count > 0 ? ResolveLightingLowerProfile(adapter, map) : null;
        // CanConfigureLighting needs a contribution, a profile and fresh status. The two
        // "unavailable" flags say which of the latter two is missing, and
        // OpenLightingFromNavigationAsync uses them to choose its message.
        foreach (var row in Encoders)
        {
            row.HasLightingContribution = drivenIndexes.Contains(row.Index);
            row.IsLightingProfileUnavailable = row.HasLightingContribution && lowerProfile is null;
            row.IsLightingStatusUnavailable = row.HasLightingContribution &&
                !_lightingActualFresh;
            row.CanConfigureLighting = row.HasLightingContribution && lowerProfile is not null &&
                _lightingActualFresh;
        }
        RefreshCardDials(adapter, map, lowerProfile);

        var editor = LightingEditor;
        if (editor is null)
            return;
        // An editor bound to another preference device is hidden and suspended but not disposed,
        // since it may still hold a dirty draft.
        if (editor.DeviceId != adapter.LightingPreferenceDeviceId)
        {
            editor.Suspend();
            IsLightingEditorOpen = false;
            return;
        }
        // The open editor is closed when its selected encoder no longer contributes lighting.
        if (IsLightingEditorOpen && !drivenIndexes.Contains(editor.SelectedEncoderIndex))
            CloseLightingEditor();
        if (lowerProfile is not null)
        {
            editor.UpdateContext(map, lowerProfile, adapter.Wheel, _lightingDriven,
                _lightingActualFresh, CaptureLightingLabels());
            RefreshLightingDial();
        }
        // Without driven encoders or a base profile there is nothing to preview, so the editor is
        // suspended even if it was open.
        if (_lightingDriven.Count == 0 || lowerProfile is null)
        {
            editor.Suspend();
            IsLightingEditorOpen = false;
        }
        else if (IsLightingEditorOpen && !_lightingAttachmentPending)
        {
            editor.Resume();
        }
    }

    /// <summary>
    /// Resolves the live profile if the adapter reports one; otherwise it uses the selected saved
    /// profile or the map key's default, composed into a basic profile when basic mode is on.
    /// Non-live results are cached in the `_lighting*` fields.
    /// </summary>
    private LedProfile? ResolveLightingLowerProfile(SimOsUsbDeviceAdapter adapter, LedMap map)
    {
        var (liveProfile, _) = adapter.CurrentLiveLedProfile;
        if (liveProfile is not null)
            return liveProfile;
        var key = adapter.Wheel?.LedMapKey;
        if (string.IsNullOrWhiteSpace(key))
            return null;
        var selected = adapter.SelectedLedProfileId is { } selectedId
            ? _lightingProfiles?.GetProfileById(selectedId)
            : null;
        var savedProfile = selected ?? _lightingProfiles?.GetDefaultProfile(key);
        // A cache hit needs the same saved-profile instance, the same cluster collection instance,
        // the same basic flag and equal basic settings. Because the checks are by reference, a
        // reloaded but identical profile still triggers a rebuild.
        if (_lightingLowerProfile is not null &&
            ReferenceEquals(savedProfile, _lightingSavedProfile) &&
            ReferenceEquals(map.Clusters, _lightingMapClusters) &&
            adapter.IsBasicLedProfileEnabled == _lightingWasBasic &&
            Equals(adapter.BasicLedProfileSettings, _lightingBasicSettings))
        {
            return _lightingLowerProfile;
        }

        _lightingSavedProfile = savedProfile;
        _lightingMapClusters = map.Clusters;
        _lightingWasBasic = adapter.IsBasicLedProfileEnabled;
        // A copy of the settings is stored so the next Equals check compares against the values
        // used for this build.
        _lightingBasicSettings = adapter.BasicLedProfileSettings with { };
        // In basic mode, a null from the composer (or a missing composer) falls back to the saved
        // profile.
        _lightingLowerProfile = adapter.IsBasicLedProfileEnabled
            ? _lightingBasicComposer?.TryBuild(
                  key, map, adapter.BasicLedProfileSettings, adapter.Wheel?.WheelType)
              ?? savedProfile
            : savedProfile;
        return _lightingLowerProfile;
    }

    /// <summary>
    /// Maps (encoder index, mode index) to the mode's display name and skips blank names. For
    /// example, encoder 2 with modes "Rain" and " " yields only (2, 0) → "Rain".
    /// </summary>
    private Dictionary<(int Encoder, int Mode), string> CaptureLightingLabels()
    {
        var result = new Dictionary<(int, int), string>();
        foreach (var row in Encoders)
            for (var mode = 0; mode < row.ModeNames.Count; mode++)
            {
                var name = row.ModeNames[mode].Name;
                if (!string.IsNullOrWhiteSpace(name))
                    result[(row.Index, mode)] = name;
            }
        return result;
    }

    /// <summary>
    /// With no group id it prefers the encoder already selected in the editor, then the first
    /// configurable row. A group id picks the first driven encoder in that group (case-insensitive)
    /// and maps it to its row. It returns true only if the editor ends up open on that row.
    /// </summary>
    internal async Task<bool> OpenLightingFromNavigationAsync(string? groupId)
    {
        RefreshLightingContext();
        var encoder = groupId is null
            ? Encoders.FirstOrDefault(item => item.CanConfigureLighting &&
                item.Index == LightingEditor?.SelectedEncoderIndex) ??
                Encoders.FirstOrDefault(item => item.CanConfigureLighting)
            : _lightingDriven
                .Where(item => StringComparer.OrdinalIgnoreCase.Equals(item.GroupId, groupId))
                .Cast<UltraLinkDrivenEncoder?>()
                .FirstOrDefault() is { } driven
                ? Encoders.FirstOrDefault(item => item.Index == driven.EncoderIndex)
                : null;
        if (encoder?.CanConfigureLighting != true)
        {
            // The profile reason takes precedence over the status reason, and the generic message
            // covers the case where no row was found.
            ActionBlockedMessage = encoder?.IsLightingProfileUnavailable == true
                ? Resources.Strings.DeviceUltraLinkStrings.Lighting_ProfileUnavailable
                : encoder?.IsLightingStatusUnavailable == true
                    ? Resources.Strings.DeviceUltraLinkStrings.Lighting_StatusUnavailable
                    : Resources.Strings.DeviceUltraLinkStrings.Lighting_Unavailable;
            return false;
        }
        await ConfigureEncoderLightingAsync(encoder);
        return IsLightingEditorOpen && LightingEditor?.SelectedEncoderIndex == encoder.Index;
    }

    [RelayCommand]
    private async Task ConfigureEncoderLightingAsync(UltraLinkEncoderViewModel? encoder)
    {
        // Parameters that are not rows of this page are ignored.
        if (encoder is null || Encoders.All(item => item != encoder))
            return;
        // Refreshing first ensures the checks below see current flags and the current map.
        RefreshLightingContext();
        if (!encoder.CanConfigureLighting ||
            DeviceAdapter is not SimOsUsbDeviceAdapter adapter ||
            _lightingMap is not { } map ||
            _lightingPreferences is null || _lightingPreviewService is null ||
            ResolveLightingLowerProfile(adapter, map) is not { } basePreviewProfile)
        {
            return;
        }

        // An editor bound to another device is replaced unless it holds unsaved edits. Those edits
        // are kept, and the user is told the context changed instead.
        if (LightingEditor is { } staleEditor &&
            staleEditor.DeviceId != adapter.LightingPreferenceDeviceId)
        {
            if (staleEditor.IsDirty)
            {
                ActionBlockedMessage = Resources.Strings.DeviceUltraLinkStrings.Lighting_ContextChanged;
                return;
            }
            staleEditor.PropertyChanged -= OnLightingEditorPropertyChanged;
            staleEditor.Dispose();
            LightingEditor = null;
        }

        if (LightingEditor is null)
        {
            // Telemetry is passed as a factory that creates a new LiveTelemetrySource per call;
            // with no dispatcher the editor gets null.
            LightingEditor = new UltraLinkLightingEditorViewModel(
                _lightingPreferences,
                _lightingPreviewService,
                _lightingTelemetry is null
                    ? null
                    : () => new LiveTelemetrySource(_lightingTelemetry, _lightingTimeProvider));
            LightingEditor.PropertyChanged += OnLightingEditorPropertyChanged;
        }
        var editor = LightingEditor;

        // These values identify this request. Each is compared again after the await, and any
        // difference means the attach is stale.
        var navigation = _navigationGeneration;
        // Claiming a new focus revision makes any earlier in-flight request stale. A later open,
        // close or suspend bumps it again and invalidates this one.
        var focus = ++_lightingFocusRevision;
        var connectionGeneration = adapter.ConnectionGeneration;
        var preferenceId = adapter.LightingPreferenceDeviceId;
        var parentViewModel = DeviceViewModel;
        var deviceIdentity = adapter.Device;
        var mapKey = adapter.Wheel?.LedMapKey;
        // While this flag is set, navigation and refresh do not resume the preview, and discarding
        // drafts is disabled.
        _lightingAttachmentPending = true;
        try
        {
            await editor.AttachAsync(
                preferenceId, map, basePreviewProfile, adapter.Wheel,
                _lightingDriven, _lightingActualFresh, CaptureLightingLabels());
            // First gate: navigation, focus, connection, parent view model, device instance,
            // preference id, editor binding and row membership must all be unchanged across the
            // await.
            if (!IsCurrentNavigation(adapter, navigation) ||
                focus != _lightingFocusRevision ||
                connectionGeneration != adapter.ConnectionGeneration ||
                !ReferenceEquals(DeviceViewModel, parentViewModel) ||
                !ReferenceEquals(adapter.Device, deviceIdentity) ||
                adapter.LightingPreferenceDeviceId != preferenceId ||
                editor.DeviceId != preferenceId ||
                Encoders.All(item => item != encoder) ||
                !ReferenceEquals(LightingEditor, editor))
            {
                SuspendWithCurrentLightingEditorForRetention();
                return;
            }
            // Second gate, after a fresh refresh: the same map key and cluster instance, fresh
            // status, an available editor, and the encoder still driven.
            RefreshLightingContext();
            if (focus != _lightingFocusRevision ||
                !StringComparer.Ordinal.Equals(mapKey, adapter.Wheel?.LedMapKey) ||
                _lightingMap is not { } currentMap ||
                !ReferenceEquals(currentMap.Clusters, map.Clusters) ||
                !_lightingActualFresh || !editor.IsAvailable ||
                !_lightingDriven.Any(item => item.EncoderIndex == encoder.Index))
            {
                SuspendWithCurrentLightingEditorForRetention();
                return;
            }
            // The editor becomes visible only at this point, so the recovery error is cleared
            // because the draft is no longer hidden.
            editor.SelectedEncoderIndex = encoder.Index;
            EditingEncoder = encoder;
            IsLightingEditorOpen = true;
            LightingDraftRecoveryError = string.Empty;
            editor.ResumeAttachedPreview();
            RefreshLightingDial();
            // The opened event is not raised while `_openingEditLighting` is set.
            if (!_openingEditLighting)
                LightingEditorOpened?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            // Only the request that still owns the focus revision clears the pending flag. For
            // example, if request A took revision 5 and request B took 6 during A's await, A
            // finishing leaves B's pending flag set.
            if (focus == _lightingFocusRevision)
                _lightingAttachmentPending = false;
        }
    }

    [RelayCommand]
    private void CloseLightingEditor()
    {
        // Bumping the revision cancels any attach still awaiting.
        _lightingFocusRevision++;
        _lightingAttachmentPending = false;
        IsLightingEditorOpen = false;
        LightingEditor?.Suspend();
    }

    [RelayCommand(CanExecute = nameof(CanDiscardRetainedLightingDraft))]
    private async Task DiscardRetainedLightingDraftAsync()
    {
        if (!CanDiscardRetainedLightingDraft() || LightingEditor is not { } editor)
            return;
        LightingDraftRecoveryError = string.Empty;
        try
        {
            await editor.RevertCommand.ExecuteAsync(null).ConfigureAwait(true);
            // The page may have been disposed or the editor replaced during the await, so the
            // outcome is dropped.
            if (_disposed || !ReferenceEquals(LightingEditor, editor))
                return;
            if (editor.IsDirty || editor.HasError)
            {
                LightingDraftRecoveryError =
                    Resources.Strings.DeviceUltraLinkStrings.Lighting_DiscardFailed;
            }
            else
            {
                // Only the context-changed notice is cleared, since that message was raised
                // because of this dirty editor.
                if (ActionBlockedMessage ==
                    Resources.Strings.DeviceUltraLinkStrings.Lighting_ContextChanged)
                    ActionBlockedMessage = string.Empty;
                RefreshLightingContext();
            }
        }
        catch (Exception)
        {
            // A thrown revert is reported with the same failure message, but only if the editor is
            // still current.
            if (!_disposed && ReferenceEquals(LightingEditor, editor))
            {
                LightingDraftRecoveryError =
                    Resources.Strings.DeviceUltraLinkStrings.Lighting_DiscardFailed;
            }
        }
    }

    /// <summary>
    /// Discarding is disabled during an attach, when no hidden draft is dirty, while the editor is
    /// busy, or when the revert command itself cannot run.
    /// </summary>
    private bool CanDiscardRetainedLightingDraft() =>
        !_disposed && !_lightingAttachmentPending && HasHiddenLightingDraft &&
        LightingEditor is { IsBusy: false } editor &&
        editor.RevertCommand.CanExecute(null);

    private void OnLightingEditorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Events from an editor that is no longer current are ignored.
        if (!ReferenceEquals(sender, LightingEditor))
            return;
        // Each DraftAppearances change bumps `_lightingDraftRevision`.
        if (e.PropertyName == nameof(UltraLinkLightingEditorViewModel.DraftAppearances))
            _lightingDraftRevision++;
        // The draft properties are computed from IsDirty, so their change notifications are raised
        // here. A clean editor also clears any recovery error.
        if (e.PropertyName == nameof(UltraLinkLightingEditorViewModel.IsDirty))
        {
            OnPropertyChanged(nameof(HasLightingDraft));
            OnPropertyChanged(nameof(HasHiddenLightingDraft));
            OnPropertyChanged(nameof(HasLightingDraftRecoveryError));
            if (LightingEditor?.IsDirty != true)
                LightingDraftRecoveryError = string.Empty;
        }
        if (e.PropertyName is nameof(UltraLinkLightingEditorViewModel.IsDirty) or
            nameof(UltraLinkLightingEditorViewModel.IsBusy))
        {
            // IsDirty and IsBusy both feed CanDiscardRetainedLightingDraft, so the command is
            // re-queried on either.
            DiscardRetainedLightingDraftCommand.NotifyCanExecuteChanged();
        }
        // The preview colours, the selected encoder and the selected mode all feed the lighting
        // dial.
        if (e.PropertyName is nameof(UltraLinkLightingEditorViewModel.PreviewColors) or
            nameof(UltraLinkLightingEditorViewModel.SelectedEncoderIndex) or
            nameof(UltraLinkLightingEditorViewModel.SelectedAppearanceMode))
        {
            RefreshLightingDial();
        }
    }
}
