namespace SimOs.Core.Led.Effects.Rendering;

using SimOs.Core.Conditions;
using System.Linq;
using SimOs.Core.Led.Gradient;
using SimOs.Models.Data.Commands.Led;

/// <summary>
/// Renders a sidebar composite effect combining a gradient baseline
/// with per-group color overrides on top.
///
/// Stage 1: Applies the gradient to gradient groups.
/// Stage 2: Applies per-group solid color overrides on top of the gradient output.
/// </summary>
internal static class SidebarCompositeRenderer
{
    /// <summary>
    /// Renders the sidebar composite effect onto the buffer.
    /// Gradient baseline is rendered first, then overrides are composed on top.
    /// </summary>
    public static BlendInfo Render(
        SidebarCompositeEffect effect,
        EffectRenderContext ctx,
        RgbColor[] buffer,
        bool[] touched)
    {
        // Stage 1: Gradient baseline for gradient groups
        if (effect.Gradient is { } gradient && effect.GradientGroups.Count > 0)
        {
            // Override the context target to only cover gradient groups
            var gradientCtx = WithTarget(ctx, RuleTarget.Groups(effect.GradientGroups.ToArray()));
            // The gradient runs first so that stage 2 overrides overwrite its colours.
            GradientRenderer.Render(gradient, gradientCtx, buffer, touched);
        }

        // Stage 2: Per-group color overrides on top of gradient
        if (effect.Overrides.Count > 0)
        {
            // Overrides reuse the per-group colour map renderer via a temporary effect.
            var overrideEffect = new PerGroupColorMapEffect
            {
                ColorsByGroup = effect.Overrides,
            };

            // Override the context target to only cover groups with overrides
            var overrideCtx = WithTarget(ctx, RuleTarget.Groups(effect.Overrides.Keys.ToList()));
            PerGroupColorMapRenderer.Render(overrideEffect, overrideCtx, buffer, touched);
        }

        return BlendInfo.Replace;
    }

    /// <summary>Returns a copy of the context with a different layout target.</summary>
    private static EffectRenderContext WithTarget(EffectRenderContext ctx, RuleTarget target)
    {
        // Only these fields are carried over. Any other context
        // members take their defaults in sub-renders.
        return new EffectRenderContext
        {
            Map = ctx.Map,
            Target = target,
            Telemetry = ctx.Telemetry,
            Bag = ctx.Bag,
            Registry = ctx.Registry,
            TimeDelta = ctx.TimeDelta,
            Authoring = ctx.Authoring,
            UseEffectTime = ctx.UseEffectTime,
        };
    }
}
