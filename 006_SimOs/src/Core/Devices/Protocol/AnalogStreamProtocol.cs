using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace SimOs.Core.Devices.Protocol;

/// <summary>
/// One streamed frame of analog samples.
/// </summary>
/// <param name="Sequence">Frame number; a gap shows lost frames.</param>
/// <param name="Dropped">Frames skipped since the last one.</param>
/// <param name="Sources">The fields the samples follow, in order.</param>
/// <param name="Every">The output period in milliseconds.</param>
/// <param name="Samples">The decoded samples.</param>
public sealed record AnalogStreamFrame(ushort Sequence, ushort Dropped, AnalogCaptureSources Sources, byte Every, AnalogSample[] Samples);

/// <summary>
/// What the wheel answers to a stream handshake.
/// </summary>
/// <param name="Sources">0 stops the stream; the others are the fields the samples will follow.</param>
/// <param name="Every">Output period in milliseconds the wheel uses.</param>
/// <param name="SamplesPerFrame">How many samples one frame will carry.</param>
/// <param name="SampleSize">Bytes per sample in a frame.</param>
/// <param name="LeaseMilliseconds">How long the wheel holds the stream.</param>
/// <param name="LeadByte">The byte that opens every streamed frame.</param>
public sealed record AnalogStreamStatus(AnalogCaptureSources Sources, byte Every,
    byte SamplesPerFrame, byte SampleSize, ushort LeaseMilliseconds, byte LeadByte)
{
    /// <summary>
    /// Whether the wheel holds a live stream — 0 sources ends it.
    /// </summary>
    public bool IsActive => Sources != AnalogCaptureSources.None;
}

/// <summary>
/// Live analog feed: negotiated with command 232 and carried in report 3 frames.
/// </summary>
public static class AnalogStreamProtocol
{
    /// <summary>Command 232.</summary>
    public const byte Command = 0xE8;

    /// <summary>
    /// The byte opening every streamed frame, right after the report id.
    /// </summary>
    public const byte LeadByte = 0xDC;

    /// <summary>
    /// How long the stream lease lasts, in milliseconds.
    /// </summary>
    public const ushort LeaseMilliseconds = 3000;

    /// <summary>
    /// The most sources one stream can carry.
    /// </summary>
    public const int MaximumSources = 4;

    /// <summary>Bytes before the samples: report id, lead, sequence, dropped, sources, every, count, size.</summary>
    public const int FrameHeaderLength = 10;

    /// <summary>The report is 64 bytes.</summary>
    public const int FrameLength = 64;

    /// <summary>What is left for samples.</summary>
    public const int MaximumPayloadLength = FrameLength - FrameHeaderLength; // 54

    /// <summary>Minimum length of a reply that carries the status fields.</summary>
    private const int StatusReplyLength = 10;

    /// <summary>How many samples one frame carries for these fields, or 0 if the set does not fit.</summary>
    public static int SamplesPerFrame(AnalogCaptureSources sources)
    {
        // The total is the number of fields in the set; zero or more than four gives no stream.
        int total = AnalogCaptureProtocol.SourceTotal(sources);

        // Example: a 6-byte sample size gives 54 / 6 = 9 samples per frame, the remainder is left
        // unused.
        return total is > MaximumSources or 0 ? 0 : MaximumPayloadLength / AnalogCaptureProtocol.SampleSize(sources);
    }

    /// <summary>
    /// The cadence to ask for: 2 ms for two or more sources, 1 ms otherwise.
    /// </summary>
    public static byte RecommendedEvery(AnalogCaptureSources sources) =>
        AnalogCaptureProtocol.SourceTotal(sources) >= 2 ? (byte)2 : (byte)1;

    /// <summary>Sources, every.</summary>
    public static byte[] BuildRequestPayload(AnalogCaptureSources sources, byte every) =>
    [
        (byte)sources,
        every,
    ];

    /// <summary>
    /// Reads the wheel's reply: sources, every, samples per frame and sample size from byte 3 on,
    /// the lease little-endian at byte 7, then the lead byte.
    /// </summary>
    public static bool TryParseReply(ReadOnlySpan<byte> report, [NotNullWhen(true)] out AnalogStreamStatus? status)
    {
        status = null;

        // A reply that is not Ok, or too short to hold the lease and lead byte, yields no status
        // rather than a partial one.
        if (!AnalogCaptureProtocol.TryReadStatus(report, AnalogStreamProtocol.Command, out WireStatus wireStatus)
            || wireStatus != WireStatus.Ok || report.Length < StatusReplyLength)
        {
            return false;
        }

        // The lease is two bytes, little-endian, at bytes 7 and 8, so byte 9 is the last one read
        // and needs a length of 10.
        status = new AnalogStreamStatus(
            Sources: (AnalogCaptureSources)report[3],
            Every: report[4],
            SamplesPerFrame: report[5],
            SampleSize: report[6],
            LeaseMilliseconds: BinaryPrimitives.ReadUInt16LittleEndian(report[7..]),
            LeadByte: report[9]);

        return true;
    }

    /// <summary>A streamed analog frame: report 3 whose next byte is <see cref="LeadByte"/>.</summary>
    public static bool IsFrame(ReadOnlySpan<byte> report) =>
        report.Length > 1 && report[0] == 3 && report[1] == LeadByte;

    /// <summary>
    /// Frame to send. <paramref name="samples"/> in <paramref name="sources"/> order,
    /// capped at <see cref="MaximumPayloadLength"/> bytes.
    /// </summary>
    public static byte[] BuildFrame(
        ushort sequence,
        ushort dropped,
        AnalogCaptureSources sources,
        byte every,
        AnalogSample[] samples)
    {
        // The size check needs the encoded payload, so samples are encoded before anything is
        // written into the frame.
        ArgumentNullException.ThrowIfNull(samples);

        byte[] payload = AnalogSampleDecoder.Encode(samples);

        // Encoded bytes above 54 would overrun the 64-byte report, so the frame is refused instead
        // of truncated.
        if (payload.Length > MaximumPayloadLength)
        {
            throw new ArgumentException(
                $"{samples.Length} samples need {payload.Length} bytes; a frame carries {MaximumPayloadLength}.",
                nameof(samples));
        }

        // Bytes after the payload stay zero; the reader relies on the count at byte 8, not on the
        // report length.
        byte[] frame = new byte[FrameLength];
        frame[0] = 3;
        frame[1] = LeadByte;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(2), sequence);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(4), dropped);
        frame[6] = (byte)sources;
        frame[7] = every;
        // The count is truncated to a byte; the payload check keeps it within 54 for any sample
        // size of one byte or more.
        frame[8] = (byte)samples.Length;
        frame[9] = (byte)AnalogCaptureProtocol.SampleSize(sources);
        payload.CopyTo(frame, FrameHeaderLength);
        return frame;
    }

    /// <summary>
    /// Parses a streamed frame. Refuses a field set that does not fit, a sample size that does not
    /// match it, an empty frame and a payload longer than the report, rather than reading garbage samples out.
    /// </summary>
    public static bool TryParseFrame(ReadOnlySpan<byte> report, [NotNullWhen(true)] out AnalogStreamFrame? parsed)
    {
        parsed = null;

        // The header must be complete before bytes 6 to 9 are read.
        if (!IsFrame(report) || report.Length < FrameHeaderLength)
        {
            return false;
        }

        AnalogCaptureSources sources = (AnalogCaptureSources)report[6];
        int declared = report[8];
        int sampleSize = AnalogCaptureProtocol.SampleSize(sources);
        // Example: 9 declared samples of 6 bytes give 54 bytes, exactly the maximum payload.
        int length = declared * sampleSize;

        // The size byte must agree with the size derived from the sources, so a frame whose fields
        // and layout disagree is not decoded.
        bool valid = SamplesPerFrame(sources) > 0
            && report[9] == sampleSize
            && declared > 0
            && length <= MaximumPayloadLength
            && report.Length >= FrameHeaderLength + length;

        if (!valid)
        {
            return false;
        }

        // Only the declared bytes are decoded, so trailing padding in the report is ignored.
        var samples = AnalogSampleDecoder.Decode(
            report.Slice(FrameHeaderLength, length),
            sources,
            true);

        parsed = new AnalogStreamFrame(
            Sequence: BinaryPrimitives.ReadUInt16LittleEndian(report[2..]),
            Dropped: BinaryPrimitives.ReadUInt16LittleEndian(report[4..]),
            Sources: sources,
            Every: report[7],
            Samples: samples);

        return true;
    }
}
