namespace SimOs.Core.Devices.IdleAnimation;

/// <summary>
/// The companion LED idle animation catalog.
/// </summary>
public enum CompanionIdleAnimationOption
{
    /// <summary>
    /// Numeric values are fixed, so renumbering alters which animation a stored value selects.
    /// </summary>
    Off = 0,
    Scanner = 1,
    Comet = 2,
    Breathing = 3,
    Rainbow = 4,
    DualSweep = 5,
}
