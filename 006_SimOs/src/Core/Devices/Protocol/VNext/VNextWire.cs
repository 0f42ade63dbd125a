/*
 * Encodes messages into fixed 63-byte transaction reports and reads their headers. A payload of up
 * to 864 bytes is split into fragments of at most 36 bytes. Each fragment carries a copy of the
 * envelope header, its own index, count and size, the total payload length, and a CRC-32 over the
 * header fields and the whole payload. Multi-byte fields are little-endian.
 */
namespace SimOs.Core.Devices.Protocol.VNext;

public readonly record struct VNextHeader(
    VNextKind Kind,
    VNextStatus Status,
    byte TargetCommand,
    byte Flags,
    uint SessionId,
    uint RequestId,
    uint SettingsRevision);

/// <summary>
/// A reassembled message: its header plus the full payload, empty by default.
/// </summary>
public sealed class VNextMessage
{
    public required VNextHeader Header { get; init; }
    public byte[] Payload { get; init; } = Array.Empty<byte>();
}

public static class VNextWire
{
    public const byte Command = 0xA4;
    public const byte EnvelopeSchema = 1;
    public const int ReportSize = 63;
    public const int FragmentPayloadSize = 36;
    public const int MaxFragments = 24;
    public const int MaxPayloadSize = FragmentPayloadSize * MaxFragments;
    /// <summary>
    /// The header fills bytes 0 to 26, so data starts at 27, and 27 + 36 = 63 fills the report
    /// exactly.
    /// </summary>
    private const int FragmentDataOffset = 27;
    private const int CrcPrefixSize = 20;

    /// <summary>
    /// Standard CRC-32 (reflected polynomial 0xEDB88320, initial value and final XOR 0xFFFFFFFF)
    /// over a 20-byte prefix, then the payload. The prefix matches report bytes 0 to 17, but bytes
    /// 18 and 19 hold the total payload length instead of fragment fields, so every fragment of a
    /// message shares one CRC. Oversized payloads return 0.
    /// </summary>
    public static uint MessageCrc(in VNextHeader header, ReadOnlySpan<byte> payload)
    {
        if (payload.Length > MaxPayloadSize)
        {
            return 0;
        }

        Span<byte> prefix = stackalloc byte[CrcPrefixSize];
        prefix[0] = Command;
        prefix[1] = EnvelopeSchema;
        prefix[2] = (byte)header.Kind;
        prefix[3] = (byte)header.Status;
        prefix[4] = header.TargetCommand;
        prefix[5] = header.Flags;
        WriteUInt32(prefix, 6, header.SessionId);
        WriteUInt32(prefix, 10, header.RequestId);
        WriteUInt32(prefix, 14, header.SettingsRevision);
        WriteUInt16(prefix, 18, (ushort)payload.Length);

        var crc = 0xFFFFFFFFu;
        foreach (var value in prefix)
        {
            crc = Crc32Update(crc, value);
        }
        foreach (var value in payload)
        {
            crc = Crc32Update(crc, value);
        }
        return crc ^ 0xFFFFFFFFu;
    }

    /// <summary>
    /// For example, an 80-byte payload gives 3 fragments of 36, 36 and 8 bytes, and an empty
    /// payload still gives one fragment of size 0. Bytes after a short fragment's data stay zero.
    /// </summary>
    public static VNextCodecResult TryEncode(
        in VNextHeader header,
        ReadOnlySpan<byte> payload,
        out byte[][] reports)
    {
        if (payload.Length > MaxPayloadSize)
        {
            reports = Array.Empty<byte[]>();
            return VNextCodecResult.TooLarge;
        }

        var count = FragmentCountFor(payload.Length);
        var crc = MessageCrc(header, payload);
        reports = new byte[count][];

        for (var index = 0; index < count; index++)
        {
            var offset = index * FragmentPayloadSize;
            var size = Math.Min(payload.Length - offset, FragmentPayloadSize);
            var report = new byte[ReportSize];
            EncodeHeader(
                header,
                (byte)index,
                (byte)count,
                (byte)size,
                (ushort)payload.Length,
                crc,
                report);
            payload.Slice(offset, size).CopyTo(report.AsSpan(FragmentDataOffset));
            reports[index] = report;
        }
        return VNextCodecResult.Ok;
    }

    public static bool IsTransactionReport(ReadOnlySpan<byte> report)
    {
        return report.Length >= 1 && report[0] == Command;
    }

    /// <summary>
    /// Ceiling division with a minimum of 1; for example, 72 gives 2 and 73 gives 3.
    /// </summary>
    internal static int FragmentCountFor(int payloadSize)
    {
        return payloadSize == 0
            ? 1
            : (payloadSize + FragmentPayloadSize - 1) / FragmentPayloadSize;
    }

    /// <summary>
    /// Checks only the first four bytes: command, schema, and kind and status no higher than
    /// Notification and Pending. The span must hold at least four bytes.
    /// </summary>
    internal static bool HeaderIsValid(ReadOnlySpan<byte> report)
    {
        return report[0] == Command &&
               report[1] == EnvelopeSchema &&
               report[2] <= (byte)VNextKind.Notification &&
               report[3] <= (byte)VNextStatus.Pending;
    }

    /// <summary>
    /// Reads the fields in bytes 2 to 17; fragment fields and the CRC are not read here.
    /// </summary>
    internal static VNextHeader HeaderFrom(ReadOnlySpan<byte> report)
    {
        return new VNextHeader(
            (VNextKind)report[2],
            (VNextStatus)report[3],
            report[4],
            report[5],
            ReadUInt32(report, 6),
            ReadUInt32(report, 10),
            ReadUInt32(report, 14));
    }

    internal static ushort ReadUInt16(ReadOnlySpan<byte> report, int offset)
    {
        return (ushort)(report[offset] | (report[offset + 1] << 8));
    }

    internal static uint ReadUInt32(ReadOnlySpan<byte> report, int offset)
    {
        return report[offset] |
               ((uint)report[offset + 1] << 8) |
               ((uint)report[offset + 2] << 16) |
               ((uint)report[offset + 3] << 24);
    }

    /// <summary>
    /// Fragment index, count and size each fit a byte, because count is at most 24 and size at most
    /// 36.
    /// </summary>
    private static void EncodeHeader(
        in VNextHeader header,
        byte fragmentIndex,
        byte fragmentCount,
        byte fragmentSize,
        ushort payloadSize,
        uint crc,
        Span<byte> report)
    {
        report[0] = Command;
        report[1] = EnvelopeSchema;
        report[2] = (byte)header.Kind;
        report[3] = (byte)header.Status;
        report[4] = header.TargetCommand;
        report[5] = header.Flags;
        WriteUInt32(report, 6, header.SessionId);
        WriteUInt32(report, 10, header.RequestId);
        WriteUInt32(report, 14, header.SettingsRevision);
        report[18] = fragmentIndex;
        report[19] = fragmentCount;
        report[20] = fragmentSize;
        WriteUInt16(report, 21, payloadSize);
        WriteUInt32(report, 23, crc);
    }

    private static void WriteUInt16(Span<byte> report, int offset, ushort value)
    {
        report[offset] = (byte)(value & 0xFF);
        report[offset + 1] = (byte)((value >> 8) & 0xFF);
    }

    private static void WriteUInt32(Span<byte> report, int offset, uint value)
    {
        for (var index = 0; index < 4; index++)
        {
            report[offset + index] = (byte)((value >> (index * 8)) & 0xFF);
        }
    }

    /// <summary>
    /// Processes one byte of the bitwise CRC-32: XOR in the byte, then eight
    /// shift-and-conditional-XOR steps.
    /// </summary>
    private static uint Crc32Update(uint crc, byte value)
    {
        crc ^= value;
        for (var bit = 0; bit < 8; bit++)
        {
            var lowBitSet = (crc & 1) != 0;
            crc >>= 1;
            if (lowBitSet)
            {
                crc ^= 0xEDB88320u;
            }
        }
        return crc;
    }
}
