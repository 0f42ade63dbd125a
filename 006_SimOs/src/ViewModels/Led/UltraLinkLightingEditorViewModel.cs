/*
 * Edits per-mode lighting for the UltraLink-driven encoders of one attached device and keeps an
 * isolated LED preview of the unsaved draft. AttachAsync resets state when the device changes.
 * UpdateContext and RefreshSelection rebuild the encoder and mode choices. LoadLatestAsync fills
 * the committed snapshot and the draft through AcceptCommitted and ReplaceDraft. Edits from the
 * shared Segment editor are written into the draft, and UpdateDirty compares the draft with the
 * loaded baseline. RefreshPreview then builds an overlay profile from the committed snapshot plus
 * the draft and pushes it to the isolated preview service. A generation counter discards async
 * results after a device switch or disposal, and the _selecting flag stops change handlers from
 * reacting to programmatic selection changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Models.Data.Commands.Led;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Led;
using SimOs.Core.Led.Encoders;
using SimOs.Core.Led.Engine;
using SimOs.Core.Led.Profiles;
using SimOs.Models;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels.Led;

/// <summary>Owns UltraLink lighting availability, preview, and revision-protected saves.</summary>
public sealed partial class UltraLinkLightingEditorViewModel : ObservableObject, IDisposable
{
    private readonly UltraLinkLightingPreferenceService _preferences;
    private readonly LedEnginePreviewService _preview;
    private readonly Func<IPreviewTelemetrySource>? _previewSourceFactory;
    /// <summary>
    /// Captured on the constructing thread; OnDispatcher marshals preference events and preview
    /// frames back onto it.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// A missing key means that mode uses the defaults from CurrentAppearance, so removing an entry
    /// is how a mode goes back to defaults.
    /// </summary>
    private readonly Dictionary<(int EncoderIndex, int ModePosition), UltraLinkModeAppearance> _draft = new();
    private IReadOnlyList<UltraLinkDrivenEncoder> _encoders = Array.Empty<UltraLinkDrivenEncoder>();
    /// <summary>
    /// Snapshot the draft was last rebuilt from; UpdateDirty compares against it, and SaveAsync
    /// passes it to the preference service together with the draft.
    /// </summary>
    private UltraLinkLightingSnapshot? _baseline;
    /// <summary>
    /// Newest accepted snapshot; AcceptCommitted refuses any snapshot whose enabled or appearance
    /// revision is lower than this one.
    /// </summary>
    private UltraLinkLightingSnapshot? _committed;
    private IReadOnlyDictionary<(int EncoderIndex, int Mode), string>? _labels;
    private LedMap? _map;
    private LedProfile? _lowerProfile;
    private Wheel? _wheel;
    /// <summary>
    /// Created by the factory in Resume and disposed in Suspend.
    /// </summary>
    private IPreviewTelemetrySource? _ownedSource;
    /// <summary>
    /// Incremented on device change and in Dispose; async operations capture it and drop their
    /// results once IsCurrent fails.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Incremented by every Suspend, so AttachAsync can tell that a suspend happened while it
    /// awaited the load and skip resuming.
    /// </summary>
    private long _activityRevision;
    /// <summary>
    /// True during programmatic selection changes; the change handlers and RefreshPreview check it
    /// to avoid re-entry and intermediate previews.
    /// </summary>
    private bool _selecting;
    private bool _loaded;
    private bool _disposed;
    private bool _enabledSaving;
    /// <summary>
    /// Blocks Resume after an attach that asked not to resume, until ResumeAttachedPreview clears
    /// it.
    /// </summary>
    private bool _previewResumeDeferred;
    /// <summary>
    /// Encoder, mode and segment last loaded into Segment; HydrateSegment skips reloading while
    /// this matches and the segment content is equal, so in-progress edits are not reloaded over.
    /// </summary>
    private (int EncoderIndex, int Mode, int Segment)? _hydratedSelection;

    /// <summary>Segment editor shared by the entire UltraLink Lighting configuration surface.</summary>
    public UltraLinkSegmentEditorViewModel Segment { get; } = new();

    /// <summary>Creates the isolated UltraLink lighting editor.</summary>
    public UltraLinkLightingEditorViewModel(
        UltraLinkLightingPreferenceService preferences,
        LedEnginePreviewService sharedPreviewService,
        Func<IPreviewTelemetrySource>? previewSourceFactory = null)
    {
        ArgumentNullException.ThrowIfNull(preferences);
        ArgumentNullException.ThrowIfNull(sharedPreviewService);
        _preferences = preferences;
        // The editor works on its own isolated instance and disposes it in Dispose, not the shared
        // service passed in.
        _preview = sharedPreviewService.CreateIsolated();
        _previewSourceFactory = previewSourceFactory;
        // Both subscriptions are removed again in Dispose.
        _preferences.Changed += OnPreferenceChanged;
        Segment.Changed += OnSegmentChanged;
    }

    /// <summary>Device identifier.</summary>
    public Guid DeviceId { get; private set; }

    /// <summary>Committed UltraLink preference state.</summary>
    public UltraLinkLightingSnapshot? Committed => _committed;

    /// <summary>Editable appearances used as the isolated preview source only.</summary>
    public IReadOnlyList<UltraLinkModeAppearance> DraftAppearances => _draft.Values.ToArray();

    /// <summary>Available encoder names; selection availability is updated independently.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<UltraLinkLightingChoice> Encoders { get; private set; } = Array.Empty<UltraLinkLightingChoice>();

    /// <summary>Available modes of the selected encoder.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CopyToAllModesCommand))]
    public partial IReadOnlyList<UltraLinkLightingChoice> Modes { get; private set; } = Array.Empty<UltraLinkLightingChoice>();

    /// <summary>Selected encoder index, or -1 when none is selectable.</summary>
    [ObservableProperty] private int selectedEncoderIndex = -1;

    /// <summary>Selected mode position, or -1 when none is selectable.</summary>
    [ObservableProperty] private int selectedAppearanceMode = -1;

    /// <summary>Whether the selected mode rather than the actual mode is currently previewed.</summary>
    [ObservableProperty] private bool isModePreviewEnabled;

    /// <summary>Active/Inactive segment selector.</summary>
    [ObservableProperty] private int selectedSegmentIndex;

    /// <summary>Fixed segment choices.</summary>
    public IReadOnlyList<UltraLinkLightingChoice> Segments { get; } = new[]
    {
        new UltraLinkLightingChoice(0, DeviceUltraLinkStrings.Lighting_ActiveSegment),
        new UltraLinkLightingChoice(1, DeviceUltraLinkStrings.Lighting_InactiveSegments)
    };

    /// <summary>Authoritative lighting enable state.</summary>
    [ObservableProperty]
    public partial bool IsLightingEnabled { get; private set; } = true;

    /// <summary>True while storage or command work owns the editor.</summary>
    [ObservableProperty]
    public partial bool IsBusy { get; private set; }

    /// <summary>True when editable state differs from the loaded baseline.</summary>
    [ObservableProperty]
    public partial bool IsDirty { get; private set; }

    /// <summary>True while the editor's isolated preview is active.</summary>
    [ObservableProperty]
    public partial bool IsActive { get; private set; }

    /// <summary>True when the selected encoder's current mode is fresh enough to show.</summary>
    [ObservableProperty]
    public partial bool IsActualModeFresh { get; private set; }

    /// <summary>True when the selected device can drive and address UltraLink modes.</summary>
    [ObservableProperty]
    public partial bool IsAvailable { get; private set; }

    /// <summary>Accessibility/status text for recoverable storage failures.</summary>
    [ObservableProperty]
    public partial string ErrorMessage { get; private set; } = string.Empty;

    /// <summary>True when an error message is present.</summary>
    public bool HasError => ErrorMessage.Length > 0;

    /// <summary>Isolated preview colors.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<RgbColor> PreviewColors { get; private set; } = Array.Empty<RgbColor>();

    /// <summary>Match the app-level ephemeral Express Mode override used by protocol-derived LED browsing.</summary>
    [ObservableProperty] private bool expressModeOnly;

    /// <summary>Radio-group index: 1 previews the selected mode, 0 the actual mode.</summary>
    public int PreviewChoiceIndex
    {
        get => IsModePreviewEnabled ? 1 : 0;
        // Any value other than 1 selects the actual mode.
        set => IsModePreviewEnabled = value == 1;
    }

    /// <summary>Last known current mode for the selected encoder, or 0 when unknown.</summary>
    public int ActualMode => _encoders.FirstOrDefault(encoder => encoder.EncoderIndex == SelectedEncoderIndex).CurrentMode;

    /// <summary>Accessible current-mode text.</summary>
    public string ActualModeText => !IsActualModeFresh ? DeviceUltraLinkStrings.Lighting_ActualStale : ActualMode switch
    {
        > 0 => _labels?.GetValueOrDefault((SelectedEncoderIndex, ActualMode - 1)) is { Length: > 0 } label
            ? string.Format(CultureInfo.CurrentCulture, DeviceUltraLinkStrings.Lighting_ActualNamedFormat, ActualMode, label)
            : string.Format(CultureInfo.CurrentCulture, DeviceUltraLinkStrings.Lighting_ActualFormat, ActualMode),
        _ => DeviceUltraLinkStrings.Lighting_ActualUnknown
    };

    /// <summary>Fresh current mode, or null when no ordinary mode is known.</summary>
    public int? ActualModeNumber => IsActualModeFresh && ActualMode > 0 ? ActualMode : (int?)null;

    /// <summary>Mode requested for isolated preview, or -1 for the actual mode.</summary>
    public int PreviewedMode => IsModePreviewEnabled && SelectedAppearanceMode >= 0
        ? SelectedAppearanceMode
        : -1;

    /// <summary>True while editing and storage commands may run.</summary>
    public bool CanEdit => IsAvailable && _loaded && !IsBusy;

    /// <summary>True while the global setting is loaded and has no in-flight toggle.</summary>
    public bool CanToggle => IsAvailable && _loaded && !_enabledSaving;

    /// <summary>Attach the editor to a device and auto-load only when attaching to a new device.</summary>
    public async Task AttachAsync(Guid deviceId, LedMap map, LedProfile lowerProfile, Wheel? wheel,
        IReadOnlyList<UltraLinkDrivenEncoder> encoders, bool actualModeFresh = true,
        IReadOnlyDictionary<(int EncoderIndex, int Mode), string>? labels = null,
        bool resumePreview = true)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // When resumePreview is false, the preview is suspended here and stays blocked until
        // ResumeAttachedPreview runs.
        _previewResumeDeferred = !resumePreview;
        if (_previewResumeDeferred) Suspend();
        // A full reset happens for a different device or when no baseline was ever loaded;
        // reattaching the same loaded device keeps the unsaved draft.
        if (DeviceId != deviceId || _baseline is null)
        {
            Suspend();
            // Bumping the generation makes any load or save still in flight for the previous
            // device ignore its result.
            _generation++;
            DeviceId = deviceId;
            _loaded = false;
            IsBusy = false;
            _enabledSaving = false;
            ErrorMessage = string.Empty;
            _baseline = _committed = null;
            _draft.Clear();
            _hydratedSelection = null;
            IsDirty = false;
            // The guard keeps the selection handlers from refreshing against the old context while
            // both selections are cleared.
            _selecting = true;
            SelectedEncoderIndex = SelectedAppearanceMode = -1;
            _selecting = false;
        }
        UpdateContext(map, lowerProfile, wheel, encoders, actualModeFresh, labels);
        // Captured after UpdateContext, so the preview resumes only if no device change, disposal
        // or Suspend happened during the load.
        var generation = _generation;
        var activityRevision = _activityRevision;
        // Also retries here after an earlier failed load, because _loaded is only set on success.
        if (!_loaded) await LoadLatestAsync();
        if (resumePreview && IsCurrent(generation) && activityRevision == _activityRevision) Resume();
    }

    /// <summary>Update per-device projection context without discarding an unsaved draft.</summary>
    public void UpdateContext(LedMap map, LedProfile lowerProfile, Wheel? wheel,
        IReadOnlyList<UltraLinkDrivenEncoder> encoders, bool actualModeFresh,
        IReadOnlyDictionary<(int EncoderIndex, int Mode), string>? labels = null)
    {
        ArgumentNullException.ThrowIfNull(lowerProfile);
        ArgumentNullException.ThrowIfNull(encoders);
        // Read before the encoders are replaced, so a change of the device's fresh current mode
        // can be detected below.
        var previousActualMode = ActualModeNumber;
        _map = map;
        _lowerProfile = lowerProfile;
        _wheel = wheel;
        // Copied so that later changes to the caller's list do not alter the editor's state.
        _encoders = encoders.ToArray();
        _labels = labels;
        IsActualModeFresh = actualModeFresh;
        // Choices are sorted by the wheel's display number but keep the raw encoder index as their
        // value.
        var choices = encoders.Select(encoder => (
                encoder.EncoderIndex,
                Display: Wheel.EncoderDisplayNumberOf(wheel, encoder.EncoderIndex)))
            .OrderBy(encoder => encoder.Display)
            .Select(encoder => new UltraLinkLightingChoice(
                encoder.EncoderIndex,
                string.Format(CultureInfo.CurrentCulture, DeviceUltraLinkStrings.Lighting_EncoderFormat, encoder.Display)))
            .ToArray();
        var previousEncoder = SelectedEncoderIndex;
        _selecting = true;
        // Reassigned only when the content differs, which avoids needless change notifications to
        // the view.
        if (!Encoders.SequenceEqual(choices)) Encoders = choices;
        // Keeps the previous encoder when it still exists; otherwise it takes the first entry in
        // the caller's order, not the first displayed choice, or -1 when the list is empty.
        SelectedEncoderIndex = encoders.Any(encoder => encoder.EncoderIndex == previousEncoder)
            ? previousEncoder
            : encoders.Count == 0 ? -1 : encoders[0].EncoderIndex;
        // A new encoder clears the mode so RefreshSelection picks a default. On the same encoder,
        // a changed fresh actual mode makes the editor follow it: for example, a change from 2 to
        // 3 turns mode preview off and selects position 2.
        if (previousEncoder != SelectedEncoderIndex) SelectedAppearanceMode = -1;
        else if (previousActualMode is { } previousMode &&
                 ActualModeNumber is { } actualMode &&
                 actualMode != previousMode) { IsModePreviewEnabled = false; SelectedAppearanceMode = actualMode - 1; }
        // Handlers were suppressed above, so the mode list and the preview are rebuilt once here.
        _selecting = false;
        RefreshSelection();
    }

    internal void ResumeAttachedPreview()
    {
        _previewResumeDeferred = false;
        Resume();
    }

    /// <summary>Activate the isolated UltraLink preview stream.</summary>
    public void Resume()
    {
        // Repeated calls do nothing while already active, and without a map there is nothing to
        // preview.
        if (_disposed || _previewResumeDeferred || IsActive || _map is null) return;
        IsActive = true;
        _preview.BufferChanged += OnPreviewChanged;
        // Without a factory the telemetry source is left as is, which after Suspend is the idle
        // source.
        _ownedSource = _previewSourceFactory?.Invoke();
        if (_ownedSource is not null) _preview.TelemetrySource = _ownedSource;
        // Pushes the current profile immediately instead of waiting for the next edit.
        RefreshPreview();
    }

    /// <summary>Stop preview/source work while leaving the editor alive.</summary>
    public void Suspend()
    {
        // Runs even when already suspended, so every call invalidates a pending resume in
        // AttachAsync.
        _activityRevision++;
        IsActive = false;
        _preferences.ClearPreview(this, DeviceId);
        _preview.BufferChanged -= OnPreviewChanged;
        // The idle source is installed before the owned source is disposed, so the preview never
        // reads from a disposed source.
        _preview.TelemetrySource = new IdlePreviewTelemetrySource();
        (_ownedSource as IDisposable)?.Dispose();
        _ownedSource = null;
    }

    /// <summary>Save the global enable change immediately and revision-safely.</summary>
    public async Task SetLightingEnabledAsync(bool enabled)
    {
        // Skipped while a toggle is already saving, before loading, or when the encoder is
        // unavailable.
        if (!CanToggle || _disposed) return;
        var generation = _generation;
        _enabledSaving = true;
        // CanToggle is computed, so its change has to be announced by hand.
        OnPropertyChanged(nameof(CanToggle));
        ErrorMessage = string.Empty;
        try
        {
            var result = await _preferences.SetEnabledAsync(DeviceId, enabled);
            // The result passes through AcceptCommitted, which ignores it if a newer revision
            // already arrived.
            if (IsCurrent(generation)) AcceptCommitted(result);
        }
        catch (Exception)
        {
            if (IsCurrent(generation)) ErrorMessage = DeviceUltraLinkStrings.Lighting_SaveFailed;
        }
        finally
        {
            // After a device change, AttachAsync has already reset these flags, so a stale toggle
            // leaves them alone.
            if (IsCurrent(generation)) { _enabledSaving = false; OnPropertyChanged(nameof(CanToggle)); }
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Nothing has been loaded, so there is no baseline for the service to compare against.
        if (_baseline is null) return;
        var generation = _generation;
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var result = await _preferences.SaveAppearancesAsync(DeviceId, _baseline, DraftAppearances);
            if (IsCurrent(generation))
            {
                AcceptCommitted(result);
                // Rebuilt from _committed rather than from the result, because a newer snapshot
                // may already have arrived through Changed. For example, with a result at revision
                // 5 and a committed snapshot at 6, the draft follows 6.
                ReplaceDraft(_committed ?? result);
            }
        }
        catch (Exception exception)
        {
            // A conflict exception gets its own message so the user knows to revert and reload.
            if (IsCurrent(generation)) ErrorMessage = exception is UltraLinkAppearanceConflictException
                ? DeviceUltraLinkStrings.Lighting_SaveConflict
                : DeviceUltraLinkStrings.Lighting_SaveFailed;
        }
        finally { if (IsCurrent(generation)) IsBusy = false; }
    }

    /// <summary>
    /// Unlike CanEdit, this does not require IsAvailable.
    /// </summary>
    private bool CanSave() => IsDirty && _loaded && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRevert))]
    private Task RevertAsync() => LoadLatestAsync();

    /// <summary>
    /// Needs only an attached device, so a failed initial load can be retried through Revert.
    /// </summary>
    private bool CanRevert() => !IsBusy && !_disposed && DeviceId != Guid.Empty;

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void RestoreDefaults()
    {
        // Removing the entry makes the mode use the defaults; if the baseline had an entry for it,
        // the draft becomes dirty.
        _draft.Remove((SelectedEncoderIndex, SelectedAppearanceMode));
        HydrateSegment();
        UpdateDirty();
        RefreshPreview();
    }

    [RelayCommand(CanExecute = nameof(CanCopyToAllModes))]
    private void CopyToAllModes()
    {
        var source = CurrentAppearance();
        foreach (var mode in Modes)
        {
            if (mode.Value == SelectedAppearanceMode) continue;
            // Each target keeps its own ModePosition and gets CopyPayload results instead of the
            // source's segment instances.
            _draft[(SelectedEncoderIndex, mode.Value)] = source with
            {
                ModePosition = mode.Value,
                Active = source.Active?.CopyPayload(),
                Inactive = source.Inactive?.CopyPayload()
            };
        }
        UpdateDirty();
        RefreshPreview();
    }

    /// <summary>
    /// Copying needs at least one mode other than the selected one.
    /// </summary>
    private bool CanCopyToAllModes() => CanEdit && Modes.Count > 1;

    /// <summary>Move one draft mode appearance with its exact payload while preserving the position slot.</summary>
    public void MoveModeAppearance(int encoderIndex, int fromIndex, int toIndex)
    {
        // Only positions between the two indexes shift. For a move from 1 to 3, entries [a1,a2,a3]
        // become [a2,a3,a1] at positions 1 to 3.
        if (!_loaded || fromIndex == toIndex || fromIndex < 0 || toIndex < 0) return;
        var first = Math.Min(fromIndex, toIndex);
        var last = Math.Max(fromIndex, toIndex);
        var payloads = Enumerable.Range(first, last - first + 1)
            .Select(position => _draft.GetValueOrDefault((encoderIndex, position)))
            .ToList();
        var moved = payloads[fromIndex - first];
        payloads.RemoveAt(fromIndex - first);
        payloads.Insert(toIndex - first, moved);
        for (var i = 0; i < payloads.Count; i++)
        {
            var position = first + i;
            var payload = payloads[i];
            // Positions without an entry (defaults) move too, which removes the key at their new
            // position.
            if (payload is null) _draft.Remove((encoderIndex, position));
            else _draft[(encoderIndex, position)] = payload with { ModePosition = position };
        }
        // Forces Segment to reload, because the selected position may now hold different content.
        _hydratedSelection = null;
        HydrateSegment();
        UpdateDirty();
        RefreshPreview();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Calling Dispose again does nothing.
        if (_disposed) return;
        Suspend();
        _disposed = true;
        // Invalidates pending loads and saves so their continuations touch nothing.
        _generation++;
        _preferences.Changed -= OnPreferenceChanged;
        Segment.Changed -= OnSegmentChanged;
        Segment.Dispose();
        _preview.Dispose();
    }

    private async Task LoadLatestAsync()
    {
        var generation = _generation;
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var snapshot = await _preferences.LoadAsync(DeviceId);
            // A stale result is dropped here, and the finally block also leaves IsBusy to the
            // newer operation.
            if (!IsCurrent(generation)) return;
            AcceptCommitted(snapshot);
            // Called directly because AcceptCommitted will not replace the draft while IsBusy is
            // true; this is what makes Revert discard unsaved edits.
            ReplaceDraft(_committed ?? snapshot);
            // Set only on success, so a failed load leaves the editor unable to edit and open to a
            // retry.
            _loaded = true;
        }
        catch (Exception)
        {
            if (IsCurrent(generation)) ErrorMessage = DeviceUltraLinkStrings.Lighting_LoadFailed;
        }
        finally
        {
            // _loaded is not observable, so the command states are refreshed explicitly.
            if (IsCurrent(generation)) { IsBusy = false; NotifyCommands(); }
        }
    }

    private bool IsCurrent(long generation) => !_disposed && generation == _generation;

    private void OnPreferenceChanged(UltraLinkLightingSnapshot snapshot)
    {
        // Events may arrive on another thread; the device filter is checked after marshalling,
        // against the DeviceId current at that moment.
        OnDispatcher(() => { if (snapshot.DeviceId == DeviceId) AcceptCommitted(snapshot); });
    }

    private void AcceptCommitted(UltraLinkLightingSnapshot snapshot)
    {
        // Rejected if either revision goes backwards; equal revisions are accepted.
        if (_committed is not null &&
            (snapshot.EnabledRevision < _committed.EnabledRevision || snapshot.AppearanceRevision < _committed.AppearanceRevision))
            return;
        // The draft follows an outside update only when it is clean, no work is running, and the
        // appearance revision is newer. With baseline 4 and incoming 5, a clean draft is replaced,
        // while a dirty draft keeps its edits and only the committed state moves on.
        var acceptsCleanCurrentDeviceUpdate = !IsDirty && !IsBusy &&
                                              (_baseline is null || snapshot.AppearanceRevision > _baseline.AppearanceRevision);
        _committed = snapshot;
        IsLightingEnabled = snapshot.Enabled;
        OnPropertyChanged(nameof(Committed));
        if (acceptsCleanCurrentDeviceUpdate) ReplaceDraft(snapshot);
        RefreshPreview();
    }

    private void ReplaceDraft(UltraLinkLightingSnapshot snapshot)
    {
        // Also becomes the new baseline, so later dirty checks compare against this snapshot.
        _baseline = snapshot;
        _draft.Clear();
        foreach (var appearance in snapshot.Appearances)
            _draft[(appearance.EncoderIndex, appearance.ModePosition)] = Copy(appearance);
        // Set directly because the draft matches the snapshot by construction.
        IsDirty = false;
        HydrateSegment();
        RefreshPreview();
    }

    private void RefreshSelection()
    {
        var encoder = _encoders.FirstOrDefault(entry => entry.EncoderIndex == SelectedEncoderIndex);
        // Presence is tested separately with Any instead of from the FirstOrDefault result.
        var selected = _encoders.Any(entry => entry.EncoderIndex == SelectedEncoderIndex);
        // Values are zero-based positions and labels are one-based numbers; a ModeCount of zero or
        // less yields no modes.
        var choices = !selected ? Array.Empty<UltraLinkLightingChoice>() :
            Enumerable.Range(0, Math.Max(0, encoder.ModeCount)).Select(mode =>
            {
                var label = _labels?.GetValueOrDefault((SelectedEncoderIndex, mode));
                var text = label is { Length: > 0 }
                    ? string.Format(CultureInfo.CurrentCulture, DeviceUltraLinkStrings.Lighting_ModeNamedFormat, mode + 1, label)
                    : string.Format(CultureInfo.CurrentCulture, DeviceUltraLinkStrings.Lighting_ModeFormat, mode + 1);
                return new UltraLinkLightingChoice(mode, text);
            }).ToArray();
        var previousAppearanceMode = SelectedAppearanceMode;
        _selecting = true;
        if (!Modes.SequenceEqual(choices)) Modes = choices;
        // Keeps the previous mode if it is still listed. Otherwise it uses the fresh actual mode
        // converted to zero-based when it lies within 1..ModeCount, otherwise 0; for example,
        // CurrentMode 3 of 4 selects 2.
        SelectedAppearanceMode = choices.Any(mode => mode.Value == previousAppearanceMode) ? previousAppearanceMode :
            choices.Length == 0 ? -1 : IsActualModeFresh && encoder.CurrentMode > 0 && encoder.CurrentMode <= encoder.ModeCount
                ? encoder.CurrentMode - 1 : 0;
        _selecting = false;
        // Availability needs a selected encoder with modes, a wheel that drives mode LEDs, and a
        // map whose segments the overlay can address.
        IsAvailable = selected && encoder.ModeCount > 0 && UltraLinkModeLeds.DrivesModeLeds(_wheel) &&
                      _map is { } currentMap && UltraLinkLightingOverlay.CanAddressSegments(currentMap, encoder);
        // These properties are computed from _encoders and the selection, so they are announced by
        // hand.
        OnPropertyChanged(nameof(ActualMode));
        OnPropertyChanged(nameof(ActualModeText));
        OnPropertyChanged(nameof(ActualModeNumber));
        HydrateSegment();
        RefreshPreview();
    }

    private UltraLinkModeAppearance CurrentAppearance()
    {
        // A mode without a draft entry is shown with the default active and inactive segments and
        // is not added to the draft.
        return _draft.GetValueOrDefault((SelectedEncoderIndex, SelectedAppearanceMode)) ?? new UltraLinkModeAppearance
        {
            EncoderIndex = SelectedEncoderIndex,
            ModePosition = SelectedAppearanceMode,
            Active = UltraLinkLightingDefaults.Active,
            Inactive = UltraLinkLightingDefaults.Inactive
        };
    }

    private void HydrateSegment()
    {
        var appearance = CurrentAppearance();
        // Segment index 0 edits Active; any other index edits Inactive.
        var source = SelectedSegmentIndex == 0 ? appearance.Active : appearance.Inactive;
        var selection = (SelectedEncoderIndex, SelectedAppearanceMode, SelectedSegmentIndex);
        // Skips the reload when the selection is the same and the content is equal, so an edit is
        // not reloaded over itself.
        if (_hydratedSelection == selection && SameSegment(Segment.Value, source)) return;
        _hydratedSelection = selection;
        Segment.Load(source);
    }

    private void OnSegmentChanged(object? sender, EventArgs e)
    {
        // When editing is not allowed, the segment editor is reloaded from the draft, which undoes
        // the change because the content now differs.
        if (!CanEdit) { HydrateSegment(); return; }
        var appearance = CurrentAppearance();
        // Writes only the edited segment; a mode with no entry gets one built from the defaults.
        _draft[(SelectedEncoderIndex, SelectedAppearanceMode)] = SelectedSegmentIndex == 0
            ? appearance with { Active = Segment.Value }
            : appearance with { Inactive = Segment.Value };
        UpdateDirty();
        RefreshPreview();
    }

    private void UpdateDirty()
    {
        // The counts match and every baseline key must exist in the draft, so the draft cannot
        // hold extra keys without counting as dirty. A mode restored to defaults whose baseline
        // entry existed also counts as dirty.
        IsDirty = _baseline is null || _baseline.Appearances.Length != _draft.Count ||
                  _baseline.Appearances.Any(appearance => !_draft.TryGetValue(
                      (appearance.EncoderIndex, appearance.ModePosition), out var current) ||
                      !SameSegment(appearance.Active, current.Active) ||
                      !SameSegment(appearance.Inactive, current.Inactive));
        // DraftAppearances is computed, so any listener must be told it changed.
        OnPropertyChanged(nameof(DraftAppearances));
    }

    /// <summary>
    /// Two nulls are equal, but one null is not; otherwise Transparent must match and the effects
    /// must both be absent or be deep-equal JSON.
    /// </summary>
    private static bool SameSegment(UltraLinkSegmentAppearance? first, UltraLinkSegmentAppearance? second) =>
        first is null || second is null ? first is null && second is null :
        first.Transparent == second.Transparent &&
        ((first.Effect, second.Effect) is ({ } left, { } right) &&
         System.Text.Json.JsonElement.DeepEquals(left, right) || !first.Effect.HasValue && !second.Effect.HasValue);

    /// <summary>
    /// Gives the draft its own segment payloads, separate from the snapshot it came from.
    /// </summary>
    private static UltraLinkModeAppearance Copy(UltraLinkModeAppearance appearance) => appearance with
    {
        Active = appearance.Active?.CopyPayload(),
        Inactive = appearance.Inactive?.CopyPayload()
    };

    private void RefreshPreview()
    {
        // Skipped during programmatic selection changes; the code that sets _selecting refreshes
        // once afterwards.
        if (_selecting) return;
        // Any preview published for this editor is cleared while it is inactive or lacks context
        // or committed state.
        if (!IsActive || _map is null || _lowerProfile is null || _committed is null)
        {
            _preferences.ClearPreview(this, DeviceId);
            return;
        }
        // The overlay sees the committed snapshot with the draft appearances swapped in, so
        // unsaved edits show in the preview.
        var draft = _committed with { Appearances = _draft.Values.ToImmutableArray() };
        // A mode-specific preview exists only when a mode is explicitly previewed and the encoder
        // is available; otherwise the actual modes drive the overlay.
        var preview = PreviewedMode >= 0 && IsAvailable ? new UltraLinkLightingPreview(
                draft, SelectedEncoderIndex, PreviewedMode) : null;
        // Stale current modes are zeroed so the overlay does not light an outdated mode.
        var encoders = _encoders.Select(encoder => IsActualModeFresh ? encoder : encoder with
        {
            CurrentMode = 0
        }).ToArray();
        var drivenEncoders = preview?.Apply(encoders) ?? encoders;
        var profile = UltraLinkLightingOverlay.BuildProfile(
            _lowerProfile, _map.Value, drivenEncoders, _wheel, draft);
        _preview.SetProfileAndMap(profile, _map.Value);
        // Publishes or clears this editor's mode preview with the preference service, matching the
        // profile just pushed.
        if (preview is null) _preferences.ClearPreview(this, DeviceId);
        else _preferences.SetPreview(this, preview);

    }

    private void NotifyPreviewedMode() => OnPropertyChanged(nameof(PreviewedMode));


    private void OnPreviewChanged(object? sender, EventArgs e)
    {
        var generation = _generation;
        // Colors are copied on the raising thread, and the frame is applied only if the editor is
        // still active, on the same generation, and the publication is still current, which drops
        // frames from superseded profiles.
        if (e is not LedPreviewBufferChangedEventArgs frame) return;
        var colors = frame.Colors.ToArray();
        OnDispatcher(() => { if (IsActive && IsCurrent(generation) && _preview.IsCurrentPublication(frame.PublicationVersion)) PreviewColors = colors; });
    }

    private void OnDispatcher(Action action)
    {
        if (_disposed) return;
        // Runs inline on the owning thread; otherwise it is queued, and disposal is checked again
        // when the queued action runs.
        if (_dispatcher.CheckAccess()) action();
        else _ = _dispatcher.BeginInvoke(new Action(() => { if (!_disposed) action(); }));
    }
    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanToggle));
        // Refreshes every command's CanExecute together, because they share the busy, loaded and
        // availability state.
        SaveCommand.NotifyCanExecuteChanged();
        RevertCommand.NotifyCanExecuteChanged();
        RestoreDefaultsCommand.NotifyCanExecuteChanged();
        CopyToAllModesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A user change of encoder clears the mode under the guard, then RefreshSelection picks a
    /// default mode once.
    /// </summary>
    partial void OnSelectedEncoderIndexChanged(int value) { if (!_selecting) { _selecting = true; SelectedAppearanceMode = -1; _selecting = false; RefreshSelection(); } }
    partial void OnSelectedAppearanceModeChanged(int value)
    {
        // Only user mode picks turn on preview of the selected mode; programmatic changes leave
        // the preview choice as it is.
        var user = !_selecting;
        if (user) { _selecting = true; IsModePreviewEnabled = true; _selecting = false; }
        NotifyPreviewedMode();
        if (user) { HydrateSegment(); RefreshPreview(); }
    }
    /// <summary>
    /// PreviewChoiceIndex and PreviewedMode both depend on this flag.
    /// </summary>
    partial void OnIsModePreviewEnabledChanged(bool value) { OnPropertyChanged(nameof(PreviewChoiceIndex)); NotifyPreviewedMode(); RefreshPreview(); }
    /// <summary>
    /// Switching between Active and Inactive loads the other segment into the shared editor.
    /// </summary>
    partial void OnSelectedSegmentIndexChanged(int value) => HydrateSegment();
    partial void OnIsBusyChanged(bool value) => NotifyCommands();
    partial void OnIsDirtyChanged(bool value) => NotifyCommands();
    partial void OnIsAvailableChanged(bool value) => NotifyCommands();
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));
    /// <summary>
    /// Forwarded to the isolated preview only, not to the shared service.
    /// </summary>
    partial void OnExpressModeOnlyChanged(bool value) => _preview.ExpressModeOnly = value;
}
