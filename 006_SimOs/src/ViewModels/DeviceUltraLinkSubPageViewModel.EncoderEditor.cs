/*
 * Drives the per-encoder edit view: it follows EditingEncoder and, while the lighting editor is
 * open on that same encoder, takes the dial position and segment colours from that editor. Changes
 * from the encoder, from the observed lighting editor and from this view model's own properties
 * all end in NotifyEditViewChanged, which re-raises every name in EditEncoderProperties and
 * rebuilds the swatch brushes. Picking a dial position also asks the USB adapter to select that
 * mode on the wheel, and each request waits for the one before it. Mode reorders are staged so
 * they can be mirrored into the lighting editor and undone in reverse. Bite-trim masks for
 * encoders with index below 5 are staged and written back as one smart-controls config.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using Strings = SimOs.Resources.Strings;
using SimOs.Services;
using SimOs.Shared.Devices;
using SimOs.ViewModels.Led;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace SimOs.ViewModels;

public sealed partial class DeviceUltraLinkSubPageViewModel : ViewModelBase, IDisposable
{
    internal event EventHandler? LightingEditorOpened;
    /// <summary>
    /// Holds the task from the most recent automatic lighting open, so callers can await it.
    /// </summary>
    internal Task? EditLightingOpenTask { get; private set; }
    /// <summary>
    /// Tail of the chain of wheel-mode selections; each new selection awaits this task before it
    /// sends its own request.
    /// </summary>
    internal Task? EditModeSelectionTask { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLightingDraft))]
    [NotifyPropertyChangedFor(nameof(HasHiddenLightingDraft))]
    [NotifyPropertyChangedFor(nameof(HasLightingDraftRecoveryError))]
    [NotifyCanExecuteChangedFor(nameof(DiscardRetainedLightingDraftCommand))]
    public partial UltraLinkLightingEditorViewModel? LightingEditor { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasHiddenLightingDraft))]
    [NotifyPropertyChangedFor(nameof(HasLightingDraftRecoveryError))]
    [NotifyCanExecuteChangedFor(nameof(DiscardRetainedLightingDraftCommand))]
    public partial bool IsLightingEditorOpen { get; private set; }

    [ObservableProperty] public partial IReadOnlyList<System.Windows.Media.Color>? LightingSegmentColors { get; private set; }

    [ObservableProperty] public partial int LightingDetentCount { get; private set; }
    [ObservableProperty] public partial int LightingModeCount { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<string>? LightingPositionLabels { get; private set; }
    [ObservableProperty] public partial string LightingEditorTitle { get; private set; }
    [ObservableProperty] public partial bool UsesLightingArtworkDial { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<UltraLinkLightingDialPosition>? LightingDialPositions { get; private set; }
    [ObservableProperty] public partial string LightingSelectedLabel { get; private set; }

    /// <summary>
    /// Central fan-in: any of these property names means the edit view must be recomputed.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        switch (e.PropertyName)
        {
            case nameof(BudgetCaption):
            case nameof(Config):
            case nameof(LinkCapture):
            case nameof(CanStartLinkCapture):
            case nameof(IsLightingEditorOpen):
            case nameof(LightingSegmentColors):
                NotifyEditViewChanged();
                break;
            // The subscription is moved to the new editor before notifying, so that later changes
            // inside it also reach the edit view.
            case nameof(LightingEditor):
                ObserveEditLighting(LightingEditor); NotifyEditViewChanged(); break;
        }
    }

    [RelayCommand]
    private void SelectEditPushRotate() => SetEditSelectMode(pushRotate: true);

    [RelayCommand]
    private void SelectEditRotate() => SetEditSelectMode(pushRotate: false);

    /// <summary>
    /// Switching to gesture adjustment undoes linking: an active capture is cancelled, otherwise an
    /// existing link is removed after SelectedLinkEncoder is pointed at this encoder.
    /// </summary>
    [RelayCommand]
    private async Task ChooseEditAdjustGestureAsync()
    {
        if (EditingEncoder is { } encoder)
        {
            if (IsEditLinkCaptureActive) await CancelLinkCaptureCommand.ExecuteAsync(null);
            else if (encoder.HasLink) { SelectedLinkEncoder = encoder; await RemoveLinkCommand.ExecuteAsync(null); }
        }
        NotifyEditViewChanged();
    }

    [RelayCommand]
    private async Task ChooseEditAdjustLinkAsync()
    {
        // A capture starts only when the encoder is not already adjusted by a link; if
        // CanStartLinkCapture is false nothing starts, but the view is still refreshed.
        if (EditingEncoder is { } encoder && !EditAdjustsWithLink)
        {
            SelectedLinkEncoder = encoder;
            if (CanStartLinkCapture) await StartLinkCaptureCommand.ExecuteAsync(null);
        }
        NotifyEditViewChanged();
    }

    [RelayCommand]
    private async Task RelinkEditEncoderAsync()
    {
        // Unlike ChooseEditAdjustLinkAsync, this starts a new capture even when a link already
        // exists.
        if (EditingEncoder is { } encoder) { SelectedLinkEncoder = encoder; if (CanStartLinkCapture) await StartLinkCaptureCommand.ExecuteAsync(null); }
        NotifyEditViewChanged();
    }

    [RelayCommand]
    private void TurnEditEncoderOn() => SetEditEncoderEnabled(true);

    [RelayCommand]
    private void TurnEditEncoderOff() => SetEditEncoderEnabled(false);

    /// <summary>
    /// The command passes a 1-based mode number and the dial position is 0-based, so mode 3 becomes
    /// position 2.
    /// </summary>
    [RelayCommand]
    private void SelectEditPosition(int modeNumber) => EditDialPosition = modeNumber - 1;

    /// <summary>Nothing is asserted when the adapter cannot command a wheel mode, the encoder's
    /// status is unknown or disabled, or the mode lies beyond the encoder's mode count.
    /// Selections run one after another.</summary>
    private void SelectModeOnWheel(UltraLinkEncoderViewModel encoder, int modeNumber)
    {
        // The index check keeps the lookup inside the reported encoder list before reading that
        // encoder's state.
        if (DeviceAdapter is not SimOsUsbDeviceAdapter { SupportsUltraLinkModeSelection: true } adapter
            || Status is not { } status || encoder.Index >= status.Encoders.Count
            || status.Encoders[encoder.Index] is not { IsEnabled: true, ModeCount: var modeCount }
            || modeNumber > modeCount)
        {
            return;
        }
        // Chaining keeps the wheel in click order: selecting 2 and then 4 in quick succession
        // leaves it on mode 4. The local function catches its own exceptions, so one failure does
        // not stop later selections.
        EditModeSelectionTask = Selection(EditModeSelectionTask ?? Task.CompletedTask);
        async Task Selection(Task previous)
        {
            try
            {
                await previous;
                await adapter.SelectUltralinkModeAsync(encoder.Index, modeNumber);
                // Set only after a request succeeds; ConfirmEditModeRestoreAsync uses it to know
                // the edit view actually moved the wheel.
                _editSelectedWheelMode = true;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // Failures are shown to the user instead of being thrown into the chain.
                ActionBlockedMessage = exception.Message;
            }
        }
    }

    /// <summary>
    /// Returns the starting mode when the user agrees to restore it, otherwise null. Any pending
    /// selection is awaited first, so the check never runs while a request is still in flight.
    /// </summary>
    private async Task<int?> ConfirmEditModeRestoreAsync(UltraLinkEncoderViewModel encoder)
    {
        if (EditModeSelectionTask is { IsCompleted: false } selection) await selection;
        // No prompt when no selection succeeded, the start mode is unknown, there is no
        // confirmation service, or the wheel's mode is unknown or unchanged. Example: start 2,
        // wheel reports 5, so the prompt appears and confirming returns 2.
        if (!_editSelectedWheelMode || _editStartMode is not { } original || _lightingConfirmation is null ||
            WheelReportedMode(encoder) is not { } changed || changed == original)
        {
            return null;
        }
        return await _lightingConfirmation.ConfirmAsync(
                Format(Strings.DeviceUltraLinkStrings.Edit_RestoreModeTitleFormat, original),
                string.Format(CultureInfo.CurrentCulture, Strings.DeviceUltraLinkStrings.Edit_RestoreModeMessageFormat,
                    encoder.DisplayNumber, changed, original),
                Format(Strings.DeviceUltraLinkStrings.Edit_RestoreModeConfirmFormat, original),
                Format(Strings.DeviceUltraLinkStrings.Edit_RestoreModeKeepFormat, changed))
            ? original : (int?)null;
    }

    /// <summary>
    /// Null when there is no status, the index lies outside the reported encoders, the encoder is
    /// disabled, or its current mode is not above zero.
    /// </summary>
    private int? WheelReportedMode(UltraLinkEncoderViewModel encoder) =>
        Status is { } status && encoder.Index < status.Encoders.Count is var known
        && known && status.Encoders[encoder.Index] is { IsEnabled: true, CurrentMode: > 0 } state
            ? state.CurrentMode : default(int?);

    private void SetEditSelectMode(bool pushRotate)
    {
        // Push-rotate is stored as the inverse of IsInverted.
        if (EditingEncoder is { } encoder) encoder.IsInverted = !pushRotate;
        NotifyEditViewChanged();
    }

    private void SetEditEncoderEnabled(bool enabled)
    {
        if (EditingEncoder is { } encoder) encoder.IsEnabled = enabled;
        // Raises EditingEncoder itself rather than the edit-view fan-out.
        OnPropertyChanged(nameof(EditingEncoder));
    }

    /// <summary>
    /// True only once a link session has run and the active capture belongs to the encoder being
    /// edited.
    /// </summary>
    public bool ShowsEditLinkPrompt =>
        _linkSessionRan && LinkCapture is { } capture && EditingEncoder is { } encoder && capture.Owner == encoder.Index;

    public int EditDialPosition
    {
        // Returns -1 with no encoder. An open lighting editor's selected appearance mode wins when
        // it is 0 or above; otherwise the encoder's own SelectedPosition is used.
        get => EditingEncoder is not { } encoder ? -1
            : EditLightingEditor is { SelectedAppearanceMode: >= 0 } editor ? editor.SelectedAppearanceMode : encoder.SelectedPosition;
        set
        {
            // Out-of-range values are ignored; with DetentCount 8, a value of 8 is rejected.
            if (EditingEncoder is not { } encoder || value < 0 || value >= encoder.DetentCount) return;
            if (EditLightingEditor is { } editor)
            {
                // Only positions that exist among the editor's modes are accepted. The change is
                // raised even when a value is rejected, so bindings re-read the getter and snap
                // back.
                if (editor.Modes.Any(mode => mode.Value == value))
                {
                    editor.SelectedAppearanceMode = value; SelectModeOnWheel(encoder, value + 1);
                }
                OnPropertyChanged(nameof(EditDialPosition));
            }
            else
            {
                // Without a lighting editor, the position is kept on the encoder itself.
                encoder.SelectedPosition = value;
                SelectModeOnWheel(encoder, value + 1);
            }
        }
    }

    /// <summary>
    /// Empty when the position falls outside ModeNames or the mode has no name.
    /// </summary>
    public string EditDialLabel =>
        EditingEncoder is { } encoder && EditDialPosition is var position && position >= 0
            && position < encoder.ModeNames.Count ? encoder.ModeNames[position].Name ?? string.Empty : string.Empty;

    /// <summary>
    /// Colours are offered only while the lighting editor is open on this encoder and has at least
    /// one colour.
    /// </summary>
    public IReadOnlyList<System.Windows.Media.Color>? EditDialSegmentColors =>
        EditLightingEditor is not null && LightingSegmentColors is { Count: > 0 } colors ? colors : null;

    public bool IsEditLightingOpen => EditLightingEditor is not null;

    public bool ShowsEditLightingStatus =>
        EditingEncoder is { HasLightingContribution: true } && !IsEditLightingOpen;

    /// <summary>
    /// True only when trims are staged and at least one encoder with index below 5 has a mask that
    /// differs from the device snapshot.
    /// </summary>
    private bool HasStagedBiteTrim
    {
        get
        {
            return _biteTrimStaged && BiteTrimSnapshot is { } snapshot
                && Encoders.Any(encoder => encoder.Index < 5
                    && encoder.BiteTrimMask != snapshot.Config.BiteModeMasks[encoder.Index]);
        }
    }

    /// <summary>
    /// Null unless the adapter is the USB adapter and its smart controls support clutch modes.
    /// </summary>
    private SmartControlsSnapshot? BiteTrimSnapshot =>
        DeviceAdapter is SimOsUsbDeviceAdapter { SmartControls.Capabilities.SupportsClutchModes: true } adapter ? adapter.SmartControls : null;

    /// <summary>
    /// Only an open editor that targets the encoder being edited counts as the edit-view editor.
    /// </summary>
    private UltraLinkLightingEditorViewModel? EditLightingEditor =>
        IsLightingEditorOpen && LightingEditor is { } editor && EditingEncoder is { } encoder
        && editor.SelectedEncoderIndex == encoder.Index ? editor : null;

    private void OpenEditLightingIfAvailable()
    {
        // Skips when lighting cannot be configured, an attachment is pending, or the editor is
        // already showing this encoder.
        if (EditingEncoder is not { CanConfigureLighting: true } encoder || _lightingAttachmentPending || EditLightingEditor is not null) return;
        EditLightingOpenTask = OpenEditLightingAsync(encoder);
    }

    private async Task OpenEditLightingAsync(UltraLinkEncoderViewModel encoder)
    {
        _openingEditLighting = true;
        // The flag is cleared in finally, so a failed configure does not leave it set.
        try { await ConfigureEncoderLightingAsync(encoder); } finally { _openingEditLighting = false; }
    }

    private void OnEditEncoderPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // CanConfigureLighting turning true can open the lighting editor automatically.
        if (e.PropertyName is nameof(UltraLinkEncoderViewModel.CanConfigureLighting))
        {
            OpenEditLightingIfAvailable();
            NotifyEditViewChanged();
        }
        else if (e.PropertyName is nameof(UltraLinkEncoderViewModel.IsInverted)
            or nameof(UltraLinkEncoderViewModel.HasLink) or nameof(UltraLinkEncoderViewModel.ModeCount)
            or nameof(UltraLinkEncoderViewModel.DetentCount) or nameof(UltraLinkEncoderViewModel.CurrentMode)
            or nameof(UltraLinkEncoderViewModel.UsesArtworkDial) or nameof(UltraLinkEncoderViewModel.SelectedLabel)
            or nameof(UltraLinkEncoderViewModel.HasLightingContribution))
        {
            NotifyEditViewChanged();
        }
    }

    private void ObserveEditLighting(UltraLinkLightingEditorViewModel? editor)
    {
        // Same-reference check prevents subscribing the same editor twice.
        if (ReferenceEquals(editor, _observedEditLighting)) return;
        // The old editor is detached so its events stop refreshing this view.
        if (_observedEditLighting is not null) _observedEditLighting.PropertyChanged -= OnEditLightingPropertyChanged;
        _observedEditLighting = editor;
        if (editor is not null) editor.PropertyChanged += OnEditLightingPropertyChanged;
    }

    private void OnEditLightingPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(UltraLinkLightingEditorViewModel.SelectedAppearanceMode)
            or nameof(UltraLinkLightingEditorViewModel.SelectedEncoderIndex)
            or nameof(UltraLinkLightingEditorViewModel.Modes))
        {
            NotifyEditViewChanged();
        }
    }

    private void NotifyEditViewChanged()
    {
        foreach (var property in EditEncoderProperties) OnPropertyChanged(property);
        RefreshEditSwatches();
    }

    private void RefreshEditSwatches()
    {
        var encoder = EditingEncoder;
        // With no encoder being edited, the rows keep their current swatches and focus.
        if (encoder is not { } focussed) return;
        var colors = EditDialSegmentColors;
        var position = EditDialPosition;
        for (var index = 0; index < encoder.ModeNames.Count; index++)
        {
            var row = encoder.ModeNames[index];
            // Exactly one row, the one at the current dial position, gets the focus marker; with
            // position -1 none does.
            row.IsDialFocus = index == position;
            // Rows past the end of the colour list lose their swatch.
            if (colors is null || index >= colors.Count) { row.Swatch = null; continue; }
            var wanted = colors[index];
            // An existing brush is reused when its colour already matches; new brushes are frozen,
            // which makes them immutable in WPF.
            if (row.Swatch is not System.Windows.Media.SolidColorBrush brush || brush.Color != wanted)
            {
                var replacement = new System.Windows.Media.SolidColorBrush(wanted);
                replacement.Freeze();
                row.Swatch = replacement;
            }
        }
    }

    private void OnEncoderModeMoved(object? sender, UltraLinkModeMovedEventArgs e)
    {
        if (sender is not UltraLinkEncoderViewModel encoder) return;
        // Moves are recorded in order so RevertStagedModeMoves can replay them backwards.
        _stagedModeMoves.Add((encoder.Index, e.FromIndex, e.ToIndex));
        LightingEditor?.MoveModeAppearance(encoder.Index, e.FromIndex, e.ToIndex);
        // Reordering a mode on encoders below index 5 also changes bite-trim masks, so the trims
        // are marked staged when clutch modes are supported.
        if (encoder.Index < 5 && BiteTrimSnapshot is not null) _biteTrimStaged = true;
        NotifyStagedEditsChanged();
        NotifyEditViewChanged();
    }

    private void RefreshBiteTrimFlags(bool force)
    {
        // Without force, staged trims are kept; with force, staging is dropped and the masks are
        // reapplied from the adapter's smart controls.
        if (_biteTrimStaged && !force) return;
        _biteTrimStaged = false;
        ApplyBiteTrims(DeviceAdapter is SimOsUsbDeviceAdapter adapter ? adapter.SmartControls : null);
    }

    private async Task SaveBiteTrimAsync()
    {
        if (DeviceAdapter is not SimOsUsbDeviceAdapter adapter || BiteTrimSnapshot is not { } snapshot)
        {
            RefreshBiteTrimFlags(force: true);
            return;
        }
        var config = snapshot.Config;
        // Each mask bit maps to one mode from 0 to 15; mask 0b101 turns bite mode on for modes 0
        // and 2 and off for the rest.
        foreach (var encoder in Encoders.Where(row => row.Index < 5))
        {
            var wanted = encoder.BiteTrimMask;
            for (var mode = 0; mode < 16; mode++)
                config = config.WithBiteMode(encoder.Index, mode, (wanted & (1 << mode)) != 0);
        }
        var result = await adapter.SetSmartControlsAsync(config);
        // On failure the staged flag stays set, so the user's edits are kept.
        if (!result.Success) { ActionBlockedMessage = Strings.DeviceUltraLinkStrings.Edit_BiteTrimSaveFailed; return; }
        RefreshBiteTrimFlags(force: true);
    }

    /// <summary>
    /// Moves are undone newest first with from and to swapped: A(0→2) then B(2→1) are reverted as
    /// B(1→2), then A(2→0).
    /// </summary>
    private void RevertStagedModeMoves()
    {
        if (LightingEditor is { } editor)
            for (var index = _stagedModeMoves.Count - 1; index >= 0; index--)
            {
                var (encoder, from, to) = _stagedModeMoves[index];
                editor.MoveModeAppearance(encoder, to, from);
            }
        // The list is cleared even when there is no lighting editor to revert into.
        _stagedModeMoves.Clear();
        RefreshBiteTrimFlags(force: true);
    }
}
