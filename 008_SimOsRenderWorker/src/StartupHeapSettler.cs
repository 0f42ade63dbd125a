using System.Runtime;

namespace SimOs.RenderWorker;

/// <summary>
/// Compacts the heap once, when the start-up garbage (decoded fonts, parsed layouts, warm-up
/// frames) is behind the worker, so it runs on in a small heap.
/// </summary>
internal sealed class StartupHeapSettler {
  /// <summary>Frames rendered, over all slots, before the heap is settled.</summary>
  private const int FramesBeforeSettling = 120;

  private int _frames;

  public void FrameRendered() {
    if (++_frames != FramesBeforeSettling) return;
    GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
  }
}
