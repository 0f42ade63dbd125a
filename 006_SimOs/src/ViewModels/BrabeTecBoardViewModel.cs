using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.BrabeTec;
using HomeStrings = SimOs.Resources.Strings.HomeStrings;

namespace SimOs.ViewModels;

/// <summary>
/// One serial port's card in the LED board list.
/// </summary>
/// <remarks>
/// Everything mutable about a board lives here rather than on the list, so two boards stay
/// independent. <see cref="CancelUpdateCommand"/> backs out of
/// <see cref="BrabeTecBoardState.Confirming"/> without touching the port.
/// </remarks>
public sealed partial class BrabeTecBoardViewModel : ObservableObject
{
    /// <remarks>
    /// Needed because the buttons must refuse while another board is still busy.
    /// </remarks>
    private readonly BrabeTecBoardsViewModel _owner;

    internal BrabeTecBoardViewModel(BrabeTecBoardsViewModel owner, string portName, bool isCurrent)
    {
        _owner = owner;
        PortName = portName;
        IsCurrent = isCurrent;
        // The info line states that the firmware is current until a read replaces it.
        if (isCurrent)
        {
            BoardInfo = HomeStrings.LedBoard_AlreadyCurrent;
        }
    }

    [ObservableProperty]
    public partial string PortName { get; internal set; }

    /// <remarks>
    /// Set in the constructor; a board that is already current says so in <see cref="BoardInfo"/>.
    /// </remarks>
    [NotifyPropertyChangedFor(nameof(UpdateLabel))]
    [ObservableProperty]
    public partial bool IsCurrent { get; internal set; }

    /// <remarks>
    /// Not an update label once <see cref="IsCurrent"/> is set, because asking for what a
    /// board already runs is a reinstall rather than an update.
    /// </remarks>
    public string UpdateLabel => IsCurrent ? HomeStrings.LedBoard_Reinstall : HomeStrings.LedBoard_Update;

    /// <remarks>
    /// Holds what was read from the port, not a progress message.
    /// </remarks>
    [ObservableProperty]
    public partial string BoardInfo { get; private set; } = HomeStrings.LedBoard_InfoUnread;

    /// <remarks>
    /// Observable with all four follow-ups notified, because <see cref="IsStatusVisible"/>,
    /// <see cref="IsConfirming"/>, <see cref="IsUpdating"/>, and <see cref="IsFailed"/> are small
    /// handwritten getters rather than state that can be set from another property.
    /// </remarks>
    [NotifyPropertyChangedFor(nameof(IsStatusVisible))]
    [NotifyPropertyChangedFor(nameof(IsConfirming))]
    [NotifyPropertyChangedFor(nameof(IsUpdating))]
    [NotifyPropertyChangedFor(nameof(IsFailed))]
    [ObservableProperty]
    public partial BrabeTecBoardState State { get; private set; }

    [ObservableProperty]
    public partial double ProgressPercent { get; private set; }

    [ObservableProperty]
    public partial string StatusText { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string StatusDetail { get; private set; } = string.Empty;

    /// <summary>
    /// Visible in every state except Idle, including Confirming, Done and Failed.
    /// </summary>
    public bool IsStatusVisible => State != BrabeTecBoardState.Idle;

    public bool IsConfirming => State == BrabeTecBoardState.Confirming;

    public bool IsUpdating => State == BrabeTecBoardState.Updating;

    public bool IsFailed => State == BrabeTecBoardState.Failed;

    /// <summary>
    /// Re-evaluates whether both buttons of this board can run. Called after a change that does
    /// not arrive through this board's own property changes.
    /// </summary>
    internal void NotifyCanActChanged()
    {
        // The owner's IsBusy is not a property of this board, so the commands cannot tell on their
        // own when it changes.
        ReadFirmwareCommand.NotifyCanExecuteChanged();
        UpdateCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Shows what a board reports about itself, or says there is no valid answer.
    /// </summary>
    internal void ShowBoardInfo(BrabeTecBoardInfo info)
    {
        // Either missing field counts as no valid answer, so a half-filled reply never shows a
        // partial string.
        BoardInfo = info.FirmwareVersion is null || info.LedCount is null
            ? HomeStrings.LedBoard_InfoNoAnswer
            : Format(HomeStrings.LedBoard_InfoFormat, info.FirmwareVersion, info.LedCount);
    }

    /// <remarks>
    /// Shown on the card itself: a port another program holds is named apart from any other
    /// read failure.
    /// </remarks>
    internal void ShowReadFailure(BrabeTecUpdateException exception)
    {
        BoardInfo = IsPortHeld(exception)
            ? Format(HomeStrings.LedBoard_PortInUseFormat, PortName)
            : Format(HomeStrings.LedBoard_ReadFailedFormat, exception.Message);
    }

    /// <summary>
    /// <see cref="IProgress{T}"/>'s handler.
    /// </summary>
    /// <remarks>
    /// Tolerant of ordering rather than asserting it, so the exit report need not repeat
    /// <c>100</c>.
    /// </remarks>
    internal void ShowProgress(BrabeTecUpdateProgress report)
    {
        // Reports arrive through IProgress and may be posted after the update has already
        // completed or failed.
        if (State != BrabeTecBoardState.Updating)
        {
            return; // A late report after exit or failure must not move the screen.
        }

        // Fraction is expected in 0..1; for example 0.25 becomes 25.
        ProgressPercent = report.Fraction * 100d;
        StatusText = StepLabel(report.Step);
    }

    /// <remarks>
    /// Clears the detail and progress and enters <see cref="BrabeTecBoardState.Updating"/> at the
    /// probe step. The port line is left alone.
    /// </remarks>
    internal void BeginUpdate()
    {
        // Clears the detail a previous failure left, so a new attempt does not show an old reason.
        StatusDetail = string.Empty;
        ProgressPercent = 0d;
        State = BrabeTecBoardState.Updating;
        // Goes through the same handler a real report uses, so the status line shows the probe
        // step label before the first report from the library arrives; State must already be
        // Updating or the call returns early.
        ShowProgress(new BrabeTecUpdateProgress(BrabeTecUpdateStep.Probe, 0d));
    }

    /// <summary>
    /// Ends an update and shows what the board now reports about itself.
    /// </summary>
    internal void CompleteUpdate(BrabeTecBoardInfo info)
    {
        // Taken from the reply rather than kept, because the port name may differ after the board
        // restarts.
        PortName = info.PortName;
        ProgressPercent = 100d;
        ShowBoardInfo(info);
        StatusText = info.FirmwareVersion is null || info.LedCount is null
            ? HomeStrings.LedBoard_DoneNoInfo
            : Format(HomeStrings.LedBoard_DoneFormat, info.FirmwareVersion, info.LedCount);
        // Set last, so the completion text and percent are already in place when the
        // state-dependent getters notify.
        State = BrabeTecBoardState.Done;
    }

    /// <summary>
    /// <see cref="BrabeTecBoardState.Failed"/>.
    /// </summary>
    /// <remarks>
    /// The reason is wrapped per step rather than surfaced as-is, because the library's
    /// messages say what went wrong but leave the user to work out where. The underlying
    /// message is the detail line, not discarded.
    /// </remarks>
    internal void FailUpdate(BrabeTecUpdateException exception)
    {
        // A port held by another program reads differently from a failure tied to a step.
        StatusText = IsPortHeld(exception)
            ? Format(HomeStrings.LedBoard_PortInUseFormat, PortName)
            : Format(HomeStrings.LedBoard_FailedFormat, StepLabel(exception.Step));
        StatusDetail = exception.Message;
        // Set last for the same reason: the status text and detail are filled in before IsFailed
        // turns true.
        State = BrabeTecBoardState.Failed;
    }

    /// <remarks>
    /// A port another program holds has a plain cause and no recovery, so it is named apart
    /// from an arbitrary fault.
    /// </remarks>
    private static bool IsPortHeld(BrabeTecUpdateException exception) =>
        exception.Step == BrabeTecUpdateStep.Probe && exception.InnerException is UnauthorizedAccessException;

    /// <summary>
    /// Any step not listed, including future ones, falls back to the reboot label.
    /// </summary>
    private static string StepLabel(BrabeTecUpdateStep step) => step switch
    {
        BrabeTecUpdateStep.Probe => HomeStrings.LedBoard_StepProbe,
        BrabeTecUpdateStep.Unlock => HomeStrings.LedBoard_StepUnlock,
        BrabeTecUpdateStep.Touch => HomeStrings.LedBoard_StepTouch,
        BrabeTecUpdateStep.BootloaderWait => HomeStrings.LedBoard_StepBootloaderWait,
        BrabeTecUpdateStep.Write => HomeStrings.LedBoard_StepWrite,
        BrabeTecUpdateStep.Verify => HomeStrings.LedBoard_StepVerify,
        _ => HomeStrings.LedBoard_StepReboot,
    };

    /// <summary>
    /// Formats with the current culture.
    /// </summary>
    private static string Format(string format, params object[] arguments) =>
        string.Format(CultureInfo.CurrentCulture, format, arguments);

    /// <remarks>
    /// During <see cref="BrabeTecBoardState.Confirming"/> the buttons are replaced by Update/Cancel,
    /// so the old commands must not fire, and nothing runs while another board is busy.
    /// </remarks>
    private bool CanAct() => !_owner.IsBusy && State != BrabeTecBoardState.Confirming;

    /// <summary>
    /// A read of what the board behind this port says about itself, without changing anything.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAct))]
    private Task ReadFirmwareAsync() => _owner.ReadAsync(this);

    /// <summary>
    /// Asks for confirmation before an update.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAct))]
    private void Update()
    {
        StatusText = Format(HomeStrings.LedBoard_ConfirmFormat, PortName);
        StatusDetail = string.Empty;
        // Entering Confirming disables both normal commands through CanAct, so they are re-queried
        // right after.
        State = BrabeTecBoardState.Confirming;
        NotifyCanActChanged();
    }

    /// <summary>
    /// Backs out of <see cref="BrabeTecBoardState.Confirming"/> without touching the port.
    /// </summary>
    [RelayCommand]
    private void CancelUpdate()
    {
        if (State == BrabeTecBoardState.Confirming)
        {
            State = BrabeTecBoardState.Idle;
            // Leaving Confirming re-enables the normal buttons, so CanExecute must be re-queried.
            NotifyCanActChanged();
        }
    }

    /// <summary>
    /// Starts the update once <see cref="UpdateCommand"/> has asked for confirmation.
    /// </summary>
    [RelayCommand]
    private Task ConfirmUpdateAsync()
    {
        // Checked again here because this command has no CanExecute; a second click or a busy
        // sibling board must not start another update.
        if (State != BrabeTecBoardState.Confirming || _owner.IsBusy)
        {
            return Task.CompletedTask;
        }

        return _owner.UpdateAsync(this);
    }
}
