/*
 * Gives each LED group one colour from a gradient effect. It averages each group's LED positions
 * into a centre point, then hands all centres to GradientProjector with the effect's direction and
 * angle. Each projected value is then sampled against the stops, sorted by position.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Windows.Media;
using SimOs.Core.Led;
using SimOs.Core.Led.Effects;

namespace SimOs.Core.Led.Gradient;

public static class GradientGroupSampler
{
    public static IReadOnlyDictionary<string, Color> SamplePerGroup(
        GradientEffect gradient,
        IEnumerable<string> groupIds,
        LedMap map)
    {
        // Keys ignore case, so two group ids that differ only in case share one entry, and the
        // later one wins.
        var result = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
        var stops = gradient.Stops.OrderBy(s => s.Position).ToArray()
            .ToImmutableArray();

        // With no stops, the result is an empty dictionary, not a black entry per group.
        if (stops.Length == 0) return result;

        var ids = groupIds.ToArray();
        // Ids are materialised once, so centres, projections and result keys all share the same
        // index order.
        var centers = ids.Select(id => GroupCenter(map, id)).ToArray();
        var projections = GradientProjector.ProjectRegions(
            centers, gradient.Direction, gradient.CustomAngleDegrees);

        for (var i = 0; i < ids.Length; i++)
            result[ids[i]] = GradientEvaluator.Sample(stops, projections[i]);

        return result;
    }

    /// <summary>
    /// Looks up a group by its "Cluster.Group" name, ignoring case, and returns the mean X and Y of
    /// its positions. The first matching group decides.
    /// </summary>
    private static (double X, double Y) GroupCenter(LedMap map, string groupId)
    {
        foreach (var cluster in map.Clusters)
        {
            if (cluster.Groups == null) continue;
            foreach (var group in cluster.Groups)
            {
                if (!string.Equals($"{cluster.Name}.{group.Name}", groupId,
                        StringComparison.OrdinalIgnoreCase))
                    continue;

                var positions = group.Positions;
                if (positions is not null && positions.Length > 0)
                    return (positions.Average(p => p.X), positions.Average(p => p.Y));

                // A matching group with no positions yields the origin and the search stops. An id
                // that matches nothing also yields (0, 0).
                return (0, 0);
            }
        }

        return (0, 0);
    }
}
