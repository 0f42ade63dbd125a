/*
 * Holds the capability fields decoded from a caps reply: protocol and schema versions, size
 * limits, firmware and hardware identity, serial number, and two optional fields that short
 * replies omit.
 */
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Protocol.VNext;

public sealed record VNextProtocolCaps(
    byte CapsSchema,
    byte TransactionProtocol,
    byte SnapshotSchema,
    byte HeaderSize,
    byte FragmentMaxBytes,
    byte MaxMessageBytes,
    uint InputSchema,
    uint StateSchema,
    uint ModelCapabilityFlags,
    ushort FlashLayoutSize,
    Version Firmware,
    byte HardwareId,
    byte VariantId,
    bool InvertEncoderDirection,
    string SerialNumber,
    WheelBootReason? BootReason,
    bool? RotaryIndexAtLabelOrder);
