/*
 * Builds the request for a wheel settings snapshot and decodes the device's reply into a
 * WheelSettingsSnapshotResponse. BuildRequestPacket produces the outgoing bytes. TryParseResponse
 * checks the leading command byte, then returns either a status-only response or a snapshot
 * decoded from a fixed 63-byte schema-two report, using the byte offsets declared as constants.
 * Enumerated bytes go through the Decode helpers, which map unknown values to an Unrecognized
 * kind, to null or to a fallback value instead of throwing. The class holds no state, so its
 * methods can be called in any order.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using SimOs.Core;
using SimOs.Models.Data.Commands;
using SimOs.Models.Enums;

namespace SimOs.Models.Data;

public static class WheelSettingsSnapshotProtocol
{
    /// <summary>
    /// Sent as the request's command byte and required as byte 0 of every reply that
    /// TryParseResponse accepts.
    /// </summary>
    public const byte Command = 158;
    public const byte SchemaTwo = 2;
    /// <summary>
    /// Exact length that both a full snapshot and an unsupported-status reply must have; byte 62,
    /// the last, holds the override flags.
    /// </summary>
    public const int SnapshotReportSize = 63;
    private const int SchemaOffset = 1;
    private const int ProfileOffset = 2;
    private const int FirmwareMajorOffset = 3;
    private const int FirmwareMinorOffset = 4;
    private const int FirmwarePatchOffset = 5;
    private const int ReleaseTypeOffset = 6;
    private const int ClutchModeOffset = 7;
    private const int BitePointWholeOffset = 8;
    private const int BitePointTenthsOffset = 9;
    private const int EncoderModeOffset = 10;
    private const int EncoderPulseWidthOffset = 11;
    private const int LedBrightnessOffset = 12;
    private const int PowerLimitOffset = 13;
    private const int LimiterFactorOffset = 14;
    /// <summary>
    /// The serial spans bytes 15 through 38, so the UltraLink fields start right after it at 39.
    /// </summary>
    private const int SerialOffset = 15;
    private const int SerialLength = 24;
    private const int UltraLinkMasterEnabledOffset = 39;
    private const int UltraLinkAllocationPolicyOffset = 40;
    private const int UltraLinkSlotCountOffset = 41;
    /// <summary>
    /// Five 4-byte slots fill bytes 42 through 61, each laid out as a flags byte, then requested,
    /// applied and current mode bytes; slot 2, for example, starts at 42 + 2 × 4 = 50.
    /// </summary>
    private const int UltraLinkSlotsOffset = 42;
    private const int UltraLinkSlotSize = 4;
    private const int UltraLinkSlotCount = 5;
    private const int OverrideFlagsOffset = 62;
    private const byte ClutchModeOverrideFlag = 1;
    private const byte BitePointOverrideFlag = 2;
    /// <summary>
    /// Bit masks tested against each slot's flags byte, while the two override masks above are
    /// tested against byte 62.
    /// </summary>
    private const byte SlotEnabledFlag = 1;
    private const byte SlotBudgetConflictFlag = 2;
    private const byte SlotPhysicallyPresentFlag = 4;
    private const byte SlotRolesInvertedFlag = 8;
    private const byte UnsupportedStatusCode = 7;

    /// <summary>
    /// Returns the bytes StructHelper produces for a BasicCommand that carries the snapshot command
    /// byte.
    /// </summary>
    public static byte[] BuildRequestPacket()
    {
        return StructHelper.GetBytes(new BasicCommand(Command));
    }

    /// <summary>
    /// Returns false with a null response for anything it cannot read; on true, exactly one of
    /// Snapshot and StatusCode is set.
    /// </summary>
    public static bool TryParseResponse(ReadOnlySpan<byte> report, [NotNullWhen(true)] out WheelSettingsSnapshotResponse response)
    {
        response = null;
        if (report.Length < 2 || report[0] != Command)
        {
            return false;
        }
        // Any 2-byte reply counts as a status reply whatever byte 1 holds. The unsupported check
        // must run before the schema check, because its byte 1 is 7, not 2, and would otherwise be
        // rejected.
        if (report.Length == 2 || IsUnsupportedStatusReply(report))
        {
            response = new WheelSettingsSnapshotResponse(null, report[1]);
            return true;
        }
        // Full snapshots must be exactly 63 bytes with schema 2; any other length or schema is
        // rejected rather than partly decoded.
        if (report.Length != SnapshotReportSize || report[1] != SchemaTwo)
        {
            return false;
        }

        var overrideFlags = report[OverrideFlagsOffset];
        var slots = new WheelSettingsSnapshotSlot[UltraLinkSlotCount];
        // All five slots are always decoded, whatever the slot count byte at 41 says; that byte is
        // passed through unchanged.
        for (var index = 0; index < slots.Length; index++)
        {
            var offset = UltraLinkSlotsOffset + (index * UltraLinkSlotSize);
            var flags = report[offset];
            slots[index] = new WheelSettingsSnapshotSlot(
                index,
                (flags & SlotEnabledFlag) != 0,
                (flags & SlotBudgetConflictFlag) != 0,
                (flags & SlotPhysicallyPresentFlag) != 0,
                (flags & SlotRolesInvertedFlag) != 0,
                report[offset + 1],
                report[offset + 2],
                report[offset + 3]);
        }

        var profileId = report[ProfileOffset];
        // The bite point joins two bytes, so a whole byte of 12 and a tenths byte of 5 give 12.5.
        // Serial bytes are read as ASCII with trailing NULs dropped, so a zero-padded serial comes
        // back without its padding.
        var snapshot = new WheelSettingsSnapshot(
            report[SchemaOffset],
            profileId,
            DecodeProfile(profileId),
            new Version(report[FirmwareMajorOffset], report[FirmwareMinorOffset], report[FirmwarePatchOffset]),
            DecodeReleaseType(report[ReleaseTypeOffset]),
            DecodeClutchMode(report[ClutchModeOffset]),
            report[BitePointWholeOffset] + (report[BitePointTenthsOffset] / 10.0),
            (overrideFlags & ClutchModeOverrideFlag) != 0,
            (overrideFlags & BitePointOverrideFlag) != 0,
            report[EncoderModeOffset],
            report[EncoderPulseWidthOffset],
            report[LedBrightnessOffset],
            report[PowerLimitOffset],
            report[LimiterFactorOffset],
            Encoding.ASCII.GetString(report.Slice(SerialOffset, SerialLength)).TrimEnd('\0'),
            report[UltraLinkMasterEnabledOffset] != 0,
            DecodeUltraLinkAllocationPolicy(report[UltraLinkAllocationPolicyOffset]),
            report[UltraLinkSlotCountOffset],
            slots,
            0,
            0,
            0,
            0);
        response = new WheelSettingsSnapshotResponse(snapshot, null);
        return true;
    }

    /// <summary>
    /// True only for a 63-byte report whose byte 1 is the unsupported code and whose bytes 2 onward
    /// are all zero. A single nonzero byte makes TryParseResponse fall through to the schema check,
    /// which then rejects it.
    /// </summary>
    private static bool IsUnsupportedStatusReply(ReadOnlySpan<byte> report)
    {
        if (report.Length != SnapshotReportSize || report[1] != UnsupportedStatusCode)
        {
            return false;
        }
        for (var index = 2; index < report.Length; index++)
        {
            if (report[index] != 0)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Ids 0 to 16 map to a known wheel type, except 7 (generic wheel) and 10 (display), which
    /// carry no wheel type; any other id yields Unrecognized with null.
    /// </summary>
    internal static WheelSettingsSnapshotProfile DecodeProfile(byte profileId)
    {
        return profileId switch
        {
            0 => new WheelSettingsSnapshotProfile(WheelSettingsSnapshotProfileKind.KnownWheel, WheelType.Fpe),
            1 => new WheelSettingsSnapshotProfile(WheelSettingsSnapshotProfileKind.KnownWheel, WheelType.Gxl),
            2 => new WheelSettingsSnapshotProfile(WheelSettingsSnapshotProfileKind.KnownWheel, WheelType.GtMax32),
            3 => new WheelSettingsSnapshotProfile(WheelSettingsSnapshotProfileKind.KnownWheel, WheelType.HyperP1),
            4 => new WheelSettingsSnapshotProfile(WheelSettingsSnapshotProfileKind.KnownWheel, WheelType.X29),
            5 => new WheelSettingsSnapshotProfile(WheelSettingsSnapshotProfileKind.KnownWheel, WheelType.FpeV2),
            6 => new WheelSettingsSnapshotProfile(WheelSettingsSnapshotProfileKind.KnownWheel, WheelType.GxlV2),
            7 => new WheelSettingsSnapshotProfile(WheelSettingsSnapshotProfileKind.GenericWheel, null),
            8 => new WheelSettingsSnapshotProfile(WheelSettingsSnapshotProfileKind.KnownWheel, WheelType.HyperSl),
            9 => new WheelSettingsSnapshotProfile(WheelSettingsSnapshotProfileKind.KnownWheel, WheelType.HyperP1RevB),
            10 => new WheelSettingsSnapshotProfile(WheelSettingsSnapshotProfileKind.Display, null),
            11 => new WheelSettingsSnapshotProfile(WheelSettingsSnapshotProfileKind.KnownWheel, WheelType.FpeV1Usbd480),
            12 => new WheelSettingsSnapshotProfile(WheelSettingsSnapshotProfileKind.KnownWheel, WheelType.FpeV1VoCore),
            13 => new WheelSettingsSnapshotProfile(WheelSettingsSnapshotProfileKind.KnownWheel, WheelType.GxlV1),
            14 => new WheelSettingsSnapshotProfile(WheelSettingsSnapshotProfileKind.KnownWheel, WheelType.Interlock),
            15 => new WheelSettingsSnapshotProfile(WheelSettingsSnapshotProfileKind.KnownWheel, WheelType.GtMax32RevB),
            16 => new WheelSettingsSnapshotProfile(WheelSettingsSnapshotProfileKind.KnownWheel, WheelType.Artemis),
            _ => new WheelSettingsSnapshotProfile(WheelSettingsSnapshotProfileKind.Unrecognized, null)
        };
    }

    /// <summary>
    /// Values 0 to 4 map to a release type, and anything else returns null rather than throwing.
    /// </summary>
    internal static ReleaseType? DecodeReleaseType(byte value)
    {
        return value switch
        {
            0 => ReleaseType.Stable,
            1 => ReleaseType.Alpha,
            2 => ReleaseType.Beta,
            3 => ReleaseType.ReleaseCandidate,
            4 => ReleaseType.Dev,
            _ => null
        };
    }

    /// <summary>
    /// Values 0 to 5 are cast straight through, while anything higher, such as 6, becomes
    /// (ClutchMode)255.
    /// </summary>
    internal static ClutchMode DecodeClutchMode(byte value)
    {
        return value > 5 ? (ClutchMode)byte.MaxValue : (ClutchMode)value;
    }

    /// <summary>
    /// Only 0 and 1 are mapped by name, and every other byte becomes Unrecognized.
    /// </summary>
    internal static UltraLinkAllocationPolicy DecodeUltraLinkAllocationPolicy(byte value)
    {
        return value switch
        {
            0 => UltraLinkAllocationPolicy.Compact,
            1 => UltraLinkAllocationPolicy.Stable,
            _ => UltraLinkAllocationPolicy.Unrecognized
        };
    }
}
