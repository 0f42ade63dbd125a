/*
 * Runs a background thread that opens three read-only memory-mapped pages and passes each decoded
 * snapshot to a caller-supplied callback. Start creates that thread once. Run retries opening all
 * three maps every two seconds until they exist or Dispose cancels, then sets the connected flag
 * and enters the read loop. The loop reads physics on every tick and graphics and static info
 * about once a second, always passing the latest of each, so the callback runs on the feed thread.
 * Dispose cancels the shared token and waits for the thread, which closes the pages as it exits.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using SimOs.Core.Logging;

namespace SimOs.Core.GameTelemetry;

// Reads Assetto Corsa's shared memory — the file-mapping maps the game
// publishes for out-of-process tools (physics, graphics, static info).
internal sealed class AccSharedMemoryFeed : IDisposable
{
    /// <summary>
    /// TryOpen appends "physics", "graphics" or "static" to the prefix to form each map name.
    /// </summary>
    internal const string DefaultNamePrefix = "Local\\acpmf_";
    /// <summary>
    /// Wait between failed attempts to open the maps.
    /// </summary>
    private static readonly TimeSpan ConnectRetryInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan PhysicsInterval = TimeSpan.FromMilliseconds(10); // 100 Hz
    private static readonly TimeSpan PageInterval = TimeSpan.FromSeconds(1);

    private readonly string _namePrefix;
    private readonly string _displayName;
    private readonly Action<AssettoCorsaSharedMemory.Graphics, AssettoCorsaSharedMemory.Physics, AssettoCorsaSharedMemory.StaticInfo> _onSample;
    private readonly ILoggerAdapter _logger;
    private readonly CancellationTokenSource _stop = new();
    private Thread _thread;
    /// <summary>
    /// Written by the feed thread and read by other threads through IsConnected, hence volatile.
    /// </summary>
    private volatile bool _isConnected;
    /// <summary>
    /// An int so Interlocked.Exchange can let only the first Dispose call through.
    /// </summary>
    private int _disposed;

    public AccSharedMemoryFeed(
        string namePrefix,
        string displayName,
        Action<AssettoCorsaSharedMemory.Graphics, AssettoCorsaSharedMemory.Physics, AssettoCorsaSharedMemory.StaticInfo> onSample,
        ILoggerAdapter logger)
    {
        _namePrefix = namePrefix;
        _displayName = displayName;
        _onSample = onSample;
        _logger = logger;
    }

    // True once the game's maps have been opened.
    public bool IsConnected => _isConnected;

    public void Start()
    {
        // A second Start call does nothing, so there is never more than one feed thread.
        if (_thread != null)
        {
            return;
        }

        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = _displayName + " telemetry feed",
        };
        _thread.Start();
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _stop.Cancel();
        // Joining from the feed thread itself, for example when the callback disposes the feed,
        // would wait forever. Cancelling alone still ends the loop, because the next wait returns
        // at once.
        if (!ReferenceEquals(_thread, Thread.CurrentThread))
        {
            _thread?.Join();
            _stop.Dispose();
        }
    }

    private static T ReadPage<T>(Page page) where T : struct
    {
        // Copies at most ReadLength bytes into the reused buffer. Bytes past ReadLength are never
        // written, so they stay zero.
        page.View.ReadArray(0, page.Buffer, 0, page.ReadLength);
        // Pinned so the buffer's address stays fixed while PtrToStructure marshals from it.
        var handle = GCHandle.Alloc(page.Buffer, GCHandleType.Pinned);
        try
        {
            return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
        }
        finally
        {
            handle.Free();
        }
    }

    private void Run()
    {
        var token = _stop.Token;
        Page physicsPage = null, graphicsPage = null, staticPage = null;
        try
        {
            // The pages are passed by ref, so ones opened on an earlier attempt are kept and only
            // the missing ones are retried.
            while (!TryOpen(ref physicsPage, ref graphicsPage, ref staticPage))
            {
                // WaitOne returns true as soon as cancellation is signalled, so Dispose ends the
                // retry wait without sitting out the two seconds.
                if (token.WaitHandle.WaitOne(ConnectRetryInterval))
                {
                    return;
                }
            }

            _isConnected = true;
            ReadLoop(physicsPage, graphicsPage, staticPage, token);
        }
        finally
        {
            physicsPage?.Dispose();
            graphicsPage?.Dispose();
            staticPage?.Dispose();
        }
    }

    private bool TryOpen(ref Page physics, ref Page graphics, ref Page staticInfo)
    {
        try
        {
            // ??= skips pages already held. If the graphics map is missing, the open physics page
            // is kept for the next attempt.
            physics ??= Page.Open<AssettoCorsaSharedMemory.Physics>(_namePrefix + "physics");
            graphics ??= Page.Open<AssettoCorsaSharedMemory.Graphics>(_namePrefix + "graphics");
            staticInfo ??= Page.Open<AssettoCorsaSharedMemory.StaticInfo>(_namePrefix + "static");
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // One physics snapshot per 10 ms tick, plus a graphics/static page
    // scan each second.
    private void ReadLoop(Page physicsPage, Page graphicsPage, Page staticPage, CancellationToken token)
    {
        // Converts the page interval into Stopwatch ticks. For example, a frequency of 10,000,000
        // gives 10,000,000 ticks per second.
        long pageTicks = (long)(Stopwatch.Frequency * PageInterval.TotalSeconds);
        // Starting at now forces a graphics and static read before the first physics read. No
        // callback runs until both have succeeded, so the default structs below are never passed
        // out.
        long nextPageScan = Stopwatch.GetTimestamp();
        var graphics = new AssettoCorsaSharedMemory.Graphics();
        var staticInfo = new AssettoCorsaSharedMemory.StaticInfo();
        // Only the first error in a run of failures is logged. A successful physics read resets
        // this, so the next failure run is logged again.
        bool readErrorLogged = false;

        while (!token.IsCancellationRequested)
        {
            try
            {
                long now = Stopwatch.GetTimestamp();
                if (now >= nextPageScan)
                {
                    staticInfo = ReadPage<AssettoCorsaSharedMemory.StaticInfo>(staticPage);
                    graphics = ReadPage<AssettoCorsaSharedMemory.Graphics>(graphicsPage);
                    // Scheduled from the current time rather than the previous deadline, so a late
                    // tick never triggers catch-up scans. If a scan throws, this line is skipped
                    // and the scan is retried on the next tick.
                    nextPageScan = now + pageTicks;
                }

                var physics = ReadPage<AssettoCorsaSharedMemory.Physics>(physicsPage);
                readErrorLogged = false;
                // The callback runs inside the try, so its exceptions are caught and logged the
                // same way as read failures.
                _onSample(graphics, physics, staticInfo);
            }
            catch (Exception exception)
            {
                if (!readErrorLogged)
                {
                    readErrorLogged = true;
                    _logger.LogError("Failed to read " + _displayName + " shared memory: " + exception.Message);
                }
            }

            // The 10 ms wait starts after the read and callback, so each cycle lasts 10 ms plus
            // the work time. Cancellation cuts the wait short.
            if (token.WaitHandle.WaitOne(PhysicsInterval))
            {
                return;
            }
        }
    }

    /// <summary>
    /// Owns one map, its view and a reusable buffer sized for one structure type.
    /// </summary>
    private sealed class Page : IDisposable
    {
        private readonly MemoryMappedFile _map;

        private Page(MemoryMappedFile map, MemoryMappedViewAccessor view, byte[] buffer, int readLength)
        {
            _map = map;
            View = view;
            Buffer = buffer;
            ReadLength = readLength;
        }

        public MemoryMappedViewAccessor View { get; }
        public byte[] Buffer { get; }

        // Read only as many bytes as the page holds, so a shorter map
        // than the structure still works.
        public int ReadLength { get; }

        public static Page Open<T>(string name) where T : struct
        {
            // Throws when the game has not created the map; TryOpen turns that into a retry.
            var map = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read);
            try
            {
                // Size 0 maps the whole map from offset 0.
                var view = map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                var buffer = new byte[Marshal.SizeOf<T>()];
                // For example, with an 800-byte structure and a 712-byte view, ReadLength is 712
                // and the last 88 buffer bytes stay zero.
                return new Page(map, view, buffer, (int)Math.Min(buffer.Length, view.Capacity));
            }
            catch
            {
                map.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // The view is released before the map it was created from.
            View.Dispose();
            _map.Dispose();
        }
    }
}
