using SimOs.Core.Dashboard.Input;

namespace SimOs.Core.Dashboard.Rendering.Skia;

/// <summary>
/// A hit-region frame that maps bounds through a viewport on Record, forwarding everything else
/// to an inner frame.
/// </summary>
internal sealed class ViewportHitRegionFrame : IComponentHitRegionFrame, IComponentHitRegionSink
{
    /// <summary>
    /// The frame is reused across frames through Reset, avoiding a new wrapper per render.
    /// </summary>
    private IComponentHitRegionFrame? _inner;
    private DashboardViewport _viewport;

    public void Reset(IComponentHitRegionFrame? inner, DashboardViewport viewport)
    {
        _inner = inner;
        _viewport = viewport;
    }

    public void BeginFrame() => _inner?.BeginFrame();
    public void Publish() => _inner?.Publish();
    public void SetLayer(ComponentHitLayer layer) => _inner?.SetLayer(layer);

    public void Record(in ComponentHitRegion region)
    {
        // With no inner frame, records are dropped rather than mapped.
        if (_inner == null) return;

        // Mapping works on a copy of the region, so the caller's region is left untouched.
        var mapped = region with { Bounds = _viewport.Map(region.Bounds) };
        _inner.Record(in mapped);
    }

    void IComponentHitRegionSink.Record(in ComponentHitRegion region) => Record(in region);
}
