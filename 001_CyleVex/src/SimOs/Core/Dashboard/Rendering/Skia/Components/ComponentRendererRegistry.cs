using System.Collections.Frozen;
using SimOs.Core.Dashboard.Components;
using SimOs.Core.Dashboard.Data;
using SimOs.Core.Dashboard.Rendering.Skia.Components.Renderers;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

/// <summary>
/// Maps component types to their renderers.
/// </summary>
public sealed class ComponentRendererRegistry
{
    private readonly FrozenDictionary<ComponentType, IComponentRenderer> _renderers;

    private ComponentRendererRegistry(
        FrozenDictionary<ComponentType, IComponentRenderer> renderers)
    {
        _renderers = renderers;
    }

    /// <summary>Resolves the registered renderer for a component type.</summary>
    public IComponentRenderer? GetRenderer(ComponentType type)
    {
        // Types without an entry return null. Container is absent from the parameterless default.
        return _renderers.TryGetValue(type, out var renderer)
            ? renderer
            : null;
    }

    /// <summary>Builds the default renderer registry without container support.</summary>
    public static ComponentRendererRegistry CreateDefault()
    {
        // Each call builds new renderer instances, so registries never share renderer objects.
        // Pixel is drawn by the icon renderer and Block by the shape renderer.
        var renderers = new Dictionary<ComponentType, IComponentRenderer>
        {
            [ComponentType.Text] = new TextComponentRenderer(),
            [ComponentType.Bar] = new BarComponentRenderer(),
            [ComponentType.Trace] = new TraceComponentRenderer(),
            [ComponentType.Separator] = new SeparatorComponentRenderer(),
            [ComponentType.Pixel] = new IconComponentRenderer(),
            [ComponentType.Shape] = new ShapeComponentRenderer(),
            [ComponentType.Gauge] = new GaugeComponentRenderer(),
            [ComponentType.RadialBar] = new RadialBarComponentRenderer(),
            [ComponentType.ProgressRing] = new ProgressRingComponentRenderer(),
            [ComponentType.StackedText] = new StackedTextComponentRenderer(),
            [ComponentType.Image] = new ImageComponentRenderer(),
            [ComponentType.Button] = new ButtonComponentRenderer(),
            [ComponentType.Slider] = new SliderComponentRenderer()
        };

        // The map is frozen, so it is read-only after construction.
        return new ComponentRendererRegistry(renderers.ToFrozenDictionary());
    }

    /// <summary>Builds the default registry with retained-state container support.</summary>
    /// <remarks>
    /// The container renderer uses the default registry for its children. A null animation
    /// manager or property registry is passed through to it unchanged.
    /// </remarks>
    public static ComponentRendererRegistry CreateDefault(
        ComponentRenderTree containerRenderTree,
        PropertyRegistry? propertyRegistry = null,
        ComponentAnimationManager? animationManager = null)
    {
        // The container renderer receives this container-less registry for its children, so it
        // contains no Container entry.
        var defaults = CreateDefault();
        // The entries are copied so the defaults handed to the container stay unmodified.
        var registry = new Dictionary<ComponentType, IComponentRenderer>(defaults._renderers);
        registry[ComponentType.Container] = new ContainerComponentRenderer(
            defaults,
            containerRenderTree,
            propertyRegistry,
            animationManager);
        return new ComponentRendererRegistry(registry.ToFrozenDictionary());
    }
}
