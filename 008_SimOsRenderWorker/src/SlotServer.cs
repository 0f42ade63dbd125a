using System.Collections.Concurrent;
using SimOs.Core.Dashboard.Assets;
using SimOs.Core.Dashboard.Fonts;
using SimOs.Core.Dashboard.Isolation;
using SimOs.Core.Display.RenderWorker;

namespace SimOs.RenderWorker;

/// <summary>
/// Answers the host's control messages and renders its slots, all on one thread: the renderer's
/// caches, fonts and images are process-wide, so control messages are applied between frames.
/// </summary>
internal sealed class SlotServer : IDisposable {
  private readonly ControlChannel _channel;
  private readonly IWorkerEnvironment _environment;
  private readonly WorkerLogger _logger;
  private readonly StartupHeapSettler _heapSettler = new();
  private readonly InMemoryDashboardImageSource _images = new();
  private readonly BrokeredSystemFontSet _systemFonts = new();
  private readonly Dictionary<int, WorkerSlot> _slots = [];

  /// <summary>Each slot's last image set; the process-wide source holds their union.</summary>
  private readonly Dictionary<int, BrokeredImage[]> _slotImages = [];

  /// <summary>Filled by the pipe reader; a null entry marks the end of the pipe.</summary>
  private readonly ConcurrentQueue<ControlMessage?> _inbox = new();
  private readonly AutoResetEvent _controlSignal = new(false);

  public SlotServer(ControlChannel channel, IWorkerEnvironment environment) {
    _channel = channel;
    _environment = environment;
    _logger = new WorkerLogger(channel);
  }

  /// <summary>Serves the host until it shuts the worker down or closes the pipe, and returns the exit code.</summary>
  public int Run() {
    ControlMessage? first;
    try {
      first = _channel.ReceiveAsync(CancellationToken.None).GetAwaiter().GetResult();
    } catch (MessagePack.MessagePackSerializationException) {
      return Program.ExitProtocolRefused;
    }
    if (first == null) return 0;
    // A host that opens with anything but a Hello of this version speaks another protocol.
    if (first is not HelloMessage { ProtocolVersion: RenderProtocol.Version } hello) return Program.ExitProtocolRefused;

    _environment.Apply(hello, _images, _systemFonts);
    // GetCurrentProcess's pseudo handle (-1) names this process and needs no closing.
    var isAppContainer = OperatingSystem.IsWindows() && AppContainerToken.IsAppContainer(-1);
    var isLessPrivileged = isAppContainer && AppContainerToken.IsLessPrivilegedAppContainer(-1);
    Send(new ReadyMessage(RenderProtocol.Version, Environment.ProcessId, isAppContainer, isLessPrivileged));
    _ = Task.Run(ReadLoopAsync);

    WorkerSlot[] order = [];
    WaitHandle[] waits = [_controlSignal];
    while (true) {
      // The control signal is index 0, so control messages go ahead of frames.
      var index = WaitHandle.WaitAny(waits);
      if (index > 0) {
        // The signalled slot renders first, then the others in rotation, so no slot starves another.
        for (var offset = 0; offset < order.Length; offset++) {
          var slot = order[(index - 1 + offset) % order.Length];
          if (offset == 0 || slot.RequestEvent.WaitOne(0)) slot.Render();
        }
        continue;
      }

      while (_inbox.TryDequeue(out var message)) {
        if (message is null or ShutdownMessage) return 0;
        Handle(message);
      }
      order = [.. _slots.Values];
      waits = [_controlSignal, .. order.Select(slot => slot.RequestEvent)];
    }
  }

  public void Dispose() {
    foreach (var slot in _slots.Values) slot.Dispose();
    _slots.Clear();
  }

  private async Task ReadLoopAsync() {
    try {
      ControlMessage? message;
      do {
        message = await _channel.ReceiveAsync(CancellationToken.None).ConfigureAwait(false);
        _inbox.Enqueue(message);
        _controlSignal.Set();
      } while (message != null);
    } catch (Exception) {
      // A broken or malformed pipe ends the worker like a closed one; the host relaunches it.
      _inbox.Enqueue(null);
      _controlSignal.Set();
    }
  }

  private void Handle(ControlMessage message) {
    switch (message) {
      case OpenSlotMessage open:
        var slot = WorkerSlot.Open(open, _logger, _heapSettler, out var error);
        if (slot != null) _slots[open.SlotId] = slot;
        // Success is a null error.
        Send(new SlotOpenedMessage(open.SlotId, error));
        break;
      case CloseSlotMessage close:
        if (_slots.Remove(close.SlotId, out var closed)) closed.Dispose();
        if (_slotImages.Remove(close.SlotId)) SetImages();
        break;
      case SetLayoutMessage layout:
        Send(new LayoutAppliedMessage(layout.SlotId, layout.LayoutVersion, ApplyLayout(layout)));
        break;
      case ProbeMessage probe:
        Send(new ProbeResultMessage(Probe(probe.FilePath), Probe(probe.DevicePath)));
        break;
      default:
        _logger.Log(WorkerLogLevel.Warning, $"The host sent an unexpected {message.GetType().Name}.");
        break;
    }
  }

  private string? ApplyLayout(SetLayoutMessage message) {
    if (!_slots.TryGetValue(message.SlotId, out var slot)) return $"Slot {message.SlotId} is not open.";

    // Fonts past the per-layout caps are refused; the layout still applies with its fallbacks.
    var rejections = new List<string>();
    var families = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var faces = 0;
    var bytes = 0L;
    var added = 0;
    foreach (var file in message.Fonts ?? []) {
      faces += file.Faces?.Length ?? 0;
      bytes += file.Bytes?.Length ?? 0;
      families.UnionWith(file.Faces?.Select(face => face.Family ?? string.Empty) ?? []);
      if (families.Count > RenderProtocol.MaxSystemFontFamiliesPerLayout || faces > RenderProtocol.MaxBrokeredFacesPerMessage
        || bytes > RenderProtocol.MaxBrokeredFontBytesPerMessage) {
        rejections.Add("the layout's system fonts exceed the per-layout limits");
        break;
      }
      added += _systemFonts.Add(file, rejections);
    }
    if (added > 0) _environment.ForgetTypefaces();
    if (rejections.Count > 0) _logger.Log(WorkerLogLevel.Warning, $"Slot {message.SlotId}: {string.Join("; ", rejections)}.");

    _slotImages[message.SlotId] = message.Images ?? [];
    SetImages();
    var admitted = message.AdmittedFamilies?.Take(RenderProtocol.MaxSystemFontFamiliesPerLayout).ToArray();
    return slot.ApplyLayout(message.LayoutVersion, message.LayoutJson, admitted);
  }

  private void SetImages() {
    _images.Clear();
    foreach (var images in _slotImages.Values) {
      foreach (var image in images) _images.Set(image.Kind, image.Key, image.Bytes);
    }
    _environment.ClearImageCaches();
  }

  /// <summary>0 when the path is empty or opens for reading, otherwise the failure's HRESULT.</summary>
  private static int Probe(string path) {
    if (string.IsNullOrEmpty(path)) return 0;
    try {
      File.OpenHandle(path).Dispose();
      return 0;
    } catch (Exception ex) {
      return ex.HResult;
    }
  }

  private void Send(ControlMessage message) => _channel.SendAsync(message, CancellationToken.None).GetAwaiter().GetResult();
}
