using SimOs.Core.Dashboard.Input;
using SimOs.Display.Contracts;

namespace SimOs.Core.Display.RenderWorker;

/// <summary>A rendered frame. Pixels and dirty regions point into worker-owned storage.</summary>
public readonly ref struct RenderWorkerFrame
{
    public long FrameNumber { get; init; }

    /// <summary>
    /// The spans stay valid only while the worker keeps this storage; copy out anything needed
    /// after the next render.
    /// </summary>
    public ReadOnlySpan<byte> Pixels { get; init; }

    public ReadOnlySpan<DirtyRegion> DirtyRegions { get; init; }

    public bool FullFrame { get; init; }

    public bool HasActiveAnimations { get; init; }

    /// <summary>
    /// Unlike the spans, this list is a heap reference and may outlive the frame.
    /// </summary>
    public IReadOnlyList<ComponentHitRegion> HitRegions { get; init; }

    /// <summary>Ticks the worker spent rendering this frame.</summary>
    public long WorkerRenderTicks { get; init; }
}
