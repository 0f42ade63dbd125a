using System.Buffers.Binary;

namespace SimOs.Display.Contracts;

/// <summary>
/// One touch as it travels over the touch pipe: 24 bytes, little-endian,
/// Type (int32), X (int32), Y (int32), TouchId (byte, 3 padding), TimestampTicks (int64).
/// </summary>
public readonly record struct TouchEvent(TouchEventType Type, int X, int Y, byte TouchId, long TimestampTicks)
{
    public const int Size = 24;

    public static TouchEvent Deserialize(byte[] buffer)
    {
        ReadOnlySpan<byte> b = buffer.AsSpan(0, Size);
        return new TouchEvent(
            (TouchEventType)BinaryPrimitives.ReadInt32LittleEndian(b),
            BinaryPrimitives.ReadInt32LittleEndian(b[4..]),
            BinaryPrimitives.ReadInt32LittleEndian(b[8..]),
            b[12],
            BinaryPrimitives.ReadInt64LittleEndian(b[16..]));
    }
}
