/*
 * Lights a bar of LEDs in each target range as engine RPM passes per-LED thresholds, replacing the
 * covered LEDs. Auto mode takes per-gear thresholds and colours from a per-car profile when the
 * loader finds one; these are rescaled to each range's length and cached per instance. Without a
 * profile, Auto mode synthesizes thresholds from telemetry MaxRpm. Manual mode reads per-gear
 * threshold lists and colours from the effect. In every path a redline value makes LEDs blink,
 * with the phase counted from an offset recorded per key the first time that key renders, and
 * authoring may recolour or exclude each LED.
 */
namespace SimOs.Core.Led.Effects.Rendering;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SimOs.Core.Led.Gradient;
using SimOs.Core.Led.Profiles;
using SimOs.Models;
using SimOs.Models.Data.Commands.Led;

/// <summary>
/// Renders RPM bar effects with per-group scaling of LovelyCarData profile data.
///
/// Auto mode:
/// 1. Prefers a LovelyCarData profile when the loader resolves a <c>LovelyCarDataLedProfile</c>
///    for the current sim and car.
/// 2. Falls back to telemetry-driven synthesis from <see cref="EffectTelemetry.MaxRpm"/> when no
///    profile is available.
///
/// Manual mode uses explicit per-effect thresholds.
/// </summary>
[SimOs.ServiceRegistration]
public sealed class RpmBarRenderer
{
    private readonly LovelyCarDataProfileLoader _loader;
    /// <summary>
    /// Maps a blink key to the time it was first rendered; because the phase counts from there,
    /// every key starts in its on phase.
    /// </summary>
    private readonly ConcurrentDictionary<string, double> _phaseOffsets = new();
    private readonly Func<TimeSpan> _elapsed;
    /// <summary>
    /// Static, so every instance built without a provider reads one clock, started when the type is
    /// first used.
    /// </summary>
    private static readonly Stopwatch DefaultClock = Stopwatch.StartNew();

    // Cache for the most recent profile rendering scenario, used in the hot path.
    private string? _cachedCarKey;
    /// <summary>
    /// int.MinValue together with the null arrays makes the first profile render scale before using
    /// the cache.
    /// </summary>
    private int _cachedGear = int.MinValue;
    private int _cachedGroupLedCount;
    private int[]? _cachedScaledThresholds;
    private RgbColor[]? _cachedScaledColors;

    public RpmBarRenderer(LovelyCarDataProfileLoader loader, Func<TimeSpan>? elapsedProvider = null)
    {
        ArgumentNullException.ThrowIfNull(loader);
        _loader = loader;
        // A null loader throws; without a provider the shared stopwatch is used.
        _elapsed = elapsedProvider ?? (() => DefaultClock.Elapsed);
    }

    /// <summary>
    /// Returns a sibling sharing the same profile loader, clock and blink phase offsets.
    /// Frame buffers must remain independent because their per-frame scaling caches are not thread-safe.
    /// </summary>
    public RpmBarRenderer CreateIsolated()
    {
        // The new instance starts with its own empty cache and a copy of the offsets taken now;
        // keys added to either instance later are not seen by the other.
        var renderer = new RpmBarRenderer(_loader, _elapsed);
        foreach (var phase in _phaseOffsets)
        {
            renderer._phaseOffsets.TryAdd(phase.Key, phase.Value);
        }

        return renderer;
    }

    private double NowMilliseconds(EffectRenderContext context)
    {
        // Effect time when the context asks for it, so blinking follows the effect's timeline;
        // otherwise the injected clock.
        return context.UseEffectTime ? context.TimeDelta.TotalMilliseconds : _elapsed().TotalMilliseconds;
    }

    public BlendInfo Render(
        RpmBarEffect effect,
        EffectRenderContext ctx,
        RgbColor[] buffer,
        bool[] touched)
    {
        switch (effect.Mode)
        {
            case RpmBarMode.Auto:
                return RenderAuto(effect, ctx, buffer, touched);
            case RpmBarMode.Manual:
                return RenderManual(effect, ctx, buffer, touched);
            default:
                // Unknown modes draw nothing.
                return BlendInfo.Replace;
        }
    }

    private BlendInfo RenderAuto(
        RpmBarEffect effect,
        EffectRenderContext ctx,
        RgbColor[] buffer,
        bool[] touched)
    {
        float rpm = ctx.Telemetry.Rpm;
        float limit = ctx.Telemetry.MaxRpm;

        // Try LovelyCarData profile first
        LovelyCarDataLedProfile? profile = _loader.ResolveProfile(ctx.Telemetry.SimId, ctx.Telemetry.CarPath, ctx.Telemetry.CarNameShort);
        // The profile lookup runs before any RPM check; the profile path validates RPM itself.
        if (profile is not null)
        {
            return RenderFromLovelyProfile(profile, rpm, effect, ctx, buffer, touched);
        }

        // Fall back to telemetry-driven synthesis from MaxRpm
        if (rpm <= 0 || !float.IsFinite(rpm) || limit <= 0 || !float.IsFinite(limit))
        {
            // Without a profile, both RPM and MaxRpm must be positive and finite.
            return BlendInfo.Replace;
        }

        return RenderFromTelemetryLimits(limit, rpm, effect, ctx, buffer, touched);
    }

    private BlendInfo RenderFromLovelyProfile(
        LovelyCarDataLedProfile profile,
        float rpm,
        RpmBarEffect effect,
        EffectRenderContext ctx,
        RgbColor[] buffer,
        bool[] touched)
    {
        if (rpm <= 0 || !float.IsFinite(rpm))
        {
            return BlendInfo.Replace;
        }

        // Entry 0 of the gear's thresholds is the redline RPM; ScaleToGroup maps the entries from
        // 1 onwards to LEDs. An empty list draws nothing.
        int[] gearThresholds = profile.GetGearThresholds(ctx.Telemetry.Gear);
        if (gearThresholds.Length == 0)
        {
            return BlendInfo.Replace;
        }

        float limit = gearThresholds[0];
        bool atOrAboveRedline = rpm >= limit;
        // The blink period below is the profile interval if positive, else the effect's period if
        // positive, else 250 ms.
        int profileLedCount = profile.LedNumber;

        // Redline blink handling
        double blinkPeriodMs = profile.RedlineBlinkInterval > 0
            ? profile.RedlineBlinkInterval
            : (effect.RedlineBlinkPeriodMs > 0 ? effect.RedlineBlinkPeriodMs : 250);
        bool hasActiveRedlineColor = profile.HasRedlineFlash;

        // Compute blink phase
        string blinkKey = profile.CarId;
        double nowMs = NowMilliseconds(ctx);
        double offsetMs = _phaseOffsets.GetOrAdd(blinkKey, nowMs);
        // Whole periods since the offset alternate between on and off. Example: period 250, offset
        // 1000 ms and now 1600 ms give 600 / 250 = 2.4, so period 2, which is even and therefore
        // on.
        bool blinkOn = (int)((nowMs - offsetMs) / blinkPeriodMs) % 2 == 0;

        int gear = ctx.Telemetry.Gear;

        foreach (LedRenderRange range in TargetResolver.ResolveRenderRanges(ctx))
        {
            int groupLedCount = range.Count;
            if (groupLedCount <= 0)
            {
                continue;
            }

            // Scaled data is reused while car id, gear and range length match the last scale;
            // ranges of different lengths in one frame rescale each time.
            if (_cachedScaledThresholds is null || _cachedScaledColors is null
                || _cachedCarKey != blinkKey || _cachedGear != gear || _cachedGroupLedCount != groupLedCount)
            {
                var scaled = ScaleToGroup(gearThresholds, profile.StripColors, profileLedCount, groupLedCount, profile.StripGaps);
                _cachedScaledThresholds = scaled.thresholds;
                _cachedScaledColors = scaled.colors;
                _cachedCarKey = blinkKey;
                _cachedGear = gear;
                _cachedGroupLedCount = groupLedCount;
            }

            for (int position = 0; position < groupLedCount; position++)
            {
                int deviceIndex = range.IndexAt(position);
                if (deviceIndex < 0 || deviceIndex >= buffer.Length)
                {
                    continue;
                }

                float threshold = _cachedScaledThresholds[position];
                // LEDs below their threshold are left untouched, at redline as well.
                if (rpm < threshold)
                {
                    continue;
                }

                if (atOrAboveRedline)
                {
                    if (hasActiveRedlineColor && blinkOn)
                    {
                        RgbColor redline = profile.RedlineColor;
                        if (ctx.Authoring is not null &&
                            !ctx.Authoring.TryResolveColor(deviceIndex, redline, out redline))
                        {
                            continue;
                        }

                        // Mixes 85% redline over whatever the buffer already holds. Example:
                        // existing R 100 and redline R 255 give 100 × 0.15 + 255 × 0.85 = 231.75,
                        // truncated to 231.
                        buffer[deviceIndex] = Blend(buffer[deviceIndex], redline, 0.85f);
                        touched[deviceIndex] = true;
                    }
                    else if (hasActiveRedlineColor)
                    {
                        // The off phase still asks authoring, so LEDs that authoring excludes stay
                        // unwritten.
                        if (ctx.Authoring is not null &&
                            !ctx.Authoring.TryResolveColor(deviceIndex, default, out _))
                        {
                            continue;
                        }

                        // Redline off-phase: blank the LED rather than the profile's 0,0,0 fallback.
                        buffer[deviceIndex] = default;
                        touched[deviceIndex] = true;
                    }
                    else
                    {
                        // Without a redline flash, the bar keeps its profile colours above the
                        // limit.
                        RgbColor raw = _cachedScaledColors[position];
                        if (ctx.Authoring is not null &&
                            !ctx.Authoring.TryResolveColor(deviceIndex, raw, out raw))
                        {
                            continue;
                        }

                        buffer[deviceIndex] = raw;
                        touched[deviceIndex] = true;
                    }
                }
                else
                {
                    RgbColor raw = _cachedScaledColors[position];
                    if (ctx.Authoring is not null &&
                        !ctx.Authoring.TryResolveColor(deviceIndex, raw, out raw))
                    {
                        continue;
                    }

                    buffer[deviceIndex] = raw;
                    touched[deviceIndex] = true;
                }
            }
        }

        return BlendInfo.Replace;
    }

    private BlendInfo RenderFromTelemetryLimits(
        float limit,
        float rpm,
        RpmBarEffect effect,
        EffectRenderContext ctx,
        RgbColor[] buffer,
        bool[] touched)
    {
        bool atOrAboveRedline = rpm >= limit;
        double blinkPeriodMs = effect.RedlineBlinkPeriodMs > 0 ? effect.RedlineBlinkPeriodMs : 250;

        // Prefixed key per sim and car path, kept apart from profile car ids and from the manual
        // key.
        string blinkKey = $"__telemetry__:{ctx.Telemetry.SimId}:{ctx.Telemetry.CarPath}";
        double nowMs = NowMilliseconds(ctx);
        double offsetMsTel = _phaseOffsets.GetOrAdd(blinkKey, nowMs);
        bool blinkOn = (int)((nowMs - offsetMsTel) / blinkPeriodMs) % 2 == 0;

        // Sorted stops are built once per frame; the value is null unless colours and positions
        // pair up.
        GradientStop[]? orderedRamp = PositionedRamp(effect.AutoColorRamp, effect.ColorRampPositions);

        foreach (LedRenderRange range in TargetResolver.ResolveRenderRanges(ctx))
        {
            int groupLedCount = range.Count;
            if (groupLedCount <= 0)
            {
                continue;
            }

            // Synthesize per-group thresholds from telemetry MaxRpm.
            // Bottom LED = 50% of limit, top LED = 95% of limit.
            IReadOnlyList<RgbColor> rampOrAuto = effect.AutoColorRamp ?? BuildDefaultRamp(groupLedCount);

            for (int position = 0; position < groupLedCount; position++)
            {
                int deviceIndex = range.IndexAt(position);
                if (deviceIndex < 0 || deviceIndex >= buffer.Length)
                {
                    continue;
                }

                // Example: MaxRpm 8000 and 5 LEDs; position 2 has fraction 0.5 and threshold 8000
                // × (0.5 + 0.225) = 5800. A single LED uses fraction 0, i.e. 50% of the limit.
                double fraction = groupLedCount > 1 ? (double)position / (groupLedCount - 1) : 0;
                double threshold = limit * (0.5 + 0.45 * fraction);
                // At redline every LED in the range follows the blink, whatever its own threshold;
                // below redline, unreached LEDs are written black and touched rather than skipped,
                // unless authoring excludes them.
                bool ledActive = atOrAboveRedline ? blinkOn : rpm >= threshold;

                RgbColor raw = !ledActive
                    ? default
                    : atOrAboveRedline
                        ? effect.RedlineColor
                        : RampColorAt(rampOrAuto, orderedRamp, position, fraction);

                if (ctx.Authoring is not null &&
                    !ctx.Authoring.TryResolveColor(deviceIndex, raw, out raw))
                {
                    continue;
                }

                // Inactive LEDs stay black even when authoring resolved a colour for them.
                buffer[deviceIndex] = ledActive ? raw : default;
                touched[deviceIndex] = true;
            }
        }

        return BlendInfo.Replace;
    }

    private static GradientStop[]? PositionedRamp(
        IReadOnlyList<RgbColor>? colors,
        IReadOnlyList<double>? positions)
    {
        // Positions count only when they pair one to one with a non-empty colour list; otherwise
        // callers use index lookup.
        if (colors is not { Count: > 0 } || positions is null || positions.Count != colors.Count)
        {
            return null;
        }

        // Positions are clamped to [0, 1] and stops are fully opaque; OrderBy is stable, so equal
        // positions keep their colour order.
        return colors.Select((color, index) => new GradientStop(
                Math.Clamp(positions[index], 0, 1),
                new ArgbColor(255, color.R, color.G, color.B)))
            .OrderBy(stop => stop.Position)
            .ToArray();
    }

    private static RgbColor RampColorAt(
        IReadOnlyList<RgbColor> ramp,
        GradientStop[]? positionedRamp,
        int index,
        double position)
    {
        if (positionedRamp is null)
        {
            // Index lookup clamps to the last colour: a 3-colour ramp on 5 LEDs gives positions 3
            // and 4 the third colour.
            return ramp[Math.Min(index, ramp.Count - 1)];
        }

        // With positioned stops, the LED's fraction along the range is sampled instead of its
        // index.
        return GradientRenderer.Sample(positionedRamp, position);
    }

    /// <summary>
    /// Builds a green to yellow to red ramp. Example with 5 LEDs: (0,255,0), (127,255,0),
    /// (255,255,0), (255,127,0), (255,0,0). A single LED gets red, and zero or fewer LEDs give an
    /// empty list.
    /// </summary>
    internal static IReadOnlyList<RgbColor> BuildDefaultRamp(int count)
    {
        var result = new RgbColor[count];
        if (count <= 0)
        {
            return result;
        }

        for (int i = 0; i < count; i++)
        {
            double fraction = count > 1 ? (double)i / (count - 1) : 1.0;
            byte r, g;
            if (fraction < 0.5)
            {
                double t = fraction * 2.0;
                r = (byte)(255.0 * t);
                g = 255;
            }
            else
            {
                double t = (fraction - 0.5) * 2.0;
                r = 255;
                g = (byte)(255.0 - 255.0 * t);
            }
            result[i] = new RgbColor(r, g, 0);
        }

        return result;
    }

    private BlendInfo RenderManual(
        RpmBarEffect effect,
        EffectRenderContext ctx,
        RgbColor[] buffer,
        bool[] touched)
    {
        // Manual mode needs both lists and a positive, finite RPM; the gear number indexes
        // GearThresholds directly, so negative or unlisted gears draw nothing.
        if (effect.GearThresholds is null || effect.PerLedColors is null)
        {
            return BlendInfo.Replace;
        }

        if (!float.IsFinite(ctx.Telemetry.Rpm) || ctx.Telemetry.Rpm <= 0)
        {
            return BlendInfo.Replace;
        }

        int gear = ctx.Telemetry.Gear;
        if (gear < 0 || gear >= effect.GearThresholds.Count)
        {
            return BlendInfo.Replace;
        }

        var thresholds = effect.GearThresholds[gear];
        if (thresholds.Count == 0)
        {
            return BlendInfo.Replace;
        }

        float rpm = ctx.Telemetry.Rpm;
        // thresholds[0] is the redline; the LED at position p uses thresholds[1 + p].
        float firstThreshold = thresholds[0];
        bool atOrAboveRedline = rpm >= firstThreshold;

        double blinkPeriodMs = effect.RedlineBlinkPeriodMs > 0 ? effect.RedlineBlinkPeriodMs : 250;
        double nowMs = NowMilliseconds(ctx);
        // One blink key is shared by every manual effect this instance renders.
        double offsetMsM = _phaseOffsets.GetOrAdd("__manual__", nowMs);
        bool blinkOn = (int)((nowMs - offsetMsM) / blinkPeriodMs) % 2 == 0;

        GradientStop[]? positionedRamp = PositionedRamp(effect.PerLedColors, effect.ColorRampPositions);
        foreach (LedRenderRange range in TargetResolver.ResolveRenderRanges(ctx))
        {
            int groups = range.Count;
            if (groups <= 0)
            {
                continue;
            }

            for (int position = 0; position < groups; position++)
            {
                int deviceIndex = range.IndexAt(position);
                if (deviceIndex < 0 || deviceIndex >= buffer.Length)
                {
                    continue;
                }

                int thresholdIndex = 1 + position;
                // The loop stops at the first position with no threshold, so LEDs beyond the list
                // are left untouched.
                if (thresholdIndex >= thresholds.Count)
                {
                    break;
                }

                float threshold = thresholds[thresholdIndex];
                if (rpm < threshold)
                {
                    continue;
                }

                if (atOrAboveRedline)
                {
                    if (blinkOn)
                    {
                        RgbColor resolved = effect.RedlineColor;
                        if (ctx.Authoring is not null && !ctx.Authoring.TryResolveColor(deviceIndex, resolved, out resolved))
                        {
                            continue;
                        }

                        buffer[deviceIndex] = resolved;
                        touched[deviceIndex] = true;
                    }
                    else
                    {
                        if (ctx.Authoring is not null && !ctx.Authoring.TryResolveColor(deviceIndex, default, out _))
                        {
                            continue;
                        }

                        buffer[deviceIndex] = default;
                        touched[deviceIndex] = true;
                    }
                }
                else
                {
                    // Without positions, colours go by index and fall back to black past the end
                    // of the list; with positions, the gradient is sampled at the LED's fraction
                    // of the range.
                    RgbColor color = positionedRamp is null
                        ? (position < effect.PerLedColors.Count ? effect.PerLedColors[position] : default)
                        : GradientRenderer.Sample(positionedRamp, groups > 1
                            ? (double)position / (groups - 1)
                            : 0);
                    if (ctx.Authoring is not null && !ctx.Authoring.TryResolveColor(deviceIndex, color, out color))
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

    /// <summary>
    /// Scales an authored source profile to a physical group length, skipping gap LEDs.
    /// Thresholds are linearly interpolated; colors take the nearest source LED.
    /// </summary>
    internal static (int[] thresholds, RgbColor[] colors) ScaleToGroup(
        int[] gearThresholds,
        RgbColor[] profileColors,
        int profileLedCount,
        int groupLedCount,
        IReadOnlyList<bool>? profileGaps = null)
    {
        var scaled = new int[groupLedCount];
        var scaledColors = new RgbColor[groupLedCount];

        // A profile with no LEDs yields arrays of default thresholds and colours.
        if (profileLedCount <= 0 || groupLedCount <= 0)
        {
            return (scaled, scaledColors);
        }

        // Equal lengths copy one to one and ignore gaps; LED i takes threshold entry i + 1,
        // clamped to the last entry. Both input arrays must therefore be non-empty.
        if (profileLedCount == groupLedCount)
        {
            for (int i = 0; i < groupLedCount; i++)
            {
                scaled[i] = gearThresholds[Math.Min(i + 1, gearThresholds.Length - 1)];
                scaledColors[i] = profileColors[Math.Min(i, profileColors.Length - 1)];
            }
            return (scaled, scaledColors);
        }

        // Gap LEDs are dropped from the source; if every LED is a gap, all of them are kept.
        int[] sourceIndices = Enumerable.Range(0, profileLedCount)
            .Where(source => !IsGap(profileGaps, source))
            .ToArray();
        if (sourceIndices.Length == 0)
        {
            sourceIndices = Enumerable.Range(0, profileLedCount).ToArray();
        }

        int[] sourceThresholds = sourceIndices
            .Select(source => gearThresholds[Math.Min(source + 1, gearThresholds.Length - 1)])
            .ToArray();
        RgbColor[] sourceColors = sourceIndices
            .Select(source => profileColors[Math.Min(source, profileColors.Length - 1)])
            .ToArray();

        int span = sourceIndices.Length - 1;
        // A one-LED group or a single source fills every LED with the last source.
        if (groupLedCount == 1 || span == 0)
        {
            Array.Fill(scaled, sourceThresholds[span]);
            Array.Fill(scaledColors, sourceColors[span]);
            return (scaled, scaledColors);
        }

        int steps = groupLedCount - 1;
        for (int i = 0; i < groupLedCount; i++)
        {
            // Exact integer math avoids floating-point right-edge search.
            long numerator = (long)i * span;
            // LED i maps to source position i × span / steps, split into the whole part lower and
            // the remainder fraction. Example: thresholds 6000, 6600, 7200 on 4 LEDs (span 2,
            // steps 3): LED 1 gives numerator 2, lower 0 and fraction 2, so its threshold is (6000
            // × 1 + 6600 × 2) / 3 = 6400 and its colour comes from source 1.
            int lower = (int)(numerator / steps);
            long fraction = numerator % steps;
            if (fraction == 0)
            {
                scaled[i] = sourceThresholds[lower];
                scaledColors[i] = sourceColors[lower];
            }
            else
            {
                // The products are long so they cannot overflow int; the two weights sum to steps,
                // and rounding goes away from zero.
                long weighted = (sourceThresholds[lower] * (steps - fraction)) +
                                (sourceThresholds[lower + 1] * fraction);
                scaled[i] = (int)Math.Round(weighted / (double)steps, MidpointRounding.AwayFromZero);
                scaledColors[i] = sourceColors[NearestSourceTowardCentre(lower, fraction, steps, span)];
            }
        }

        return (scaled, scaledColors);

        // A null list, or an index past its end, counts as no gap.
        static bool IsGap(IReadOnlyList<bool>? gaps, int source)
            => gaps is not null && source < gaps.Count && gaps[source];
    }

    /// <summary>
    /// Picks the nearer of two neighbouring sources by comparing 2 × fraction with steps, which
    /// avoids division.
    /// </summary>
    private static int NearestSourceTowardCentre(int lower, long fraction, int steps, int span)
    {
        long doubled = fraction * 2;
        if (doubled != steps)
        {
            return doubled < steps ? lower : lower + 1;
        }

        // Distances from the centre span / 2 are doubled to stay integral, and a tie returns
        // lower. Example: 4 sources (span 3) on 7 LEDs (steps 6): LED 1 sits at 0.5 and takes
        // source 1, while LED 5 sits at 2.5 and takes source 2, both nearer the centre at 1.5.
        int lowerDistance = Math.Abs((2 * lower) - span);
        int upperDistance = Math.Abs((2 * (lower + 1)) - span);
        // An exact midpoint selects the LED closest to the strip centre, independent of scan direction.
        return upperDistance < lowerDistance ? lower + 1 : lower;
    }

    private static RgbColor Blend(RgbColor baseColor, RgbColor overlay, float alpha)
    {
        // Weighted mix truncated to a byte without clamping; the callers here pass 0.85.
        var r = (byte)(baseColor.R * (1.0f - alpha) + overlay.R * alpha);
        var g = (byte)(baseColor.G * (1.0f - alpha) + overlay.G * alpha);
        var b = (byte)(baseColor.B * (1.0f - alpha) + overlay.B * alpha);
        return new RgbColor(r, g, b);
    }
}
