/*
 * Renders a pulsing colour onto the LEDs of the context's target ranges, timed by the context's
 * elapsed time. When authoring selects the Pulse effect with two or more phases, time is mapped
 * onto that phase cycle and each LED crossfades from the current phase's resolved colour to the
 * next, with a per-LED alpha. Otherwise a periodic curve blends from the base colour to the peak
 * colour. Per-LED alphas are produced in this case only when authoring sets a pulse-from
 * assignment.
 */
namespace SimOs.Core.Led.Effects.Rendering;

using System;
using SimOs.Core.Led.Profiles.Authoring;
using SimOs.Models.Data.Commands.Led;

internal static class PulseRenderer
{
    /// <summary>
    /// True only for non-null authoring whose Phases list has two or more entries and whose active
    /// effect key matches "Pulse" ignoring case; a null Phases list fails the pattern.
    /// </summary>
    public static bool UsesAuthoredPhases(LedRenderAuthoring? authoring)
    {
        return authoring?.Phases is { Count: >= 2 } &&
               string.Equals(authoring.ActiveEffectKey, "Pulse", StringComparison.OrdinalIgnoreCase);
    }

    public static BlendInfo Render(
        PulseEffect effect,
        EffectRenderContext ctx,
        RgbColor[] buffer,
        bool[] touched)
    {
        LedRenderAuthoring? authoring = ctx.Authoring;
        if (UsesAuthoredPhases(authoring))
        {
            return RenderPhases(effect, ctx, authoring!, buffer, touched);
        }

        // t is the position within the current period, in [0, 1); a non-positive period pins it to
        // 0. Example: PeriodMs 1000 and 1250 ms elapsed give t = 0.25, a Linear value of 0.5 and a
        // Sine value of (sin 0 + 1) / 2 = 0.5.
        double t = effect.PeriodMs <= 0
            ? 0
            : ctx.TimeDelta.TotalMilliseconds % effect.PeriodMs / effect.PeriodMs;
        // Linear peaks at t = 0.5; Sine starts at 0 because of the -π/2 shift, so both curves
        // begin at the base colour. Unknown curves stay at the base colour.
        double curveValue = effect.Curve switch
        {
            PulseCurve.Linear => t < 0.5 ? t * 2.0 : (1.0 - t) * 2.0,
            PulseCurve.Sine => (Math.Sin((t * Math.PI * 2.0) - (Math.PI / 2.0)) + 1.0) / 2.0,
            _ => 0.0
        };
        RgbColor blendedColor = Blend(effect.BaseColor, effect.PeakColor, (float)curveValue);
        // Per-LED alphas exist only when authoring carries a pulse-from assignment; entries for
        // skipped LEDs stay 0.
        float[]? alphas = authoring?.PulseFrom is null ? null : new float[buffer.Length];

        foreach (var (start, end) in TargetResolver.ResolveRenderRanges(ctx))
        {
            for (int i = start; i <= end; i++)
            {
                if (i >= 0 && i < buffer.Length)
                {
                    RgbColor endpoint = effect.PeakColor;
                    // With authoring, the peak is replaced by the LED's resolved colour; an LED
                    // that authoring does not resolve is left unwritten and untouched.
                    if (authoring is not null && !authoring.TryResolveColor(i, effect.PeakColor, out endpoint))
                    {
                        continue;
                    }

                    if (alphas is not null)
                    {
                        // A Transparent pulse-from gives no start colour, so the LED shows its
                        // endpoint with the curve value as alpha, fading in over lower layers;
                        // otherwise alpha is 1 and the colour blends from the pulse-from colour to
                        // the endpoint.
                        bool hasFrom = ResolvePulseFrom(effect, authoring!.PulseFrom, out RgbColor fromColor);
                        float ledAlpha = hasFrom ? 1.0f : (float)curveValue;
                        if (ledAlpha <= 0)
                        {
                            continue;
                        }

                        buffer[i] = hasFrom ? Blend(fromColor, endpoint, (float)curveValue) : endpoint;
                        alphas[i] = ledAlpha;
                    }
                    else
                    {
                        buffer[i] = authoring is null ? blendedColor : Blend(effect.BaseColor, endpoint, (float)curveValue);
                    }
                    touched[i] = true;
                }
            }
        }

        return alphas is null ? BlendInfo.BlendFull : BlendInfo.BlendPerLed(alphas);
    }

    private static BlendInfo RenderPhases(
        PulseEffect effect,
        EffectRenderContext ctx,
        LedRenderAuthoring authoring,
        RgbColor[] buffer,
        bool[] touched)
    {
        // Negative time counts as 0. The walk subtracts phase durations until the remainder fits
        // one phase, which keeps phaseIndex in range only if the durations add up to at least
        // CycleDurationMs. Example: durations 300 and 700, cycle 1000, 1450 ms elapsed give
        // remaining 450, then 150 in phase 1, whose next phase wraps to phase 0.
        double remaining = Math.Max(0, ctx.TimeDelta.TotalMilliseconds) % authoring.CycleDurationMs;
        int phaseIndex = 0;
        while (remaining >= authoring.Phases[phaseIndex].DurationMs)
        {
            remaining -= authoring.Phases[phaseIndex].DurationMs;
            phaseIndex++;
        }

        LedRenderPhase from = authoring.Phases[phaseIndex];
        LedRenderPhase to = authoring.Phases[(phaseIndex + 1) % authoring.Phases.Count];
        double normalized = remaining / from.DurationMs;
        // Sine eases with half a cosine; any other curve is linear. In the example above
        // normalized = 150 / 700 ≈ 0.214, giving a Sine blend of about 0.109.
        float blend = effect.Curve == PulseCurve.Sine
            ? (float)((1.0 - Math.Cos(normalized * Math.PI)) / 2.0)
            : (float)normalized;
        float[] alphas = new float[buffer.Length];

        foreach (var (start, end) in TargetResolver.ResolveRenderRanges(ctx))
        {
            for (int i = Math.Max(0, start); i <= end && i < buffer.Length; i++)
            {
                bool hasFrom = ResolveEndpoint(effect, authoring, i, from, out RgbColor fromColor);
                bool hasTo = ResolveEndpoint(effect, authoring, i, to, out RgbColor toColor);
                // An endpoint that does not resolve adds no weight, so alpha falls below 1 and the
                // LED fades against lower layers; with both resolved alpha is 1 and toWeight /
                // alpha is simply the blend.
                float fromWeight = hasFrom ? 1.0f - blend : 0;
                float toWeight = hasTo ? blend : 0;
                float alpha = fromWeight + toWeight;
                if (alpha <= 0)
                {
                    continue;
                }

                if (fromWeight == 0) buffer[i] = toColor;
                else if (toWeight == 0) buffer[i] = fromColor;
                else buffer[i] = Blend(fromColor, toColor, toWeight / alpha);
                alphas[i] = alpha;
                touched[i] = true;
            }
        }

        return BlendInfo.BlendPerLed(alphas);
    }

    private static bool ResolveEndpoint(
        PulseEffect effect,
        LedRenderAuthoring authoring,
        int index,
        LedRenderPhase phase,
        out RgbColor color)
    {
        bool transparent = string.Equals(phase.GeneratedVariant, "Transparent", StringComparison.OrdinalIgnoreCase);
        bool usesBase = string.Equals(phase.GeneratedVariant, "Base", StringComparison.OrdinalIgnoreCase);
        bool hasFrom = ResolvePulseFrom(effect, authoring.PulseFrom, out RgbColor from);
        RgbColor peak = usesBase ? from : effect.PeakColor;
        bool resolved = authoring.TryResolveColor(index, peak, out color, phase.Id);
        bool assigned = authoring.HasPhaseAssignment(index, phase.Id);
        // && binds before ||: the endpoint is absent when resolution fails, when a Transparent
        // phase has no explicit assignment, or when a Base phase has no assignment and the
        // pulse-from is Transparent.
        if (!resolved || transparent && !assigned || usesBase && !hasFrom && !assigned)
        {
            return false;
        }

        // An unassigned Base phase always shows the pulse-from colour, replacing what resolution
        // returned.
        if (usesBase && !assigned)
        {
            color = from;
        }

        return true;
    }

    private static bool ResolvePulseFrom(
        PulseEffect effect,
        LedColorAssignment? from,
        out RgbColor color)
    {
        // Defaults to the effect's base colour when there is no assignment or an unrecognised
        // kind; only Transparent reports no colour.
        color = effect.BaseColor;
        switch (from?.Kind)
        {
            case LedColorAssignmentKind.Transparent:
                return false;
            case LedColorAssignmentKind.Black:
                color = new RgbColor(0, 0, 0);
                break;
            case LedColorAssignmentKind.Color when from.Color is RgbColor pinned:
                color = pinned;
                break;
        }

        return true;
    }

    private static RgbColor Blend(RgbColor a, RgbColor b, float t)
    {
        // Per-channel linear interpolation, clamped and truncated to a byte. Example: R 100 to 200
        // at t = 0.25 gives 125.
        byte r = (byte)Math.Clamp(a.R + ((b.R - a.R) * t), 0, 255);
        byte g = (byte)Math.Clamp(a.G + ((b.G - a.G) * t), 0, 255);
        byte bl = (byte)Math.Clamp(a.B + ((b.B - a.B) * t), 0, 255);
        return new RgbColor(r, g, bl);
    }
}
