using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Effects.Rendering;

/// <summary>
/// Square-wave alternation of the two authored colors over PeriodMs, with the
/// phase alternating per LED and per render range; non-blending.
/// </summary>
internal static class AlternatingPairRenderer
{
    public static BlendInfo Render(
        AlternatingPairEffect effect, EffectRenderContext ctx, RgbColor[] buffer, bool[] touched)
    {
        // Clamped to at least 1 ms so a zero or negative period cannot divide by zero.
        var period = Math.Max(1, effect.PeriodMs);
        // Alternates every period: with PeriodMs 500, 0 to 499 ms gives step 0, 500 to 999 ms
        // gives step 1.
        var step = (int)(ctx.TimeDelta.TotalMilliseconds / period) % 2;

        // Phase travel: with authored phases, the active phase is picked from
        // the elapsed time within the authored cycle, and its generated variant ("B"
        // shifts the alternation by one LED) replaces the time step as the offset.
        string? phaseKey = null;
        string? phaseVariant = null;
        var authoring = ctx.Authoring;
        if (authoring is { Phases: { Count: > 0 } phases }
            && string.Equals(authoring.ActiveEffectKey, "AlternatingPair", StringComparison.OrdinalIgnoreCase))
        {
            // Time before zero is clamped to zero, then wrapped into the authored cycle.
            var elapsedMs = (long)Math.Max(0.0, ctx.TimeDelta.TotalMilliseconds) % authoring.CycleDurationMs;
            foreach (var phase in phases)
            {
                // Phases are walked in order, subtracting each duration, so elapsed 700 ms over
                // phases of 500 and 500 picks the second.
                if (elapsedMs < phase.DurationMs)
                {
                    phaseKey = phase.Id;
                    phaseVariant = phase.GeneratedVariant;
                    break;
                }
                elapsedMs -= phase.DurationMs;
            }
        }

        var segmentIndex = 0;
        foreach (var range in TargetResolver.ResolveRenderRanges(ctx))
        {
            // Neighbouring render ranges start on opposite colours.
            var segmentPhase = segmentIndex % 2;
            for (var k = 0; k < range.Count; k++)
            {
                var global = range.IndexAt(k);
                if (global < 0 || global >= buffer.Length) continue;
                var localPhase = k % 2;
                // An authored variant fixes the offset and freezes alternation in time; "B" shifts
                // by one LED, any other variant by none.
                var phaseOffset = phaseVariant is null
                    ? step
                    : string.Equals(phaseVariant, "B", StringComparison.OrdinalIgnoreCase)
                        ? 1
                        : 0;
                var color = (localPhase + segmentPhase + phaseOffset) % 2 == 0 ? effect.ColorA : effect.ColorB;
                // Without authoring every LED is painted; with it, an LED the authoring declines
                // is left untouched.
                if (authoring is null || authoring.TryResolveColor(global, color, out color, phaseKey))
                {
                    buffer[global] = color;
                    touched[global] = true;
                }
            }
            segmentIndex++;
        }
        return BlendInfo.Replace;
    }
}
