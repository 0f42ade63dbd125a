using System.Collections.Generic;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Isolation;
using SimOs.Core.Dashboard.Rendering.Skia;
using SimOs.Display.Contracts;

namespace SimOs.RenderWorker;

/// <summary>Renders frames into one slot mapping, shared with the parent by name.</summary>
internal sealed class WorkerSlot : IDisposable {
  /// <summary>Failures are logged at most this often; one bad frame must not flood the log.</summary>
  private static readonly long FailureLogInterval = Stopwatch.Frequency * 60;

  /// <summary>The tag the host writes at the start of a slot header.</summary>
  private const int SlotMagic = 0x53525753;

  /// <summary>The slot header layout version this worker understands.</summary>
  private const int SlotVersion = 3;

  private readonly MemoryMappedFile _mapping;
  private readonly MemoryMappedViewAccessor _accessor;
  private readonly RenderSlotView _view;
  private readonly EventWaitHandle _resultEvent;
  private readonly IsolatedFrameRenderer _renderer;
  private readonly WorkerLogger _logger;
  private readonly StartupHeapSettler _heapSettler;
  private readonly byte[] _request = new byte[524288];
  private readonly byte[] _pixels;
  private readonly byte[] _hitRegions = new byte[65536];
  private readonly DirtyRegion[] _dirty = new DirtyRegion[17];
  private long _lastFrameNumber;
  private long _lastFailureLog = long.MinValue;

  private unsafe WorkerSlot(
    int id,
    MemoryMappedFile mapping,
    MemoryMappedViewAccessor accessor,
    byte* basePointer,
    EventWaitHandle requestEvent,
    EventWaitHandle resultEvent,
    IsolatedFrameRenderer renderer,
    WorkerLogger logger,
    StartupHeapSettler heapSettler) {
    Id = id;
    _mapping = mapping;
    _accessor = accessor;
    _view = new RenderSlotView(basePointer);
    RequestEvent = requestEvent;
    _resultEvent = resultEvent;
    _renderer = renderer;
    _logger = logger;
    _heapSettler = heapSettler;
    _pixels = new byte[renderer.FrameBytes];
  }

  public int Id { get; }

  /// <summary>The command-stream event the worker blocks on while idle.</summary>
  public EventWaitHandle RequestEvent { get; }

  /// <summary>Maps the slot the host announced and prepares a renderer at its geometry, or returns null.</summary>
  public static unsafe WorkerSlot? Open(OpenSlotMessage message, WorkerLogger logger, StartupHeapSettler heapSettler, out string? error) {
    ArgumentNullException.ThrowIfNull(message);
    // Each dimension must be 1 to 65535 and the pixel format a defined member, before any size
    // arithmetic.
    if (message.Width is <= 0 or > 65535 || message.Height is <= 0 or > 65535
      || !Enum.IsDefined(message.PixelFormat)) {
      error = $"The slot geometry {message.Width}x{message.Height} {message.PixelFormat} is not supported.";
      return null;
    }

    // Widened to long first so 65535x65535 at several bytes per pixel cannot overflow before the
    // size check.
    var frameBytes = (long)message.Width * message.Height * SharedFramePixelFormatHelpers.GetBytesPerPixel(message.PixelFormat);
    // Capped well below int.MaxValue so the slot total, header included, still fits an int cast;
    // for example 4096x4096 at 4 bytes is 67108864 bytes.
    if (frameBytes > int.MaxValue / 2) {
      error = $"A {message.Width}x{message.Height} frame is too large.";
      return null;
    }

    MemoryMappedFile? mapping = null;
    MemoryMappedViewAccessor? accessor = null;
    var acquired = false;
    EventWaitHandle? requestEvent = null;
    EventWaitHandle? resultEvent = null;
    IsolatedFrameRenderer? renderer = null;
    try {
      mapping = MemoryMappedFile.OpenExisting(message.MappingName, MemoryMappedFileRights.ReadWrite);
      // The view covers the whole slot layout for this frame size, so a mapping smaller than the
      // host announced fails here and is caught below.
      accessor = mapping.CreateViewAccessor(0, RenderSlotLayout.TotalBytes((int)frameBytes), MemoryMappedFileAccess.ReadWrite);
      byte* pointer = null;
      accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
      acquired = true;
      // The acquired pointer addresses the start of the view's page; PointerOffset moves it to the
      // requested offset zero.
      pointer += accessor.PointerOffset;
      // The header must repeat the exact geometry and byte count the message claims, so a worker
      // never draws into a slot laid out for another size or format.
      if (!HeaderMatches(pointer, message, (int)frameBytes)) {
        error = "The slot header does not match the requested geometry.";
        return null;
      }

      requestEvent = EventWaitHandle.OpenExisting(message.RequestEventName);
      resultEvent = EventWaitHandle.OpenExisting(message.ResultEventName);
      renderer = new IsolatedFrameRenderer(new SkiaPodRendererRegistry());
      // A renderer whose frame size differs from the host's computation would write past or short
      // of the shared pixel area, so it is rejected too.
      if (!renderer.Initialize(message.Width, message.Height, message.PixelFormat) || renderer.FrameBytes != frameBytes) {
        error = "The render surface could not be created.";
        return null;
      }

      var slot = new WorkerSlot(message.SlotId, mapping, accessor, pointer, requestEvent, resultEvent, renderer, logger, heapSettler);
      // Ownership has moved to the slot; nulling these locals keeps the finally block from
      // disposing what the slot now holds.
      mapping = null;
      accessor = null;
      requestEvent = null;
      resultEvent = null;
      renderer = null;
      error = null;
      return slot;
    } catch (Exception ex) {
      // Any failure while opening is reported as a message rather than thrown, and the finally
      // block releases whatever was opened so far.
      error = $"{ex.GetType().Name}: {ex.Message}";
      return null;
    } finally {
      // Released in reverse order of opening.
      renderer?.Dispose();
      resultEvent?.Dispose();
      requestEvent?.Dispose();
      if (accessor != null) {
        // ReleasePointer must pair with a successful AcquirePointer, so it runs only once the
        // pointer was actually taken.
        if (acquired) accessor.SafeMemoryMappedViewHandle.ReleasePointer();
        accessor.Dispose();
      }
      mapping?.Dispose();
    }
  }

  /// <summary>Renders the newest request the host published, then publishes the frame and signals the result.</summary>
  public void Render() {
    // A request already rendered, or none readable yet, publishes nothing.
    if (!_view.TryReadRequest(_request, out var length, out var frameNumber) || frameNumber <= _lastFrameNumber) return;
    _lastFrameNumber = frameNumber;
    var started = Stopwatch.GetTimestamp();
    var flags = ResultFlags.None;
    var dirtyCount = 0;
    var hitBytes = 0;
    try {
      var request = FrameRequestCodec.Read(_request.AsSpan(0, length));
      _lastRequest = request;
      var result = _renderer.Render(request, _pixels);
      if (result.FullFrame) flags |= ResultFlags.FullFrame;
      if (result.HasActiveAnimations) flags |= ResultFlags.ActiveAnimations;
      if (result.LayoutPending) flags |= ResultFlags.LayoutPending;
      // One region past the 16 the slot carries makes PublishResult report a full frame.
      var dirty = _renderer.DirtyRegions;
      dirtyCount = Math.Min(dirty.Count, _dirty.Length);
      for (var i = 0; i < dirtyCount; i++) _dirty[i] = dirty[i];
      hitBytes = HitRegionCodec.Write(_renderer.HitRegions, _hitRegions);
    } catch (Exception ex) {
      LogFailure(ex);
      flags = ResultFlags.RenderFailed;
      dirtyCount = 0;
      hitBytes = 0;
    }

    // An unchanged frame is published too, with no dirty region: the host counts every result as
    // the request's completion.
    _view.PublishResult(frameNumber, flags, _dirty.AsSpan(0, dirtyCount), _hitRegions.AsSpan(0, hitBytes), _pixels,
      Stopwatch.GetElapsedTime(started).Ticks, GC.GetTotalAllocatedBytes());
    _resultEvent.Set();
    _heapSettler.FrameRendered();
  }

  /// <summary>Swaps in the layout the host just loaded, then renders one frame so the next ready reports it.</summary>
  /// <returns>Null on success, otherwise why the layout or its first frame was rejected.</returns>
  public string? ApplyLayout(int layoutVersion, string layoutJson, IReadOnlyCollection<string>? admittedFamilies = null) {
    var loadError = _renderer.ApplyLayout(layoutVersion, layoutJson, admittedFamilies);
    // A layout that fails to load leaves the renderer untouched, so no clearing is needed here.
    if (loadError != null) return loadError;
    try {
      _renderer.Warm(_lastRequest);
      return null;
    } catch (Exception ex) {
      // A layout that loads but cannot draw its own first frame is still rejected: it must not be
      // installed, because every ready after this one would report it as applied.
      _renderer.ClearLayout();
      return $"The layout failed to render: {ex.GetType().Name}: {ex.Message}";
    }
  }

  /// <summary>The geometry of the most recent request, used to render a layout's first frame.</summary>
  private FrameRequest _lastRequest;

  public void Dispose() {
    _renderer.Dispose();
    RequestEvent.Dispose();
    _resultEvent.Dispose();
    // The pointer taken in Open is released before the accessor is disposed.
    _accessor.SafeMemoryMappedViewHandle.ReleasePointer();
    _accessor.Dispose();
    _mapping.Dispose();
  }

  private static unsafe bool HeaderMatches(byte* pointer, OpenSlotMessage message, int frameBytes) =>
    *(int*)pointer == SlotMagic
    && *(int*)(pointer + 4) == SlotVersion
    && *(int*)(pointer + 8) == message.Width
    && *(int*)(pointer + 12) == message.Height
    && *(int*)(pointer + 16) == (int)message.PixelFormat
    && *(int*)(pointer + 20) == frameBytes;

  private void LogFailure(Exception ex) {
    var now = Stopwatch.GetTimestamp();
    // The first failure is always logged; after that at most one line per FailureLogInterval,
    // which is sixty seconds of Stopwatch ticks.
    if (_lastFailureLog != long.MinValue && now - _lastFailureLog < FailureLogInterval) return;
    _lastFailureLog = now;
    _logger.Log(WorkerLogLevel.Error, $"Slot {Id} failed to render a frame: {ex}");
  }
}

/// <summary>Hooks the process-wide state the worker wires up once, so tests can substitute them.</summary>
internal interface IWorkerEnvironment {
  /// <summary>Applies one host's encoding, fallbacks, image source, system font set and logging policy.</summary>
  void Apply(
    HelloMessage hello,
    InMemoryDashboardImageSource images,
    SimOs.Core.Dashboard.Fonts.BrokeredSystemFontSet systemFonts);

  /// <summary>Drops the typefaces fetched for the previous layout.</summary>
  void ForgetTypefaces();

  /// <summary>Drops the rasterized images of the previous image set.</summary>
  void ClearImageCaches();
}
