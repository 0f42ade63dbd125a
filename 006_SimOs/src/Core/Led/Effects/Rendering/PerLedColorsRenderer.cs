using SimOs.Core.Conditions;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Effects.Rendering;

internal static class PerLedColorsRenderer
{
    public static BlendInfo Render(
        PerLedColorsEffect effect,
        EffectRenderContext ctx,
        RgbColor[] buffer,
        bool[] touched)
    {
        // FlashPeriodMs blinks the pattern as a whole; the off half-cycle
        // blends at zero opacity.
        if (effect.FlashPeriodMs is > 0 && !IsFlashOn(effect.FlashPeriodMs.Value, ctx.TimeDelta))
        {
            return BlendInfo.BlendAt(0f);
        }

        // Colors are positional along each resolved range only — Offset
        // skips into it and Anchor picks the anchored end; leftover range
        // positions are not written at all. Each range carries its own
        // walk direction.
        var ranges = TargetResolver.Resolve(ctx.Map, ctx.Target);
        foreach (var range in ranges)
        {
            // A negative Offset counts as zero.
            var skip = Math.Max(0, effect.Offset);
            var capacity = range.Count - skip;
            var writeCount = Math.Min(Math.Max(0, capacity), effect.Colors.Count);
            // With Right anchor and range 10, skip 2 and 3 colours, positions 5..7 are written,
            // leaving 8..9 untouched.
            var startPos = effect.Anchor == LedAnchor.End
                ? range.Count - skip - writeCount
                : skip;

            for (var i = 0; i < writeCount; i++)
            {
                var logical = range.IndexAt(startPos + i);
                // Indexes outside the buffer are skipped instead of throwing.
                if (logical >= 0 && logical < buffer.Length)
                {
                    buffer[logical] = effect.Colors[i];
                    touched[logical] = true;
                }
            }
        }

        return BlendInfo.Replace;
    }

    /// <summary>
    /// Even period counts are on. For example, with a 500 ms period, 0–499 ms is on and 500–999 ms
    /// is off.
    /// </summary>
    private static bool IsFlashOn(int periodMs, TimeSpan elapsed) =>
        (int)(elapsed.TotalMilliseconds / periodMs) % 2 == 0;
}
