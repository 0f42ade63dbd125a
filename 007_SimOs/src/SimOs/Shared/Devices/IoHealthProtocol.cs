/*
 * Checks and decodes the reply to IO-health command 0x98, whose first byte must be 3 and whose
 * second byte must be 0x98. TryParseResponse fails only when that check fails or the 33-byte core
 * is short. The core holds recovery counters, an interrupt mask, twelve port bytes, six 16-bit ADC
 * readings and two ADC setup bytes. Optional trailing blocks for analog buttons (bytes 33 to 47)
 * and clutch stops (bytes 48 to 62) go to helpers, which return an empty array instead of failing
 * when a block is absent or inconsistent.
 */
namespace SimOs.Shared.Devices;

/// <summary>Implements the device IO-health query used by modern simos-doctor and sim-face configuration.</summary>
public static class IoHealthProtocol
{
    public const byte GetIoHealthCommand = 0x98;
    private const int RecoveryCountOffset = 2;
    private const int LastRecoveryStatusOffset = 4;
    private const int SecondsSinceRecoveryOffset = 5;
    private const int InterruptMaskOffset = 6;
    private const int PortsOffset = InterruptMaskOffset + sizeof(byte);
    private const int PortCount = 12;
    /// <summary>
    /// The twelve port bytes fill 7 to 18, so the six ADC words start at 19 and end at 30.
    /// </summary>
    private const int AdcOffset = PortsOffset + PortCount;
    private const int AdcChannelCount = 6;
    private const int AdcActiveMaskOffset = AdcOffset + AdcChannelCount * sizeof(ushort);
    private const int AdcScaleShiftOffset = AdcActiveMaskOffset + sizeof(byte);
    /// <summary>
    /// The core ends with the scale-shift byte at 32, giving 33 bytes, and everything after it is
    /// optional analog and clutch data.
    /// </summary>
    private const int MinimumResponseLength = AdcScaleShiftOffset + sizeof(byte);
    private const int AnalogCountOffset = MinimumResponseLength;
    private const int AnalogFlagsOffset = AnalogCountOffset + sizeof(byte);
    private const int AnalogButtonsOffset = AnalogFlagsOffset + sizeof(byte);
    private const int AnalogButtonSize = 3;
    private const int MaximumAnalogButtons = 4;
    private const int AnalogPressedFlagShift = 4;
    /// <summary>
    /// Four 3-byte buttons starting at 35 end at 46, so byte 47 is spare and must stay zero, and
    /// the clutch block starts at 48.
    /// </summary>
    private const int AnalogBlockEnd = 48;
    private const int AnalogFieldBits = 12;
    private const int AnalogFieldMask = (1 << AnalogFieldBits) - 1;
    private const int ClutchFlagsOffset = AnalogBlockEnd;
    private const int ClutchChannelsOffset = ClutchFlagsOffset + sizeof(byte);
    private const int ClutchCount = 2;
    private const int ClutchStopsOffset = ClutchChannelsOffset + ClutchCount * sizeof(byte);
    private const int ClutchStopsSize = ClutchCount * AnalogButtonSize;
    private const int ClutchDirectionFlagShift = ClutchCount;
    /// <summary>
    /// 51 + 2 × 6 = 63: flags sit at 48, channels at 49 and 50, then two 6-byte stop records
    /// follow.
    /// </summary>
    private const int ClutchBlockEnd = ClutchStopsOffset + ClutchCount * ClutchStopsSize;

    /// <summary>Parses an IoHealth response, including additive firmware fields when present.</summary>
    public static bool TryParseResponse(ReadOnlySpan<byte> report, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IoHealthReport? ioHealth)
    {
        ioHealth = null;
        if (!IsResponse(report) || report.Length < MinimumResponseLength)
        {
            return false;
        }

        // ToArray copies the ports, so the report does not depend on the caller's buffer.
        var ports = report.Slice(PortsOffset, PortCount).ToArray();
        var adc = new ushort[AdcChannelCount];
        for (var i = 0; i < AdcChannelCount; i++)
        {
            adc[i] = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(report[(AdcOffset + i * sizeof(ushort))..]);
        }

        ioHealth = new IoHealthReport(
            System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(report[RecoveryCountOffset..]),
            report[LastRecoveryStatusOffset],
            report[SecondsSinceRecoveryOffset],
            report[InterruptMaskOffset],
            ports,
            adc,
            report[AdcActiveMaskOffset],
            report[AdcScaleShiftOffset],
            ParseAnalogButtons(report),
            ParseClutchStops(report));
        return true;
    }

    private static AnalogButtonHealth[] ParseAnalogButtons(ReadOnlySpan<byte> report)
    {
        // A reply that ends before byte 48 simply has no button block, which is not an error.
        if (report.Length < AnalogBlockEnd)
        {
            return [];
        }

        var count = report[AnalogCountOffset];
        if (count > MaximumAnalogButtons || count == 0)
        {
            return [];
        }

        // For count 2 the mask is 0b11 and activeBits is 0x33, so only flag bits 0, 1, 4 and 5 may
        // be set, and bytes 41 to 47 must all be zero.
        var selectionMask = (1 << count) - 1;
        var flags = report[AnalogFlagsOffset];
        var activeBits = selectionMask | (selectionMask << AnalogPressedFlagShift);
        var activeOffset = AnalogButtonsOffset + count * AnalogButtonSize;
        if ((flags & ~activeBits) != 0
            || report[activeOffset..AnalogBlockEnd].ContainsAnyExcept((byte)0))
        {
            return [];
        }

        var buttons = new AnalogButtonHealth[count];
        for (var index = 0; index < count; index++)
        {
            var offset = AnalogButtonsOffset + index * AnalogButtonSize;
            // Each 3-byte entry is a little-endian 24-bit value split into two 12-bit fields. For
            // example, bytes 34 12 AB give 0xAB1234, with 0x234 as the low field and 0xAB1 as the
            // high field.
            var packed = report[offset]
                | report[offset + 1] << sizeof(byte) * 8
                | report[offset + 2] << sizeof(ushort) * 8;
            buttons[index] = new AnalogButtonHealth(
                packed & AnalogFieldMask,
                packed >> AnalogFieldBits,
                (flags & (1 << index)) != 0,
                (flags & (1 << (index + AnalogPressedFlagShift))) != 0);
        }

        return buttons;
    }

    private static ClutchStopHealth[] ParseClutchStops(ReadOnlySpan<byte> report)
    {
        // An all-zero clutch block, or a reply shorter than 63 bytes, means there is no clutch
        // data and yields an empty array.
        if (report.Length < ClutchBlockEnd || !report[ClutchFlagsOffset..ClutchBlockEnd].ContainsAnyExcept((byte)0))
        {
            return [];
        }

        const int validFlagsMask = (1 << ClutchCount) - 1;
        var flags = report[ClutchFlagsOffset];
        // Bits 0 and 1 mark each clutch as configured and bits 2 and 3 give its direction, so any
        // flag value above 0x0F rejects the block.
        var activeBits = validFlagsMask | (validFlagsMask << ClutchDirectionFlagShift);
        if ((flags & ~activeBits) != 0)
        {
            return [];
        }

        var stops = new ClutchStopHealth[ClutchCount];
        for (var clutch = 0; clutch < ClutchCount; clutch++)
        {
            var channel = report[ClutchChannelsOffset + clutch];
            var offset = ClutchStopsOffset + clutch * ClutchStopsSize;
            var first = ReadPacked(report, offset);
            var second = ReadPacked(report, offset + AnalogButtonSize);
            var configured = (flags & (1 << clutch)) != 0;
            // The channel must index one of the six ADC inputs, and an unconfigured clutch may not
            // carry a nonzero second stop; either case discards both clutches.
            if (channel >= AdcChannelCount || (!configured && second != 0))
            {
                return [];
            }

            stops[clutch] = new ClutchStopHealth(
                first & AnalogFieldMask,
                first >> AnalogFieldBits,
                second & AnalogFieldMask,
                second >> AnalogFieldBits,
                channel,
                configured,
                (flags & (1 << (clutch + ClutchDirectionFlagShift))) != 0);
        }

        return stops;
    }

    /// <summary>
    /// Little-endian 24-bit read for the clutch stops, the same split that ParseAnalogButtons does
    /// with its inline shifts.
    /// </summary>
    private static int ReadPacked(ReadOnlySpan<byte> report, int offset)
        => report[offset] | report[offset + 1] << 8 | report[offset + 2] << 16;

    /// <summary>
    /// The length test ensures that both header bytes exist before they are read.
    /// </summary>
    private static bool IsResponse(ReadOnlySpan<byte> report)
        => report.Length > 1 && report[0] == 3 && report[1] == GetIoHealthCommand;
}
