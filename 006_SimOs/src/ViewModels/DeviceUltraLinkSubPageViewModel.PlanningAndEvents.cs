/*
 * Holds the UltraLink panel's mode-name saving, its reactions to encoder edits and joystick
 * buttons, and its button-number planning. Names and value links go to device settings, and to the
 * shared name store when a sync service exists. IO or access errors there fall back to local
 * persistence. Encoder edits raise the edit revision and re-run numbering and budget updates.
 * Compact numbering comes from the Core allocator and Stable numbering keeps valid existing pairs.
 * Applied numbers are computed from the confirmed configuration and status so that edits can be
 * reverted to them.
 */
using CommunityToolkit.Mvvm.Input;
using SimOs.Controls;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Devices.Adapters;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.Persistence;
using SimOs.Resources;
using SimOs.Services;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Vortice.DirectInput;
using Strings = SimOs.Resources.Strings;

namespace SimOs.ViewModels;

public sealed partial class DeviceUltraLinkSubPageViewModel
{

    /// <summary>Marks the mode names dirty and writes them.</summary>
    [RelayCommand]
    private Task SaveNamesAsync()
    {
        // Marking dirty first makes the flush run even when no name edit was tracked.
        _namesDirty = true;
        return FlushNamesAsync();
    }

    private async Task FlushNamesAsync()
    {
        // Nothing is saved without an adapter, or when no name changed since the last flush.
        if (DeviceAdapter is null || !_namesDirty)
        {
            return;
        }

        // Settings are created lazily from the adapter id the first time names are saved.
        _deviceSettings ??= DeviceSettings.CreateDefault(DeviceAdapter.Id);
        EnsureNameShape();
        // The names from before this save are captured before the loop overwrites them, and are
        // passed to the sync service together with the new names.
        var previous = UltraLinkModeNameFile.Shape(_deviceSettings.UltraLinkModeNames);
        for (var encoder = 0; encoder < Encoders.Count; encoder++)
        {
            for (var mode = 0; mode < Encoders[encoder].ModeNames.Count; mode++)
            {
                // Names are trimmed, and a null name is stored as an empty string.
                _deviceSettings.UltraLinkModeNames[encoder][mode] = Encoders[encoder].ModeNames[mode].Name?.Trim() ?? string.Empty;
            }
        }

        var valueLinks = Encoders
            .Select(encoder => encoder.ModeNames.Select(mode => mode.StoredValueLink).ToList())
            .ToList();
        _deviceSettings.UltraLinkModeValueLinks = valueLinks;

        // Dirty and edit tracking are cleared before the awaits, so a name edited during the save
        // marks the names dirty again for the next flush.
        _namesDirty = false;
        ClearNameEdits();
        var names = _deviceSettings.UltraLinkModeNames;
        if (_modeNameSync is not null)
        {
            try
            {
                // On success the synchronized names replace the local ones, and only the value
                // links go to device persistence; the names are not written there on this path.
                var synchronized = await _modeNameSync.SaveNamesAsync(
                    _deviceSettings.DeviceId,
                    DeviceSerialNumber.Resolve(DeviceAdapter),
                    previous,
                    names);
                _deviceSettings.UltraLinkModeNames = UltraLinkModeNameFile.Shape(synchronized);
                await _devicePersistence.UpdateDeviceSettingsAsync(
                    _deviceSettings.DeviceId,
                    settings => settings.UltraLinkModeValueLinks = valueLinks);
                return;
            }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
            {
                // Only IO and access errors are caught. After the warning, the code falls through
                // and stores names and links locally; other exceptions propagate.
                _logger.LogWarning("Shared UltraLink mode names could not be written: {0}", exc.Message);
            }
        }

        await _devicePersistence.UpdateDeviceSettingsAsync(
            _deviceSettings.DeviceId,
            settings =>
            {
                settings.UltraLinkModeNames = names;
                settings.UltraLinkModeValueLinks = valueLinks;
            });
    }

    private void OnModeNameChanged(object? sender, EventArgs e)
    {
        // Changes raised while names are being loaded are not user edits.
        if (_loadingNames)
        {
            return;
        }

        _namesDirty = true;
        TrackNameEdit(sender);
        RefreshLightingContext();
    }

    private void OnEncoderPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsEnabled, IsInverted and ModeCount raise the revision, and only outside a device
        // sync. ConfirmWrittenConfig and ApplyModeCountsAsync compare this counter to decide what
        // to clean.
        if (!_syncing && e.PropertyName is nameof(UltraLinkEncoderViewModel.IsEnabled)
            or nameof(UltraLinkEncoderViewModel.IsInverted)
            or nameof(UltraLinkEncoderViewModel.ModeCount))
        {
            _editRevision++;
        }

        if (_numbering)
        {
            return; // planning writes run under the guard and recompute once
        }

        // Only IsEnabled and ModeCount change the allocation.
        if (e.PropertyName is nameof(UltraLinkEncoderViewModel.IsEnabled)
            or nameof(UltraLinkEncoderViewModel.ModeCount))
        {
            // Enable and mode-count changes re-run numbering with the selected policy. When a
            // configuration exists, ApplyButtonNumbering also refreshes the budget and rows
            // itself.
            NotifyBudgetChanged();
            ApplyButtonNumbering(SelectedAllocationPolicy.Policy);
            RefreshModeRowStates();
        }
        else if (e.PropertyName == nameof(UltraLinkEncoderViewModel.ButtonAssignmentRevision))
        {
            // A changed button assignment is tracked as a pair edit and refreshes the budget
            // without renumbering.
            TrackButtonPairEdit();
            NotifyBudgetChanged();
            RefreshModeRowStates();
        }

        if (e.PropertyName == nameof(UltraLinkEncoderViewModel.HasPendingEdits))
        {
            NotifyPendingChangesChanged();
        }
        else if (e.PropertyName is nameof(UltraLinkEncoderViewModel.IsEnabled)
            or nameof(UltraLinkEncoderViewModel.IsInverted)
            or nameof(UltraLinkEncoderViewModel.ModeCount))
        {
            NotifyStagedEditsChanged();
        }
    }

    private void SubscribeToJoystick(IJoystickDevice joystick)
    {
        // Subscribing only on a new instance prevents a second handler on the same joystick.
        if (ReferenceEquals(_joystick, joystick))
        {
            return;
        }

        if (_joystick is not null)
        {
            // The previous joystick is unsubscribed before the swap, so it no longer delivers
            // presses to this panel.
            _joystick.ButtonStateChanged -= OnButtonStateChanged;
        }

        _joystick = joystick;
        if (_joystick is not null)
        {
            _joystick.ButtonStateChanged += OnButtonStateChanged;
        }
    }

    private Task OnButtonStateChanged(JoystickOffset offset, int value)
    {
        // DirectInput button offsets are consecutive, so Buttons0 maps to button 1, the next
        // offset to 2, and so on. Axis offsets lie below Buttons0, give values under 1, and are
        // ignored.
        var buttonNumber = offset - JoystickOffset.Buttons0 + 1;
        if (buttonNumber < 1)
        {
            return Task.CompletedTask;
        }

        // Any nonzero value counts as pressed.
        _buttonPulseLatch.Signal(buttonNumber, value != 0);

        return Task.CompletedTask;
    }

    private void ApplyJoystickButtonState(int buttonNumber, bool isPressed)
    {
        // Off the UI thread, the call re-enters itself through a blocking Invoke. With no WPF
        // application, it runs on the calling thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => ApplyJoystickButtonState(buttonNumber, isPressed));
            return;
        }

        foreach (var encoder in Encoders)
        {
            encoder.ApplyJoystickButtonState(buttonNumber, isPressed);
        }
    }

    private void RefreshModeRowStates()
    {
        // Each row with a button slot spends two buttons. For example, 7 such rows give 14, and
        // the front budget is added to that.
        var modeSlots = Encoders.SelectMany(encoder => encoder.ModeNames).Count(mode => mode.HasButtonSlot) * 2;
        for (var encoder = 0; encoder < Encoders.Count; encoder++)
        {
            var viewModel = Encoders[encoder];
            // Every encoder shows the same wheel-wide totals. Without a configuration the budget
            // is hidden and shown as 0.
            viewModel.HasButtonBudget = Config is not null;
            viewModel.ButtonsUsed = modeSlots + _frontBudgetButtons;
            viewModel.ButtonBudget = Config?.ButtonBudget ?? 0;
            // Without a configuration, every encoder is treated as physical.
            var physical = Config is null || encoder < Config.PhysicalEncoderCount;
            var enabled = viewModel.IsEnabled;
            foreach (var mode in viewModel.ModeNames)
            {
                // Precedence: a non-physical position wins, then a switched-off encoder, then
                // whether the row received a slot.
                mode.Availability = !physical
                    ? UltraLinkModeRowControl.UltraLinkModeRowAvailability.NotOnThisWheel
                    : !enabled
                        ? UltraLinkModeRowControl.UltraLinkModeRowAvailability.SwitchedOff
                        : mode.HasButtonSlot
                            ? UltraLinkModeRowControl.UltraLinkModeRowAvailability.Active
                            : UltraLinkModeRowControl.UltraLinkModeRowAvailability.Starved;
            }
        }
    }

    private void NotifyBudgetChanged()
    {
        // Refresh SHARED pool consumption first (other devices may spend it while
        // this panel is open), so every readout below reflects it.
        if (RefreshSharedBudget())
        {
            // When the shared pool changed, rows and the front budget are refreshed before the
            // summaries below are raised.
            RefreshModeRowStates();
            OnPropertyChanged(nameof(FrontBudgetButtons));
        }

        OnPropertyChanged(nameof(BudgetSummary));
        OnPropertyChanged(nameof(BudgetUsedFraction));
        OnPropertyChanged(nameof(ButtonUsageStat));
        OnPropertyChanged(nameof(FreeSlotsStat));
        OnPropertyChanged(nameof(ActiveModesStat));
        OnPropertyChanged(nameof(BudgetUsedPercentText));
        OnPropertyChanged(nameof(AppliedAllocationSummary));
        NotifyShellStateChanged();
    }

    private void NotifyPendingChangesChanged()
    {
        // Raised whenever staged-edit state changes, so the pending, projected-allocation, link
        // and capture readouts update together.
        OnPropertyChanged(nameof(HasPendingChanges));
        OnPropertyChanged(nameof(IsShowingProjectedAllocation));
        OnPropertyChanged(nameof(AllocationStateSummary));
        OnPropertyChanged(nameof(LinkEncoderOffText));
        NotifyStagedEditsChanged();
        OnPropertyChanged(nameof(CanStartLinkCapture));
    }

    private bool HasButtonNumbers()
    {
        // True once any row holds a button number above 0.
        return Encoders
            .SelectMany(encoder => encoder.ModeNames)
            .Any(mode => mode.ButtonNumber > 0);
    }

    /// <summary>
    /// The whole-wheel Compact numbering, grouped per encoder row.
    /// </summary>
    private static int[][] CompactButtonNumbers(
        int mainButtonCount,
        int buttonBudget,
        IReadOnlyList<UltraLinkEncoderAllocation> encoders)
    {
        // The allocator lives in Core; its result is grouped back into per-encoder arrays.
        var slots = new UltraLinkCompactSlot[encoders.Count];
        for (var position = 0; position < encoders.Count; position++)
        {
            // The allocator receives one slot per encoder with its enabled flag and mode count.
            slots[position] = new UltraLinkCompactSlot(encoders[position].IsEnabled, encoders[position].ModeCount);
        }

        var flat = UltraLinkCompactAllocator.Allocate(mainButtonCount, buttonBudget, slots);
        var result = new int[encoders.Count][];
        for (var position = 0; position < encoders.Count; position++)
        {
            // Each row array is sized to the encoder's RowCount. Numbers beyond that are dropped,
            // and rows past the allocator's output stay 0.
            result[position] = new int[encoders[position].RowCount];
            Array.Copy(flat[position], result[position], Math.Min(flat[position].Length, result[position].Length));
        }

        return result;
    }

    private void ApplyCompactButtonNumbers()
    {
        // With no configuration, the allocator is given 0 main buttons and a budget of 0.
        var numbers = CompactButtonNumbers(
            Config?.MainButtonCount ?? 0,
            Config?.ButtonBudget ?? 0,
            EditedAllocations());
        for (var encoder = 0; encoder < Encoders.Count; encoder++)
        {
            for (var mode = 0; mode < Encoders[encoder].ModeNames.Count; mode++)
            {
                // EditedAllocations passes each encoder's ModeNames.Count as its row count, so the
                // inner arrays line up with the mode rows.
                Encoders[encoder].ModeNames[mode].ButtonNumber = numbers[encoder][mode];
            }
        }
    }

    /// <summary>
    /// The allocation exactly as staged on the encoder rows right now.
    /// </summary>
    private IReadOnlyList<UltraLinkEncoderAllocation> EditedAllocations()
    {
        var allocations = new List<UltraLinkEncoderAllocation>(Encoders.Count);
        foreach (var encoder in Encoders)
        {
            allocations.Add(new UltraLinkEncoderAllocation(encoder.IsEnabled, encoder.ModeCount,
                encoder.ModeNames.Count));
        }

        return allocations;
    }

    /// <summary>
    /// The shape the wheel CONFIRMED: status mode counts and the enabled mask of
    /// the physical encoders.
    /// </summary>
    private IReadOnlyList<UltraLinkEncoderAllocation> AppliedAllocations()
    {
        var allocations = new List<UltraLinkEncoderAllocation>(Encoders.Count);
        for (var encoder = 0; encoder < Encoders.Count; encoder++)
        {
            // A position missing from the status, or no status at all, counts as 0 modes.
            var modeCount = Status is null || encoder >= Status.Encoders.Count
                ? 0
                : Status.Encoders[encoder].ModeCount;
            // A position is applied-enabled only if it is physical, its mask bit is set and it has
            // modes. For example, EnabledMask 0b00101 marks encoders 0 and 2, provided their
            // status counts are above 0.
            var enabled = Config is not null
                && encoder < Config.PhysicalEncoderCount
                && (Config.EnabledMask & (1 << encoder)) != 0
                && modeCount > 0;
            allocations.Add(new UltraLinkEncoderAllocation(enabled, modeCount,
                Encoders[encoder].ModeNames.Count));
        }

        return allocations;
    }

    private void CaptureAppliedButtonNumbers()
    {
        // Applied numbers need both the configuration and the status.
        _hasAppliedButtonNumbers = Config is not null && Status is not null;
        var applied = _hasAppliedButtonNumbers
            ? WithWheelPairBases(CompactButtonNumbers(
                Config?.MainButtonCount ?? 0,
                Config?.ButtonBudget ?? 0,
                AppliedAllocations()))
            : Array.Empty<int[]>();
        for (var encoder = 0; encoder < Encoders.Count; encoder++)
        {
            for (var mode = 0; mode < Encoders[encoder].ModeNames.Count; mode++)
            {
                Encoders[encoder].ModeNames[mode].AppliedButtonNumber =
                    _hasAppliedButtonNumbers ? applied[encoder][mode] : 0;
            }
        }
    }

    private void RestoreAppliedButtonNumbers()
    {
        if (!_hasAppliedButtonNumbers)
        {
            return;
        }

        ClearButtonPairEdit(); // explicit revert to the applied allocation
        // The guard stops each row change from triggering renumbering while the applied numbers
        // are copied back.
        _numbering = true;
        try
        {
            foreach (var mode in Encoders.SelectMany(encoder => encoder.ModeNames))
            {
                mode.ButtonNumber = mode.AppliedButtonNumber;
            }
        }
        finally
        {
            _numbering = false;
        }

        NotifyBudgetChanged();
        RefreshModeRowStates();
    }

    private void ApplyStableButtonNumbers()
    {
        // Pass one keeps valid, non-overlapping numbers, and pass two hands out free pairs to rows
        // still at 0.
        var lastButton = LastUltraLinkButton;
        var used = new HashSet<int>();

        foreach (var encoder in Encoders)
        {
            for (var mode = 0; mode < encoder.ModeNames.Count; mode++)
            {
                var row = encoder.ModeNames[mode];
                // Pass one keeps a number only if its row is in use, the pair fits the range, and
                // no earlier row already holds either button of it; otherwise the row is reset to 0.
                if (!IsNumberedMode(encoder, mode) || !IsValidButtonPair(row.ButtonNumber, lastButton) || used.Contains(row.ButtonNumber + 1) || !used.Add(row.ButtonNumber))
                {
                    // Example: a row holding 33 reserves 33 and 34. A later row holding 34 fails
                    // to add 34, and one holding 32 hits the reserved 33, so both are reset.
                    row.ButtonNumber = 0;
                }
                else
                {
                    used.Add(row.ButtonNumber + 1);
                }
            }
        }

        // Pairs are handed out in steps of two, starting at the first button after the main
        // buttons.
        var nextButton = FirstUltraLinkButton;
        foreach (var encoder in Encoders)
        {
            for (var mode = 0; mode < encoder.ModeNames.Count; mode++)
            {
                if (!IsNumberedMode(encoder, mode)
                    || encoder.ModeNames[mode].ButtonNumber > 0)
                {
                    continue;
                }

                // Example: with 32 main buttons and a budget of 8, the range is 33 to 40. If 35
                // and 36 are reserved, the first row gets 33 and the next skips to 37.
                while (nextButton + 1 <= lastButton && (used.Contains(nextButton) || used.Contains(nextButton + 1)))
                {
                    nextButton += 2;
                }

                if (nextButton + 1 > lastButton)
                {
                    // This leaves only the current encoder's loop. Later encoders hit the same
                    // check, so their remaining rows stay at 0.
                    break;
                }

                encoder.ModeNames[mode].ButtonNumber = nextButton;
                used.Add(nextButton);
                used.Add(nextButton + 1);
                nextButton += 2;
            }
        }
    }

    /// <summary>First free physical button number for dynamic Ultralink rows.</summary>
    private int FirstUltraLinkButton => (Config?.MainButtonCount ?? 0) + 1;
    /// <summary>
    /// With no configuration the last button is 0, so no pair is valid and pass one resets every
    /// row.
    /// </summary>
    private int LastUltraLinkButton => Config is null
        ? 0
        : Config.MainButtonCount + Config.ButtonBudget;

    private bool IsValidButtonPair(int buttonNumber, int lastButton)
    {
        // Both buttons of the pair must fall between the first UltraLink button and the last one.
        return buttonNumber >= FirstUltraLinkButton && buttonNumber + 1 <= lastButton;
    }

    private static bool IsNumberedMode(UltraLinkEncoderViewModel encoder, int modeIndex)
    {
        // A row is numbered only when its encoder is enabled and its index is below the mode
        // count.
        return encoder.IsEnabled && modeIndex < encoder.ModeCount;
    }

    /// <summary>Edit view's subtitle: the mode count and its button count.</summary>
    public string EditSubtitle
    {
        get
        {
            var encoder = EditingEncoder;
            // The button count is twice the mode count, and the artwork-dial wording is chosen
            // when the encoder uses one.
            return encoder is null
                ? string.Empty
                : string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    encoder.UsesArtworkDial
                        ? Strings.DeviceUltraLinkStrings.Edit_SubtitleArtworkFormat
                        : Strings.DeviceUltraLinkStrings.Edit_SubtitleFormat,
                    encoder.ModeCount, encoder.ModeCount * 2);
        }
    }

    /// <summary>Edit view's detent caption: the detents, the buttons spent and, once
    /// a configuration is known, the free button pairs.</summary>
    public string EditModesCaption
    {
        get
        {
            var encoder = EditingEncoder;
            if (encoder is null)
            {
                return string.Empty;
            }

            // The free-pairs figure appears only when a configuration is known.
            return Config is null
                ? string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Strings.DeviceUltraLinkStrings.Edit_ModesCaptionUnknownFormat,
                    encoder.DetentCount, encoder.ModeCount * 2)
                : string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    Strings.DeviceUltraLinkStrings.Edit_ModesCaptionFormat,
                    encoder.DetentCount, encoder.ModeCount * 2, PendingFreeButtonPairs);
        }
    }

    /// <summary>The turn gesture for the Adjust row, worded per the Invert setting.</summary>
    public string EditAdjustGestureText => EditingEncoder is { IsInverted: true }
        ? Strings.DeviceUltraLinkStrings.Shell_PushRotate
        : Strings.DeviceUltraLinkStrings.Shell_Rotate;

    public string EditAdjustLinkText => EditingEncoder is { HasLink: true }
        ? Strings.DeviceUltraLinkStrings.Edit_LinkedControl
        : Strings.DeviceUltraLinkStrings.Edit_LinkAControl;

    /// <summary>The gesture that selects modes, per the Invert setting.</summary>
    public bool EditSelectsWithPushRotate => EditingEncoder is { IsInverted: false };

    /// <summary>
    /// With no encoder being edited, both gesture flags are false; otherwise exactly one is true.
    /// </summary>
    public bool EditSelectsWithRotate => EditingEncoder is { IsInverted: true };

    /// <summary>The encoder has a Link or one is being captured for it.</summary>
    public bool EditAdjustsWithLink => EditingEncoder is { HasLink: true } || IsEditLinkCaptureActive;

    /// <summary>
    /// The gesture row shows only for an encoder with no Link and no capture of its own.
    /// </summary>
    public bool EditAdjustsWithGesture => EditingEncoder is not null && !EditAdjustsWithLink;

    /// <summary>The picker is offered when the row has a Link or a capture could start.</summary>
    public bool EditCanChooseLink => EditAdjustsWithLink || CanStartLinkCapture;

    /// <summary>This encoder owns an active capture session or a staged Link.</summary>
    public bool IsEditLinkCaptureActive =>
        LinkCapture is { } capture
        && (capture.IsSessionActive || capture.HasStagedLink)
        && EditingEncoder is { } encoder
        && capture.Owner == encoder.Index;

    /// <summary>Shows the linked-control row when the encoder has a Link and no
    /// capture is active.</summary>
    public bool ShowsEditLinkedRow => EditingEncoder is { HasLink: true } && !IsEditLinkCaptureActive;
}
