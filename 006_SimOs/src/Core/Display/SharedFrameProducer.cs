using SimOs.Display.Contracts;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace SimOs.Core.Display;

/// <summary>
/// Produces rendered frames to shared memory for multi-process screen mirroring.
/// Uses a lock-free triple buffer pattern for thread-safe cross-process frame sharing.
/// </summary>
/// <remarks>
/// <para>
/// The producer uses a triple-buffered approach where:
/// </para>
/// <list type="bullet">
///   <item><description>Buffer 0, 1, 2: Circular frame buffers for writing and reading</description></item>
///   <item><description>Producer writes to the buffer after its last published one, skipping the buffer the consumer is reading</description></item>
///   <item><description>Producer atomically swaps to new buffer after write completes</description></item>
///   <item><description>Consumer reads from ProducerReadIndex which is always the latest complete frame</description></item>
/// </list>
/// </remarks>
public sealed class SharedFrameProducer : ISharedFrameProducer, IAsyncDisposable
{
    #region Constants

    /// <summary>Backlight brightness command byte offset (0x68).</summary>
    private const int BrightnessCommandOffset = 104;

    /// <summary>Touch enabled command byte offset (0x69).</summary>
    private const int TouchCommandOffset = 105;

    /// <summary>FPS command byte offset (0x6A).</summary>
    private const int FpsCommandOffset = 106;

    /// <summary>Dirty regions count byte offset (0x6B).</summary>
    private const int DirtyRegionCountOffset = 107;

    /// <summary>Dirty regions data start offset (0x6C = 108).</summary>
    private const int DirtyRegionDataOffset = 108;

    /// <summary>Maximum number of dirty regions that can be tracked.</summary>
    private const int MaxDirtyRegions = 16;

    /// <summary>MPro-profile-detected flag byte offset (0xEC).</summary>
    private const int IsMProDetectedOffset = 236;

    /// <summary>Dirty-regions sequence tag byte offset (0xED).</summary>
    private const int DirtyRegionsFrameSequenceOffset = 237;

    /// <summary>"No command" sentinel for the brightness command byte.</summary>
    private const byte BrightnessNoCommand = 255;

    /// <summary>"No command" sentinel for the touch command byte.</summary>
    private const byte TouchNoCommand = 255;

    /// <summary>"No command" sentinel for the FPS command byte.</summary>
    private const byte FpsNoCommand = 255;

    #endregion

    #region Fields

    /// <summary>Name of the event signaled when a new frame is available.</summary>
    private readonly string _frameReadyEventName;

    /// <summary>Mutex for synchronizing header access.</summary>
    private readonly string _headerMutexName;

    /// <summary>Name of the shutdown signal event.</summary>
    private readonly string _shutdownEventName;

    /// <summary>View accessor for shared memory.</summary>
    private MemoryMappedViewAccessor? _accessor;

    /// <summary>Event signaled when a new frame is ready.</summary>
    private EventWaitHandle? _frameReadyEvent;

    /// <summary>Number of frames dropped due to buffer overrun.</summary>
    private long _framesDropped;

    /// <summary>Current frame sequence number.</summary>
    private long _frameSequence;

    /// <summary>Number of frames successfully written.</summary>
    private long _framesWritten;

    /// <summary>Mutex for header synchronization.</summary>
    private Mutex? _headerMutex;

    /// <summary>Memory-mapped file for shared frame data.</summary>
    private MemoryMappedFile? _mmf;

    /// <summary>Event signaled on producer shutdown.</summary>
    private EventWaitHandle? _shutdownEvent;

    /// <summary>Total time spent writing frames in milliseconds.</summary>
    private double _totalWriteTimeMs;

    #endregion

    #region Constructor

    /// <summary>
    /// Initializes a new instance of the <see cref="SharedFrameProducer"/> class.
    /// </summary>
    public SharedFrameProducer(string? deviceSuffix = null)
    {
        // An empty or null suffix yields the bare names, so one unsuffixed producer and any number
        // of suffixed ones can coexist without sharing events or the mutex.
        string suffix = string.IsNullOrEmpty(deviceSuffix) ? string.Empty : $"_{deviceSuffix}";
        _frameReadyEventName = $"LandeTor_DisplayHandler_FrameReady{suffix}";
        _shutdownEventName = $"LandeTor_DisplayHandler_Shutdown{suffix}";
        _headerMutexName = $"LandeTor_DisplayHandler_Mutex{suffix}";
    }

    #endregion

    #region Polling Fields

    /// <summary>Lock object for thread-safe statistics updates.</summary>
    private readonly object _statsLock = new();

    #endregion

    #region Consumer Polling

    /// <summary>
    /// Gets a value indicating whether the consumer is currently connected.
    /// </summary>
    public bool IsConsumerConnected
    {
        get
        {
            if (_accessor == null)
                return false;

            try
            {
                // Consumer state is owned by the consumer process; only the value 1 counts as
                // connected, so the initial 0 and any other value read as disconnected.
                int state = _accessor.ReadInt32(GetConsumerStateOffset());
                return state == 1; // Connected
            }
            catch
            {
                // A disposed accessor or failed read reports disconnected rather than throwing
                // into the caller or the stats getter.
                return false;
            }
        }
    }

    #endregion

    #region ISharedFrameProducer Implementation

    /// <inheritdoc />
    public bool IsInitialized => _mmf != null && _accessor != null;

    /// <summary>
    /// Gets a value indicating whether the OSD has profile-verified the connected panel and
    /// signalled it as MPro-class via the flag byte in the shared-memory header.
    /// </summary>
    public bool IsMpro
    {
        get
        {
            if (_accessor == null)
            {
                return false;
            }

            try
            {
                // Any non-zero byte counts as detected; the producer never writes this byte, it
                // only reads what the consumer publishes.
                return _accessor.ReadByte(IsMProDetectedOffset) != 0;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Gets the native display size OSD has published for the connected panel, or <c>null</c>
    /// when the producer is uninitialised or no size has been published yet. Read from the
    /// header as two 16-bit little-endian values.
    /// </summary>
    public (int Width, int Height)? DetectedNativeSize
    {
        get
        {
            if (_accessor == null)
            {
                return null;
            }

            try
            {
                // Width and height are read from the consumer-owned area past the dirty-region
                // data; a zero in either means nothing has been published yet.
                ushort width = _accessor.ReadUInt16(245);
                ushort height = _accessor.ReadUInt16(247);
                if (width == 0 || height == 0)
                {
                    return null;
                }

                return ((int)width, (int)height);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Reads the display handler's snapshot of the display-firmware feature gates.
    /// Returns <c>null</c> until the handler has published any feature status,
    /// or if no display producer channel is open.
    /// </summary>
    public VoCoreDisplayFeatures? VoCoreFeatures
    {
        get
        {
            if (_accessor == null)
            {
                return null;
            }

            try
            {
                var partial = (VoCoreFeatureStatus)_accessor.ReadByte(SharedFrameLayout.PartialUpdatesStatusOffset);
                var mjpeg = (VoCoreFeatureStatus)_accessor.ReadByte(SharedFrameLayout.MjpegStatusOffset);
                var lz4 = (VoCoreFeatureStatus)_accessor.ReadByte(SharedFrameLayout.Lz4StatusOffset);
                if (partial == VoCoreFeatureStatus.NotReported && mjpeg == VoCoreFeatureStatus.NotReported && lz4 == VoCoreFeatureStatus.NotReported)
                {
                    return null;
                }

                // The version bytes are only meaningful when the reported flag is set.
                Version? firmware = _accessor.ReadByte(SharedFrameLayout.FirmwareVersionReportedOffset) != 0
                    ? new Version(_accessor.ReadByte(SharedFrameLayout.FirmwareVersionMajorOffset), _accessor.ReadByte(SharedFrameLayout.FirmwareVersionMinorOffset))
                    : null;

                return new VoCoreDisplayFeatures(firmware, partial, mjpeg, lz4,
                    IsTenInchPanel: _accessor.ReadByte(SharedFrameLayout.TenInchPanelOffset) != 0);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <inheritdoc />
    public SharedFrameConfiguration? Configuration { get; private set; }

    /// <inheritdoc />
    public FrameProducerStats Stats
    {
        get
        {
            lock (_statsLock)
            {
                // IsConsumerConnected reads shared memory while the stats lock is held, so the
                // snapshot may mix stats from this lock with a consumer state read a moment later.
                return new FrameProducerStats
                {
                    FramesWritten = _framesWritten,
                    FramesDropped = _framesDropped,
                    AverageWriteTimeMs = _framesWritten > 0 ? _totalWriteTimeMs / _framesWritten : 0,
                    IsConsumerConnected = IsConsumerConnected,
                    CurrentFrameSequence = _frameSequence
                };
            }
        }
    }

    /// <inheritdoc />
    public async Task<bool> InitializeAsync(SharedFrameConfiguration config, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(config);

        // Any exception during setup, including cancellation of the retry delay, tears down
        // everything created so far and returns false.
        try
        {
            // Clean up any previous initialization
            await DisposeAsync();

            Configuration = config;

            // Check for existing shared memory with different geometry - this indicates
            // another producer instance may be running or shared memory was left dirty
            int maxRetries = 5;
            int retryDelayMs = 100;

            // Up to five checks 100 ms apart give a previous owner about half a second to release
            // an old mapping whose buffer size differs; after that creation proceeds anyway.
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                bool geometryChanged = false;

                try
                {
                    // Try to open existing shared memory to check its geometry
                    using (MemoryMappedFile existingMmf = MemoryMappedFile.OpenExisting(
                        config.SharedMemoryName,
                        MemoryMappedFileRights.Read))
                    {
                        using (MemoryMappedViewAccessor existingAccessor = existingMmf.CreateViewAccessor(
                            0,
                            256,
                            MemoryMappedFileAccess.Read))
                        {
                            uint existingMagic = existingAccessor.ReadUInt32(0);
                            // Offset 28 holds BufferSize in the header layout stamped by
                            // InitializeHeader, and offset 0 holds the magic value checked next.
                            int existingBufferSize = existingAccessor.ReadInt32(28);

                            // A valid header with a different buffer size means the old layout is still in use
                            geometryChanged = existingMagic == 0x4F4D4953u &&
                                              existingBufferSize != config.BufferSize;
                        }
                    }
                }
                catch (FileNotFoundException)
                {
                    // No existing shared memory - normal case
                }

                // On the last attempt the loop exits without delay even if the old layout is still
                // present, so CreateOrOpen may attach to the existing mapping.
                if (!geometryChanged || attempt >= maxRetries)
                {
                    break;
                }

                await Task.Delay(retryDelayMs, cancellationToken);
            }

            // Create named memory-mapped file for shared frame data
            _mmf = MemoryMappedFile.CreateOrOpen(
                config.SharedMemoryName,
                config.TotalSharedMemorySize,
                MemoryMappedFileAccess.ReadWrite);

            // The view spans the whole mapping, so header offsets and all three frame buffers are
            // addressed from offset 0.
            _accessor = _mmf.CreateViewAccessor(0, config.TotalSharedMemorySize, MemoryMappedFileAccess.ReadWrite);

            // Create synchronization primitives
            _frameReadyEvent = new EventWaitHandle(false, EventResetMode.AutoReset, _frameReadyEventName);
            _shutdownEvent = new EventWaitHandle(false, EventResetMode.ManualReset, _shutdownEventName);
            // A manual-reset event keeps its signaled state, so a shutdown left signaled by a
            // previous producer with the same name would otherwise still read as set.
            _shutdownEvent.Reset(); // Ensure shutdown is not signaled
            _headerMutex = new Mutex(false, _headerMutexName);

            // Initialize header with configuration
            if (!InitializeHeader(config))
            {
                // Without the mutex the header is not stamped at all, so everything is released
                // and the caller sees a clean failure.
                await DisposeAsync();
                return false;
            }

            // Reset statistics
            _frameSequence = 0;
            // Counters reset after the header so a failed initialization keeps the previous values
            // until disposal clears the state.
            _framesWritten = 0;
            _framesDropped = 0;
            _totalWriteTimeMs = 0;

            return true;
        }
        catch (Exception)
        {
            await DisposeAsync();
            return false;
        }
    }

    /// <inheritdoc />
    public Task<bool> WriteFrameAsync(ReadOnlyMemory<byte> frameData, CancellationToken cancellationToken = default)
    {
        // Delegate to synchronous method - operation is fast enough that async adds overhead
        return Task.FromResult(TryWriteFrame(frameData.Span));
    }

    /// <summary>
    /// Writes a frame synchronously (for non-async contexts).
    /// </summary>
    /// <remarks>
    /// Uses triple-buffering with header updates published after a memory barrier.
    /// The producer writes to the buffer after its last published one and skips the buffer
    /// the consumer is currently reading.
    /// </remarks>
    public unsafe bool TryWriteFrame(ReadOnlySpan<byte> frameData)
    {
        if (_accessor == null || Configuration == null)
            return false;

        // Only full frames of exactly BufferSize bytes are accepted; a short or long span is
        // rejected without counting a drop.
        if (frameData.Length != Configuration.BufferSize)
            return false;

        _writeStopwatch.Restart();

        // Fast-forward path: commands queued while the consumer wasn't connected can
        // finally reach BulkWrite-protocol OSD via shared memory.
        FlushPendingCommands(TimeSpan.Zero);

        try
        {
            // Read the consumer's current ReadIndex to determine which buffer not to write
            int consumerReadIndex = _accessor.ReadInt32(44);

            // Pick a buffer the consumer is not reading, so it always reads a complete frame
            int writeIndex = SelectWriteBuffer(consumerReadIndex);

            // Calculate write offset to the selected buffer (frame data follows the 256-byte header)
            long writeOffset = 256 +
                              (writeIndex * (long)Configuration.BufferSize);

            // Write frame data only to the selected buffer
            byte* basePtr = null;
            // Direct pointer copy avoids per-byte accessor writes; the pointer must be released
            // even if the copy throws, so release sits in finally.
            _accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref basePtr);
            try
            {
                // Example: with a BufferSize of 1,000,000 and writeIndex 2, the frame lands at 256
                // + 2,000,000 = 2,000,256.
                var targetSpan = new Span<byte>(basePtr + writeOffset, Configuration.BufferSize);
                frameData.CopyTo(targetSpan);
            }
            finally
            {
                _accessor.SafeMemoryMappedViewHandle.ReleasePointer();
            }

            // Update buffer metadata (lock-free)
            long writeTimestamp = Stopwatch.GetTimestamp();
            // The sequence is bumped only after the pixel copy succeeds, so a failed copy leaves
            // the published counter unchanged.
            _frameSequence++;

            // Store metadata for the selected write buffer
            _accessor.Write(56 + (writeIndex * 8), writeTimestamp);
            // Per-buffer metadata slots are 8 bytes each: timestamps at 56, 64, 72 and sequences
            // at 80, 88, 96.
            _accessor.Write(80 + (writeIndex * 8), _frameSequence);

            // Memory barrier before header update to ensure all writes are visible
            Thread.MemoryBarrier();

            // Publish the new read index and frame counter
            _accessor.Write(40, writeIndex);
            // The read index and frame counter are written only after the barrier, so a consumer
            // that sees the new index also sees the finished pixels and metadata.
            _accessor.Write(48, _frameSequence);

            // Signal that a new frame is available (optional optimization)
            _frameReadyEvent?.Set();

            _writeStopwatch.Stop();

            // Update statistics
            lock (_statsLock)
            {
                _framesWritten++;
                _totalWriteTimeMs += _writeStopwatch.Elapsed.TotalMilliseconds;
            }

            return true;
        }
        catch (Exception)
        {
            lock (_statsLock)
            {
                // Any failure after validation counts as a dropped frame; the published index is
                // left pointing at the previous complete frame.
                _framesDropped++;
            }
            return false;
        }
    }

    /// <inheritdoc />
    public void SetBrightness(byte brightness)
    {
        // Avoid collision with "no command" sentinel value (255)
        byte commandValue = brightness == BrightnessNoCommand ? (byte)(BrightnessNoCommand - 1) : brightness;
        // Example: a brightness of 255 is sent as 254, so the consumer never mistakes a real
        // request for the "no command" value.
        WriteCommandByte(BrightnessCommandOffset, commandValue);
    }

    /// <inheritdoc />
    public void SetTouchEnabled(bool enabled)
    {
        // Touch values are only 0 or 1, so they can never equal the 255 sentinel and need no
        // remapping.
        WriteCommandByte(TouchCommandOffset, enabled ? (byte)1 : (byte)0);
    }

    /// <inheritdoc />
    public void SetFps(byte fps)
    {
        // Avoid collision with "no command" sentinel value (255)
        byte commandValue = fps == FpsNoCommand ? (byte)(FpsNoCommand - 1) : fps;
        WriteCommandByte(FpsCommandOffset, commandValue);
    }

    /// <summary>
    /// Attempts to write a command byte while holding the header mutex so the consumer
    /// never observes a torn value. The byte is still latched in-memory so the next frame
    /// write picks it up even if the mutex is contended.
    /// </summary>
    private void WriteCommandByte(int offset, byte value)
    {
        if (_accessor == null)
        {
            return;
        }

        lock (_commandLock)
        {
            // Slots are indexed from the brightness offset: 0 brightness, 1 touch, 2 FPS; a newer
            // value overwrites an unsent older one.
            _pendingCommands[offset - BrightnessCommandOffset] = value;
        }

        // Up to 100 ms wait here; on timeout the value stays latched and the next frame write
        // retries it.
        FlushPendingCommands(TimeSpan.FromMilliseconds(100));
    }

    /// <summary>
    /// Acquires the header mutex briefly and writes pending command bytes to shared memory.
    /// No-op when there are no pending commands. Failures are swallowed and pending values
    /// that were not written are kept so the next flush attempt can retry.
    /// </summary>
    private void FlushPendingCommands(TimeSpan timeout)
    {
        if (_accessor == null)
        {
            return;
        }

        lock (_commandLock)
        {
            // The lock is dropped before waiting on the mutex so a slow cross-process wait does
            // not block callers latching new commands.
            bool anyPending = Array.Exists(_pendingCommands, static pending => pending.HasValue);
            if (!anyPending)
            {
                return;
            }
        }

        bool mutexHeld = false;

        try
        {
            mutexHeld = TryAcquireHeaderMutex(timeout);
            if (!mutexHeld)
            {
                return;
            }

            lock (_commandLock)
            {
                for (int i = 0; i < _pendingCommands.Length; i++)
                {
                    byte? pending = _pendingCommands[i];
                    if (pending.HasValue)
                    {
                        int offset = BrightnessCommandOffset + i;
                        // Each slot is cleared only after its own write succeeds, so an exception
                        // part-way keeps later values pending.
                        _accessor.Write(offset, pending.Value);
                        _pendingCommands[i] = null;
                    }
                }
            }
        }
        catch
        {
            // The pending value remains so the next flush attempt can retry.
            return;
        }
        finally
        {
            if (mutexHeld)
            {
                _headerMutex!.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Attempts to acquire the header mutex with the given timeout. Returns <c>true</c>
    /// when the mutex is held by the caller; <c>false</c> on timeout, in which case the
    /// caller must skip the shared-memory write.
    /// </summary>
    private bool TryAcquireHeaderMutex(TimeSpan timeout)
    {
        if (_headerMutex == null)
        {
            return false;
        }

        try
        {
            // A zero timeout makes this a single non-blocking test of the mutex.
            return _headerMutex.WaitOne(timeout);
        }
        catch (AbandonedMutexException)
        {
            // The consumer abandoned the mutex (crashed while holding it). The data
            // beneath is still consistent — we own the mutex now, so the next write
            // is safe.
            return true;
        }
    }

    /// <inheritdoc />
    public void SetDirtyRegions(IReadOnlyList<DirtyRegion> regions)
    {
        if (_accessor == null)
        {
            return;
        }

        bool mutexHeld = false;

        try
        {
            mutexHeld = TryAcquireHeaderMutex(TimeSpan.FromMilliseconds(100));
            if (!mutexHeld)
            {
                // Could not acquire the mutex within timeout — write an empty (full-frame)
                // marker so the consumer doesn't act on stale geometry.
                _accessor.Write(DirtyRegionCountOffset, (byte)0);
                return;
            }

            // Stamp the next-expected frame sequence before publishing the dirty bundle.
            // SharedFrameProducer increments _frameSequence on each WriteFrame, so the
            // matching frame for these regions is at _frameSequence + 1.
            _accessor.Write(DirtyRegionsFrameSequenceOffset, _frameSequence + 1);

            if (regions.Count == 0 || regions.Count > MaxDirtyRegions)
            {
                // 0 = "no dirty regions this frame" → consumer transfers full frame
                // >16 = "more regions than we can fit" (rare) → fall back to full frame
                _accessor.Write(DirtyRegionCountOffset, (byte)0);
                return;
            }

            // The count is written before the region data, but both sit under the mutex, so a
            // consumer that also takes it sees them together.
            _accessor.Write(DirtyRegionCountOffset, (byte)regions.Count);

            for (int i = 0; i < regions.Count; i++)
            {
                // 8 bytes per region: X(2), Y(2), Width(2), Height(2)
                int baseOffset = DirtyRegionDataOffset + (i * 8);
                _accessor.Write(baseOffset,     regions[i].X);
                _accessor.Write(baseOffset + 2, regions[i].Y);
                _accessor.Write(baseOffset + 4, regions[i].Width);
                _accessor.Write(baseOffset + 6, regions[i].Height);
            }
        }
        catch
        {
            // A write failed; the consumer may see stale dirty data on the next frame.
            // Acceptable — full-frame transfer is the safe fallback and the next
            // SetDirtyRegions call resyncs.
            return;
        }
        finally
        {
            if (mutexHeld)
            {
                _headerMutex?.ReleaseMutex();
            }
        }
    }

    /// <inheritdoc />
    public void NotifyShutdown()
    {
        // State 2 is written before the event is set, so a consumer woken by the event already
        // sees shutting-down in the header.
        WriteProducerState(2);

        _shutdownEvent?.Set();
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // DisposeAsync is also called at the start of InitializeAsync; with no accessor, the state
        // writes do nothing and only the event is touched.
        NotifyShutdown();

        // Short delay for consumer to drain
        await Task.Delay(100);

        // Notify shutdown completed
        WriteProducerState(0);

        // The accessor is disposed after the state writes above, which need it, and before the
        // mapping it views.
        _frameReadyEvent?.Dispose();
        _frameReadyEvent = null;

        _shutdownEvent?.Dispose();
        _shutdownEvent = null;

        _headerMutex?.Dispose();
        _headerMutex = null;

        _accessor?.Dispose();
        _accessor = null;

        _mmf?.Dispose();
        _mmf = null;

        Configuration = null;
    }

    /// <summary>
    /// Gets the consumer state offset in the header.
    /// </summary>
    private static long GetConsumerStateOffset()
    {
        // Producer state at 0x20, consumer state at 0x24
        return 36;
    }

    /// <summary>
    /// Writes the producer state to the header.
    /// </summary>
    private void WriteProducerState(int state)
    {
        if (_accessor == null)
            return;

        bool mutexHeld = false;

        try
        {
            mutexHeld = TryAcquireHeaderMutex(TimeSpan.FromMilliseconds(100));
            // The state is written even if the mutex was not acquired in time, so shutdown is
            // never blocked by a stuck consumer.
            _accessor.Write(32, state);
        }
        catch
        {
            return;
        }
        finally
        {
            if (mutexHeld)
            {
                _headerMutex?.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Initializes the shared memory header.
    /// Uses mutex to safely stamp the header; if the mutex couldn't be acquired, abort the
    /// initialization so SimHub sees a fail-cleanly handshake instead of a half-stamped header.
    /// </summary>
    private bool InitializeHeader(SharedFrameConfiguration config)
    {
        if (_accessor == null)
        {
            return false;
        }

        if (!TryAcquireHeaderMutex(TimeSpan.FromSeconds(1)))
        {
            return false;
        }

        try
        {

            // Write header fields
            _accessor.Write(0, 0x4F4D4953u); // Magic
            // Offset layout: 0 magic, 4 version, 8 width, 12 height, 16 stride, 20 pixel format,
            // 24 FPS, 28 buffer size, each 4 bytes.
            _accessor.Write(4, 3u); // Header version
            _accessor.Write(8, config.Width);
            _accessor.Write(12, config.Height);
            _accessor.Write(16, config.Stride);
            _accessor.Write(20, (int)config.PixelFormat);
            _accessor.Write(24, config.TargetFps);
            _accessor.Write(28, config.BufferSize);

            // Synchronization state
            _accessor.Write(32, 1); // Producer state: initializing
            // The consumer state is reset here; a consumer already attached to a reopened mapping
            // has to mark itself connected again.
            _accessor.Write(36, 0); // Consumer state: disconnected
            _accessor.Write(40, 0); // Producer read index
            _accessor.Write(44, 0); // Consumer read index
            // The frame counter is 8 bytes at 48 to 55, ending right where the buffer timestamps
            // begin at 56.
            _accessor.Write(48, 0L); // Producer frame counter
            
            // Initialize buffer metadata
            for (int i = 0; i < 3; i++)
            {
                _accessor.Write(56 + (i * 8), 0L);  // Buffer timestamps at offset 56-79
                _accessor.Write(80 + (i * 8), 0L);  // Buffer sequences at offset 80-103
            }

            // Initialize command bytes to "no command" (255)
            _accessor.Write(BrightnessCommandOffset, BrightnessNoCommand);
            _accessor.Write(TouchCommandOffset, TouchNoCommand);
            _accessor.Write(FpsCommandOffset, FpsNoCommand);

            // Initialize dirty regions (no regions = full frame transfer)
            _accessor.Write(DirtyRegionCountOffset, (byte)0);

            return true;
        }
        finally
        {
            // Release runs in finally because the mutex was acquired before the try; any write
            // failure still frees it for the consumer.
            _headerMutex!.ReleaseMutex();
        }
    }

    /// <summary>
    /// Selects the write buffer for triple-buffering that doesn't conflict with consumer reads.
    /// Uses round-robin selection with conflict avoidance.
    /// </summary>
    private int SelectWriteBuffer(int currentReadIndex)
    {
        // Simple round-robin: use next buffer after the last published one
        int candidate = ((_accessor?.ReadInt32(40) ?? 0) + 1) % 3;
        
        // Skip if it conflicts with consumer's current read buffer
        if (candidate == currentReadIndex)
        {
            // Example: last published 1 and consumer reading 2 give candidate 2, moved to 0; with
            // three buffers the result can never be the one being read.
            candidate = (candidate + 1) % 3;  
        }
        
        return candidate;
    }

    #endregion

    #region Command-Byte Latching

    private readonly object _commandLock = new();
    /// <summary>
    /// One nullable slot per command byte, brightness to FPS; null means nothing waiting to be
    /// flushed.
    /// </summary>
    private readonly byte?[] _pendingCommands = new byte?[3];
    private readonly Stopwatch _writeStopwatch = new();

    #endregion
}
