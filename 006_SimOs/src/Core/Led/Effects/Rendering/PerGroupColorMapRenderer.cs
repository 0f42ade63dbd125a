/*
 * Paints each targeted group that has an entry in the effect's color map, writing that group's
 * color over every LED in its ranges. Groups without an entry are left as they were, and an empty
 * map writes nothing. Replace is returned in every case.
 */
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Effects.Rendering;

internal static class PerGroupColorMapRenderer
{
    public static BlendInfo Render(
        PerGroupColorMapEffect effect,
        EffectRenderContext ctx,
        RgbColor[] buffer,
        bool[] touched)
    {
        if (effect.ColorsByGroup.Count == 0)
        {
            return BlendInfo.Replace;
        }

        foreach (var groupId in ctx.Target.Ids)
        {
            if (!effect.ColorsByGroup.TryGetValue(groupId, out var color))
            {
                continue;
            }

            var ranges = TargetResolver.Resolve(ctx.Map, SimOs.Core.Conditions.RuleTarget.Group(groupId));
            foreach (var (s, e) in ranges)
            {
                for (var i = s; i <= e; i++)
                {
                    // Indices outside the buffer are skipped.
                    if (i >= 0 && i < buffer.Length)
                    {
                        buffer[i] = color;
                        touched[i] = true;
                    }
                }
            }
        }

        return BlendInfo.Replace;
    }
}
