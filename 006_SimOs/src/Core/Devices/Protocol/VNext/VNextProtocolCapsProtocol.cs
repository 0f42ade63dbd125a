/*
 * Builds the caps request packet and decodes the device's reply into VNextProtocolCaps. Fields sit
 * at fixed offsets, with multi-byte values read little-endian. A reply must be at least 52 bytes
 * long and start with the caps command byte. The boot reason and the layout flag are read only
 * when the reply is long enough to hold them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using SimOs.Models.Data.Commands;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Protocol.VNext;

public static class VNextProtocolCapsProtocol
{
    public const byte Command = 0xA3;
    public const byte SupportedCapsSchema = 1;
    public const byte SupportedTransactionProtocol = 1;
    public const byte SupportedSnapshotSchema = 3;
    /// <summary>
    /// The serial occupies bytes 28 to 51, so the 52-byte minimum is exactly enough to reach its
    /// end.
    /// </summary>
    private const int SerialOffset = 28;
    private const int SerialLength = 24;
    private const int BootReasonOffset = 52;
    private const int LayoutFlagsOffset = 53;
    private const byte EncoderSlotsInLabelOrderFlag = 1;

    public static byte[] BuildRequestPacket() =>
        StructHelper.GetBytes(new BasicCommand(Command));

    public static bool TryParseResponse(
        ReadOnlySpan<byte> report,
        [NotNullWhen(true)] out VNextProtocolCaps? caps)
    {
        caps = null;
        if (report.Length < BootReasonOffset || report[0] != Command)
        {
            return false;
        }

        var capsSchema = report[1];
        var transactionProtocol = report[2];
        var snapshotSchema = report[3];
        var headerSize = report[4];
        var fragmentMaxBytes = report[5];
        var maxMessageBytes = report[6];
        var inputSchema = VNextWire.ReadUInt32(report, 8);
        var stateSchema = VNextWire.ReadUInt32(report, 12);
        var modelCapabilityFlags = VNextWire.ReadUInt32(report, 16);
        var flashLayoutSize = VNextWire.ReadUInt16(report, 20);
        var firmware = new Version(report[22], report[23], report[24]);
        var hardwareId = report[25];
        var variantId = report[26];
        var invertEncoderDirection = report[27] != 0;
        // Trailing NUL padding is trimmed, and bytes above 0x7F decode as '?' under ASCII.
        var serialNumber = Encoding.ASCII.GetString(
            report.Slice(SerialOffset, SerialLength)).TrimEnd('\0');
        // A 52-byte reply yields a null boot reason; a reply of 53 bytes or more decodes byte 52.
        WheelBootReason? bootReason = report.Length <= BootReasonOffset
            ? null
            : WheelBootReasonWire.Decode(report[BootReasonOffset]);
        // Only bit 0 of byte 53 is read. For example, 0x03 gives true, 0x02 gives false, and a
        // reply shorter than 54 bytes gives null.
        bool? rotaryIndexAtLabelOrder = report.Length <= LayoutFlagsOffset
            ? null
            : (report[LayoutFlagsOffset] & EncoderSlotsInLabelOrderFlag) != 0;

        caps = new VNextProtocolCaps(
            capsSchema, transactionProtocol, snapshotSchema, headerSize,
            fragmentMaxBytes, maxMessageBytes, inputSchema, stateSchema,
            modelCapabilityFlags, flashLayoutSize, firmware, hardwareId,
            variantId, invertEncoderDirection, serialNumber, bootReason,
            rotaryIndexAtLabelOrder);
        return true;
    }
}
