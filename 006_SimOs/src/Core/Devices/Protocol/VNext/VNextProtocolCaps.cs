using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Protocol.VNext;

/// <summary>
/// Parsed capabilities reported by the firmware, including its readable McuSerial string.
/// </summary>
public sealed record VNextProtocolCaps(
    byte CapsSchema,
    byte TransactionProtocol,
    byte SnapshotSchema,
    byte ActiveTransactions,
    byte MaxFragments,
    byte FragmentPayloadSize,
    uint CapabilityMask,
    uint SessionId,
    uint SettingsRevision,
    ushort MaxPayloadSize,
    Version FirmwareVersion,
    byte ReleaseType,
    byte CompanionProfileId,
    bool RecoveryMode,
    string McuSerial,
    WheelBootReason? BootReason = null,
    bool? EncoderSlotsInLabelOrder = null)
{
    /// <summary>
    /// Only schema 1, transaction protocol 1 and snapshot schema 3 are accepted; any other
    /// combination reports unsupported even if the fields parsed.
    /// </summary>
    public bool IsSupported =>
        CapsSchema == 1
        && TransactionProtocol == 1
        && SnapshotSchema == 3;

    /// <summary>
    /// The capability mask uses bit 8 for EEPROM reads in app mode, bit 9 for restart into recovery
    /// and bit 10 for wheel type setup.
    /// </summary>
    public bool AllowsAppModeEepromRead => (CapabilityMask & 0x100u) != 0;
    public bool SupportsRestartIntoRecovery => (CapabilityMask & 0x200u) != 0;
    public bool SupportsWheelTypeInitialization => (CapabilityMask & 0x400u) != 0;

    /// <summary>Live analog diagnostic capture is available.</summary>
    public bool SupportsAnalogCapture => (CapabilityMask & 0x1000u) != 0;
    /// <summary>Analog snapshots can be streamed by subscription.</summary>
    public bool SupportsAnalogStream => (CapabilityMask & 0x2000u) != 0;
}
