/*
 * Paints a gradient of colour stops into an LED colour buffer, setting the matching flag in
 * `touched` for every LED it writes. Render picks one of three layouts: each resolved range gets
 * its own full gradient, all target ranges are joined into one gradient, or each LED's colour
 * comes from its projected 2D coordinate. Per-effect data (sorted stops and the position-based
 * result) is kept in a weak table keyed by the effect instance, so it is computed once and dropped
 * with the effect. When an authoring context is present, every colour goes through TryResolveColor
 * and may be changed or skipped. Position layout falls back to the joined layout whenever a group
 * has neither LED positions nor an anchor.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using SimOs.Core.Led.Gradient;
using GradientStop = SimOs.Core.Led.Gradient.GradientStop;

namespace SimOs.Core.Led.Effects.Rendering;

/// <summary>
/// Resolves and samples a gradient spread across its final ordered target.
/// </summary>
internal static class GradientRenderer
{
    /// <summary>
    /// Keyed by effect reference identity, so each distinct effect object gets one plan that is
    /// reused across frames and freed with the effect; GetValue creates it on first use.
    /// </summary>
    private static readonly ConditionalWeakTable<GradientEffect, GradientPlan> Plans = [];

    public static BlendInfo Render(
        GradientEffect effect,
        EffectRenderContext ctx,
        Models.Data.Commands.Led.RgbColor[] buffer,
        bool[] touched)
    {
        var plan = Plans.GetValue(effect, static e => new GradientPlan(e));
        var stops = plan.Stops;
        // With no stops nothing is written, and Sample is never reached with an empty array.
        if (stops.Length == 0)
        {
            return BlendInfo.Replace;
        }

        var reverse = effect.Direction == GradientDirection.RightToLeft;

        switch (effect.Distribution)
        {
            case GradientDistribution.Continuous:
                RenderContinuous(ctx, buffer, touched, stops, reverse);
                break;
            case GradientDistribution.PositionBased:
                RenderPositionBased(effect, plan, ctx, buffer, touched, stops);
                break;
            // Any distribution other than Continuous and PositionBased gives each resolved range
            // its own full gradient.
            default:
                RenderPerGroup(ctx, buffer, touched, stops, reverse);
                break;
        }

        // All paths report Replace; only LEDs flagged in touched were actually written.
        return BlendInfo.Replace;
    }

    private static void RenderPerGroup(
        EffectRenderContext ctx,
        Models.Data.Commands.Led.RgbColor[] buffer,
        bool[] touched,
        GradientStop[] stops,
        bool reverse)
    {
        foreach (var range in TargetResolver.ResolveRenderRanges(ctx))
        {
            var groupLength = range.Count;
            if (groupLength <= 0)
            {
                continue;
            }

            for (var i = 0; i < groupLength; i++)
            {
                var ledIndex = range.IndexAt(i);
                if (ledIndex < 0 || ledIndex >= buffer.Length)
                {
                    continue;
                }

                // Position within this range only, so every range runs from the first stop to the
                // last. Example: a 5-LED range gives i=2 a t of 2/4 = 0.5; a single LED gets 0.
                var t = groupLength > 1 ? (double)i / (groupLength - 1) : 0.0;
                if (reverse)
                {
                    t = 1.0 - t;
                }

                var gradientColor = Sample(stops, t);
                // A false result from authoring leaves this LED unwritten and untouched.
                if (ctx.Authoring is { } authoring && !authoring.TryResolveColor(ledIndex, gradientColor, out gradientColor))
                {
                    continue;
                }

                buffer[ledIndex] = gradientColor;
                touched[ledIndex] = true;
            }
        }
    }

    private static void RenderContinuous(
        EffectRenderContext ctx,
        Models.Data.Commands.Led.RgbColor[] buffer,
        bool[] touched,
        GradientStop[] stops,
        bool reverse)
    {
        // The resolved ranges are materialised because they are walked twice: once to render and
        // once to mark covered positions.
        var ranges = new List<LedRenderRange>();
        foreach (var range in TargetResolver.Resolve(ctx.Map, ctx.Target))
        {
            ranges.Add(range);
        }

        RenderContinuousRanges(ctx, buffer, touched, stops, reverse, ranges);

        if (ctx.Authoring is null)
        {
            return;
        }

        // Sized to the profile LED count, not the buffer, and marks every index covered by a
        // target range so later render ranges can be tested against it.
        var authoredPositions = new bool[ctx.Map.ProfileLedCount];
        foreach (var range in ranges)
        {
            var (start, end) = range;
            for (var index = Math.Max(0, start); index <= end && index < authoredPositions.Length; index++)
            {
                authoredPositions[index] = true;
            }
        }

        foreach (var range in TargetResolver.ResolveRenderRanges(ctx))
        {
            // Only the start index is checked. A render range whose start lies outside the target
            // coverage gets its own separate gradient, in addition to the joined one drawn above.
            if (range.Start < 0 || range.Start >= authoredPositions.Length || !authoredPositions[range.Start])
            {
                RenderContinuousRanges(ctx, buffer, touched, stops, reverse, [range]);
            }
        }
    }

    private static void RenderContinuousRanges(
        EffectRenderContext ctx,
        Models.Data.Commands.Led.RgbColor[] buffer,
        bool[] touched,
        GradientStop[] stops,
        bool reverse,
        IReadOnlyList<LedRenderRange> ranges)
    {
        var totalLength = 0;
        foreach (var range in ranges)
        {
            if (range.Count > 0)
            {
                totalLength += range.Count;
            }
        }

        // An empty or all-empty range list writes nothing and avoids dividing by zero below.
        if (totalLength <= 0)
        {
            return;
        }

        var position = 0;
        foreach (var range in ranges)
        {
            var groupLength = range.Count;
            if (groupLength <= 0)
            {
                continue;
            }

            for (var local = 0; local < groupLength; local++)
            {
                var ledIndex = range.IndexAt(local);
                if (ledIndex < 0 || ledIndex >= buffer.Length)
                {
                    // Position still advances for skipped LEDs, so the remaining LEDs keep their
                    // places in the joined gradient.
                    position++;
                    continue;
                }

                // t spans all ranges together. Example: two 3-LED ranges give totalLength 6, and
                // the last LED of the second range has position 5, so t = 5/5 = 1.
                var t = totalLength > 1 ? (double)position / (totalLength - 1) : 0.0;
                if (reverse)
                {
                    t = 1.0 - t;
                }

                var gradientColor = Sample(stops, t);
                if (ctx.Authoring is { } authoring && !authoring.TryResolveColor(ledIndex, gradientColor, out gradientColor))
                {
                    position++;
                    continue;
                }

                buffer[ledIndex] = gradientColor;
                touched[ledIndex] = true;
                position++;
            }
        }
    }

    private static void RenderPositionBased(
        GradientEffect effect,
        GradientPlan plan,
        EffectRenderContext ctx,
        Models.Data.Commands.Led.RgbColor[] buffer,
        bool[] touched,
        GradientStop[] stops)
    {
        // Without authoring the colours depend only on the effect, map and target, so they can be
        // cached; with authoring each colour has to be resolved per frame.
        if (ctx.Authoring is null)
        {
            RenderPositionBasedCached(effect, plan, ctx, buffer, touched, stops);
            return;
        }

        var targetGroups = TargetResolver.ResolveGroups(ctx.Map, ctx.Target).ToArray();
        // A false result means some target group had neither positions nor an anchor, so the whole
        // target is drawn as one joined gradient instead.
        if (!RenderPositionGroups(effect, ctx, buffer, touched, stops, targetGroups))
        {
            var ranges = new List<LedRenderRange>();
            foreach (var range in TargetResolver.Resolve(ctx.Map, ctx.Target))
            {
                ranges.Add(range);
            }

            RenderContinuousRanges(
                ctx,
                buffer,
                touched,
                stops,
                effect.Direction == GradientDirection.RightToLeft,
                ranges);
        }

        if (ctx.Authoring is null)
        {
            return;
        }

        // Groups are matched by (cluster, group) name pair to find render groups that are not
        // already covered by the target.
        var targetNames = targetGroups.Select(group => (Cluster: group.Cluster, Group: group.Group)).ToHashSet();
        foreach (var group in TargetResolver.ResolveRenderGroups(ctx).Where(group => !targetNames.Contains((group.Cluster, group.Group))).ToArray())
        {
            // Each extra group is drawn alone, falling back to a joined gradient over just that
            // group's range.
            if (!RenderPositionGroups(effect, ctx, buffer, touched, stops, [group]))
            {
                RenderContinuousRanges(
                    ctx,
                    buffer,
                    touched,
                    stops,
                    effect.Direction == GradientDirection.RightToLeft,
                    [new LedRenderRange(group.Start, group.End, group.Direction)]);
            }
        }
    }

    private static void RenderPositionBasedCached(
        GradientEffect effect,
        GradientPlan plan,
        EffectRenderContext ctx,
        Models.Data.Commands.Led.RgbColor[] buffer,
        bool[] touched,
        GradientStop[] stops)
    {
        // Volatile access lets concurrent renders share the plan; if two of them build one at the
        // same time, the later write replaces the earlier.
        var cached = Volatile.Read(ref plan.Position);
        // Clusters and target are compared by reference, so a new cluster list or target object,
        // or a different buffer length, causes a rebuild.
        if (cached is null ||
            !ReferenceEquals(cached.Clusters, ctx.Map.Clusters) ||
            !ReferenceEquals(cached.Target, ctx.Target) ||
            cached.BufferLength != buffer.Length)
        {
            cached = BuildPositionPlan(effect, ctx, buffer.Length, stops);
            Volatile.Write(ref plan.Position, cached);
        }

        if (cached.Fallback is { } fallback)
        {
            RenderContinuousRanges(
                ctx,
                buffer,
                touched,
                stops,
                effect.Direction == GradientDirection.RightToLeft,
                fallback);
            return;
        }

        var indices = cached.Indices;
        var colors = cached.Colors;
        for (var i = 0; i < indices.Length; i++)
        {
            // Indices were bounds-checked against the buffer length when collected, and that
            // length is part of the cache key.
            buffer[indices[i]] = colors[i];
            touched[indices[i]] = true;
        }
    }

    private static PositionPlan BuildPositionPlan(
        GradientEffect effect,
        EffectRenderContext ctx,
        int bufferLength,
        GradientStop[] stops)
    {
        var targetGroups = TargetResolver.ResolveGroups(ctx.Map, ctx.Target).ToArray();
        var entries = CollectEntries(effect, ctx.Map, bufferLength, targetGroups);
        // A null result means position rendering is impossible. The plan then stores only the
        // fallback ranges, with empty index and colour arrays.
        if (entries is null)
        {
            var fallbackRanges = new List<LedRenderRange>();
            foreach (var range in TargetResolver.Resolve(ctx.Map, ctx.Target))
            {
                fallbackRanges.Add(range);
            }

            return new PositionPlan(
                ctx.Map.Clusters,
                ctx.Target,
                bufferLength,
                [],
                [],
                fallbackRanges.ToArray());
        }

        // Colours are sampled once here and then copied directly on every later frame.
        var positions = ProjectEntries(effect, entries);
        var indices = new int[entries.Count];
        var colors = new Models.Data.Commands.Led.RgbColor[entries.Count];

        for (var i = 0; i < entries.Count; i++)
        {
            indices[i] = entries[i].Index;
            colors[i] = Sample(stops, positions[i]);
        }

        return new PositionPlan(ctx.Map.Clusters, ctx.Target, bufferLength, indices, colors, null);
    }

    private static double[] ProjectEntries(GradientEffect effect, List<(int Index, double X, double Y)> entries)
    {
        // Coordinates keep entry order; callers read positions[i] for entries[i].
        var ranges = new List<(double X, double Y)>(entries.Count);
        foreach (var (_, x, y) in entries)
        {
            ranges.Add((x, y));
        }

        return GradientProjector.ProjectRegions(
            ranges,
            effect.Direction,
            effect.CustomAngleDegrees);
    }

    private static bool RenderPositionGroups(
        GradientEffect effect,
        EffectRenderContext ctx,
        Models.Data.Commands.Led.RgbColor[] buffer,
        bool[] touched,
        GradientStop[] stops,
        IReadOnlyList<(string Cluster, string Group, int Start, int End, Core.Led.LedGroupDirection Direction)> groups)
    {
        var entries = CollectEntries(effect, ctx.Map, buffer.Length, groups);
        if (entries is null)
        {
            return false;
        }

        // An empty result still counts as success, so nothing is drawn and no fallback happens.
        if (entries.Count == 0)
        {
            return true;
        }

        var positions = ProjectEntries(effect, entries);
        for (var i = 0; i < entries.Count; i++)
        {
            var gradientColor = Sample(stops, positions[i]);
            if (ctx.Authoring is { } authoring && !authoring.TryResolveColor(entries[i].Index, gradientColor, out gradientColor))
            {
                continue;
            }

            buffer[entries[i].Index] = gradientColor;
            touched[entries[i].Index] = true;
        }

        return true;
    }

    private static List<(int Index, double X, double Y)>? CollectEntries(
        GradientEffect effect,
        Core.Led.LedMap map,
        int bufferLength,
        IReadOnlyList<(string Cluster, string Group, int Start, int End, Core.Led.LedGroupDirection Direction)> groups)
    {
        // Any missing group, or a group with no positions and no anchor, returns null and discards
        // every entry collected so far.
        var entries = new List<(int Index, double X, double Y)>();

        foreach (var group in groups)
        {
            var clusterName = group.Cluster;
            var groupName = group.Group;
            var rangeStart = group.Start;
            var rangeEnd = group.End;

            var groupData = FindGroup(map, clusterName, groupName);
            if (groupData is null)
            {
                return null;
            }

            var groupLength = rangeEnd - rangeStart + 1;
            if (!groupData.Value.HasPositions)
            {
                // Anchors are looked up by the key "cluster.group". Every LED in such a group
                // shares one coordinate, so the whole group gets a single colour.
                if (effect.GroupAnchors is null ||
                    !effect.GroupAnchors.TryGetValue($"{clusterName}.{groupName}", out var anchor))
                {
                    return null;
                }

                for (var i = Math.Max(0, rangeStart); i <= rangeEnd && i < bufferLength; i++)
                {
                    entries.Add((i, anchor.X, anchor.Y));
                }

                continue;
            }

            // The i-th stored position belongs to LED rangeStart + i. LEDs outside the buffer, or
            // beyond the number of stored positions, are left out.
            for (var i = 0; i < groupLength; i++)
            {
                var ledIndex = rangeStart + i;
                if (ledIndex < 0 || ledIndex >= bufferLength)
                {
                    continue;
                }

                if (i >= groupData.Value.Positions.Length)
                {
                    continue;
                }

                var pos = groupData.Value.Positions[i];
                entries.Add((ledIndex, pos.X, pos.Y));
            }
        }

        return entries;
    }

    /// <summary>
    /// A null cluster or group name matches an empty search name. Clusters without groups are
    /// skipped, the first match wins, and null means not found.
    /// </summary>
    private static Core.Led.LedGroup? FindGroup(Core.Led.LedMap map, string clusterName, string groupName)
    {
        foreach (var cluster in map.Clusters)
        {
            if (cluster.Groups is null || (cluster.Name ?? string.Empty) != clusterName)
            {
                continue;
            }

            foreach (var group in cluster.Groups)
            {
                if ((group.Name ?? string.Empty) == groupName)
                {
                    return group;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Requires at least one stop sorted by position. t at or outside the end stops clamps to the
    /// end colours. A NaN t fails every comparison and ends on the last stop.
    /// </summary>
    internal static Models.Data.Commands.Led.RgbColor Sample(
        IReadOnlyList<GradientStop> stops,
        double t)
    {
        if (t <= stops[0].Position)
        {
            return ToRgb(stops[0].Color);
        }

        if (t >= stops[^1].Position)
        {
            return ToRgb(stops[^1].Color);
        }

        for (var i = 0; i < stops.Count - 1; i++)
        {
            var stop1 = stops[i];
            var stop2 = stops[i + 1];

            if (t >= stop1.Position && t <= stop2.Position)
            {
                var range = stop2.Position - stop1.Position;
                // Stops at the same position give a zero range and take the first stop's colour.
                var segmentT = range > 0 ? (t - stop1.Position) / range : 0.0;

                // Each channel is interpolated linearly and truncated by the byte cast. Example: R
                // going from 0 to 255 at segmentT 0.5 gives 127.5, stored as 127.
                var r = (byte)(stop1.Color.R + (stop2.Color.R - stop1.Color.R) * segmentT);
                var g = (byte)(stop1.Color.G + (stop2.Color.G - stop1.Color.G) * segmentT);
                var b = (byte)(stop1.Color.B + (stop2.Color.B - stop1.Color.B) * segmentT);

                return new Models.Data.Commands.Led.RgbColor(r, g, b);
            }
        }

        return ToRgb(stops[^1].Color);
    }

    private static Models.Data.Commands.Led.RgbColor ToRgb(ArgbColor c)
    {
        return new Models.Data.Commands.Led.RgbColor(c.R, c.G, c.B);
    }

    /// <summary>
    /// Per-effect cache. Stops are fixed at creation, and Position holds the last position-based
    /// result.
    /// </summary>
    private sealed class GradientPlan
    {
        public readonly GradientStop[] Stops;
        public PositionPlan? Position;

        public GradientPlan(GradientEffect effect)
        {
            // Sorted ascending by position as Sample needs. OrderBy is stable, so stops at equal
            // positions keep their input order.
            Stops = [.. effect.Stops.OrderBy(s => s.Position)];
        }
    }

    /// <summary>
    /// Clusters, Target and BufferLength are the cache key. Indices and Colors are parallel arrays.
    /// A non-null Fallback means the position layout is skipped and these ranges are drawn as one
    /// joined gradient.
    /// </summary>
    private sealed record PositionPlan(
        IReadOnlyList<Core.Led.LedCluster> Clusters,
        Core.Conditions.RuleTarget Target,
        int BufferLength,
        int[] Indices,
        Models.Data.Commands.Led.RgbColor[] Colors,
        LedRenderRange[]? Fallback);
}
