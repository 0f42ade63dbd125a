/*
 * Extension shorthands that forward both nullable and non-nullable group roles to the
 * telemetry-driven role check.
 */
namespace SimOs.Core.Led.Profiles.Defaults
{
    public static class LedGroupRoleExtensions
    {
        public static bool IsRoleDriven(this LedGroupRole role)
            => SliProtectedGroups.IsTelemetryDrivenRole(role);

        public static bool IsRoleDriven(this LedGroupRole? role)
            => SliProtectedGroups.IsTelemetryDrivenRole(role);
    }
}
