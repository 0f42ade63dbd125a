/*
 * Decides which LED groups and rule targets default styling leaves alone. A group is protected
 * when its cluster name contains "SLI" or its role is telemetry-driven. ExcludeProtectedLeds
 * clears the LEDs of such groups from a coverage array.
 */
using SimOs.Core.Conditions;
using SimOs.Core.Led;

namespace SimOs.Core.Led.Profiles.Defaults;

internal static class SliProtectedGroups
{
    public static bool IsProtected(string? clusterName, LedGroupRole? role) =>
        IsSliCluster(clusterName) || IsTelemetryDrivenRole(role);

    /// <summary>
    /// True only for cluster targets, or group targets with more than one id, from User,
    /// SystemDefault or DrivingAlert sources. Single-group targets are never shielded.
    /// </summary>
    public static bool IsShieldedFrom(RuleSource source, RuleTarget target) =>
        (target.Kind is RuleTargetKind.Cluster || target.Kind is RuleTargetKind.Group && target.Ids.Count > 1)
        && source is RuleSource.User or RuleSource.SystemDefault or RuleSource.DrivingAlert;

    public static void ExcludeProtectedLeds(LedMap map, bool[] coverage)
    {
        foreach (var cluster in map.Clusters)
        {
            if (cluster.Groups is null)
            {
                continue;
            }

            foreach (var group in cluster.Groups)
            {
                if (!IsProtected(cluster.Name, group.Role))
                {
                    continue;
                }

                // The start is clamped to 0 and the loop stops at the array end. Example: range
                // 3..8 on a 6-slot array clears indices 3 through 5.
                for (var i = Math.Max(0, group.LogicalStart); i <= group.LogicalEnd && i < coverage.Length; i++)
                {
                    coverage[i] = false;
                }
            }
        }
    }

    public static bool IsSliCluster(string? clusterName)
        => clusterName is not null && clusterName.Contains("SLI", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rpm, GearMatrix, Matrix and Flag count as telemetry-driven; a null role or any other role
    /// does not.
    /// </summary>
    public static bool IsTelemetryDrivenRole(LedGroupRole? role)
        => role switch
        {
            LedGroupRole.Rpm => true,
            LedGroupRole.GearMatrix => true,
            LedGroupRole.Matrix => true,
            LedGroupRole.Flag => true,
            _ => false,
        };
}
