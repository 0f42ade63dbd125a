using System.Collections.Generic;
using SimOs.Core.Dashboard.Input;

namespace SimOs.Core.Dashboard.Isolation;

/// <summary>
/// The worker-side hit-region sink: it collects the regions the unchanged hit-testing paths record during
/// one composition. They cross through shared memory beside the pixels, because the host's UI thread
/// interprets them while the worker thread is already composing the next frame.
/// </summary>
public sealed class HitRegionRecorder : IComponentHitRegionFrame, IComponentHitRegionSink
{
    /// <summary>
    /// Regions land here during composition; Regions exposes only the list Publish last froze, so a
    /// half-recorded frame is never read.
    /// </summary>
    private readonly List<ComponentHitRegion> _pending = new();
    private readonly List<ComponentHitRegion> _published = new();
    private ComponentHitLayer _layer;

    public IReadOnlyList<ComponentHitRegion> Regions => _published;

    public void BeginFrame()
    {
        _pending.Clear();
        // Every frame starts on the pod layer, so a layer set late in one frame does not stamp the
        // first regions of the next.
        _layer = ComponentHitLayer.Pod;
    }

    public void SetLayer(ComponentHitLayer layer) => _layer = layer;

    public void Record(in ComponentHitRegion region)
    {
        // Past MaxHitRegions (512) further regions are dropped silently, which keeps the
        // serialized list inside the slot's hit-region area.
        if (_pending.Count < RenderProtocol.MaxHitRegions)
        {
            // The current layer overwrites whatever layer the caller passed.
            ComponentHitRegion stamped = region with { Layer = _layer };
            _pending.Add(stamped);
        }
    }

    /// <summary>Freezes the composition's regions; the worker publishes them through shared memory.</summary>
    public void Publish()
    {
        // Replaces the published list in place, so the Regions reference stays the same object
        // across frames.
        _published.Clear();
        _published.AddRange(_pending);
    }

    void IComponentHitRegionSink.Record(in ComponentHitRegion region) => Record(in region);
}
