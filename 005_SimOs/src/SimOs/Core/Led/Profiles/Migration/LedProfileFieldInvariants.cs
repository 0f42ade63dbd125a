/*
 * Clamps out-of-range numeric fields in each rule's effect to fixed inclusive bounds and returns
 * the profile with one readable message per clamped value. Normalize passes each effect to
 * NormalizeEffect, which checks the blink or pulse period fields, or a gradient's angle and stop
 * positions, through the TryNormalize helpers. Every change is logged into one list shared across
 * the call. An effect with nothing to clamp comes back as the same instance, and Normalize uses
 * that to tell whether a rule changed.
 */
using SimOs.Core.Conditions;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Gradient;
using SimOs.Core.Led.Profiles.Serialization;

namespace SimOs.Core.Led.Profiles.Migration;

/// <summary>
/// Messages follow rule order and, within a gradient, angle first and then stops by index, e.g.
/// "Rule 'r1': FlashEffect.PeriodMs 5 -&gt; 10".
/// </summary>
public sealed record LedProfileFieldInvariantResult(
    LedProfile Profile,
    IReadOnlyList<string> Normalizations);

public static class LedProfileFieldInvariants
{
    public const int PeriodMsMinimum = 10;
    public const int PeriodMsMaximum = 60_000;

    public const double StopPositionMinimum = 0.0;
    public const double StopPositionMaximum = 1.0;

    /// <summary>
    /// Angles are clamped, not wrapped: 370 becomes 360 and -10 becomes 0.
    /// </summary>
    public const double AngleDegreesMinimum = 0.0;
    public const double AngleDegreesMaximum = 360.0;

    public static LedProfileFieldInvariantResult Normalize(LedProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var normalizations = new List<string>();
        // A null rule list counts as empty, so the original profile comes back with no messages.
        IReadOnlyList<ConditionalRule<ILedEffect>> rules =
            profile.Rules ?? Array.Empty<ConditionalRule<ILedEffect>>();

        var normalizedRules = new List<ConditionalRule<ILedEffect>>(rules.Count);
        var changed = false;
        foreach (var rule in rules)
        {
            var normalized = NormalizeEffect(rule.Id, rule.Then, normalizations);
            // The helpers return the same instance when nothing was clamped, so a reference check
            // detects a change.
            if (!ReferenceEquals(normalized, rule.Then))
            {
                // The original effect fills both leading arguments next to the clamped copy, and
                // the converter's result is what the rule stores.
                var preservedEffect =
                    LedEffectJsonConverter.PreserveEffectChanges(rule.Then, rule.Then, normalized);

                normalizedRules.Add(rule with { Then = preservedEffect });
                changed = true;
                continue;
            }

            normalizedRules.Add(rule);
        }

        if (!changed)
            return new LedProfileFieldInvariantResult(profile, normalizations);

        return new LedProfileFieldInvariantResult(
            profile with { Rules = normalizedRules },
            normalizations);
    }

    private static ILedEffect NormalizeEffect(
        string ruleId,
        ILedEffect effect,
        List<string> normalizations)
    {
        switch (effect)
        {
            // The when guards let a case match only when its period is out of range; an in-range
            // effect falls through to the final return unchanged.
            case FlashEffect flash when TryNormalizePeriod(
                flash.PeriodMs, out var clamped):
            {
                return Report(
                    ruleId, "FlashEffect.PeriodMs",
                    flash.PeriodMs, clamped,
                    normalizations, flash with { PeriodMs = clamped });
            }
            case PulseEffect pulse when TryNormalizePeriod(
                pulse.PeriodMs, out var clamped):
            {
                return Report(
                    ruleId, "PulseEffect.PeriodMs",
                    pulse.PeriodMs, clamped,
                    normalizations, pulse with { PeriodMs = clamped });
            }
            case RpmBarEffect bar when TryNormalizePeriod(
                bar.RedlineBlinkPeriodMs, out var clamped):
            {
                return Report(
                    ruleId, "RpmBarEffect.RedlineBlinkPeriodMs",
                    bar.RedlineBlinkPeriodMs, clamped,
                    normalizations, bar with { RedlineBlinkPeriodMs = clamped });
            }
            // Gradients match without a guard because NormalizeGradient does its own checks and
            // returns the same instance when nothing moved.
            case GradientEffect gradient:
                return NormalizeGradient(ruleId, gradient, normalizations);
        }

        return effect;
    }

    private static ILedEffect NormalizeGradient(
        string ruleId,
        GradientEffect gradient,
        List<string> normalizations)
    {
        GradientEffect result = gradient;

        if (TryNormalizeAngle(result.CustomAngleDegrees, out var angle))
        {
            result = Report(
                ruleId, "GradientEffect.CustomAngleDegrees",
                result.CustomAngleDegrees, angle,
                normalizations, result with { CustomAngleDegrees = angle });
        }

        IReadOnlyList<GradientStop> stops = result.Stops;
        List<GradientStop>? normalizedStops = null;
        for (var i = 0; i < stops.Count; i++)
        {
            if (!TryNormalizeStopPosition(stops[i].Position, out var position))
                continue;
            // The stop list is copied only at the first out-of-range stop; a position of 1.2 is
            // logged as "Stops[2].Position 1.2 -> 1".
            normalizedStops ??= stops.ToList();
            normalizedStops[i] = normalizedStops[i] with { Position = position };
            normalizations.Add(
                $"Rule '{ruleId}': {nameof(GradientEffect)}.{nameof(GradientEffect.Stops)}[{i}]"
                + $".{nameof(GradientStop.Position)} {stops[i].Position} -> {position}");
        }
        if (normalizedStops is not null)
            result = result with { Stops = normalizedStops };

        return result;
    }

    private static bool TryNormalizePeriod(int value, out int clamped)
    {
        // Returns true only when clamping moved the value.
        clamped = Math.Clamp(value, PeriodMsMinimum, PeriodMsMaximum);
        return clamped != value;
    }

    private static bool TryNormalizeAngle(double value, out double clamped)
    {
        clamped = Math.Clamp(value, AngleDegreesMinimum, AngleDegreesMaximum);
        return clamped != value;
    }

    private static bool TryNormalizeStopPosition(double value, out double clamped)
    {
        clamped = Math.Clamp(value, StopPositionMinimum, StopPositionMaximum);
        return clamped != value;
    }

    /// <summary>
    /// Appends one message and returns the copy the caller already built, so clamping and logging
    /// happen in one expression.
    /// </summary>
    private static TEffect Report<TEffect>(
        string ruleId,
        string fieldName,
        int before,
        int after,
        List<string> normalizations,
        TEffect normalized) where TEffect : ILedEffect
    {
        normalizations.Add($"Rule '{ruleId}': {fieldName} {before} -> {after}");
        return normalized;
    }

    private static TEffect Report<TEffect>(
        string ruleId,
        string fieldName,
        double before,
        double after,
        List<string> normalizations,
        TEffect normalized) where TEffect : ILedEffect
    {
        normalizations.Add($"Rule '{ruleId}': {fieldName} {before} -> {after}");
        return normalized;
    }
}
