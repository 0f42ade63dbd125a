/*
 * Builds the UltraLink sub-page's lighting dial preview, its shared button-budget checks and its
 * shell readouts, and opens and closes the single-encoder editor. Lighting data flows from the
 * open LightingEditor and the matching Encoders and _lightingDriven entries into the dial
 * properties, and device settings events feed that refresh on the UI thread. Budget state is
 * computed by RefreshSharedBudget into cached checks and a save-block text, which the blocking,
 * refusal and readout members then read. ConfirmLightingLeaveAsync snapshots the adapter, device
 * and generations before awaiting the dialog and compares them again afterward, so an answer never
 * applies to a different target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Devices;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Logging;
using SimOs.Models;
using SimOs.Resources;
using SimOs.Services;
using SimOs.Shared.Devices;
using Strings = SimOs.Resources.Strings;

namespace SimOs.ViewModels;

public sealed partial class DeviceUltraLinkSubPageViewModel
{

    /// <summary>
    /// Rebuilds every dial property from the editor's selected encoder; with no editor open it
    /// leaves the previous values in place.
    /// </summary>
    private void RefreshLightingDial()
    {
        var editor = LightingEditor;
        if (editor == null)
            return;

        // Both lookups match on the editor's selected encoder index, so the encoder's layout and
        // the driven LED span refer to the same physical encoder.
        var encoder = Encoders.FirstOrDefault(item =>
            item.Index == editor.SelectedEncoderIndex);
        var driven = _lightingDriven.FirstOrDefault(item =>
            item.EncoderIndex == editor.SelectedEncoderIndex);
        UsesLightingArtworkDial = encoder?.UsesArtworkDial == true;
        LightingDetentCount = encoder?.DetentCount ?? 0;
        LightingModeCount = driven.ModeCount;
        LightingPositionLabels = encoder?.PositionLabels ?? Array.Empty<string>();
        LightingEditorTitle = string.Format(
            CultureInfo.CurrentCulture,
            Strings.DeviceUltraLinkStrings.Lighting_EditorTitleFormat,
            Wheel.EncoderDisplayNumberOf(DeviceAdapter?.Wheel, editor.SelectedEncoderIndex));
        // The Any check confirms a real matching entry exists, so a FirstOrDefault default is
        // never read as an LED span. The span must also fit inside the preview: with LogicalStart
        // 4 and LedCount 3, preview colors 4, 5 and 6 become the segment colors; otherwise the
        // result is empty.
        LightingSegmentColors = _lightingDriven.Any(item =>
                item.EncoderIndex == editor.SelectedEncoderIndex) &&
            driven != null &&
            driven.LedCount > 0 &&
            driven.LogicalStart >= 0 &&
            driven.LogicalEnd < editor.PreviewColors.Count
            ? editor.PreviewColors
                .Skip(driven.LogicalStart)
                .Take(driven.LedCount)
                .Select(color => Color.FromRgb(color.R, color.G, color.B))
                .ToArray()
            : Array.Empty<Color>();
        // Only a selected mode that indexes an existing label gets one; a negative or out-of-range
        // mode yields an empty label.
        LightingSelectedLabel =
            editor.SelectedAppearanceMode >= 0 &&
            editor.SelectedAppearanceMode < LightingPositionLabels.Count
                ? LightingPositionLabels[editor.SelectedAppearanceMode]
                : string.Empty;
        // Artwork dials draw their own positions, so none are built. Otherwise there is one
        // position per detent, numbered from 1, padded with an empty label and black when the
        // label or color lists are shorter; with 4 detents and 2 labels, positions 3 and 4 get
        // empty labels.
        LightingDialPositions = UsesLightingArtworkDial
            ? Array.Empty<UltraLinkLightingDialPosition>()
            : Enumerable.Range(0, LightingDetentCount)
                .Select(index => new UltraLinkLightingDialPosition(
                    index + 1,
                    index < LightingPositionLabels.Count ? LightingPositionLabels[index] : string.Empty,
                    index < LightingSegmentColors.Count ? LightingSegmentColors[index] : Colors.Black,
                    index == editor.SelectedAppearanceMode))
                .ToArray();
    }

    /// <summary>
    /// Applies lighting settings reported by the device, on the UI thread.
    /// </summary>
    private void OnLightingDeviceSettingsUpdated(
        DeviceSettings settings)
    {
        // Runs on the UI thread because it reads and replaces view-model state that bindings
        // observe.
        void Apply()
        {
            // Updates arriving after disposal or while the page is not the active navigation
            // target are dropped.
            if (_disposed || !_isNavigationActive)
            {
                return;
            }
            // Only settings for the device this adapter reads lighting preferences from trigger a
            // refresh; clearing the cached lower profile makes the refresh rebuild it.
            if (DeviceAdapter is SimOsUsbDeviceAdapter adapter && settings.DeviceId == adapter.LightingPreferenceDeviceId)
            {
                _lightingLowerProfile = null;
                RefreshLightingContext();
            }
        }

        // BeginInvoke queues the work without blocking the caller's thread; with no application
        // dispatcher, or when already on the UI thread, it runs inline.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke((Action)Apply);
        else
            Apply();
    }

    /// <summary>
    /// Confirms leaving the lighting editor. A clean editor may always be
    /// left; otherwise the user chooses to save, discard or keep editing,
    /// and leaving is refused if the target changed in the meantime.
    /// </summary>
    public async Task<bool> ConfirmLightingLeaveAsync()
    {
        var editor = LightingEditor;
        if (editor == null || !editor.IsDirty)
            return true;
        // Leaving is refused outright when no confirmation service exists, the editor is
        // mid-operation, or the adapter, view model and editor do not all point at the same
        // device, because Save or Revert could then act on the wrong target.
        if (_lightingConfirmation == null || editor.IsBusy ||
            DeviceAdapter is not SimOsUsbDeviceAdapter adapter ||
            DeviceViewModel?.AdapterId != adapter.Id ||
            adapter.LightingPreferenceDeviceId != editor.DeviceId)
        {
            return false;
        }

        var identity = editor.DeviceId;
        var navigation = _navigationGeneration;
        var revision = _lightingDraftRevision;
        var connectionGeneration = adapter.ConnectionGeneration;
        var deviceViewModel = DeviceViewModel;
        // Snapshot the target before the confirmation suspends. If another
        // device is selected or replugged while this dialog is open, the
        // objects no longer match and this confirmation is discarded.
        var device = adapter.Device;
        var connected = adapter.IsConnected;
        var deviceConnected = device?.IsConnected ?? false;

        // Any choice other than Save or Discard, including keep editing, keeps the user in the
        // editor.
        var choice = await _lightingConfirmation.ConfirmSaveChangesAsync(
            Strings.DeviceUltraLinkStrings.Lighting_LeaveTitle,
            Strings.DeviceUltraLinkStrings.Lighting_LeaveMessage,
            Strings.DeviceUltraLinkStrings.Lighting_LeaveDiscard,
            Strings.DeviceUltraLinkStrings.Lighting_Save,
            Strings.DeviceUltraLinkStrings.Lighting_KeepEditing);
        // The draft revision check catches edits made while the dialog was open; those must not be
        // saved or discarded on an answer given to the older draft.
        if (!IsSameTarget() || revision != _lightingDraftRevision || editor.IsBusy)
            return false;

        if (choice == SaveChangesChoice.Save)
            await editor.SaveCommand.ExecuteAsync(null);
        else if (choice == SaveChangesChoice.Discard)
            await editor.RevertCommand.ExecuteAsync(null);
        else
            return false;

        // Even after Save or Revert, leaving requires the same target, a clean draft and no error,
        // so a failed save keeps the user in the editor.
        return IsSameTarget() &&
            !editor.IsDirty &&
            !editor.HasError;

        // Compares each snapshot with the live value. The two connection flags are snapshot
        // values, so a target that was already disconnected when the dialog opened always refuses
        // leaving.
        bool IsSameTarget() =>
            identity == editor.DeviceId &&
            ReferenceEquals(deviceViewModel, DeviceViewModel) &&
            navigation == _navigationGeneration &&
            connected &&
            deviceConnected &&
            ReferenceEquals(device, adapter.Device) &&
            connectionGeneration == adapter.ConnectionGeneration &&
            ReferenceEquals(
                DeviceAdapter,
                adapter);
    }

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasSharedBudgetNotice))]
    public partial string SharedBudgetNotice { get; private set; } = string.Empty;
    /// <summary>
    /// An empty notice means no shared-budget problem is shown.
    /// </summary>
    public bool HasSharedBudgetNotice => SharedBudgetNotice.Length > 0;

    /// <summary>
    /// Backed by a field, so RefreshSharedBudgetReadouts raises its change notification by hand.
    /// </summary>
    public int FrontBudgetButtons => _frontBudgetButtons;

    /// <summary>
    /// Unlike HasStagedEdits, this omits name edits and bite trim edits.
    /// </summary>
    private bool HasUltraLinkBudgetEdits =>
        HasPendingChanges || _allocationPolicyEditPending ||
        HasButtonPairEdit || HasStagedLink;

    /// <summary>
    /// The UltraLink budget built from the requests Save would write, applied
    /// to the adapter's last read capture, including a staged link.
    /// </summary>
    private ExtendedButtonBudgetUltraLink PendingBudgetUltraLink(
        SimOsUsbDeviceAdapter adapter)
    {
        // Uses the same numbering request Save builds, so the projected budget matches what would
        // be written.
        var request = BuildNumberingRequest();
        // Pair bases are carried into the slots only when the request's allocation policy is 1;
        // otherwise every slot gets an empty pair-base list.
        var allocation = request.AllocationPolicy == 1;
        var capture = adapter.UltraLinkCapture?.Slots
            ?? Array.Empty<UltraLinkCaptureSlot>();
        // One budget slot per requested slot, indexed in request order; WithLink fills each slot's
        // link data from the last read capture.
        var slots = new ExtendedButtonBudgetSlot[request.Slots.Count];
        for (var index = 0; index < slots.Length; index++)
        {
            var requested = request.Slots[index];
            slots[index] = ExtendedButtonBudgetCoordinator.WithLink(
                new ExtendedButtonBudgetSlot(
                    index,
                    requested.Enabled,
                    requested.RequestedModes,
                    allocation
                        ? requested.PairBases.Select(pairBase =>
                            (int)pairBase).ToArray()
                        : Array.Empty<int>()),
                capture);
        }
        var link = LinkCapture;
        // A staged link overrides the owner slot's link fields on top of the captured ones; an
        // owner index beyond the slot array is ignored.
        if (link?.HasStagedLink == true && link.Owner < slots.Length)
        {
            slots[link.Owner] = slots[link.Owner] with
            {
                LinksButtons = link.Kind == UltraLinkSourceKind.Buttons,
                LinkA = link.LinkA,
                LinkB = link.LinkB
            };
        }
        return new ExtendedButtonBudgetUltraLink(allocation, slots);
    }

    /// <summary>
    /// Refreshes the shared budget and, when it changed, the rows and
    /// readouts that depend on it.
    /// </summary>
    private void RefreshSharedBudgetReadouts()
    {
        // RefreshSharedBudget reports whether anything changed; when nothing did, the row states
        // and notifications are skipped to avoid redundant UI work.
        if (!RefreshSharedBudget())
        {
            return;
        }
        RefreshModeRowStates();
        NotifyBudgetChanged();
        OnPropertyChanged(nameof(FrontBudgetButtons));
    }

    /// <summary>
    /// Saving is allowed only while no save-block reason text is set.
    /// </summary>
    private bool CanSaveToWheel() => _sharedBudgetSaveBlock.Length == 0;

    /// <summary>
    /// Returns true and shows the reason when the shared button budget
    /// blocks the given write.
    /// </summary>
    private bool BlockedBySharedBudget(string write, bool frontButtonsWrite)
    {
        // Refreshes first so the decision uses the current budget, not a stale verdict.
        RefreshSharedBudgetReadouts();
        // Front-button writes are blocked only when button mode changes are pending and a notice
        // exists; every other write is blocked by the save-block text.
        var blockedBy = frontButtonsWrite
            ? (HasPendingButtonModeChanges ? SharedBudgetNotice : string.Empty)
            : _sharedBudgetSaveBlock;
        if (blockedBy.Length == 0)
        {
            return false;
        }

        // The reason is shown to the user and logged together with the combined check for
        // diagnosis.
        ActionBlockedMessage = blockedBy;
        _logger.LogWarning(
            "UltraLink {0} not sent: {1}; combined {2}",
            write,
            blockedBy,
            _sharedBudgetCombinedCheck?.ToString() ?? "unknown");
        return true;
    }

    /// <summary>
    /// Logs a write the wheel refused and returns the text explaining why.
    /// </summary>
    private string ExplainRefusal(string write)
    {
        // Refreshes so the verdicts read below describe the current state.
        RefreshSharedBudget();
        var wheel = DeviceAdapter?.Wheel;
        // Takes the first available reason, checking the UltraLink write first, then the front
        // write, then the combined check.
        var cause = ExtendedButtonBudgetText.Reason(
                _sharedBudgetUltraLinkWriteCheck?.Verdict, wheel)
            ?? ExtendedButtonBudgetText.Reason(
                _sharedBudgetFrontWriteCheck?.Verdict, wheel)
            ?? ExtendedButtonBudgetText.Reason(
                _sharedBudgetCombinedCheck?.Verdict, wheel);
        _logger.LogWarning(
            "UltraLink {0} refused by the wheel; combined {1}; ultralink write {2}; front write {3}; explanation {4}",
            write,
            _sharedBudgetCombinedCheck?.ToString() ?? "unknown",
            _sharedBudgetUltraLinkWriteCheck?.ToString() ?? "unknown",
            _sharedBudgetFrontWriteCheck?.ToString() ?? "unknown",
            cause ?? "none");
        // With no reason from any check, a generic not-written message is returned.
        return cause ?? Strings.DeviceUltraLinkStrings.ApplyResult_NotWritten;
    }

    private void OnSharedBudgetChanged(
        object? sender, ExtendedButtonBudgetChangedEventArgs e)
    {
        // Events this instance raised itself, or for another adapter, are ignored; the first would
        // only repeat a refresh it already did.
        if (ReferenceEquals(sender, this) ||
            DeviceAdapter is not { } adapter ||
            adapter.Id != e.AdapterId)
        {
            return;
        }
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            // Invoke waits for the refresh to finish on the UI thread, unlike the queued
            // BeginInvoke used for lighting settings.
            dispatcher.Invoke(RefreshSharedBudgetReadouts);
        }
        else
        {
            RefreshSharedBudgetReadouts();
        }
    }

    /// <summary>
    /// The encoder whose editor is open, or null while none is.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditingEncoder))]
    [NotifyPropertyChangedFor(nameof(ShowsMainView))]
    private UltraLinkEncoderViewModel? editingEncoder;

    /// <summary>
    /// True while a single encoder editor is open.
    /// </summary>
    public bool IsEditingEncoder => EditingEncoder != null;

    /// <summary>
    /// False while the encoder editor is open.
    /// </summary>
    public bool ShowsMainView => EditingEncoder == null;

    /// <summary>
    /// Whether the master switch's notice panel is open.
    /// </summary>
    [ObservableProperty] private bool isMasterNoticeOpen;

    /// <summary>
    /// Which direction the open notice panel is asking about.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(MasterNoticeTitle))]
    [NotifyPropertyChangedFor(nameof(MasterNoticeConfirmText))]
    [NotifyPropertyChangedFor(nameof(ShowsMasterNoticeSummary))]
    [NotifyPropertyChangedFor(nameof(MasterNoticeSummary))]
    private bool masterNoticeTurnsOn = true;

    public string MasterNoticeTitle => MasterNoticeTurnsOn
        ? Strings.DeviceUltraLinkStrings.Shell_NoticeTurnOnTitle
        : Strings.DeviceUltraLinkStrings.Shell_NoticeTurnOffTitle;
    public string MasterNoticeConfirmText => MasterNoticeTurnsOn
        ? Strings.DeviceUltraLinkStrings.Shell_NoticeTurnOnConfirm
        : Strings.DeviceUltraLinkStrings.Shell_NoticeTurnOffConfirm;

    /// <summary>The summary is shown only when turning the switch on and
    /// a configuration is known.</summary>
    public bool ShowsMasterNoticeSummary =>
        MasterNoticeTurnsOn && Config != null;
    public string MasterNoticeSummary
    {
        get
        {
            if (Config is not { } config)
            {
                return string.Empty;
            }
            // The projection pairs each encoder with a mode count in Item2. The format receives
            // the encoder count, the mode total, twice that total and the configured budget; three
            // encoders with 2, 3 and 4 modes give 3, 9, 18 and the budget.
            var projected = ProjectEncodersForTurnOn();
            var modes = projected.Sum(item => item.Item2);
            return string.Format(
                CultureInfo.CurrentCulture,
                Strings.DeviceUltraLinkStrings.Shell_NoticeSummaryFormat,
                projected.Count,
                modes,
                modes * 2,
                config.ButtonBudget);
        }
    }

    public bool ShowsMasterNoticePendingEdits => HasStagedEdits;
    /// <summary>
    /// Empty when nothing is staged, so the notice shows no pending-edits line.
    /// </summary>
    public string MasterNoticePendingEdits =>
        !HasStagedEdits
            ? string.Empty
            : string.Format(
                CultureInfo.CurrentCulture,
                Strings.DeviceUltraLinkStrings.Shell_NoticePendingFormat,
                StagedEditsList);

    /// <summary>
    /// Whether there is anything at all to write.
    /// </summary>
    public bool HasStagedEdits =>
        HasPendingChanges || _dirtyNameEncoders.Count > 0 ||
        _allocationPolicyEditPending || HasButtonPairEdit ||
        HasStagedLink || HasStagedBiteTrim;

    /// <summary>
    /// The pending&#8209;edit banner's text, built from
    /// <see cref="StagedEditsList"/>.
    /// </summary>
    public string UnsavedChangesText => string.Format(
        CultureInfo.CurrentCulture,
        Strings.DeviceUltraLinkStrings.Shell_UnsavedFormat,
        StagedEditsList);

    public string StateTitle => MasterEnabled
        ? Strings.DeviceUltraLinkStrings.Shell_StateOnTitle
        : Strings.DeviceUltraLinkStrings.Shell_StateOffTitle;

    public string StateSummary
    {
        get
        {
            if (!MasterEnabled)
            {
                return Strings.DeviceUltraLinkStrings.Shell_StateOffSummary;
            }
            // Counts only enabled encoders; a single active station uses a format that takes just
            // the mode total.
            var activeStations = Encoders.Count(encoder => encoder.IsEnabled);
            var modes = Encoders.Sum(encoder => encoder.SummaryModeCount);
            return activeStations == 1
                ? string.Format(
                    CultureInfo.CurrentCulture,
                    Strings.DeviceUltraLinkStrings.Shell_StateOnSummaryOneFormat,
                    modes)
                : string.Format(
                    CultureInfo.CurrentCulture,
                    Strings.DeviceUltraLinkStrings.Shell_StateOnSummaryFormat,
                    activeStations,
                    modes);
        }
    }

    /// <summary>
    /// Reconnecting takes priority, then an off switch shows idle; with the switch on, the pill
    /// shows live only once a status has arrived.
    /// </summary>
    public string StatusPillText => IsReconnecting
        ? Strings.DeviceUltraLinkStrings.Shell_StatusReconnecting
        : MasterEnabled
            ? Status == null
                ? Strings.DeviceUltraLinkStrings.Shell_StatusNoStatus
                : Strings.DeviceUltraLinkStrings.Shell_StatusLive
            : Strings.DeviceUltraLinkStrings.Shell_StatusIdle;

    /// <summary>
    /// Live only when connected, switched on and a status has been received.
    /// </summary>
    public bool IsStatusLive => !IsReconnecting && MasterEnabled && Status != null;

    /// <summary>
    /// The caption shows the free button-pair count only while the switch is on.
    /// </summary>
    public string BudgetCaption => MasterEnabled
        ? string.Format(
            CultureInfo.CurrentCulture,
            Strings.DeviceUltraLinkStrings.Shell_BudgetOnCaptionFormat,
            PendingFreeButtonPairs)
        : Strings.DeviceUltraLinkStrings.Shell_BudgetOffCaption;

    public IReadOnlyList<UltraLinkBudgetSegment> BudgetSegments
    {
        get
        {
            // Five encoder stations, the front station and the remaining
            // station.
            var segments = new UltraLinkBudgetSegment[7];
            for (var encoder = 0;
                 encoder < 5;
                 encoder++)
            {
                // Missing encoders contribute 0 buttons, so fewer than five encoders still yield
                // seven segments.
                var buttons = encoder < Encoders.Count
                    ? Encoders[encoder].BudgetButtons
                    : 0;
                segments[encoder] = new UltraLinkBudgetSegment(buttons);
            }
            segments[5] =
                new UltraLinkBudgetSegment(_frontBudgetButtons);
            // The last segment is what remains after the pending changes.
            segments[6] =
                new UltraLinkBudgetSegment(
                    PendingButtonsRemaining);
            return segments;
        }
    }

    public string AdvancedSummary
    {
        get
        {
            // Without a configuration or with a non-positive budget, the button range is unknown,
            // so only the policy name is shown.
            if (Config is not { } config || config.ButtonBudget <= 0)
            {
                return string.Format(
                    CultureInfo.CurrentCulture,
                    Strings.DeviceUltraLinkStrings.Shell_AdvancedSummaryUnknownFormat,
                    SelectedAllocationPolicy.Name);
            }
            return string.Format(
                CultureInfo.CurrentCulture,
                Strings.DeviceUltraLinkStrings.Shell_AdvancedSummaryFormat,
                SelectedAllocationPolicy.Name,
                FirstUltraLinkButton,
                LastUltraLinkButton);
        }
    }

    /// <summary>
    /// What Save would commit, itemized per kind of edit.
    /// </summary>
    private string StagedEditsList
    {
        get
        {
            // Items appear in a fixed order: the switch, then per encoder its on/off, modes,
            // select mode and names, then link, numbering, button pairs and bite trim.
            var edits = new List<string>();
            if (_masterEnabledEditPending)
            {
                edits.Add(Strings.DeviceUltraLinkStrings.Shell_PendingSwitch);
            }
            foreach (var encoder in NumberedEncoders)
            {
                var number = encoder.DisplayNumber;
                if (encoder.HasPendingEnabledEdit)
                    edits.Add(Format(Strings.DeviceUltraLinkStrings.Shell_PendingOnOffFormat, number));
                if (encoder.HasPendingModeCountEdit)
                    edits.Add(Format(Strings.DeviceUltraLinkStrings.Shell_PendingModesFormat, number));
                if (encoder.HasPendingInvertedEdit)
                    edits.Add(Format(Strings.DeviceUltraLinkStrings.Shell_PendingSelectModeFormat, number));
                // Name edits are tracked by encoder index in a separate set rather than on the
                // encoder.
                if (_dirtyNameEncoders.Contains(encoder.Index))
                    edits.Add(Format(Strings.DeviceUltraLinkStrings.Shell_PendingNamesFormat, number));
            }
            // The link is named by its owner's display number as this wheel presents it.
            if (HasStagedLink && LinkCapture is { } link)
            {
                edits.Add(Format(
                    Strings.DeviceUltraLinkStrings.Shell_PendingLinkFormat,
                    Wheel.EncoderDisplayNumberOf(DeviceAdapter?.Wheel, link.Owner)));
            }
            if (_allocationPolicyEditPending)
            {
                edits.Add(
                    Strings.DeviceUltraLinkStrings.Shell_PendingNumbering);
            }
            if (HasButtonPairEdit)
            {
                edits.Add(
                    Strings.DeviceUltraLinkStrings.Shell_PendingButtonPairs);
            }
            if (HasStagedBiteTrim)
            {
                edits.Add(
                    Strings.DeviceUltraLinkStrings.Edit_PendingBiteTrim);
            }
            // Yields an empty string when nothing is staged.
            return string.Join(", ", edits);
        }
    }

    [RelayCommand] private void OpenEncoderEditor(UltraLinkEncoderViewModel encoder)
    {
        // Only encoders in the current Encoders collection can be edited, so a stale item from a
        // rebuilt list is ignored.
        if (encoder == null || !Encoders.Contains(encoder))
        {
            return;
        }
        EditingEncoder = encoder;
    }

    [RelayCommand] private async Task CloseEncoderEditorAsync()
    {
        // Read before clearing it: the restore applies to this encoder.
        var encoder = EditingEncoder;
        // The restore question is asked before the editor closes, while the encoder is still being
        // edited.
        int? restoreMode = encoder == null
            ? null
            : await ConfirmEditModeRestoreAsync(encoder);
        // If another editor was opened or this one closed during the await, this close is
        // abandoned.
        if (!ReferenceEquals(EditingEncoder, encoder))
        {
            return;
        }
        // Closes the lighting editor first so it does not outlive its encoder editor.
        if (IsLightingEditorOpen)
        {
            CloseLightingEditor();
        }
        EditingEncoder = null;
        // The mode restore is sent after closing, only when a mode was returned and the adapter is
        // a USB adapter.
        if (encoder != null && restoreMode is { } restore &&
            DeviceAdapter is SimOsUsbDeviceAdapter restoreAdapter)
        {
            await restoreAdapter.SelectUltralinkModeAsync(encoder.Index, restore);
        }
    }

    /// <summary>Stages <see cref="UltraLinkEncoderViewModel.IsEnabled"/>
    /// as a pending edit that Save writes.</summary>
    [RelayCommand] private void TurnOnEncoder(UltraLinkEncoderViewModel encoder)
    {
        // A null parameter is ignored; enabling only stages the edit, and Save writes it.
        if (encoder != null)
        {
            encoder.IsEnabled = true;
        }
    }

}
