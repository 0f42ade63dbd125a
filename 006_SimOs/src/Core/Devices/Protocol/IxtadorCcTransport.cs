namespace SimOs.Core.Devices.Protocol;

/// <summary>
/// Pure transport classification for a SimOS set command over its reply, together with the
/// timing constants of the paired-set discipline: slot wait 150 ms, resend cadence 1 s,
/// confirmation budget 6 s. Kept free of device I/O like the neighbouring parser/classifier
/// helpers in this folder, so the state machine and CLI share one definition without a cycle.
/// </summary>
public static class IxtadorCcTransport
{
    /// <summary>How long a single read slot waits for a reply before the read is declared silence.</summary>
    public static readonly TimeSpan ReplySlotTimeout = TimeSpan.FromMilliseconds(150);

    /// <summary>Re-send the exact bytes while pending at most once per second.</summary>
    public static readonly TimeSpan SetResendInterval = TimeSpan.FromSeconds(6 - 5);

    /// <summary>Confirmation budget for a set command.</summary>
    public static readonly TimeSpan SetConfirmationTimeout = TimeSpan.FromSeconds(6);

    /// <summary>Byte offsets within an outgoing command frame body.</summary>
    public const int BodyReportIdIndex = 1;
    /// <summary>
    /// The command code sits after a leading zero byte and the report id, so a body needs at least
    /// three bytes to carry one.
    /// </summary>
    public const int BodyCommandIndex = 2;

    /// <summary>Byte offsets within a reply report.</summary>
    public const int ReplyCommandIndex = 1;
    public const int ReplyStatusIndex = 2;

    /// <summary>
    /// A command frame is a body of three or more bytes whose first byte is 0 and whose report id
    /// byte is 2; shorter bodies are rejected before indexing.
    /// </summary>
    public static bool IsCommandFrame(ReadOnlySpan<byte> body) =>
        body.Length > BodyCommandIndex && body[0] == 0 && body[BodyReportIdIndex] == 2;
    public static bool TryGetCommandCode(ReadOnlySpan<byte> body, out byte command)
    {
        if (!IsCommandFrame(body))
        {
            // The out value is zeroed on failure so callers never read a stale code; check the
            // return value, not the code.
            command = 0; return false;
        }
        command = body[BodyCommandIndex]; return true;
    }

    /// <summary>
    /// Only Busy and BadFragment count as retryable; every other status ends the wait for this set.
    /// </summary>
    public static bool IsTransient(WireStatus status) => status is WireStatus.Busy or WireStatus.BadFragment;

    /// <summary>
    /// The two settings whose runtime application is restricted to the on-wheel
    /// configuration slot while the wheel is engaged (commands 138 and 139).
    /// </summary>
    public static bool IsOnWheelConfigurationOwned(byte setCommand) =>
        setCommand is 138 or 139;

    /// <summary>
    /// Durable SET writes whose Busy refusal comes from the App-owned settings-store lease.
    /// </summary>
    public static bool IsDurableSettingWrite(byte setCommand) => setCommand is
        115 or 131 or 132 or 134 or 136 or 141
        or 149 or 151 or 155 or 175 or 193;

    /// <summary>Busy to a configuration SET while the on-wheel configuration slot is engaged.</summary>
    public static bool IsRefusedByOnWheelConfiguration(byte setCommand, WireStatus status) =>
        status == WireStatus.Busy && IsOnWheelConfigurationOwned(setCommand);

    /// <summary>Busy to a durable settings write refused by the settings-store lease.</summary>
    public static bool IsRefusedBySettingsStoreBusy(byte setCommand, WireStatus status) =>
        status == WireStatus.Busy && IsDurableSettingWrite(setCommand);

    /// <summary>A reply report (id 3) that names a command, as a paired GET read-back returns.</summary>
    public static bool IsConfirmation(byte[] report) =>
        report.Length > ReplyCommandIndex && report[0] == 3;

    /// <summary>
    /// A status frame for the awaited set is a status; a frame carrying the paired get command
    /// is the confirmation; anything else never advances the waiting state machine.
    /// </summary>
    public static IxtadorCcReply ClassifyReply(ReadOnlySpan<byte> report, byte setCommand, byte pairedGetCommand)
    {
        // Replies use report id 3; anything shorter than two bytes or with another id cannot name
        // a command and is ignored.
        if (report.Length <= ReplyCommandIndex || report[0] != 3)
        {
            return new IxtadorCcReply(IxtadorCcReplyKind.Unrelated, WireStatus.Ok);
        }
        byte command = report[ReplyCommandIndex];
        // The paired get is checked before the set itself, so if both codes were equal the reply
        // would count as a confirmation, never as a status.
        if (command == pairedGetCommand)
        {
            return new IxtadorCcReply(IxtadorCcReplyKind.Confirmation, WireStatus.Ok);
        }
        if (command != setCommand)
        {
            return new IxtadorCcReply(IxtadorCcReplyKind.Unrelated, WireStatus.Ok);
        }
        // A reply for the set that stops before the status byte is read as status 1 rather than
        // Ok, so a truncated frame never confirms success.
        int statusOrUnknown = report.Length > ReplyStatusIndex ? report[ReplyStatusIndex] : 1;
        return new IxtadorCcReply(IxtadorCcReplyKind.Status, (WireStatus)(byte)statusOrUnknown);
    }
}

public readonly record struct IxtadorCcReply(IxtadorCcReplyKind Kind, WireStatus Status);
