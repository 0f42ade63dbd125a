using System.IO.MemoryMappedFiles;
using Microsoft.Win32.SafeHandles;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Input;
using SimOs.Core.Dashboard.Isolation;
using SimOs.Core.Dashboard.Models;
using SimOs.Display.Contracts;

namespace SimOs.Core.Display.RenderWorker;

/// <summary>Owning kernel-object handle for the worker's anonymous pipe ends.</summary>
internal sealed class SafeKernelHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public SafeKernelHandle() : base(ownsHandle: true) { }
    /// <summary>
    /// The handle is owned, and releasing it closes it. Zero and -1 are treated as invalid.
    /// </summary>
    public SafeKernelHandle(nint handle) : base(ownsHandle: true) => SetHandle(handle);
    protected override bool ReleaseHandle() => RenderWorkerNative.CloseHandle(handle);
}

/// <summary>
/// Crash-restart back-off: 500&#x2009;ms then doubling to an 8&#x2009;s ceiling, resetting after a
/// healthy run, with no retry at all after a protocol mismatch. Pure decisions over an injected clock.
/// </summary>
internal sealed class RenderWorkerRestartPolicy
{
    private static readonly TimeSpan HealthyRunReset = TimeSpan.FromSeconds(60);

    public static TimeSpan[] RestartDelays { get; } =
    [
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromMilliseconds(1000),
        TimeSpan.FromMilliseconds(2000),
        TimeSpan.FromMilliseconds(4000),
        TimeSpan.FromMilliseconds(8000),
    ];

    private readonly TimeProvider _time;
    private long? _readySince;

    public RenderWorkerRestartPolicy(TimeProvider time) => _time = time ?? throw new ArgumentNullException(nameof(time));

    /// <summary>True once a worker reported ready; collapses a first-start fallback into "Unavailable".</summary>
    public bool EverReady { get; private set; }
    public int ConsecutiveFailures { get; private set; }

    public void RecordReady()
    {
        EverReady = true;
        _readySince = _time.GetTimestamp();
    }

    public void RecordFailure()
    {
        // A worker that stayed ready for at least 60 s before failing restarts the count, so this
        // failure counts as the first and gets the 500 ms delay.
        if (_readySince is { } since && _time.GetElapsedTime(since) >= HealthyRunReset)
        {
            ConsecutiveFailures = 0;
        }

        _readySince = null;
        ConsecutiveFailures++;
    }

    /// <summary>The outcome once a worker has proven unusable: restart after a delay, or fall back permanently.</summary>
    public RenderWorkerRestartDecision Decide(bool protocolMismatch)
    {
        // A protocol mismatch never restarts, whatever the failure count or earlier readiness.
        if (protocolMismatch)
        {
            return new(RenderWorkerState.Unavailable, TimeSpan.Zero);
        }

        // Failures 1 to 5 map to 500, 1000, 2000, 4000 and 8000 ms. A third straight failure waits
        // 2 s. From the sixth failure on there is no restart.
        if (ConsecutiveFailures >= 1 && ConsecutiveFailures <= RestartDelays.Length)
        {
            return new(RenderWorkerState.Restarting, RestartDelays[ConsecutiveFailures - 1]);
        }

        // Zero failures also lands here. Without a ready worker ever seen this is GaveUp,
        // otherwise Unavailable.
        return new(EverReady ? RenderWorkerState.Unavailable : RenderWorkerState.GaveUp, TimeSpan.Zero);
    }
}

internal readonly record struct RenderWorkerRestartDecision(RenderWorkerState Outcome, TimeSpan Delay);

/// <summary>
/// One render slot in the host's pool: a shared-memory region, its two events, a handler receiving
/// worker-produced frame data (pixels, dirty regions, and hit metadata), and its layout.
/// </summary>
public sealed class RenderWorkerSlot : IRenderWorkerSlot
{
    private readonly RenderWorkerHost _host;
    private readonly byte[] _pixels;
    private readonly byte[] _requestBuffer = new byte[524288];
    private readonly DirtyRegion[] _dirty = new DirtyRegion[16];
    private readonly byte[] _hit = new byte[65536];
    private readonly TaskCompletionSource<string?> _firstOpen =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _publishGate = new();

    private SafeKernelHandle? _mappingHandle;
    private MemoryMappedFile? _mapping;
    private MemoryMappedViewAccessor? _accessor;
    private EventWaitHandle? _requestEvent;
    private EventWaitHandle? _resultEvent;
    private RenderSlotView _view;
    private bool _hasObjects;
    private bool _disposed;
    private bool _oversizeLogged;
    private volatile bool _isLive;
    private volatile int _layoutVersion;
    private volatile int _rejectedLayoutVersion;
    private volatile RenderWorkerFrameHandler? _handler;
    private long _lastPublished;
    private long _lastCompleted;
    private long _lastRendered;
    private long _liveSince;
    private long _liveBaseline;
    private long _pendingSince;
    private string _mappingName = string.Empty;
    private string _requestEventName = string.Empty;
    private string _resultEventName = string.Empty;

    internal RenderWorkerSlot(
        RenderWorkerHost host,
        int id,
        int width,
        int height,
        SharedFramePixelFormat format)
    {
        _host = host;
        Id = id;
        Width = width;
        Height = height;
        PixelFormat = format;
        // Example: 800 × 480 at 4 bytes per pixel gives 1,536,000 bytes.
        FrameBytes = width * height * SharedFramePixelFormatHelpers.GetBytesPerPixel(format);
        _pixels = new byte[FrameBytes];
    }

    public int Width { get; }
    public int Height { get; }
    public SharedFramePixelFormat PixelFormat { get; }
    public bool IsLive => _isLive;

    /// <summary>True when this slot's current layout version was rejected.</summary>
    public bool LayoutRejected
    {
        get
        {
            int rejected = _rejectedLayoutVersion;
            // Zero means nothing was rejected. Versions start at 1, so zero never matches a real
            // layout.
            return rejected != 0 && rejected == _layoutVersion;
        }
    }

    public long LastPublishedFrame => Volatile.Read(ref _lastPublished);
    public long LastCompletedFrame => Volatile.Read(ref _lastCompleted);
    public long LastRenderedFrame => Volatile.Read(ref _lastRendered);
    public long LiveSinceTimestamp => Volatile.Read(ref _liveSince);

    internal int Id { get; }
    internal int FrameBytes { get; }
    internal Task<string?> FirstOpenResult => _firstOpen.Task;
    internal EventWaitHandle? ResultEvent => _resultEvent;
    internal string MappingName => _mappingName;
    internal bool HasObjects => Volatile.Read(ref _hasObjects);
    internal DashboardLayout? Layout { get; set; }
    internal IDashboardImageSource? Images { get; set; }
    internal int LayoutVersion => _layoutVersion;

    internal int RejectedLayoutVersion
    {
        get => _rejectedLayoutVersion;
        set => _rejectedLayoutVersion = value;
    }

    internal SetLayoutMessage? LayoutMessage { get; set; }
    internal object? OpenSentOn { get; set; }
    internal object? OpenedOn { get; set; }
    internal object? LayoutSentOn { get; set; }
    internal int LayoutSentVersion { get; set; }
    internal object? AppliedOn { get; set; }
    internal int AppliedVersion { get; set; }
    internal long? OpenPendingSince { get; set; }
    internal long? LayoutPendingSince { get; set; }
    internal bool IsDisposed => Volatile.Read(ref _disposed);

    public event Action<bool>? LivenessChanged;

    /// <summary>Sets the handler invoked for each accepted worker frame result.</summary>
    public void SetFrameHandler(RenderWorkerFrameHandler? handler) => _handler = handler;

    /// <summary>Hands this slot's new layout and optional image source to the host.</summary>
    public void SetLayout(DashboardLayout layout, IDashboardImageSource? images = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
        _host.SetLayout(this, layout, images);
    }

    /// <summary>
    /// Publishes the next frame number with the given dashboard facts and returns it; once disposed, or when
    /// the request does not fit, returns the last published number.
    /// </summary>
    public long Publish(FrameRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_publishGate)
        {
            if (_disposed)
            {
                return _lastPublished;
            }

            // Frame numbers start at 1. Each request carries the layout version current at publish
            // time.
            long frameNumber = _lastPublished + 1;
            request.FrameNumber = frameNumber;
            request.LayoutVersion = _layoutVersion;
            int length;
            try
            {
                length = FrameRequestCodec.Write(request, _requestBuffer);
            }
            catch (Exception exception) when (exception is InvalidOperationException or
                MessagePack.MessagePackSerializationException)
            {
                // A dashboard value too large for one message is dropped; the worker keeps its previous
                // snapshot until a request fits.
                if (!_oversizeLogged)
                {
                    // Reported at most once per slot, however many requests are dropped.
                    _oversizeLogged = true;
                    _host.ReportDroppedRequest(Id, exception);
                }

                // The frame number is not advanced, so the next request that fits reuses it.
                return _lastPublished;
            }

            // Only the first request after nothing was outstanding starts the overdue clock.
            if (_lastPublished <= Math.Max(Volatile.Read(ref _lastCompleted), Volatile.Read(ref _liveBaseline)))
            {
                Volatile.Write(ref _pendingSince, _host.Time.GetTimestamp());
            }

            // Without shared objects the number still advances, but no request reaches a worker.
            if (_hasObjects)
            {
                _view.PublishRequest(frameNumber, _requestBuffer.AsSpan(0, length));
                _requestEvent!.Set();
            }

            Volatile.Write(ref _lastPublished, frameNumber);
            return frameNumber;
        }
    }

    public void Dispose() => _host.CloseSlot(this);

    /// <summary>
    /// A result is accepted only for the newest published frame not yet accepted: results stay ordered and a
    /// buggy worker cannot move the synchronization state backwards or past what was asked of it.
    /// </summary>
    internal static bool AcceptsResult(long frameNumber, long lastCompletedFrame, long lastPublishedFrame)
        => frameNumber > lastCompletedFrame && frameNumber <= lastPublishedFrame;

    /// <summary>
    /// Pre-increment makes the first layout version 1.
    /// </summary>
    internal int NextLayoutVersion() => ++_layoutVersion;

    /// <summary>After this, no later publish advances the frame number.</summary>
    internal void MarkDisposed()
    {
        lock (_publishGate)
        {
            _disposed = true;
        }
    }

    /// <summary>Creates this slot's mapping and events once.</summary>
    internal unsafe void EnsureObjects(string prefix, string? sddl)
    {
        if (_hasObjects)
        {
            return;
        }

        // These session-local names carry the prefix and slot id. They travel to the worker in the
        // open message, which opens the same objects by name.
        string mappingName = $@"Local\{prefix}_slot{Id}";
        string requestName = $@"Local\{prefix}_req{Id}";
        string resultName = $@"Local\{prefix}_res{Id}";
        long size = RenderSlotLayout.TotalBytes(FrameBytes);

        SafeKernelHandle? mappingHandle = null;
        MemoryMappedFile? mapping = null;
        MemoryMappedViewAccessor? accessor = null;
        var pointerAcquired = false;
        EventWaitHandle? requestEvent = null;
        EventWaitHandle? resultEvent = null;
        try
        {
            // The security-descriptor handle is kept in _mappingHandle for the slot's lifetime,
            // which keeps the named mapping in existence while the managed view reopens it by
            // name.
            mappingHandle = KernelObjectSecurity.CreateMapping(mappingName, size, sddl);
            mapping = MemoryMappedFile.OpenExisting(
                mappingName, MemoryMappedFileRights.ReadWrite);
            accessor = mapping.CreateViewAccessor(0, size, MemoryMappedFileAccess.ReadWrite);
            byte* pointer = null;
            // The pointer stays acquired until ReleaseObjects, because the view keeps using it.
            accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
            pointerAcquired = true;

            requestEvent = KernelObjectSecurity.CreateEvent(requestName, sddl);
            resultEvent = KernelObjectSecurity.CreateEvent(resultName, sddl);

            // Publishing under the gate means Publish and PrepareOpen see either no objects or all
            // of them.
            lock (_publishGate)
            {
                _mappingHandle = mappingHandle;
                _mapping = mapping;
                _accessor = accessor;
                _requestEvent = requestEvent;
                _resultEvent = resultEvent;
                _view = new RenderSlotView(pointer + accessor.PointerOffset);
                _mappingName = mappingName;
                _requestEventName = requestName;
                _resultEventName = resultName;
                Volatile.Write(ref _hasObjects, true);
            }
            // Clearing the locals hands ownership to the fields. The finally block then disposes
            // only what a failed attempt left behind.
            mappingHandle = null;
            mapping = null;
            accessor = null;
            requestEvent = null;
            resultEvent = null;
        }
        finally
        {
            resultEvent?.Dispose();
            requestEvent?.Dispose();
            if (accessor is not null)
            {
                if (pointerAcquired)
                {
                    accessor.SafeMemoryMappedViewHandle.ReleasePointer();
                }

                accessor.Dispose();
            }

            mapping?.Dispose();
            mappingHandle?.Dispose();
        }
    }

    /// <summary>
    /// Initializes the slot header and returns the open message for this slot.
    /// </summary>
    internal OpenSlotMessage PrepareOpen()
    {
        lock (_publishGate)
        {
            // Taken under the gate so header setup cannot interleave with a request being written.
            _view.InitializeHeader(Width, Height, PixelFormat, FrameBytes);
            return new OpenSlotMessage(Id, _mappingName, _requestEventName, _resultEventName,
                Width, Height, PixelFormat);
        }
    }

    internal bool UpdateLive(bool live, long now)
    {
        if (live == _isLive)
        {
            return false;
        }

        if (live)
        {
            // Going live: stamp when it began and baseline the already-published backlog so it does not
            // read as outstanding worker time.
            Volatile.Write(ref _liveSince, now);
            // Example: if 40 frames were published and 35 completed when the slot goes live,
            // frames 36 to 40 fall under the baseline, and only a publish of 41 or later can count
            // as overdue.
            Volatile.Write(ref _liveBaseline, Volatile.Read(ref _lastPublished));
        }

        // The return value reports a change so the caller can raise LivenessChanged.
        _isLive = live;
        return true;
    }

    internal void RaiseLivenessChanged() => LivenessChanged?.Invoke(_isLive);

    internal void ReportOpenResult(string? error) => _firstOpen.TrySetResult(error);

    internal bool HasOverdueRequest(TimeProvider time, long now, TimeSpan limit)
    {
        if (!_isLive)
        {
            return false;
        }

        long published = Volatile.Read(ref _lastPublished);
        // Nothing is outstanding once completions or the live baseline cover every published
        // frame.
        if (published <= Math.Max(Volatile.Read(ref _lastCompleted), Volatile.Read(ref _liveBaseline)))
        {
            return false;
        }

        // _pendingSince was stamped by the publish that first left a frame outstanding.
        return time.GetElapsedTime(Volatile.Read(ref _pendingSince), now) >= limit;
    }

    // Pixels and regions are copied out before the caller releases the slot, so the exposed views remain valid.
    internal void Collect()
    {
        RenderSlotResultHeader header;
        // A failed render is dropped without advancing the completed frame, so the request stays
        // outstanding and the overdue clock keeps running.
        if (!_hasObjects ||
            !_view.TryReadResult(Width, Height, PixelFormat, _pixels, _dirty, _hit, out header) ||
            header.RenderFailed ||
            !AcceptsResult(header.FrameNumber, Volatile.Read(ref _lastCompleted),
                Volatile.Read(ref _lastPublished)))
        {
            return;
        }

        // A layout-pending result still counts as completed, which clears the overdue clock, but
        // it does not advance the rendered frame and never reaches the handler.
        Volatile.Write(ref _lastCompleted, header.FrameNumber);
        _host.OnFrameCompleted();
        if (!header.LayoutPending)
        {
            Volatile.Write(ref _lastRendered, header.FrameNumber);
        }

        RenderWorkerFrameHandler? handler = _handler;
        // When the slot is not live, the frame is still accounted for but no handler runs.
        if (handler is null || header.LayoutPending || !_isLive)
        {
            return;
        }

        // A zero or negative hit byte count yields an empty list rather than a decode.
        IReadOnlyList<ComponentHitRegion> hits = header.HitBytes <= 0
            ? []
            : HitRegionCodec.Read(_hit.AsSpan(0, header.HitBytes));
        try
        {
            // Pixels and DirtyRegions point into the slot's own buffers, which the next Collect
            // overwrites.
            handler(new RenderWorkerFrame
            {
                FrameNumber = header.FrameNumber,
                Pixels = _pixels,
                DirtyRegions = _dirty.AsSpan(0, header.DirtyCount),
                FullFrame = header.FullFrame,
                HasActiveAnimations = header.HasActiveAnimations,
                HitRegions = hits,
                WorkerRenderTicks = header.RenderTicks,
            });
        }
        catch (Exception exception)
        {
            // Handler exceptions are reported and swallowed, and the frame stays completed.
            _host.ReportHandlerFailure(Id, exception);
        }
    }

    internal void ReleaseObjects()
    {
        lock (_publishGate)
        {
            // Marks the slot disposed even when no objects exist, so later publishes stop
            // advancing. A second call returns early.
            _disposed = true;
            if (!_hasObjects)
            {
                return;
            }

            Volatile.Write(ref _hasObjects, false);
            // The view is cleared before the pointer is released, so nothing under the gate writes
            // through a stale address.
            _view = default;
            _accessor!.SafeMemoryMappedViewHandle.ReleasePointer();
            _accessor.Dispose();
            _mapping!.Dispose();
            _mappingHandle!.Dispose();
            _requestEvent!.Dispose();
            _resultEvent!.Dispose();
            _accessor = null;
            _mapping = null;
            _mappingHandle = null;
            _requestEvent = null;
            _resultEvent = null;
        }
    }
}

/// <summary>
/// The font families already sent to a worker generation, so a later layout message ships only the faces
/// of families new to it.
/// </summary>
internal sealed class SentFontFamilies
{
    /// <summary>
    /// Family names match regardless of case.
    /// </summary>
    private readonly HashSet<string> _families = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The message to send: files whose faces are all already claimed do not travel at all.</summary>
    public SetLayoutMessage Unsent(SetLayoutMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        BrokeredFontFile[]? files = message.Fonts;
        if (files is not { Length: > 0 })
        {
            return message;
        }

        var delta = new List<BrokeredFontFile>(files.Length);
        var sent = new List<string>();
        var trimmed = false;
        foreach (BrokeredFontFile file in files)
        {
            // Unclaimed faces keep their order.
            BrokeredFontFace[] unclaimed = [.. file.Faces.Where(face => !_families.Contains(face.Family))];
            // Records whether any face was dropped. If none was, the original message is returned
            // unchanged.
            trimmed |= unclaimed.Length != file.Faces.Length;
            if (unclaimed.Length == 0)
            {
                continue;
            }

            delta.Add(unclaimed.Length == file.Faces.Length ? file : file with { Faces = unclaimed });
            // Families are added only after the loop, so one family spread over several files of
            // the same message ships in all of them.
            sent.AddRange(unclaimed.Select(face => face.Family));
        }

        // These families are now held by this generation.
        _families.UnionWith(sent);
        return trimmed ? message with { Fonts = [.. delta] } : message;
    }
}

/// <summary>
/// Brokers system fonts into self-contained brokered files: one copy of each referenced file regardless
/// of how many selected faces name it, under a family count and message size budget.
/// </summary>
internal sealed class SystemFontBroker
{
    private readonly SimOs.Core.Dashboard.Fonts.ISystemFontFiles _resolver;
    private readonly int _maxFamilies;
    private readonly long _maxMessageBytes;

    public SystemFontBroker(
        SimOs.Core.Dashboard.Fonts.ISystemFontFiles resolver,
        int maxFamilies = 8,
        long maxMessageBytes = 32L * 1024 * 1024)
    {
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        _maxFamilies = maxFamilies;
        _maxMessageBytes = maxMessageBytes;
    }

    /// <summary>The font families a layout declares.</summary>
    public static IReadOnlyList<string> CollectFamilies(DashboardLayout layout, string layoutJson)
        => SimOs.Core.Dashboard.Fonts.LayoutFontFamilies.Collect(layout, layoutJson);

    /// <summary>Builds the self-contained brokered files to embed in a layout message.</summary>
    public BrokeredFontFile[] Collect(
        DashboardLayout layout,
        string layoutJson,
        Action<string> warn)
        => Select(layout, layoutJson, _maxMessageBytes, warn).Files;

    /// <summary>
    /// Builds the brokered files under the caller's remaining byte budget.
    /// </summary>
    public BrokeredFontFile[] Collect(
        DashboardLayout layout,
        string layoutJson,
        long maxBytes,
        Action<string> warn)
        => Select(layout, layoutJson, maxBytes, warn).Files;

    /// <summary>
    /// Like <see cref="Collect(DashboardLayout,string,long,Action{string})"/>, but also reports which
    /// families were selected.
    /// </summary>
    public BrokeredFontSelection Select(
        DashboardLayout layout,
        string layoutJson,
        long maxBytes,
        Action<string> warn)
    {
        ArgumentNullException.ThrowIfNull(warn);
        IReadOnlyList<SimOs.Core.Dashboard.Fonts.SelectedFamily> selected =
            SimOs.Core.Dashboard.Fonts.SystemFontSelection.Select(
                CollectFamilies(layout, layoutJson),
                _resolver,
                Math.Min(maxBytes, _maxMessageBytes),
                _maxFamilies,
                warn);

        // Faces of several families may share a file; group by file so it travels once.
        var grouped = new Dictionary<(string Collection, string File), (SimOs.Core.Dashboard.Fonts.ResolvedSystemFace Face, List<BrokeredFontFace> Entries)>();
        foreach (SimOs.Core.Dashboard.Fonts.ResolvedSystemFace face in selected.SelectMany(family => family.Faces))
        {
            (string Collection, string File) key = SimOs.Core.Dashboard.Fonts.SystemFontSelection.FileKey(face);
            if (!grouped.TryGetValue(key, out (SimOs.Core.Dashboard.Fonts.ResolvedSystemFace Face, List<BrokeredFontFace> Entries) entry))
            {
                entry = (face, []);
                grouped.Add(key, entry);
            }

            entry.Entries.Add(face.Face);
        }

        var files = new List<BrokeredFontFile>(grouped.Count);
        foreach ((SimOs.Core.Dashboard.Fonts.ResolvedSystemFace face, List<BrokeredFontFace> entries) in grouped.Values)
        {
            // A file that reads as null is left out, but its families still appear in the
            // selection's family list.
            byte[]? data = _resolver.Read(face);
            if (data is not null)
            {
                files.Add(new BrokeredFontFile(data, [.. entries]));
            }
        }

        return new BrokeredFontSelection([.. selected.Select(family => family.Family)], [.. files]);
    }
}

/// <param name="Families">The selected families.</param>
internal sealed record BrokeredFontSelection(string[] Families, BrokeredFontFile[] Files);
