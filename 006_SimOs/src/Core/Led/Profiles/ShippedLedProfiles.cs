/*
 * Counts a profile as a shipped default when the reconciler recognizes it or its Id matches its
 * wheel's default.
 */
using SimOs.Core.Led.Profiles;

namespace SimOs.Core.Led.Profiles;

internal static class ShippedLedProfiles
{
    internal static bool IsShippedDefault(this IProfileManager profileManager, LedProfile profile)
    {
        return DefaultProfileReconciler.LooksLikeShippedDefault(profile)
               || profileManager.GetDefaultProfile(profile.WheelKey)?.Id == profile.Id;
    }
}
