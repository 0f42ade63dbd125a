/*
 * Blinks the target LEDs in OnColor: even periods of effect time paint them and blend at full
 * alpha, while odd periods paint nothing and return zero alpha.
 */
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Effects.Rendering;

internal static class FlashRenderer
{
    public static BlendInfo Render(
        FlashEffect effect, EffectRenderContext ctx, RgbColor[] buffer, bool[] touched)
    {
        // With PeriodMs 500 at 700 ms, 700 / 500 truncates to 1, so this is an off period; a
        // PeriodMs of zero or less stays lit.
        var cycle = effect.PeriodMs > 0 ? (int)(ctx.TimeDelta.TotalMilliseconds / effect.PeriodMs) % 2 : 0;
        if (cycle != 0)
            return BlendInfo.BlendAt(0f);

        foreach (var (start, end) in TargetResolver.ResolveRenderRanges(ctx))
        {
            for (var i = start; i <= end; i++)
            {
                if (i >= 0 && i < buffer.Length)
                {
                    var color = effect.OnColor;
                    // If authoring declines an LED, it stays untouched.
                    if (ctx.Authoring is null || ctx.Authoring.TryResolveColor(i, effect.OnColor, out color))
                    {
                        buffer[i] = color;
                        touched[i] = true;
                    }
                }
            }
        }
        return BlendInfo.BlendFull;
    }
}
