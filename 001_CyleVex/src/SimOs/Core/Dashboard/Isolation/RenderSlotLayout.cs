using System;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using System.Threading;
using SimOs.Display.Contracts;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// Byte layout of the shared-memory slot connecting the host to a render worker.
///
/// One <see cref="MemoryMappedFile"/> is created per worker and mapped by both processes. It carries the
/// request in, the rendered frame out, and the per-frame scalars — so no per-frame pixel or telemetry data
/// travels over the named pipes (requirement 2 of the process-isolation design).
///
/// Seqlock: the writer sets a counter to an odd value before writing a block and to an even value when
/// it is complete; the reader compares before and after, keeping the last snapshot if it was odd or changed.
/// </summary>
public static class RenderSlotLayout
{
    /// <summary>Written only once the slot has been laid out, so a foreign map never matches.</summary>
    public const int MagicNumber = unchecked((int)0x53_52_57_53);

    /// <summary>Holds every scalar and every control block; one page, so the remainder is frame-aligned.</summary>
    public const int HeaderBytes = 4096;

    // Header block (written once at creation).
    public const int Magic = 0;
    /// <summary>
    /// Offsets are bytes from the start of the map; every 8-byte field below sits on an 8-byte
    /// boundary for atomic access.
    /// </summary>
    public const int ProtocolVersion = 4;
    public const int Width = 8;
    public const int Height = 12;
    public const int PixelFormat = 16;
    public const int FrameBytes = 20;

    // Request block. PublishRequest sets RequestSeq to an odd ticket, writes Length and the frame number,
    // copies the payload, then sets the even sequence; TryReadRequest never trusts an odd or changed
    // sequence, so a torn snapshot loses one request (the submitter holds the latest one and re-publishes).
    // The payload area holds up to MaxRequestBytes.
    public const int RequestSeq = 24;
    public const int RequestLength = 32;
    public const int RequestFrameNumber = 40;

    // Result block — a double buffer: the worker renders into the buffer the host is not reading.
    // PublishResult latches ResultSeq odd while it writes the inactive buffer, then Publishes it (ResultBuffer)
    // with an even sequence; the host reads it back the same way. Rendering ahead on the worker therefore
    // never overwrites the frame the host is still converting and presenting.
    public const int ResultSeq = 48;
    public const int ResultFrameNumber = 56;
    /// <summary>
    /// 0 or 1: which of the two buffers the last completed publish wrote.
    /// </summary>
    public const int ResultBuffer = 64;
    public const int ResultFlags = 68;
    public const int ResultDirtyCount = 72;
    public const int ResultHitBytes = 76;
    /// <summary>
    /// The 8-byte fields from here through AllocatedBytes end at 104, well before DirtyBase (256).
    /// </summary>
    public const int WorkerRenderTicks = 80;

    // Diagnostics, readable from the shared map itself. Both are maintained by the worker; FramesRendered
    // lets the host tell how many of its published requests the worker actually composed, and
    // AllocatedBytes is what the worker reports as allocated.
    public const int FramesRendered = 88;
    public const int AllocatedBytes = 96;

    /// <summary>Where the request payload bytes start.</summary>
    public const int RequestOffset = HeaderBytes;

    /// <summary>Where a buffer's dirty-region list starts, inside the header page.</summary>
    public static int DirtyOffset(int buffer) => DirtyBase + buffer * DirtyStride;

    /// <summary>Where a buffer's serialized hit regions start.</summary>
    public static int HitOffset(int buffer) => RequestOffset + RenderProtocol.MaxRequestBytes + buffer * RenderProtocol.MaxHitRegionBytes;

    /// <summary>Where a buffer's pixels start, given the fixed frame size.</summary>
    public static long FrameOffset(int buffer, int frameBytes) => HitOffset(BufferCount) + (long)buffer * frameBytes;

    /// <summary>Total slot size for a given frame size.</summary>
    public static long TotalBytes(int frameBytes) => FrameOffset(BufferCount, frameBytes);

    /// <summary>
    /// Two buffers of 128 bytes each span 256 to 512 inside the header page; 16 regions must fit in
    /// 128 bytes.
    /// </summary>
    private const int DirtyBase = 256;

    private const int DirtyStride = 128;

    /// <summary>
    /// Layout after the header: request area (512 KiB), then two hit areas (64 KiB each), then two
    /// frames. For a 100-byte frame, TotalBytes = 4096 + 524288 + 131072 + 200.
    /// </summary>
    private const int BufferCount = 2;
}

/// <summary>
/// A raw view of one mapped slot: volatile field access over the fixed-offset header and two seqlocked
/// blocks (the request in, a completed frame out).
///
/// The byte layout is <see cref="RenderSlotLayout"/>.
/// </summary>
public readonly unsafe struct RenderSlotView
{
    /// <summary>
    /// Bounds each read's spin; after 64 failed tries the caller falls back to its last snapshot.
    /// </summary>
    private const int MaxReadAttempts = 64;

    private readonly byte* _base;

    public RenderSlotView(byte* basePointer) => _base = basePointer;

    public long RequestSeq => Volatile.Read(in Field<long>(RenderSlotLayout.RequestSeq));

    public long ResultSeq => Volatile.Read(in Field<long>(RenderSlotLayout.ResultSeq));

    public long FramesRendered => Volatile.Read(in Field<long>(RenderSlotLayout.FramesRendered));

    public long AllocatedBytes => Volatile.Read(in Field<long>(RenderSlotLayout.AllocatedBytes));

    /// <summary>Host side: writes the fixed header and publishes the magic number, making the slot live.</summary>
    public void InitializeHeader(int width, int height, SharedFramePixelFormat format, int frameBytes)
    {
        // The header is zeroed before the magic is written, so sequences start at 0, meaning
        // nothing published.
        new Span<byte>(_base, RenderSlotLayout.HeaderBytes).Clear();
        Field<int>(RenderSlotLayout.ProtocolVersion) = RenderProtocol.Version;
        Field<int>(RenderSlotLayout.Width) = width;
        Field<int>(RenderSlotLayout.Height) = height;
        Field<int>(RenderSlotLayout.PixelFormat) = (int)format;
        Field<int>(RenderSlotLayout.FrameBytes) = frameBytes;
        // The magic is written last with release semantics, so a reader that sees it also sees the
        // geometry.
        Volatile.Write(ref Field<int>(RenderSlotLayout.Magic), RenderSlotLayout.MagicNumber);
    }

    /// <summary>Host side.</summary>
    public void PublishRequest(long frameNumber, ReadOnlySpan<byte> payload)
    {
        // Checked before the sequence goes odd, so a rejected payload never leaves the slot
        // mid-write.
        if (payload.Length > RenderProtocol.MaxRequestBytes)
        {
            throw new ArgumentException("The request exceeds the request area.", nameof(payload));
        }

        ref long sequence = ref Field<long>(RenderSlotLayout.RequestSeq);

        // Enter the write (odd) before touching the payload, so a reader that races this write sees an odd
        // or changed sequence and keeps its last snapshot instead of decoding a torn one.
        Interlocked.Exchange(ref sequence, frameNumber * 2 - 1);

        payload.CopyTo(new Span<byte>(_base + RenderSlotLayout.RequestOffset, RenderProtocol.MaxRequestBytes));
        Field<int>(RenderSlotLayout.RequestLength) = payload.Length;
        Field<long>(RenderSlotLayout.RequestFrameNumber) = frameNumber;

        // Completing the write release-orders the payload before the sequence becomes even.
        Volatile.Write(ref sequence, frameNumber * 2);
    }

    /// <summary>
    /// Worker side, pull loop. False when no request has ever been published, a write was in flight, or it
    /// changed mid-copy — the worker keeps its last snapshot and re-reads after a nap, so a torn view never
    /// renders and no request is lost: the host overwrites the sequence for the next submission.
    /// </summary>
    public bool TryReadRequest(Span<byte> buffer, out int length, out long frameNumber)
    {
        ref long sequence = ref Field<long>(RenderSlotLayout.RequestSeq);

        for (int attempt = 0; attempt < MaxReadAttempts; attempt++)
        {
            long before = Volatile.Read(in sequence);

            // 0 means no request was ever published, so spinning is pointless.
            if (before == 0)
            {
                break;
            }

            if ((before & 1) == 0)
            {
                int requestLength = Field<int>(RenderSlotLayout.RequestLength);
                long requestFrame = Field<long>(RenderSlotLayout.RequestFrameNumber);

                // A corrupt length is never read past: the slot is shared memory.
                if (requestLength >= 0 && requestLength <= RenderProtocol.MaxRequestBytes && requestLength <= buffer.Length)
                {
                    new ReadOnlySpan<byte>(_base + RenderSlotLayout.RequestOffset, requestLength).CopyTo(buffer);
                    // Orders the payload copy before the re-check of the sequence.
                    Interlocked.MemoryBarrier();

                    if (Volatile.Read(in sequence) == before)
                    {
                        length = requestLength;
                        frameNumber = requestFrame;
                        return true;
                    }
                }
            }

            Thread.SpinWait(20);
        }

        length = 0;
        frameNumber = 0;
        return false;
    }

    /// <summary>Worker side. Pixels plus the hit regions recorded while they were composed.</summary>
    public void PublishResult(
        long frameNumber,
        ResultFlags flags,
        ReadOnlySpan<DirtyRegion> dirty,
        ReadOnlySpan<byte> hitRegions,
        ReadOnlySpan<byte> pixels,
        long renderTicks,
        long allocatedBytes)
    {
        if (hitRegions.Length > RenderProtocol.MaxHitRegionBytes)
        {
            throw new ArgumentException("The hit regions exceed the hit-region area.", nameof(hitRegions));
        }

        int frameBytes = Field<int>(RenderSlotLayout.FrameBytes);

        // Render into the buffer the host is not reading, then make it the published one: the host copies
        // a buffer unlocked, so a new result in place would tear it.
        int buffer = 1 - (Field<int>(RenderSlotLayout.ResultBuffer) & 1);
        int dirtyCount = dirty.Length;

        // More than 16 rectangles do not fit the dirty block; the frame is reported full with none
        // listed.
        if (dirtyCount > RenderProtocol.MaxDirtyRegions)
        {
            flags |= ResultFlags.FullFrame;
            dirtyCount = 0;
        }

        // ResultSeq is odd while this buffer is written, so the host cannot start copying it until the
        // publish completes.
        ref long sequence = ref Field<long>(RenderSlotLayout.ResultSeq);
        long previous = Volatile.Read(in sequence);
        // Clearing the low bit recovers an even base even if a previous publish died while the
        // sequence was odd.
        long writing = previous & ~1L;
        Interlocked.Exchange(ref sequence, writing + 1);

        // Buffer-specific dirty, hit and pixel areas are written while the host may still be
        // copying the other buffer.
        dirty.Slice(0, dirtyCount).CopyTo(new Span<DirtyRegion>(_base + RenderSlotLayout.DirtyOffset(buffer), RenderProtocol.MaxDirtyRegions));
        hitRegions.CopyTo(new Span<byte>(_base + RenderSlotLayout.HitOffset(buffer), RenderProtocol.MaxHitRegionBytes));
        // A short pixel span fills only its own length; the rest of the frame keeps earlier
        // contents.
        pixels.Slice(0, Math.Min(pixels.Length, frameBytes)).CopyTo(new Span<byte>(_base + RenderSlotLayout.FrameOffset(buffer, frameBytes), frameBytes));

        Field<long>(RenderSlotLayout.ResultFrameNumber) = frameNumber;
        Field<int>(RenderSlotLayout.ResultBuffer) = buffer;
        Field<int>(RenderSlotLayout.ResultFlags) = (int)flags;
        Field<int>(RenderSlotLayout.ResultDirtyCount) = dirtyCount;
        Field<int>(RenderSlotLayout.ResultHitBytes) = hitRegions.Length;
        Field<long>(RenderSlotLayout.WorkerRenderTicks) = renderTicks;
        // Not atomic, which is enough because only the worker writes it.
        Field<long>(RenderSlotLayout.FramesRendered) += 1;
        Field<long>(RenderSlotLayout.AllocatedBytes) = allocatedBytes;

        // Completing the publish release-orders the buffer before the sequence becomes even and distinct.
        Volatile.Write(ref sequence, writing + 2);
    }

    /// <summary>
    /// Host side (requirement 11). False when the worker never published, a write was in flight, or it
    /// changed while reading — the host then re-presents its last frame and asks the worker again.
    /// </summary>
    public bool TryReadResult(Span<byte> pixels, Span<DirtyRegion> dirty, Span<byte> hit, out RenderSlotResultHeader header) =>
        TryReadResult(pixels, dirty, hit, out header, afterHeaderRead: null, expected: null);

    /// <summary>
    /// <see cref="TryReadResult(Span{byte},Span{DirtyRegion},Span{byte},out RenderSlotResultHeader)"/> with
    /// the destination geometry validated against the published geometry.
    /// </summary>
    /// <returns>False on the same conditions as the unchecked overload, and additionally when the geometry or
    /// format disagrees with the destination.</returns>
    public bool TryReadResult(
        int width,
        int height,
        SharedFramePixelFormat format,
        Span<byte> pixels,
        Span<DirtyRegion> dirty,
        Span<byte> hit,
        out RenderSlotResultHeader header) =>
            TryReadResult(pixels, dirty, hit, out header, afterHeaderRead: null, expected: (width, height, format));

    internal bool TryReadResult(
        Span<byte> pixels,
        Span<DirtyRegion> dirty,
        Span<byte> hit,
        out RenderSlotResultHeader header,
        Action? afterHeaderRead,
        (int Width, int Height, SharedFramePixelFormat Format)? expected = null)
    {
        header = default;

        // An unlaid or foreign map, or one from another protocol version, is never read.
        if (Volatile.Read(in Field<int>(RenderSlotLayout.Magic)) != RenderSlotLayout.MagicNumber
            || Field<int>(RenderSlotLayout.ProtocolVersion) != RenderProtocol.Version)
        {
            return false;
        }

        int slotWidth = Field<int>(RenderSlotLayout.Width);
        int slotHeight = Field<int>(RenderSlotLayout.Height);
        int slotBytes = Field<int>(RenderSlotLayout.FrameBytes);
        SharedFramePixelFormat slotFormat = (SharedFramePixelFormat)Field<int>(RenderSlotLayout.PixelFormat);

        // The checked overload rejects a slot whose geometry differs from the caller's
        // destination.
        if (expected is { } bounds && (slotWidth != bounds.Width || slotHeight != bounds.Height || slotFormat != bounds.Format))
        {
            return false;
        }

        // Checked before the hit-region read, which would otherwise be parsed against garbage geometry.
        if (slotWidth <= 0
            || slotHeight <= 0
            || slotWidth > 65535
            || slotHeight > 65535
            || !Enum.IsDefined(slotFormat)
            || (long)slotWidth * slotHeight * SharedFramePixelFormatHelpers.GetBytesPerPixel(slotFormat) != slotBytes
            || pixels.Length != slotBytes)
        {
            return false;
        }

        ref long sequence = ref Field<long>(RenderSlotLayout.ResultSeq);
        long before = 0;
        long frameNumber = 0;
        int buffer = 0;
        int slotFlags = 0;
        int dirtyCount = 0;
        int hitBytes = 0;
        long workerRenderTicks = 0;
        bool stable = false;

        for (int attempt = 0; attempt < MaxReadAttempts && !stable; attempt++)
        {
            before = Volatile.Read(in sequence);

            // The worker never published, so there is no frame to present.
            if (before == 0)
            {
                return false;
            }

            if ((before & 1) == 0)
            {
                frameNumber = Field<long>(RenderSlotLayout.ResultFrameNumber);
                buffer = Field<int>(RenderSlotLayout.ResultBuffer);
                slotFlags = Field<int>(RenderSlotLayout.ResultFlags);
                dirtyCount = Field<int>(RenderSlotLayout.ResultDirtyCount);
                hitBytes = Field<int>(RenderSlotLayout.ResultHitBytes);
                workerRenderTicks = Field<long>(RenderSlotLayout.WorkerRenderTicks);

                Interlocked.MemoryBarrier();
                stable = Volatile.Read(in sequence) == before;
            }

            if (!stable)
            {
                Thread.SpinWait(20);
            }
        }

        // The buffer index and hit length come from shared memory and are checked before they are
        // used as offsets or lengths.
        if (!stable || (buffer != 0 && buffer != 1) || hitBytes < 0 || hitBytes > RenderProtocol.MaxHitRegionBytes || hitBytes > hit.Length)
        {
            return false;
        }

        // Runs after the header snapshot and before the body copy, between the two sequence reads.
        afterHeaderRead?.Invoke();

        bool fullFrame = (slotFlags & (int)ResultFlags.FullFrame) != 0;

        // A count outside 0..16 is treated as a full frame instead of reading past the dirty
        // block.
        if (dirtyCount < 0 || dirtyCount > RenderProtocol.MaxDirtyRegions)
        {
            fullFrame = true;
            dirtyCount = 0;
        }

        var block = new ReadOnlySpan<DirtyRegion>(_base + RenderSlotLayout.DirtyOffset(buffer), RenderProtocol.MaxDirtyRegions);
        int copied = 0;

        for (int i = 0; i < dirtyCount && copied < dirty.Length; i++)
        {
            DirtyRegion region = block[i];

            // Regions starting outside the frame or empty are skipped; the rest are clipped to the
            // frame's right and bottom edges.
            if (region.X < slotWidth && region.Y < slotHeight && region.Width > 0 && region.Height > 0)
            {
                dirty[copied++] = new DirtyRegion(
                    region.X,
                    region.Y,
                    (ushort)Math.Min(region.Width, slotWidth - region.X),
                    (ushort)Math.Min(region.Height, slotHeight - region.Y));
            }
        }

        // The body is copied unlocked from the buffer named in the header.
        new ReadOnlySpan<byte>(_base + RenderSlotLayout.HitOffset(buffer), hitBytes).CopyTo(hit);
        new ReadOnlySpan<byte>(_base + RenderSlotLayout.FrameOffset(buffer, slotBytes), slotBytes).CopyTo(pixels);

        Interlocked.MemoryBarrier();

        // A rise of up to 2 is one publish, which wrote the other buffer; more means the worker
        // may have rewritten this one during the copy, so the read is discarded.
        if (Volatile.Read(in sequence) - before > 2)
        {
            return false;
        }

        header = new RenderSlotResultHeader(
            frameNumber,
            fullFrame || copied == 0,
            (slotFlags & (int)ResultFlags.ActiveAnimations) != 0,
            (slotFlags & (int)ResultFlags.RenderFailed) != 0,
            (slotFlags & (int)ResultFlags.LayoutPending) != 0,
            fullFrame ? 0 : copied,
            hitBytes,
            workerRenderTicks);
        return true;
    }

    /// <summary>
    /// Reinterprets bytes at a fixed offset from the map base, with no bounds check; offsets must
    /// come from RenderSlotLayout.
    /// </summary>
    private ref T Field<T>(int offset)
        where T : unmanaged =>
        ref Unsafe.AsRef<T>(_base + offset);
}
