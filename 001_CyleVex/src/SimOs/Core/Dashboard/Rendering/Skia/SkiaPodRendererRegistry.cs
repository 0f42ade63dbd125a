/*
 * Maps each pod type to one renderer instance and hands renderers out by type. The constructor
 * installs the empty-pod renderer as the fallback and then registers the built-in renderers.
 * Lookups for unregistered types return the fallback instead of failing.
 */
using SimOs.Core.Dashboard.Models;
using SimOs.Core.Dashboard.Rendering.Skia.Pods;

namespace SimOs.Core.Dashboard.Rendering.Skia;

/// <summary>
/// Registry of SkiaSharp pod renderers by pod type.
/// </summary>
public sealed class SkiaPodRendererRegistry
{
    private readonly Dictionary<PodType, ISkiaPodRenderer> _renderers = [];
    private ISkiaPodRenderer? _fallback;

    public SkiaPodRendererRegistry()
    {
        // Register all built-in Skia renderers
        var emptyRenderer = new SkiaEmptyPodRenderer();
        // The same instance serves as the fallback and as the renderer for its own type.
        SetFallback(emptyRenderer);
        Register(emptyRenderer);
        Register(new SkiaGearIndicatorPodRenderer());
        Register(new SkiaSpeedDisplayPodRenderer());
        var singleValueRenderer = new SkiaSingleValuePodRenderer();
        Register(singleValueRenderer);
        Register(new SkiaRpmBarPodRenderer());
        Register(new SkiaDeltaDisplayPodRenderer());
        Register(new SkiaDualValuePodRenderer());
        Register(new SkiaGearWithSpeedPodRenderer());
        Register(new SkiaVerticalBarsPodRenderer());
        Register(new SkiaLapTimesStackPodRenderer());
        Register(new SkiaPositionDisplayPodRenderer());
        Register(new SkiaGapDisplayPodRenderer());
        Register(new SkiaSessionTimerPodRenderer());
        Register(new SkiaMultiValueGridPodRenderer());
        Register(new SkiaLapCounterPodRenderer());
    }

    public void Register(ISkiaPodRenderer renderer)
    {
        // Keyed by the renderer's own SupportedType, so registering a second renderer for the same
        // type replaces the first.
        _renderers[renderer.SupportedType] = renderer;
    }

    /// <summary>
    /// Lets a renderer also serve a type other than its SupportedType, overwriting any existing
    /// entry for that type.
    /// </summary>
    public void RegisterAs(PodType type, ISkiaPodRenderer renderer)
    {
        _renderers[type] = renderer;
    }

    public void SetFallback(ISkiaPodRenderer renderer) => _fallback = renderer;

    /// <summary>
    /// Throws KeyNotFoundException only when the type is unregistered and no fallback is set.
    /// </summary>
    public ISkiaPodRenderer GetRenderer(PodType type)
    {
        if (_renderers.TryGetValue(type, out var renderer))
            return renderer;
        if (_fallback is not null)
            return _fallback;
        throw new KeyNotFoundException($"No renderer registered for pod type: {type}");
    }
}
