/*
 * Dispatches each LED effect to the renderer for its concrete type and returns that renderer's
 * BlendInfo, which says how the result combines with what lies below. Every renderer writes colors
 * into the shared buffer and flags the slots it wrote in the parallel touched array. A flag color
 * map can hand off to another effect chosen for the current flag. That hand-off re-enters the same
 * dispatch with a depth counter, so a chain of presentations stops at MaxFlagPresentationDepth.
 * Glyph and RPM bar rendering use injected instances; the other effects use static renderers.
 */
using SimOs.Core.Dashboard.Rendering.Skia.Components;
using SimOs.Core.Led.Effects.Rendering;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Effects.Rendering;

[ServiceRegistration(ServiceType = typeof(ILedEffectRenderer))]
public sealed class LedEffectRenderer : ILedEffectRenderer
{
    /// <summary>
    /// Depth 0 is the top-level call, so up to 16 hand-offs are followed. The next one is reported
    /// with depth 17 instead of being rendered.
    /// </summary>
    public const int MaxFlagPresentationDepth = 16;

    private readonly MatrixGlyphRenderer _matrixGlyphRenderer;
    private readonly RpmBarRenderer _rpmBarRenderer;

    public LedEffectRenderer(MatrixGlyphRenderer matrixGlyphRenderer, RpmBarRenderer rpmBarRenderer)
    {
        _matrixGlyphRenderer = matrixGlyphRenderer;
        _rpmBarRenderer = rpmBarRenderer;
    }

    /// <summary>
    /// The copy gets a fresh glyph renderer and an isolated RPM bar renderer, so it shares neither
    /// instance with this one.
    /// </summary>
    public LedEffectRenderer CreateIsolated() =>
        new(new MatrixGlyphRenderer(), _rpmBarRenderer.CreateIsolated());

    public BlendInfo Render(ILedEffect effect, EffectRenderContext context,
        RgbColor[] buffer, bool[] touched) => Render(effect, context, buffer, touched, 0);

    private BlendInfo Render(ILedEffect effect, EffectRenderContext context,
        RgbColor[] buffer, bool[] touched, int depth)
    {
        // Opaque and paletted effects write nothing here and only return Replace. Any type not
        // listed throws NotSupportedException.
        return effect switch
        {
            SolidColorEffect e => SolidRenderer.Render(e, context, buffer, touched),
            FlashEffect e => FlashRenderer.Render(e, context, buffer, touched),
            PulseEffect e => PulseRenderer.Render(e, context, buffer, touched),
            GradientEffect e => GradientRenderer.Render(e, context, buffer, touched),
            PerLedColorsEffect e => PerLedColorsRenderer.Render(e, context, buffer, touched),
            FlagColorMapEffect e => RenderFlagColorMap(e, context, buffer, touched, depth),
            PerGroupColorMapEffect e => PerGroupColorMapRenderer.Render(e, context, buffer, touched),
            MatrixGlyphEffect e => _matrixGlyphRenderer.Render(e, context, buffer, touched),
            RpmBarEffect e => _rpmBarRenderer.Render(e, context, buffer, touched),
            SidebarCompositeEffect e => SidebarCompositeRenderer.Render(e, context, buffer, touched),
            AlternatingPairEffect e => AlternatingPairRenderer.Render(e, context, buffer, touched),
            SegmentedZonesEffect e => SegmentedZonesRenderer.Render(e, context, buffer, touched),
            OpaqueLedEffect => BlendInfo.Replace,
            PalettedEffect => BlendInfo.Replace,
            _ => throw new NotSupportedException("No renderer for effect type " + effect.GetType().Name),
        };
    }

    private BlendInfo RenderFlagColorMap(
        FlagColorMapEffect effect,
        EffectRenderContext context,
        RgbColor[] buffer,
        bool[] touched,
        int depth)
    {
        var presentationSource = FlagColorMapRenderer.ResolvePresentation(
            effect,
            FlagColorMapRenderer.ResolveFlagName(context));
        // With no presentation for the current flag name, the map renders its own colors.
        if (presentationSource == null)
        {
            return FlagColorMapRenderer.Render(effect, context, buffer, touched);
        }

        // Past the limit the nested effect is dropped. Nothing is written, and Replace is still
        // returned.
        if (depth >= MaxFlagPresentationDepth)
        {
            ComponentRenderDiagnostics.ReportLedEffectNestingLimitExceeded(
                FlagColorMapRenderer.ResolveFlagName(context),
                depth + 1,
                MaxFlagPresentationDepth);
            return BlendInfo.Replace;
        }
        // The nested effect renders into the same buffer and touched array, one level deeper.
        return Render(presentationSource.Effect, context, buffer, touched, depth + 1);
    }
}
