/*
 * Declares the byte-sized WireStatus codes 0 to 8, how a set request ended, and how a reply
 * relates to a request.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using MessagePack;
using MessagePack.Formatters;
using SimOs.Core.Devices.Protocol.VNext;

namespace SimOs.Core.Devices.Protocol;

[SuppressMessage("Design", "CA1028:Enum storage should be Int32", Justification = "Device protocol uses a byte-sized external status code")]
public enum WireStatus : byte
{
    /// <summary>
    /// Explicit values fix each code's byte, even if members are reordered.
    /// </summary>
    Ok = 0,
    Invalid = 1,
    Denied = 2,
    Busy = 3,
    WriteFailed = 4,
    BadFragment = 5,
    TooLarge = 6,
    Unsupported = 7,
    Pending = 8,
}

public enum IxtadorCcSetStatus
{
    Confirmed,
    Refused,
    RefusedByOnWheelConfiguration,
    RefusedBySettingsStore,
    Silent,
    Pending,
}

public enum IxtadorCcReplyKind
{
    Unrelated,
    Confirmation,
    Status,
}
