using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using ValidationResult = System.ComponentModel.DataAnnotations.ValidationResult;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Controls.Validation;
using SimOs.Models;
using SimOs.Models.Data;
using SimOs.Shared.Devices;

namespace SimOs.ViewModels;

/// <summary>
/// Configuration projection for an UltraLink encoder laid out like a trimmable bite-point throttle.
/// </summary>
public partial class UltraLinkEncoderViewModel : ObservableValidator
{
    private bool _applyingDeviceState;
    private bool _enabledEditPending;
    private bool _modeCountEditPending;
    private bool _invertedEditPending;

    public ObservableCollection<UltraLinkModeNameViewModel> ModeNames { get; } = [];
    public ObservableCollection<UltraLinkModeNameViewModel> PositionRows { get; } = [];

    public UltraLinkEncoderViewModel(int index, bool isInverted = false)
    {
        Index = index;
        DisplayNumber = index + 1;
        // The constructor argument is the device's starting state, so it is applied as a device
        // update and does not leave an inversion edit pending on a fresh instance.
        _applyingDeviceState = true;
        try
        {
            IsInverted = isInverted;
        }
        finally
        {
            _applyingDeviceState = false;
        }

        // Always twelve slots, matching the 12-slot device image; DetentCount only controls how
        // many are visible and reorderable.
        for (var slot = 0; slot < 12; slot++)
        {
            var mode = new UltraLinkModeNameViewModel(slot);
            mode.PropertyChanged += OnModeNamePropertyChanged;
            ModeNames.Add(mode);
        }

        RefreshModeRows();
    }

    public event System.EventHandler? ModeNameChanged;

    public int Index { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Header))]
    [NotifyPropertyChangedFor(nameof(ViewSelectorAutomationName))]
    [NotifyPropertyChangedFor(nameof(LinkTargetName))]
    [NotifyPropertyChangedFor(nameof(CardEyebrow))]
    [NotifyPropertyChangedFor(nameof(EditAutomationName))]
    [NotifyPropertyChangedFor(nameof(TurnOnAutomationName))]
    [NotifyPropertyChangedFor(nameof(TurnOffAutomationName))]
    [NotifyPropertyChangedFor(nameof(ConfigureLightingAutomationName))]
    public partial int DisplayNumber { get; set; }

    [ObservableProperty]
    public partial int EncoderCardSpan { get; set; } = 1;

    public string Header => HasButtonBudget
        ? string.Format(CultureInfo.CurrentCulture, SimOs.Resources.Strings.DeviceUltraLinkStrings.Encoder_HeaderWithBudgetFormat, DisplayNumber, ButtonsUsed, ButtonBudget)
        : string.Format(CultureInfo.CurrentCulture, SimOs.Resources.Strings.DeviceUltraLinkStrings.Encoder_HeaderFormat, DisplayNumber);

    public string ViewSelectorAutomationName => string.Format(
        CultureInfo.CurrentCulture,
        SimOs.Resources.Strings.DeviceUltraLinkStrings.Encoder_ViewSelectorAutomationFormat,
        DisplayNumber);

    public string LinkTargetName => string.Format(
        CultureInfo.CurrentCulture,
        SimOs.Resources.Strings.DeviceUltraLinkStrings.Encoder_HeaderFormat,
        DisplayNumber);

    [ObservableProperty]
    public partial string LinkSummary { get; set; } = SimOs.Resources.Strings.DeviceUltraLinkStrings.Link_SourceNone;

    [ObservableProperty]
    public partial bool HasLink { get; set; }

    [ObservableProperty]
    public partial UltraLinkEncoderView View { get; set; }

    /// <summary>
    /// Unavailable whenever the encoder is off or either count is 0. A CurrentMode above ModeCount
    /// is still shown.
    /// </summary>
    public string PositionCountText => !IsEnabled || ModeCount <= 0 || CurrentMode <= 0
        ? SimOs.Resources.Strings.DeviceUltraLinkStrings.Encoder_PositionCountUnavailable
        : string.Format(CultureInfo.CurrentCulture, SimOs.Resources.Strings.DeviceUltraLinkStrings.Encoder_PositionCountFormat, CurrentMode, ModeCount);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Header))]
    public partial bool HasButtonBudget { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Header))]
    public partial int ButtonsUsed { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Header))]
    public partial int ButtonBudget { get; set; }

    public IReadOnlyList<UltraLinkLabelPreset> LabelPresets => UltraLinkLabelPreset.All;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(PositionCountText))]
    public partial bool IsEnabled { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InteractionSchemeText))]
    public partial bool IsInverted { get; set; }

    public string InteractionSchemeText => UltraLinkInteractionScheme.CaptionFor(IsInverted);

    [ObservableProperty]
    public partial bool IsFiring { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PositionLabels))]
    [NotifyPropertyChangedFor(nameof(UsesArtworkDial))]
    public partial int DetentCount { get; set; } = 12;

    [ObservableProperty]
    [CustomValidation(typeof(UltraLinkEncoderViewModel), nameof(ValidateModeCount))]
    [NotifyDataErrorInfo]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(PositionCountText))]
    public partial int ModeCount { get; set; } = 8;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(PositionCountText))]
    [NotifyPropertyChangedFor(nameof(SelectedPosition))]
    [NotifyPropertyChangedFor(nameof(SelectedLabel))]
    public partial int CurrentMode { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UsesArtworkDial))]
    public partial bool HasSegmentedDialArtwork { get; set; }

    /// <summary>
    /// The segmented artwork only applies to an 8-detent layout; any other detent count draws
    /// without it.
    /// </summary>
    public bool UsesArtworkDial => HasSegmentedDialArtwork && DetentCount == 8;

    public string SelectedLabel
    {
        get
        {
            var index = SelectedPosition;
            return index >= 0 && index < ModeNames.Count ? ModeNames[index].Name ?? string.Empty : string.Empty;
        }
    }

    public int SelectedPosition
    {
        // 1-based CurrentMode becomes a 0-based position, capped at the last detent. 0 maps to -1,
        // meaning none. Example: CurrentMode 15 with 12 detents gives 11.
        get => CurrentMode > 0 ? Math.Min(CurrentMode - 1, Math.Max(0, DetentCount - 1)) : -1;
        // Any negative value clears the selection; anything else is capped and stored as 1-based.
        set => CurrentMode = value < 0 ? 0 : Math.Min(value, Math.Max(0, DetentCount - 1)) + 1;
    }

    public IReadOnlyList<string> PositionLabels
    {
        get
        {
            var labels = new string[Math.Max(0, DetentCount)];
            for (var index = 0; index < labels.Length; index++)
            {
                labels[index] = index < ModeNames.Count ? ModeNames[index].Name ?? string.Empty : string.Empty;
            }

            return labels;
        }
    }

    public string StatusText => !IsEnabled
        ? SimOs.Resources.Strings.DeviceUltraLinkStrings.Encoder_DisabledStatus
        : string.Format(CultureInfo.CurrentCulture, SimOs.Resources.Strings.DeviceUltraLinkStrings.Encoder_StatusFormat, CurrentMode, ModeCount);

    public bool HasPendingEdits { get; private set; }

    /// <summary>
    /// True when the encoder has unsaved changes other than the enabled flag.
    /// </summary>
    internal bool HasPendingEditsBesidesEnabled => _modeCountEditPending || _invertedEditPending;

    /// <summary>
    /// True when a mode-count edit is pending, so the page can decide per encoder whether a
    /// save round trip is needed.
    /// </summary>
    internal bool HasPendingModeCountEdit => _modeCountEditPending;

    /// <summary>Updates runtime state without treating it as an edited configuration value.</summary>
    public void ApplyStatus(UltralinkEncoderStatus status)
    {
        // Every property set in this block is treated as device state, so none of the Changed
        // handlers mark edits pending. The flag is reset in finally so that an exception cannot
        // leave later user edits untracked.
        _applyingDeviceState = true;
        try
        {
            // A pending (unsaved) enable edit must not be overwritten by a status poll.
            if (!_enabledEditPending)
            {
                IsEnabled = status.IsEnabled;
            }

            // Skip the device mode count while a count edit is pending.
            if (!_modeCountEditPending && status.ModeCount > 0)
            {
                ModeCount = status.ModeCount;
            }

            CurrentMode = status.CurrentMode;
        }
        finally
        {
            _applyingDeviceState = false;
        }

        // StatusText is raised explicitly because CurrentMode and ModeCount may be unchanged, in
        // which case the toolkit raises nothing.
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>Adopts the device-settled enabled flag without dirty-tracking the echo.</summary>
    internal void ApplyDeviceEnabled(bool isEnabled)
    {
        // A pending enable edit is authored and not yet saved; the device settles asynchronously
        // and must not overwrite it until the save or verify completes.
        if (_enabledEditPending)
        {
            return;
        }

        _applyingDeviceState = true;
        try
        {
            IsEnabled = isEnabled;
        }
        finally
        {
            _applyingDeviceState = false;
        }
    }

    /// <summary>Records the matching persisted link slot and enriched summary.</summary>
    internal void ApplyLink(UltraLinkCaptureSlot? slot, Wheel? wheel = null)
    {
        // A null slot, or a slot that is not linked, counts as no link. The slot! dereference is
        // only reached when HasLink is true, so slot is non-null there.
        HasLink = slot?.IsLinked == true;
        LinkSummary = HasLink
            ? DeviceUltraLinkSubPageViewModel.DescribeLinkSource(slot!.Kind, slot.LinkA, slot.LinkB, wheel)
            : SimOs.Resources.Strings.DeviceUltraLinkStrings.Link_SourceNone;
    }

    /// <summary>Adopts the device-settled inversion without dirty-tracking the activity echo.</summary>
    internal void ApplyDeviceInverted(bool isInverted)
    {
        // See ApplyDeviceEnabled: never crush a pending, unsaved inversion edit.
        if (_invertedEditPending)
        {
            return;
        }

        _applyingDeviceState = true;
        try
        {
            IsInverted = isInverted;
        }
        finally
        {
            _applyingDeviceState = false;
        }
    }

    /// <summary>
    /// Applies the device state read during connection startup as the page's baseline default.
    /// A pending, unsaved inversion edit is kept.
    /// </summary>
    internal void ApplyDefaultInverted(bool isInverted)
    {
        // The early return already covers a pending edit, so the reset below never undoes one; a
        // pending inversion outlives the startup baseline.
        if (_invertedEditPending)
        {
            return;
        }

        _invertedEditPending = false;
        ApplyDeviceInverted(isInverted);
    }

    /// <summary>
    /// Records all in-memory edits as persisted after a successful device save.
    /// </summary>
    internal void MarkClean()
    {
        _enabledEditPending = false;
        _modeCountEditPending = false;
        _invertedEditPending = false;
        RefreshPendingEdits();
    }

    /// <summary>
    /// Records the configuration image adopted from the device as persisted. Unlike
    /// <see cref="MarkClean"/> this keeps <c>ModeCount</c> dirty: configuration reads recover
    /// header bytes, but the live mode count belongs to the runtime snapshot.
    /// </summary>
    internal void MarkConfigClean()
    {
        // ModeCount is deliberately left dirty here; see the summary above.
        _enabledEditPending = false;
        _invertedEditPending = false;
        RefreshPendingEdits();
    }

    /// <summary>
    /// Records only the mode-count edit as persisted, leaving the other pending edits as they are.
    /// </summary>
    internal void MarkModeCountsClean()
    {
        _modeCountEditPending = false;
        RefreshPendingEdits();
    }

    /// <summary>Validates an edited mode count against the rotary detent count.</summary>
    public static ValidationResult? ValidateModeCount(int value, ValidationContext context)
    {
        // The upper bound is read from the live instance, so the valid range moves with
        // DetentCount: 1..DetentCount, at most 1..12 after clamping.
        var rule = new IntegerRangeValidationRule
        {
            Minimum = 1,
            Maximum = ((UltraLinkEncoderViewModel)context.ObjectInstance).DetentCount
        };
        var result = rule.Validate(value, CultureInfo.CurrentCulture);

        // A null result from the rule is treated as valid.
        return result is null || result.IsValid
            ? ValidationResult.Success
            : new ValidationResult(
                string.Format(CultureInfo.CurrentCulture, SimOs.Resources.Strings.ValidationStrings.Range_OutOfRangeFormat, 1, ((UltraLinkEncoderViewModel)context.ObjectInstance).DetentCount),
                [nameof(ModeCount)]);
    }

    [RelayCommand]
    public void ShowView(UltraLinkEncoderView view) => View = view;

    [RelayCommand]
    public void SelectPosition(int modeNumber)
    {
        // Mode numbers are 1-based; 0 (no position) cannot be chosen here, only set from device
        // status.
        if (modeNumber < 1 || modeNumber > DetentCount)
        {
            return;
        }

        CurrentMode = modeNumber;
    }

    [RelayCommand]
    public void ApplyLabelPreset(UltraLinkLabelPreset? preset)
    {
        if (preset is null)
        {
            return;
        }

        // Slots beyond DetentCount are blanked so that hidden positions carry no stale preset
        // labels.
        for (var slot = 0; slot < ModeNames.Count; slot++)
        {
            ModeNames[slot].Name = slot < DetentCount ? preset.LabelFor(slot) : string.Empty;
        }
    }

    /// <summary>
    /// Moves a configured mode label and its saved UltraLink action link together. Empty
    /// positions intentionally move too, preserving the exact 12-slot order in the device image.
    /// </summary>
    public void MoveLabel(int fromIndex, int toIndex)
    {
        // Only visible slots can be reordered; indices at or above DetentCount, or equal source
        // and target, do nothing.
        var limit = Math.Clamp(DetentCount, 0, ModeNames.Count);
        if (fromIndex < 0 || fromIndex >= limit || toIndex < 0 || toIndex >= limit || fromIndex == toIndex)
        {
            return;
        }

        var names = new List<string>(limit);
        var links = new List<string>(limit);
        for (var slot = 0; slot < limit; slot++)
        {
            names.Add(ModeNames[slot].Name ?? string.Empty);
            links.Add(ModeNames[slot].ValueLink);
        }

        // A move is remove-then-insert, so the slots in between shift by one. Example: moving 0 to
        // 2 turns [A,B,C] into [B,C,A].
        var movedName = names[fromIndex];
        names.RemoveAt(fromIndex);
        names.Insert(toIndex, movedName);

        var movedLink = links[fromIndex];
        links.RemoveAt(fromIndex);
        links.Insert(toIndex, movedLink);

        for (var slot = 0; slot < limit; slot++)
        {
            // Name and ValueLink are written slot by slot, so each assignment raises
            // ModeNameChanged; listeners can see a half-applied order until the loop ends.
            ModeNames[slot].Name = names[slot];
            ModeNames[slot].ValueLink = links[slot];
        }

        // The bite-point flags move with the row.
        MoveModeData(fromIndex, toIndex, limit);
    }

    [RelayCommand]
    public void MoveLabelToPreviousPosition(UltraLinkModeNameViewModel? row)
    {
        if (row is not null)
        {
            // ModeNumber is 1-based, so slot = ModeNumber - 1. For the first row the target is -1,
            // which MoveLabel rejects.
            MoveLabel(row.ModeNumber - 1, row.ModeNumber - 2);
        }
    }

    [RelayCommand]
    public void MoveLabelToNextPosition(UltraLinkModeNameViewModel? row)
    {
        if (row is not null)
        {
            // For the last visible row the target equals limit and is rejected by the range check.
            MoveLabel(row.ModeNumber - 1, row.ModeNumber);
        }
    }

    private void OnModeNamePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(UltraLinkModeNameViewModel.Name))
        {
            OnPropertyChanged(nameof(PositionLabels));
            OnPropertyChanged(nameof(SelectedLabel));
            ModeNameChanged?.Invoke(this, EventArgs.Empty);
        }

        if (e.PropertyName == nameof(UltraLinkModeNameViewModel.ValueLink))
        {
            ModeNameChanged?.Invoke(this, EventArgs.Empty);
        }

        // A changed button number is a (possible) change of which encoders are on a
        // physical button; badges on other encoders must recompute.
        if (e.PropertyName == nameof(UltraLinkModeNameViewModel.ButtonNumber))
        {
            // The revision only ever grows and has no backing field that raises on its own, hence
            // the manual notification.
            ButtonAssignmentRevision++;
            OnPropertyChanged(nameof(ButtonAssignmentRevision));
        }

        if (e.PropertyName == nameof(UltraLinkModeNameViewModel.IsFiring))
        {
            // Aggregates across all twelve slots, hidden ones included.
            IsFiring = ModeNames.Any(mode => mode.IsFiring);
        }
    }

    private void RefreshModeRows()
    {
        foreach (var mode in ModeNames)
        {
            // Visibility follows DetentCount, while IsActive follows ModeCount, so a row can be
            // visible but inactive when ModeCount < DetentCount.
            mode.IsVisible = mode.ModeNumber <= DetentCount;
            mode.IsActive = mode.ModeNumber <= ModeCount;
            mode.CanMoveToPreviousPosition = mode.ModeNumber > 1 && mode.ModeNumber <= DetentCount;
            mode.CanMoveToNextPosition = mode.ModeNumber < DetentCount;
        }

        RefreshPositionRows();
        RefreshSelectedRow();
        OnPropertyChanged(nameof(PositionLabels));
        OnPropertyChanged(nameof(SelectedLabel));
    }

    private void RefreshPositionRows()
    {
        // PositionRows holds the same instances as the first DetentCount items of ModeNames,
        // trimmed or extended from the end so existing rows keep their identity.
        var count = Math.Clamp(DetentCount, 0, ModeNames.Count);
        while (PositionRows.Count > count)
        {
            PositionRows.RemoveAt(PositionRows.Count - 1);
        }

        while (PositionRows.Count < count)
        {
            PositionRows.Add(ModeNames[PositionRows.Count]);
        }
    }

    private void RefreshSelectedRow()
    {
        foreach (var mode in ModeNames)
        {
            mode.IsSelected = mode.ModeNumber == CurrentMode;
        }
    }

    private void RefreshPendingEdits()
    {
        var hasPending = _enabledEditPending || _modeCountEditPending || _invertedEditPending;
        // Raises only on a real transition, so repeated MarkClean calls produce no change
        // notifications.
        if (hasPending == HasPendingEdits)
        {
            return;
        }

        HasPendingEdits = hasPending;
        OnPropertyChanged(nameof(HasPendingEdits));
    }

    /// <summary>
    /// Incremented whenever a mode's button number changes. The page watches this to
    /// refresh its per-encoder button badges.
    /// </summary>
    public int ButtonAssignmentRevision { get; private set; }

    /// <summary>
    /// Raised when a mode, its label and bite-point flag move together.
    /// </summary>
    public event System.EventHandler<UltraLinkModeMovedEventArgs>? ModeMoved;

    /// <summary>
    /// Bite-point trim flags of the encoder's modes, one bit per mode.
    /// </summary>
    internal ushort BiteTrimMask
    {
        get
        {
            var mask = 0;
            // Bit n is slot n, with slot 0 as the least significant bit. Example: slots 0 and 3
            // flagged gives 0x0009. The check against 16 keeps the shift inside the ushort.
            for (var slot = 0; slot < ModeNames.Count && slot < 16; slot++)
            {
                if (ModeNames[slot].TrimsBitePoint)
                {
                    mask |= 1 << slot;
                }
            }

            return (ushort)mask;
        }
    }

    private void MoveModeData(int fromIndex, int toIndex, int limit)
    {
        var flags = new bool[limit];
        for (var slot = 0; slot < limit; slot++)
        {
            flags[slot] = ModeNames[slot].TrimsBitePoint;
        }

        // The shift matches the list remove-then-insert in MoveLabel, so the flags stay aligned
        // with their labels. Example: moving 2 to 0 turns [a,b,c] into [c,a,b].
        var moved = flags[fromIndex];
        var step = fromIndex < toIndex ? 1 : -1;
        for (var slot = fromIndex; slot != toIndex; slot += step)
        {
            flags[slot] = flags[slot + step];
        }

        flags[toIndex] = moved;
        for (var slot = 0; slot < limit; slot++)
        {
            ModeNames[slot].TrimsBitePoint = flags[slot];
        }

        // Raised after the names, links and flags are all in their new order.
        ModeMoved?.Invoke(this, new UltraLinkModeMovedEventArgs(fromIndex, toIndex));
    }

    // --- Encoder-card strip properties ------------------

    /// <summary>True once a lighting contribution has been resolved for this encoder.</summary>
    [ObservableProperty]
    public partial bool HasLightingContribution { get; set; }

    /// <summary>True when the lighting profile could not be read for this encoder.</summary>
    [ObservableProperty]
    public partial bool IsLightingProfileUnavailable { get; set; }

    /// <summary>True when the lighting status could not be resolved for this encoder.</summary>
    [ObservableProperty]
    public partial bool IsLightingStatusUnavailable { get; set; }

    /// <summary>True when the Lighting window can be opened for this encoder.</summary>
    [ObservableProperty]
    public partial bool CanConfigureLighting { get; set; }

    public string ConfigureLightingAutomationName => string.Format(
        CultureInfo.CurrentCulture,
        SimOs.Resources.Strings.DeviceUltraLinkStrings.Lighting_ConfigureEncoderFormat,
        DisplayNumber);

    /// <summary>Eyebrow caption above the encoder name, e.g. "ENCODER 1".</summary>
    public string CardEyebrow => string.Format(
        CultureInfo.CurrentCulture,
        SimOs.Resources.Strings.DeviceUltraLinkStrings.Shell_EncoderEyebrowFormat,
        DisplayNumber);

    /// <summary>Automation name for the edit affordance, e.g. "Edit Encoder 1".</summary>
    public string EditAutomationName => string.Format(
        CultureInfo.CurrentCulture,
        SimOs.Resources.Strings.DeviceUltraLinkStrings.Shell_EditAutomationFormat,
        DisplayNumber);

    /// <summary>Automation name for the turn-on affordance, e.g. "Turn Encoder 1 On".</summary>
    public string TurnOnAutomationName => string.Format(
        CultureInfo.CurrentCulture,
        SimOs.Resources.Strings.DeviceUltraLinkStrings.Shell_TurnOnAutomationFormat,
        DisplayNumber);

    /// <summary>Automation name for the turn-off affordance, e.g. "Turn Encoder 1 Off".</summary>
    public string TurnOffAutomationName => string.Format(
        CultureInfo.CurrentCulture,
        SimOs.Resources.Strings.DeviceUltraLinkStrings.Shell_TurnOffAutomationFormat,
        DisplayNumber);

    /// <summary>Mode count the card summary shows — 0 when the encoder is off.</summary>
    public int SummaryModeCount => IsEnabled ? ModeCount : 0;

    /// <summary>
    /// Verb-only caption for the card's secondary column: "Rotate" on inverted encoders
    /// and "Push - Rotate" otherwise.
    /// </summary>
    public string SelectModeText => IsInverted
        ? SimOs.Resources.Strings.DeviceUltraLinkStrings.Shell_Rotate
        : SimOs.Resources.Strings.DeviceUltraLinkStrings.Shell_PushRotate;

    /// <summary>Link-setting aside text powering the card's secondary column.</summary>
    public string AdjustText => HasLink
        ? LinkSummary
        : IsInverted
            ? SimOs.Resources.Strings.DeviceUltraLinkStrings.Shell_PushRotate
            : SimOs.Resources.Strings.DeviceUltraLinkStrings.Shell_Rotate;

    /// <summary>
    /// The "CURRENT MODE · NAME" line under the card title, built from the live rotation
    /// position and its mode name.
    /// </summary>
    public string CurrentModeText => string.Format(
        CultureInfo.CurrentCulture,
        SimOs.Resources.Strings.DeviceUltraLinkStrings.Shell_CurrentModeFormat,
        CurrentModeName);

    /// <summary>
    /// True when the card should show rotation readouts: the encoder is on and its current
    /// position lies within the configured mode count.
    /// </summary>
    public bool HasCurrentMode => IsEnabled && CurrentMode > 0 && CurrentMode <= ModeCount;

    /// <summary>
    /// True when the card should draw the segmented dial lens.
    /// </summary>
    public bool ShowsCardDial => UsesArtworkDial;

    /// <summary>Lens renderer input colours.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<System.Windows.Media.Color> CardDialSegmentColors { get; set; }

    /// <summary>The configured mode name, or the bare position number when it is unnamed.</summary>
    private string CurrentModeName
    {
        get
        {
            // An empty or whitespace-only label falls back to CurrentMode, which reads 0 when
            // there is no position.
            var label = SelectedLabel.Trim();
            return label.Length > 0
                ? label
                : CurrentMode.ToString(CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// True while the enabled flag awaits an explicit page Save.
    /// </summary>
    internal bool HasPendingEnabledEdit => _enabledEditPending;

    /// <summary>
    /// True while the invert flag awaits an explicit page Save; same contract as
    /// <see cref="HasPendingEnabledEdit"/>.
    /// </summary>
    internal bool HasPendingInvertedEdit => _invertedEditPending;

    /// <summary>
    /// Physical capture buttons this encoder spends: a disabled encoder spends none; an
    /// enabled one spends two per surfaced mode, capped at 12 surfaced modes.
    /// </summary>
    internal int BudgetButtons =>
        IsEnabled ? Math.Clamp(ModeCount, 0, 12) * 2 : 0;

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // These derived properties have no generated notifications; they are raised from here
        // after the base notification.
        switch (e.PropertyName)
        {
            case nameof(IsEnabled):
            case nameof(ModeCount):
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(SummaryModeCount)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(HasCurrentMode)));
                break;
            case nameof(UsesArtworkDial):
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(ShowsCardDial)));
                break;
            case nameof(IsInverted):
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(SelectModeText)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(AdjustText)));
                break;
            case nameof(HasLink):
            case nameof(LinkSummary):
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(AdjustText)));
                break;
            // HasCurrentMode depends on CurrentMode but not on SelectedLabel, so raising it for a
            // label change does no harm.
            case nameof(CurrentMode):
            case nameof(SelectedLabel):
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(CurrentModeText)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(HasCurrentMode)));
                break;
        }
    }

    /// <summary>
    /// Device echoes set IsEnabled under _applyingDeviceState and must not count as an edit; only
    /// user changes mark the flag dirty and trigger the minimum mode count below.
    /// </summary>
    partial void OnIsEnabledChanged(bool value)
    {
        if (_applyingDeviceState)
        {
            return;
        }

        _enabledEditPending = true;
        RefreshPendingEdits();

        // Turning an encoder on raises ModeCount to at least 8, or to DetentCount when that is
        // smaller. Example: DetentCount 6 and ModeCount 2 becomes 6; DetentCount 12 and ModeCount
        // 3 becomes 8. Because this runs outside _applyingDeviceState, it also marks ModeCount
        // dirty.
        var minimumModes = Math.Min(8, DetentCount);
        if (value && ModeCount < minimumModes)
        {
            ModeCount = minimumModes;
        }
    }

    partial void OnIsInvertedChanged(bool value)
    {
        if (_applyingDeviceState)
        {
            return;
        }

        _invertedEditPending = true;
        RefreshPendingEdits();
    }

    /// <summary>
    /// Runs on every DetentCount set: an out-of-range value is rewritten to 1..12 and the handler
    /// re-enters with the clamped value, so the return stops the first pass from refreshing rows
    /// twice. Example: setting 20 stores 12, then this runs again with 12 and does the refresh.
    /// </summary>
    partial void OnDetentCountChanged(int value)
    {
        var clamped = Math.Clamp(value, 1, 12);
        if (clamped != value)
        {
            DetentCount = clamped;
            return;
        }

        // ModeCount's valid range depends on DetentCount, so a detent change must revalidate the
        // unchanged mode count; dropping detents from 12 to 6 with ModeCount 8 makes ModeCount
        // invalid without it being touched.
        ValidateProperty(ModeCount, nameof(ModeCount));
        RefreshModeRows();
        OnPropertyChanged(nameof(SelectedPosition));
    }

    /// <summary>
    /// The 1..12 clamp re-enters through the setter; the clamped pass does the dirty tracking and
    /// row refresh, so the out-of-range pass must return without marking anything.
    /// </summary>
    partial void OnModeCountChanged(int value)
    {
        var clamped = Math.Clamp(value, 1, 12);
        if (clamped != value)
        {
            ModeCount = clamped;
            return;
        }

        // A device-reported count (ApplyStatus) also passes through here, but only user edits may
        // mark the count dirty; this is what lets status polls run without creating unsaved
        // changes.
        if (!_applyingDeviceState)
        {
            _modeCountEditPending = true;
            RefreshPendingEdits();
        }

        RefreshModeRows();
    }

    partial void OnCurrentModeChanged(int value)
    {
        RefreshSelectedRow();
    }

    /// <summary>
    /// Marks the mode whose button pair holds the button as firing while it is pressed.
    /// </summary>
    internal void ApplyJoystickButtonState(int buttonNumber, bool isPressed)
    {
        foreach (var mode in ModeNames)
        {
            if (mode.ButtonNumber > 0
                && (buttonNumber == mode.ButtonNumber || buttonNumber == mode.TurnLeftButtonNumber))
            {
                mode.IsFiring = isPressed;
            }
        }
    }
}
