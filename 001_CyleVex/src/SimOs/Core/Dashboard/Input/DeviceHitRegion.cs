namespace SimOs.Core.Dashboard.Input;

/// <summary>
/// Z-order band for hit regions.
/// </summary>
public enum ComponentHitLayer
{
    /// <summary>
    /// Higher values are drawn on top, so an overlay region sits above popups and pods.
    /// </summary>
    Pod = 0,
    Popup = 1,
    Overlay = 2,
}

/// <summary>
/// Receives component hit regions during a dashboard render. <see cref="SetLayer"/>
/// selects the z-order band (pods → popups → overlay) that following regions are
/// recorded in.
/// </summary>
public interface IComponentHitRegionSink
{
    void SetLayer(ComponentHitLayer layer);

    void Record(in ComponentHitRegion region);
}

/// <summary>
/// Sink + frame lifecycle for hit regions.
/// </summary>
public interface IComponentHitRegionFrame : IComponentHitRegionSink
{
    /// <summary>
    /// Clears any previously recorded frame before re-rendering.
    /// </summary>
    void BeginFrame();

    /// <summary>
    /// Called after rendering so the regions recorded since BeginFrame become the current frame.
    /// </summary>
    void Publish();
}
