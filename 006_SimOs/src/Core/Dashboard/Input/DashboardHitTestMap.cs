/*
 * Collects the hit regions of one dashboard frame and publishes them as an immutable snapshot for
 * hit-testing. A frame runs BeginFrame, then optional SetLayer calls, then Record calls, then
 * Publish. Record stamps each region with the current layer. PublishFrame replaces the snapshot
 * directly from a finished list. Readers load the array reference with Volatile.Read, and each
 * publish installs a new array, so a scan in progress never sees a half-built frame.
 */
using System.Windows;

namespace SimOs.Core.Dashboard.Input;

public sealed class DashboardHitTestMap : IDashboardHitTestMap, IComponentHitRegionFrame, IComponentHitRegionSink
{
    /// <summary>
    /// Frame under construction; readers never see this list, only the copies made from it.
    /// </summary>
    private readonly List<ComponentHitRegion> _pending = [];
    private ComponentHitRegion[] _published = [];
    private ComponentHitLayer _currentLayer;

    public void BeginFrame()
    {
        _pending.Clear();
        // Each frame starts on the pod layer. Regions stay on it until SetLayer is called.
        _currentLayer = ComponentHitLayer.Pod;
    }

    public void SetLayer(ComponentHitLayer layer)
    {
        _currentLayer = layer;
    }

    public void Record(in ComponentHitRegion region)
    {
        _pending.Add(region with { Layer = _currentLayer });
    }

    public void Publish()
    {
        // Builds a new array every time, so later BeginFrame or Record calls leave the published
        // snapshot unchanged.
        Volatile.Write(ref _published, _pending.Count == 0 ? [] : [.. _pending]);
    }

    public void PublishFrame(IReadOnlyList<ComponentHitRegion> regions)
    {
        // The array is filled completely before Volatile.Write makes it visible.
        var published = regions.Count == 0 ? [] : new ComponentHitRegion[regions.Count];
        for (var index = 0; index < published.Length; index++)
        {
            published[index] = regions[index];
        }

        Volatile.Write(ref _published, published);
    }

    public bool TryHitTest(Point point, ComponentHitLayer minimumLayer, out ComponentHitRegion region)
    {
        var published = Volatile.Read(ref _published);
        // Scans from the last region backwards, so a region recorded later wins over an earlier
        // one that covers the same point.
        for (var index = published.Length - 1; index >= 0; index--)
        {
            ref readonly var candidate = ref published[index];
            // Regions on layers ordered below minimumLayer are skipped. This lets an open overlay
            // hide the pod regions beneath it.
            if (candidate.Layer < minimumLayer)
            {
                continue;
            }

            if (candidate.Bounds.Contains(point.X, point.Y))
            {
                region = candidate;
                return true;
            }
        }

        region = default;
        return false;
    }

    void IComponentHitRegionSink.Record(in ComponentHitRegion region) => Record(region);
}
