using SimOs.Models.Data;

namespace SimOs.Core.Devices.IdleAnimation;

/// <summary>
/// Maps each <see cref="CompanionIdleAnimationOption"/> to the firmware <see cref="FirmwareIdleEffect"/>
/// it resolves to (or the closest stock equivalent). <see cref="CompanionIdleAnimationOption.Off"/>
/// maps exactly to <see cref="FirmwareIdleEffect.Off"/>. <see cref="CompanionIdleAnimationOption.DualSweep"/>
/// and unsupported options have no firmware analogue and return <see langword="null"/>, which is the
/// signal to keep the host-driven renderer rather than transmit a firmware idle effect.
/// </summary>
public static class FirmwareIdleAnimationVocabulary
{
    /// <summary>
    /// Returns null for DualSweep and for any option without a case, including values added to the
    /// enum later; callers must then keep the host-driven renderer running. Only Off is an exact
    /// match; every other entry is the closest stock effect.
    /// </summary>
    public static CompanionIdleAnimationMapping? Map(CompanionIdleAnimationOption option)
    {
        // Rainbow is the one entry that also picks a colour theme, because the firmware effect
        // alone does not cycle colours.
        return option switch
        {
            CompanionIdleAnimationOption.Off => CompanionIdleAnimationMapping.Exact(FirmwareIdleEffect.Off),
            CompanionIdleAnimationOption.Scanner => CompanionIdleAnimationMapping.Closest(FirmwareIdleEffect.ScannerTrail),
            CompanionIdleAnimationOption.Comet => CompanionIdleAnimationMapping.Closest(FirmwareIdleEffect.Comet),
            CompanionIdleAnimationOption.Breathing => CompanionIdleAnimationMapping.Closest(FirmwareIdleEffect.Breathing),
            CompanionIdleAnimationOption.Rainbow => CompanionIdleAnimationMapping.Closest(FirmwareIdleEffect.AuroraFlow, FirmwareIdleColorTheme.RgbCycle),
            // No firmware analogue: the host-driven renderer keeps animating.
            CompanionIdleAnimationOption.DualSweep => null,
            _ => null,
        };
    }
}
