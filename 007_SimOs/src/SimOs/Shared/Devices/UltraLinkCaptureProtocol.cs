/*
 * Builds 64-byte capture requests and parses capture responses into immutable snapshot objects. A
 * request starts with bytes 2 and 0x9F, then schema, operation and an owner byte, which is
 * replaced by NoOwner unless the operation is Start, Apply or Cancel. A response is recognised by
 * leading bytes 3 and 0x9F, must be at least 30 bytes and carry schema 1, and then gives session
 * fields plus five four-byte slot entries. State, status and kind bytes that are out of range
 * become fallback values instead of failing the parse, and a failed parse leaves the shared Empty
 * snapshot.
 */
using System.Linq;

namespace SimOs.Shared.Devices;

public static class UltraLinkCaptureProtocol
{
    public const byte CaptureCommand = 0x9F;
    public const byte CaptureSchema = 1;
    public const byte NoOwner = 0xff;
    public const int RequestSchemaOffset = 2;
    public const int RequestOperationOffset = 3;
    public const int RequestOwnerOffset = 4;
    public const int ResponseSchemaOffset = 2;
    public const int ResponseStateOffset = 3;
    public const int ResponseOwnerOffset = 4;
    public const int ResponseKindOffset = 5;
    public const int ResponseLinkAOffset = 6;
    public const int ResponseLinkBOffset = 7;
    public const int ResponseStatusOffset = 8;
    public const int ResponseSlotCountOffset = 9;
    /// <summary>
    /// Five entries of four bytes start at byte 10 and end at byte 29, which is why
    /// MinimumResponseLength is 10 + 5×4 = 30.
    /// </summary>
    public const int ResponseInventoryOffset = 10;
    public const int InventoryEntryLength = 4;
    public const int MinimumResponseLength = 30;

    public static byte[] BuildCaptureReport(UltraLinkCaptureOperation operation, byte owner)
    {
        var report = new byte[64];
        report[0] = 2;
        report[1] = CaptureCommand;
        report[RequestSchemaOffset] = CaptureSchema;
        report[RequestOperationOffset] = (byte)operation;
        // Owner is meaningful only for Start, Apply and Cancel; for any other operation the
        // caller's value is ignored.
        report[RequestOwnerOffset] = RequiresOwner(operation) ? owner : NoOwner;
        return report;
    }

    public static bool RequiresOwner(UltraLinkCaptureOperation operation)
    {
        var owned = operation == UltraLinkCaptureOperation.Start ||
            operation == UltraLinkCaptureOperation.Apply ||
            operation == UltraLinkCaptureOperation.Cancel;
        return owned;
    }

    public static bool IsCaptureResponse(ReadOnlySpan<byte> report)
    {
        // The length test only guards the two index reads here; TryParseCaptureResponse checks the
        // full minimum length.
        return report.Length > 1 &&
            report[0] == 3 &&
            report[1] == CaptureCommand;
    }

    public static bool TryParseCaptureResponse(
        ReadOnlySpan<byte> report,
        out UltraLinkCaptureSnapshot snapshot)
    {
        // Set before any check, so the out value is non-null on every false return.
        snapshot = UltraLinkCaptureSnapshot.Empty;
        if (!IsCaptureResponse(report) ||
            report.Length < MinimumResponseLength ||
            report[ResponseSchemaOffset] != CaptureSchema)
        {
            return false;
        }

        // There are always five slots, whatever the SlotCount byte says; that byte is passed
        // through as read.
        var slots = new UltraLinkCaptureSlot[SmartControlsProtocol.PushEncoderSlots];
        for (var index = 0; index < slots.Length; index++)
        {
            // Each entry holds flags, source kind, linkA and linkB; for example, slot 2 reads
            // bytes 18–21.
            var offset = ResponseInventoryOffset + (index * InventoryEntryLength);
            slots[index] = new UltraLinkCaptureSlot(
                (UltraLinkSlotFlags)report[offset],
                ToSourceKind(report[offset + 1]),
                report[offset + 2],
                report[offset + 3]);
        }

        snapshot = new UltraLinkCaptureSnapshot(
            ToState(report[ResponseStateOffset]),
            report[ResponseOwnerOffset],
            ToSourceKind(report[ResponseKindOffset]),
            report[ResponseLinkAOffset],
            report[ResponseLinkBOffset],
            ToStatus(report[ResponseStatusOffset]),
            report[ResponseSlotCountOffset],
            Array.AsReadOnly(slots));
        return true;
    }

    private static UltraLinkCaptureState ToState(byte value)
    {
        // Bytes 0–9 are cast as they are, and anything higher is treated as Idle.
        return value > 9 ? UltraLinkCaptureState.Idle : (UltraLinkCaptureState)value;
    }

    private static UltraLinkCaptureStatus ToStatus(byte value)
    {
        // Bytes 0–8 are cast as they are, and anything higher becomes Invalid.
        return value > 8 ? UltraLinkCaptureStatus.Invalid : (UltraLinkCaptureStatus)value;
    }

    private static UltraLinkSourceKind ToSourceKind(byte value)
    {
        // Bytes 0–4 are cast as they are, and anything higher becomes None.
        return value > 4 ? UltraLinkSourceKind.None : (UltraLinkSourceKind)value;
    }
}

public sealed class UltraLinkCaptureSlot
{
    public UltraLinkCaptureSlot(
        UltraLinkSlotFlags flags,
        UltraLinkSourceKind kind,
        byte linkA,
        byte linkB)
    {
        Flags = flags;
        Kind = kind;
        LinkA = linkA;
        LinkB = linkB;
    }

    public UltraLinkSlotFlags Flags { get; }
    public UltraLinkSourceKind Kind { get; }
    public byte LinkA { get; }
    public byte LinkB { get; }
    public bool IsPhysical => Flags.HasFlag(UltraLinkSlotFlags.Physical);
    public bool IsEnabled => Flags.HasFlag(UltraLinkSlotFlags.Enabled);
    /// <summary>
    /// Needs both the Configured flag and a real source kind, so a configured entry whose kind byte
    /// was out of range and became None reads as not linked.
    /// </summary>
    public bool IsLinked => Flags.HasFlag(UltraLinkSlotFlags.Configured) &&
        Kind != UltraLinkSourceKind.None;
    public bool HasBudgetConflict => Flags.HasFlag(UltraLinkSlotFlags.BudgetConflict);
}

public sealed class UltraLinkCaptureSnapshot
{
    /// <summary>
    /// One shared instance with no owner, 0xff links and five blank slots; every field is
    /// read-only, so sharing it is harmless.
    /// </summary>
    public static UltraLinkCaptureSnapshot Empty { get; } = new(
        UltraLinkCaptureState.Idle,
        UltraLinkCaptureProtocol.NoOwner,
        UltraLinkSourceKind.None,
        0xff,
        0xff,
        UltraLinkCaptureStatus.Ok,
        0,
        Array.AsReadOnly(Enumerable.Range(0, SmartControlsProtocol.PushEncoderSlots)
            .Select(_ => new UltraLinkCaptureSlot(
                UltraLinkSlotFlags.None,
                UltraLinkSourceKind.None,
                0xff,
                0xff))
            .ToArray()));

    public UltraLinkCaptureSnapshot(
        UltraLinkCaptureState state,
        byte owner,
        UltraLinkSourceKind kind,
        byte linkA,
        byte linkB,
        UltraLinkCaptureStatus status,
        byte slotCount,
        IReadOnlyList<UltraLinkCaptureSlot> slots)
    {
        State = state;
        Owner = owner;
        Kind = kind;
        LinkA = linkA;
        LinkB = linkB;
        Status = status;
        SlotCount = slotCount;
        Slots = slots;
    }

    public UltraLinkCaptureState State { get; }
    public byte Owner { get; }
    public UltraLinkSourceKind Kind { get; }
    public byte LinkA { get; }
    public byte LinkB { get; }
    public UltraLinkCaptureStatus Status { get; }
    public byte SlotCount { get; }
    public IReadOnlyList<UltraLinkCaptureSlot> Slots { get; }
    /// <summary>
    /// Only these four states count as active; Idle and any other state do not.
    /// </summary>
    public bool IsSessionActive
    {
        get
        {
            var active = State == UltraLinkCaptureState.WaitingForSource ||
                State == UltraLinkCaptureState.WaitingForSecondButton ||
                State == UltraLinkCaptureState.Saving ||
                State == UltraLinkCaptureState.Captured;
            return active;
        }
    }
    public bool HasStagedLink => State == UltraLinkCaptureState.Captured;
    public bool IsWaitingForInput
    {
        get
        {
            var waiting = State == UltraLinkCaptureState.WaitingForSource ||
                State == UltraLinkCaptureState.WaitingForSecondButton;
            return waiting;
        }
    }
}
