/*
 * Carries a migrated profile, whether migration changed it, its normalization notes, and the IDs
 * of rules whose RPM colour lists were left unresized.
 */
using System.Collections.Generic;

namespace SimOs.Core.Led.Profiles.Migration;

public sealed record LedProfileMigrationResult(
    LedProfile Profile,
    bool Changed,
    IReadOnlyList<string> Normalizations)
{
    public IReadOnlyList<string> UnresizedRpmColorListRuleIds { get; init; } = System.Array.Empty<string>();
}
