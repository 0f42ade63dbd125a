/*
 * Samples a colour at a position t in a list of gradient stops by blending linearly between the
 * two stops around t. A t outside the stops gets the colour of the nearest end stop.
 */
using System;
using System.Collections.Immutable;
using System.Windows.Media;

namespace SimOs.Core.Led.Gradient;

public static class GradientEvaluator
{
    public static Color Sample(ImmutableArray<GradientStop> stops, double t)
    {
        // An empty or default array yields black, and the clamp then keeps t within 0 to 1.
        if (stops.IsDefaultOrEmpty) return Colors.Black;

        t = Math.Clamp(t, 0.0, 1.0);

        if (stops.Length == 1) return stops[0].Color.ToMediaColor();

        if (t <= stops[0].Position)
            return stops[0].Color.ToMediaColor();

        if (t >= stops[^1].Position)
            return stops[^1].Color.ToMediaColor();

        // The scan expects stops in ascending position order, which the group sampler provides by
        // sorting.
        for (var i = 0; i < stops.Length - 1; i++)
        {
            var s0 = stops[i];
            var s1 = stops[i + 1];

            if (t >= s0.Position && t <= s1.Position)
            {
                var range = s1.Position - s0.Position;
                // Two stops at almost the same position would divide by nearly zero, so localT
                // falls back to 0 and the first stop's colour wins.
                var localT = range < 1e-9 ? 0.0f : (float)((t - s0.Position) / range);
                return LerpColor(s0.Color.ToMediaColor(), s1.Color.ToMediaColor(), localT);
            }
        }

        return stops[^1].Color.ToMediaColor();
    }

    private static Color LerpColor(Color start, Color end, float t)
    {
        t = Math.Clamp(t, 0.0f, 1.0f);
        // Each channel is cast to byte, which truncates toward zero. For example, black to white
        // at t 0.25 gives 255 * 0.25 = 63.75, stored as 63.
        return Color.FromArgb(
            (byte)(start.A + (end.A - start.A) * t),
            (byte)(start.R + (end.R - start.R) * t),
            (byte)(start.G + (end.G - start.G) * t),
            (byte)(start.B + (end.B - start.B) * t));
    }
}
