// The frame record is written from its callers; its decoder is a stand-in (see TryParseFrame).
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace SimOs.Shared.Devices;

/// <summary>One raw input activity frame (SimOsCommand 0xDB) streamed while raw capture is armed.</summary>
/// <param name="Sequence">Frame counter kept by the firmware.</param>
/// <param name="ProfileId">The wheel profile (layout) the buttons belong to.</param>
/// <param name="GpioWord">The wheel's native GPIO inputs, one bit per line.</param>
/// <param name="InvalidExpanderMask">Expanders whose last read was invalid, one bit per expander.</param>
/// <param name="OfflineExpanderMask">Expanders that did not answer, one bit per expander.</param>
/// <param name="PushEncoderHeldMask">Push encoders held down, one bit per push-encoder slot.</param>
/// <param name="Hats">Funky-switch hat values, 0 = centred, 1 to 4 = a direction.</param>
/// <param name="LogicalButtons">Logical buttons packed 8 per byte; button n is byte (n-1)/8, bit (n-1)%8.</param>
public sealed record RawInputFrame(
    ushort Sequence,
    byte ProfileId,
    ushort GpioWord,
    byte InvalidExpanderMask,
    byte OfflineExpanderMask,
    byte PushEncoderHeldMask,
    IReadOnlyList<byte> Hats,
    IReadOnlyList<byte> LogicalButtons);

/// <summary>The raw input capture exchange: 0xDA sets the capture interval, 0xDB carries a frame.</summary>
public static class RawInputFrameProtocol
{
    /// <summary>Builds the capture interval payload: two little-endian bytes, 0 switches capture off.</summary>
    public static byte[] BuildIntervalPayload(ushort intervalMilliseconds)
    {
        var payload = new byte[sizeof(ushort)];
        BinaryPrimitives.WriteUInt16LittleEndian(payload, intervalMilliseconds);
        return payload;
    }

    /// <summary>
    /// Stands in for the frame decoder: the frame's byte layout is the wheel firmware's contract and
    /// is not in the repository, so no frame is decoded.
    /// </summary>
    public static bool TryParseFrame(ReadOnlySpan<byte> report, [NotNullWhen(true)] out RawInputFrame? frame)
    {
        frame = null;
        return false;
    }
}
