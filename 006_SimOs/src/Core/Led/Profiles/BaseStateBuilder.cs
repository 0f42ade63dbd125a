using SimOs.Core.Led.Profiles.Defaults;

namespace SimOs.Core.Led.Profiles;

/// <summary>
/// Shared "per-wheel rule injection" helper. Given an <see cref="LedGroup"/> enumeration,
/// returns the subset that should receive a per-wheel BaseState entry — i.e. everything
/// except the role-driven groups.
///
/// The filter relies on <see cref="LedGroupRoleExtensions.IsRoleDriven"/>. Groups with
/// no Role and groups whose role is not role-driven both fall through as candidates.
/// </summary>
public static class BaseStateBuilder
{
    /// <summary>
    /// Returns the <paramref name="groups"/> entries that should receive per-wheel
    /// BaseState injection — i.e. every group whose Role is NOT role-driven. Order
    /// is preserved (callers iterate the yielded IEnumerable directly).
    /// </summary>
    /// <remarks>
    /// Throws if <paramref name="groups"/> is null so the helper doesn't silently
    /// swallow a programming error.
    /// </remarks>
    public static IEnumerable<LedGroup> FilterOutRoleDriven(IEnumerable<LedGroup> groups)
    {
        // The null check runs only when enumeration starts, because an iterator method defers its
        // whole body until the first MoveNext.
        ArgumentNullException.ThrowIfNull(groups);
        foreach (var group in groups)
        {
            // A group with no role falls through here as a candidate; only role-driven groups are
            // skipped.
            if (group.Role.IsRoleDriven()) continue;
            yield return group;
        }
    }
}
