/*
 * Collects the VNext protocol constants: two single-byte command ids, capability bits in a 32-bit
 * mask, byte-valued status and message-kind codes, message flag bits, a codec result and the
 * protocol mode. VNextStatus keeps WireStatus values 0 to 8 and adds Verified and Conflict.
 */
using System.Diagnostics.CodeAnalysis;

namespace SimOs.Core.Devices.Protocol.VNext;

public static class RestartIntoRecoveryProtocol
{
    public const byte Command = 0xE2;
}

public static class WheelTypeInitializationProtocol
{
    public const byte Command = 0xE3;
}

public static class VNextCapabilityFlags
{
    /// <summary>
    /// Each capability is one bit of a uint: bit 8 is 0x100 and bit 13 is 0x2000. Test it with
    /// (mask &amp; AppModeEepromRead) != 0. Bit 11 has no constant here.
    /// </summary>
    public const uint AppModeEepromRead = 1u << 8;
    public const uint RestartIntoRecovery = 1u << 9;
    public const uint WheelTypeInitialization = 1u << 10;
    public const uint AnalogCapture = 1u << 12;
    public const uint AnalogStream = 1u << 13;
}

[SuppressMessage("Design", "CA1028:Enum storage should be Int32", Justification = "CC firmware contract uses byte")]
public enum VNextStatus : byte
{
    Ok = 0,
    Invalid = 1,
    Denied = 2,
    Busy = 3,
    WriteFailed = 4,
    BadFragment = 5,
    TooLarge = 6,
    Unsupported = 7,
    Pending = 8,
    Verified = 9,
    Conflict = 10,
}

[SuppressMessage("Design", "CA1028:Enum storage should be Int32", Justification = "CC firmware contract uses byte")]
public enum VNextKind : byte
{
    Request = 0,
    Response = 1,
    Notification = 2,
}

public static class VNextFlags
{
    /// <summary>
    /// Distinct bits, so one byte carries several flags: Terminal | Reboot is 0x05.
    /// </summary>
    public const byte Terminal = 0x01;
    public const byte SettingsSnapshot = 0x02;
    public const byte Reboot = 0x04;
    public const byte Reenumerate = 0x08;
    public const byte Replay = 0x10;
}

[SuppressMessage("Design", "CA1028:Enum storage should be Int32", Justification = "CC firmware contract uses byte")]
public enum VNextCodecResult : byte
{
    Ok,
    BadFragment,
    TooLarge,
}

public enum IxtadorCcProtocolMode
{
    Legacy,
    VNext,
    UnsupportedSchema,
}
