/*
 * Defines device status types: MCU reset reasons, immutable USB and watchdog counter records, and
 * wheel boot reasons with a decoder for their shifted wire byte.
 */
namespace SimOs.Shared.Devices;

public enum McuResetReason : byte
{
    Unknown = 0x00,
    PowerOn = 0x01,
    Software = 0x02,
    Watchdog = 0x03,
    Fault = 0x04,
}

public sealed record UsbDiagnostics
{
    public UsbDiagnostics(uint reports, uint drops, uint timeouts, uint maxLatencyMicroseconds)
    {
        Reports = reports;
        Drops = drops;
        Timeouts = timeouts;
        MaxLatencyMicroseconds = maxLatencyMicroseconds;
    }

    public uint Reports { get; }
    public uint Drops { get; }
    public uint Timeouts { get; }
    public uint MaxLatencyMicroseconds { get; }
}

public sealed record WatchdogDiagnostics
{
    public WatchdogDiagnostics(uint refreshes, uint misses)
    {
        Refreshes = refreshes;
        Misses = misses;
    }

    public uint Refreshes { get; }
    public uint Misses { get; }
}

public enum WheelBootReason : byte
{
    SelectedProfile = 0x00,
    InvalidProfileRecord = 0x01,
    UnsupportedProfile = 0x02,
    FailedBootLimit = 0x03
}

public static class WheelBootReasonWire
{
    /// <summary>
    /// A wire byte of zero means no reason was reported and yields null. Any other byte is shifted
    /// down by one, so 0x01 decodes to SelectedProfile and 0x04 to FailedBootLimit.
    /// </summary>
    public static WheelBootReason? Decode(byte wire)
    {
        if (wire == 0)
        {
            return null;
        }
        var raw = (byte)(wire - 1);
        // Bytes beyond the defined range return null rather than an undefined enum value; for
        // example 0x05 becomes raw 4, which no member has.
        return Enum.IsDefined(typeof(WheelBootReason), raw) ? (WheelBootReason)raw : null;
    }
}
