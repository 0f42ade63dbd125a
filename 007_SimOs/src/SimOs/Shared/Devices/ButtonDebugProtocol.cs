/*
 * Parses the reply to the button-debug command (0x99) into a ButtonDebugRecord. The reply is read
 * at fixed byte offsets. The first two bytes must be 3 and the command byte, and each later field
 * is one byte. Flag fields count any nonzero byte as true.
 */
using System.Diagnostics.CodeAnalysis;

namespace SimOs.Shared.Devices;

public static class ButtonDebugProtocol
{
    public const byte GetButtonDebugCommand = 0x99;

    /// <summary>
    /// Bytes 0 and 1 are taken by the header checked below, so the fields start at byte 2.
    /// </summary>
    private const int IndexOffset = 2;
    private const int ButtonNumberOffset = 3;
    private const int ExpanderOffset = 4;
    private const int PortOffset = 5;
    private const int PinOffset = 6;
    private const int RawPortOffset = 7;
    private const int RawStateOffset = 8;
    private const int PreviousRawStateOffset = 9;
    private const int DebouncedStateOffset = 10;
    private const int HidStateOffset = 11;
    private const int ButtonCountOffset = 12;
    private const int StageSampleOffset = 13;
    private const int SingleSetSelfTestOffset = 14;
    private const int FullPassSelfTestOffset = 15;
    /// <summary>
    /// This is the highest field offset (15) plus one. Any bytes after that are ignored.
    /// </summary>
    private const int MinimumResponseLength = 16;

    public static bool TryParseResponse(ReadOnlySpan<byte> report, [NotNullWhen(true)] out ButtonDebugRecord? record)
    {
        // The out value is set first so every false return leaves it null.
        record = null;
        // A reply that is too short, or has the wrong leading bytes, is rejected before any field
        // is read.
        if (report.Length < MinimumResponseLength || report[0] != 3 || report[1] != GetButtonDebugCommand)
            return false;

        record = new ButtonDebugRecord(
            report[IndexOffset],
            report[ButtonNumberOffset],
            report[ExpanderOffset],
            report[PortOffset],
            report[PinOffset],
            report[RawPortOffset],
            report[RawStateOffset] != 0,
            report[PreviousRawStateOffset] != 0,
            report[DebouncedStateOffset] != 0,
            report[HidStateOffset] != 0,
            report[ButtonCountOffset],
            report[StageSampleOffset] != 0,
            report[SingleSetSelfTestOffset] != 0,
            report[FullPassSelfTestOffset] != 0);
        return true;
    }
}
