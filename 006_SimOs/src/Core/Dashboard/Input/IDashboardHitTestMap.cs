using System.Collections.Generic;
using System.Windows;

namespace SimOs.Core.Dashboard.Input;

/// <summary>Resolves retained component hit regions in logical dashboard pixels.</summary>
public interface IDashboardHitTestMap : IComponentHitRegionFrame, IComponentHitRegionSink
{
    /// <summary>Resolves the topmost enabled, non-Display region that contains a logical point and satisfies the hit layer.</summary>
    bool TryHitTest(Point point, ComponentHitLayer minimumLayer, out ComponentHitRegion region);

    /// <summary>Publishes regions pre-ordered from lowest to highest layer and source index within each layer.</summary>
    void PublishFrame(IReadOnlyList<ComponentHitRegion> regions);
}
