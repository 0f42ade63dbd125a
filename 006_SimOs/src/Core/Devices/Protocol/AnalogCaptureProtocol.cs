using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Protocol;

/// <summary>
/// The firmware analog-capture commands, and the codec for the replies they produce.
/// </summary>
public static class AnalogCaptureProtocol
{
    /// <summary>The command that configures the capture and starts it.</summary>
    public const byte ArmCommand = 0xE5;

    /// <summary>The command that asks how the capture is going.</summary>
    public const byte StatusCommand = 0xE6;

    /// <summary>The command that reads part of the captured data back.</summary>
    public const byte ReadCommand = 0xE7;

    /// <summary>The capacity of the capture buffer on the board, in bytes.</summary>
    public const int BufferSize = 24576;

    /// <summary>
    /// The bytes that begin every sample: the device time and the button states. Then each
    /// requested source follows, one at a time, twelve bytes apiece.
    /// </summary>
    public const int SampleHeaderSize = 6;

    /// <summary>The bytes each source contributes to every sample.</summary>
    public const int SlotSize = 12;

    /// <summary>
    /// How much of the captured data one read reply carries - the size of a reply packet. Reading
    /// a whole capture means asking for it in chunks of this size, each one naming where it
    /// starts.
    /// </summary>
    public const byte MaximumChunkLength = 56;

    /// <summary>The analog buttons whose percents a status reply carries.</summary>
    public const int AnalogButtonCount = 4;

    /// <summary>The length of the payload that arms a capture.</summary>
    public const int ArmPayloadLength = 8;

    /// <summary>The length of a reply to the status command.</summary>
    public const int StatusReplyLength = 29;

    /// <summary>Every source, of either kind.</summary>
    private const AnalogCaptureSources AllSources =
        AnalogCaptureSources.AnalogButton0 | AnalogCaptureSources.AnalogButton1 | AnalogCaptureSources.AnalogButton2 |
        AnalogCaptureSources.AnalogButton3 | AnalogCaptureSources.Clutch0 | AnalogCaptureSources.Clutch1;

    /// <summary>Where the status byte lies in a reply.</summary>
    private const int StatusOffset = 2;

    /// <summary>Where the offset lies in a read reply, past the status byte.</summary>
    private const int ReadOffsetOffset = 3;

    /// <summary>Where the count lies in a read reply, past the status byte.</summary>
    private const int ReadCountOffset = 5;

    /// <summary>Where the captured data begins in a read reply, past the status byte.</summary>
    private const int ReadDataOffset = 6;

    /// <summary>How many sources the set holds.</summary>
    public static int SourceTotal(AnalogCaptureSources sources) =>
        BitOperations.PopCount((byte)(sources & AllSources));

    /// <summary>How many bytes one sample takes with this set.</summary>
    public static int SampleSize(AnalogCaptureSources sources) => SampleHeaderSize + (SlotSize * SourceTotal(sources));

    /// <summary>How many whole samples with this set fit in the buffer.</summary>
    public static int Capacity(AnalogCaptureSources sources)
    {
        // With no source a sample would be header only, so zero is returned rather than a count of
        // empty samples.
        if (SourceTotal(sources) == 0)
            return 0;
        // Integer division drops the tail that cannot hold a whole sample; with two sources a
        // sample is 6 + 24 = 30 bytes, so 24576 / 30 gives 819 samples and 6 bytes unused.
        return BufferSize / SampleSize(sources);
    }

    /// <summary>True for the two clutches.</summary>
    public static bool IsClutch(AnalogCaptureSources source) =>
        (source & (AnalogCaptureSources.Clutch0 | AnalogCaptureSources.Clutch1)) != 0;

    /// <summary>Each source on its own, in the order they appear in every sample.</summary>
    public static IReadOnlyList<AnalogCaptureSources> Split(AnalogCaptureSources sources)
    {
        List<AnalogCaptureSources> result = new();
        // Bits are walked from the lowest up, which gives the slot order within a sample; only the
        // six low bits are looked at, so any higher bit in the set is ignored.
        for (int bit = 0; bit < 6; bit++)
        {
            AnalogCaptureSources candidate = (AnalogCaptureSources)(1 << bit);
            if ((sources & candidate) != 0)
                result.Add(candidate);
        }

        return result;
    }

    /// <summary>The eight bytes that configure a capture and start it.</summary>
    public static byte[] BuildArmPayload(AnalogCaptureRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        byte[] payload = new byte[ArmPayloadLength];
        // The source set is cut to one byte; the six known sources all fit there.
        payload[0] = (byte)request.Sources;
        payload[1] = request.Every;
        // The sample count and the pre-trigger count are 16-bit little-endian, at bytes 2 and 6.
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2), request.Samples);
        payload[4] = (byte)request.Trigger;
        payload[5] = request.TriggerButton;
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(6), request.PreTrigger);
        return payload;
    }

    /// <summary>The three bytes that ask for part of the captured data.</summary>
    public static byte[] BuildReadPayload(ushort offset, byte count)
    {
        // The count must fit in one reply, so a read asks for 1 to 56 bytes; an offset is not
        // checked against the buffer size here.
        if (count == 0 || count > MaximumChunkLength)
            throw new ArgumentOutOfRangeException(nameof(count), count,
                $"A read covers 1 to {MaximumChunkLength} bytes.");
        byte[] payload = new byte[3];
        BinaryPrimitives.WriteUInt16LittleEndian(payload, offset);
        payload[2] = count;
        return payload;
    }

    /// <summary>The device's answer to a control command, whatever that answer was.</summary>
    public static bool TryReadStatus(ReadOnlySpan<byte> report, byte command, out WireStatus status)
    {
        // Unsupported is what the caller sees whenever the report is not a reply to this command
        // or is too short to hold a status byte.
        status = WireStatus.Unsupported;
        if (!SimOsCommandPacket.IsReplyTo(report, command) || report.Length <= StatusOffset)
            return false;
        // The byte is cast without checking, so a value with no named status comes through as it
        // is.
        status = (WireStatus)report[StatusOffset];
        return true;
    }

    /// <summary>Reads a status reply that succeeded.</summary>
    public static bool TryParseStatus(ReadOnlySpan<byte> report, byte command,
        [NotNullWhen(true)] out AnalogCaptureStatus? status)
    {
        status = null;
        // Only a successful reply is parsed, and it must be at least 29 bytes long, so every fixed
        // position read below lies inside the report.
        if (!TryReadStatus(report, command, out WireStatus wire) || wire != WireStatus.Ok ||
            report.Length < StatusReplyLength)
            return false;
        // Positions below count from the byte after the status, so body[0] is report byte 3.
        ReadOnlySpan<byte> body = report[(StatusOffset + 1)..];
        AnalogCapturePercents[] percents = new AnalogCapturePercents[AnalogButtonCount];
        for (int button = 0; button < AnalogButtonCount; button++)
        {
            // Each button's three percents follow the sample period.
            int position = 14 + (button * 3);
            // The last button reads body[23..25], the last of the 29 bytes the length check
            // guarantees.
            percents[button] = new AnalogCapturePercents(body[position], body[position + 1], body[position + 2]);
        }

        status = new AnalogCaptureStatus(
            (AnalogCaptureState)body[0],
            (AnalogCaptureSources)body[1],
            body[2],
            BinaryPrimitives.ReadUInt16LittleEndian(body[3..]),
            BinaryPrimitives.ReadUInt16LittleEndian(body[5..]),
            BinaryPrimitives.ReadUInt16LittleEndian(body[7..]),
            BinaryPrimitives.ReadUInt16LittleEndian(body[9..]),
            body[11],
            BinaryPrimitives.ReadUInt16LittleEndian(body[12..]),
            percents);
        return true;
    }

    /// <summary>Reads a read reply that succeeded, with the data it carries.</summary>
    public static bool TryParseRead(ReadOnlySpan<byte> report, out ushort offset, [NotNullWhen(true)] out byte[]? data)
    {
        offset = 0;
        data = null;
        // Only the header up to the count byte is checked here; the data length is checked once
        // the count is known.
        if (!TryReadStatus(report, ReadCommand, out WireStatus wire) || wire != WireStatus.Ok ||
            report.Length < ReadDataOffset)
            return false;
        offset = BinaryPrimitives.ReadUInt16LittleEndian(report[ReadOffsetOffset..]);
        int count = report[ReadCountOffset];
        // A count of zero, one above 56, or one longer than the report makes the reply fail rather
        // than return a short or empty chunk.
        if (count == 0 || count > MaximumChunkLength || report.Length < ReadDataOffset + count)
            return false;
        data = report.Slice(ReadDataOffset, count).ToArray();
        return true;
    }
}
