/*
 * Colours each target range with an outer colour on its first and last LEDs and an inner colour
 * between them, and can flash the whole effect on and off by elapsed time.
 */
namespace SimOs.Core.Led.Effects.Rendering;

using System;
using SimOs.Models.Data.Commands.Led;

internal static class SegmentedZonesRenderer
{
    public static BlendInfo Render(
        SegmentedZonesEffect effect,
        EffectRenderContext ctx,
        RgbColor[] buffer,
        bool[] touched)
    {
        // A null or non-positive period turns flashing off. Example: a 500 ms period at 1200 ms
        // elapsed is period 2, so the effect is on.
        if (effect.FlashPeriodMs is > 0)
        {
            if (!IsFlashOn(effect.FlashPeriodMs.Value, ctx.TimeDelta))
            {
                return BlendInfo.BlendAt(0.0f); // Fully off during flash-off phase
            }
        }

        foreach (LedRenderRange range in TargetResolver.ResolveRenderRanges(ctx))
        {
            int ledCount = range.Count;
            for (int i = 0; i < ledCount; i++)
            {
                int deviceIndex = range.IndexAt(i);

                // A one-LED range is all outer, and a two-LED range has no inner LED.
                if (deviceIndex >= 0 && deviceIndex < buffer.Length)
                {
                    // First and last LED of group = outer, rest = inner.
                    RgbColor color = (i == 0 || i == ledCount - 1) ? effect.OuterColor : effect.InnerColor;
                    // LEDs that authoring does not resolve are left unwritten and untouched.
                    if (ctx.Authoring is not null &&
                        !ctx.Authoring.TryResolveColor(deviceIndex, color, out color))
                    {
                        continue;
                    }

                    buffer[deviceIndex] = color;
                    touched[deviceIndex] = true;
                }
            }
        }

        return BlendInfo.Replace;
    }

    private static bool IsFlashOn(int periodMs, TimeSpan elapsed)
    {
        // Alternate whole periods: even periods ON, odd periods OFF
        return (int)(elapsed.TotalMilliseconds / periodMs) % 2 == 0;
    }
}
