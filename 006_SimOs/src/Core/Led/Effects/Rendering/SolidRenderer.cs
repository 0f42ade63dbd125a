/*
 * Fills every in-bounds LED of the context's target ranges with one colour, replacing them, and
 * lets authoring recolour or skip each LED.
 */
namespace SimOs.Core.Led.Effects.Rendering;

using SimOs.Models.Data.Commands.Led;

internal static class SolidRenderer
{
    public static BlendInfo Render(
        SolidColorEffect effect,
        EffectRenderContext ctx,
        RgbColor[] buffer,
        bool[] touched)
    {
        // Ranges are inclusive at both ends; indices outside the buffer are skipped.
        foreach (var (start, end) in TargetResolver.ResolveRenderRanges(ctx))
        {
            for (int i = start; i <= end; i++)
            {
                if (i >= 0 && i < buffer.Length)
                {
                    RgbColor color = effect.Color;
                    if (ctx.Authoring is not null && !ctx.Authoring.TryResolveColor(i, effect.Color, out color))
                    {
                        continue;
                    }

                    buffer[i] = color;
                    touched[i] = true;
                }
            }
        }

        return BlendInfo.Replace;
    }
}
