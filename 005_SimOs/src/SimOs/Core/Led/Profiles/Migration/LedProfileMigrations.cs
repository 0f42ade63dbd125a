/*
 * Runs an LED profile through a fixed chain of migrators and normalizers, each consuming the
 * previous step's profile. It reports the final profile, a change flag and the normalization
 * notes.
 */
using System;
using SimOs.Core.Led.Profiles.Defaults;

namespace SimOs.Core.Led.Profiles.Migration;

public static class LedProfileMigrations
{
    public static LedProfileMigrationResult Apply(LedProfile profile, Func<string, int?>? rpmLedCountForWheelKey = null)
    {
        var sidebarMigrated = LedSidebarRuleMigrator.Collapse(profile);
        var drivingMigrated = LedDrivingAlertPairMigrator.Merge(sidebarMigrated);
        var flagMigrated = LedFlagColorMigrator.FillMissingFlags(drivingMigrated);
        var shippedDefaultsApplied = ShippedLedRuleSections.Apply(flagMigrated);
        var normalized = LedProfileFieldInvariants.Normalize(shippedDefaultsApplied);
        // Align colour lists AFTER conversion-style normalisation so Colour→ColorList
        // upgrades are visible in the final rule shape.
        var listNormalized = rpmLedCountForWheelKey == null
            ? null
            : RpmBarColorListNormalizer.Normalize(normalized.Profile, rpmLedCountForWheelKey);
        // RPM colour list resizing runs only when a wheel-key lookup is supplied. Otherwise the
        // invariant-normalized profile is final, and no rule IDs are reported as unresized.
        var finalProfile = listNormalized?.Profile ?? normalized.Profile;
        // A change is judged by reference against the input, so any step that returns a new
        // instance counts, as does any note from the invariant step. Notes from the colour list
        // step are not included.
        var changed = !ReferenceEquals(finalProfile, profile) || normalized.Normalizations.Count > 0;
        return new LedProfileMigrationResult(finalProfile, changed, normalized.Normalizations)
        {
            UnresizedRpmColorListRuleIds = listNormalized?.UnresizedRuleIds ?? []
        };
    }
}
