using System.Collections.Generic;
using System.Linq;
using SimOs.Models;

using MessagePack;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// Everything a slot needs to draw one frame. Telemetry, the values it resolves
/// against, and the scene behind it all travel together in one message.
/// </summary>
[MessagePackObject]
public sealed class FrameRequest
{
    /// <summary>
    /// Key indices are the wire contract shared by host and slot; reorder both or neither.
    /// </summary>
    [Key(0)] public long FrameNumber { get; set; }
    [Key(1)] public int LayoutVersion { get; set; }
    /// <summary>The host's clock at send: the slot's renderers read this as UtcNow.</summary>
    [Key(2)] public long HostUtcTicks { get; set; }
    /// <summary>The host's Stopwatch timestamp at send: paired with HostUtcTicks.</summary>
    [Key(3)] public long HostTimestamp { get; set; }
    [Key(4)] public int ActiveScreenIndex { get; set; }

    /// <summary>
    /// Warp rides with the frame rather than as a separate message, so it
    /// never lags behind the frame it belongs to.
    /// </summary>
    [Key(5)] [MessagePackFormatter(typeof(ContractlessFormatter<TelemetryData>))]
    public TelemetryData Telemetry { get; set; } = new();

    /// <summary>
    /// The array may be longer than its used part; NumericLength says how many entries count.
    /// </summary>
    [Key(6)] public double[] Numeric { get; set; } = System.Array.Empty<double>();
    [Key(7)] public int NumericLength { get; set; }
    /// <summary>
    /// Likewise, only the first StringLength entries count.
    /// </summary>
    [Key(8)] public string[] Strings { get; set; } = System.Array.Empty<string>();
    [Key(9)] public int StringLength { get; set; }

    [Key(10)] public SceneSnapshot Scene { get; set; } = new();
}

/// <summary>
/// Encodes a request into the request area and decodes it back.
///
/// Reusable writer and buffer: this serializes once per tick and the request is
/// small, so a fresh buffer each time would be allocation for nothing.
/// ThreadStatic rather than a lock - the host only ever encodes from its game
/// loop, and the slot only ever decodes, so contention was never the risk; the
/// writer being shared at all is. The request area is 512 KiB.
/// </summary>
public static class FrameRequestCodec
{
    [System.ThreadStatic] private static System.Buffers.ArrayBufferWriter<byte>? _writer;
    [System.ThreadStatic] private static byte[]? _readBuffer;

    public static int Write(FrameRequest request, Span<byte> destination)
    {
        ArgumentNullException.ThrowIfNull(request);
        var writer = _writer ??= new System.Buffers.ArrayBufferWriter<byte>(64 * 1024);
        writer.ResetWrittenCount();
        MessagePackSerializer.Serialize(writer, request, RenderProtocol.TrustedOptions);
        var length = writer.WrittenCount;
        // 512 KiB is the request area's size; checking both bounds stops an oversized request even
        // when the destination span is bigger.
        if (length > 512 * 1024 || length > destination.Length)
            throw new InvalidOperationException(
                $"A frame request of {length} bytes does not fit the request area.");
        // Copy only after the size check, so a rejected request leaves the destination untouched.
        writer.WrittenSpan.CopyTo(destination);
        return length;
    }

    /// <summary>
    /// Fixed buffer rather than the span: Deserialize takes ReadOnlyMemory, which
    /// a span cannot become, and the slot does not depend on the bytes outliving
    /// the read. ThreadStatic for the same reason as the writer above.
    /// </summary>
    public static FrameRequest Read(ReadOnlySpan<byte> source)
    {
        // The read buffer is exactly 512 KiB, so a longer source would overflow the copy.
        if (source.Length > 512 * 1024)
            throw new ArgumentException("The encoded request exceeds the request area.", nameof(source));
        var buffer = _readBuffer ??= new byte[512 * 1024];
        source.CopyTo(buffer);
        // The result is deserialized before returning, so reusing the buffer on the next call
        // cannot alter it.
        return MessagePackSerializer.Deserialize<FrameRequest>(new ReadOnlyMemory<byte>(buffer, 0, source.Length), RenderProtocol.TrustedOptions);
    }
}
