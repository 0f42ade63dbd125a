namespace SimOs.Models.Enums;

/// <summary>
/// Whether an LED threshold reads as a share of the rev range or as the engine's own units.
/// </summary>
public enum LedThresholdMode
{
    /// <summary>A share of the rev range, where 100% sits at the top of the range.</summary>
    Percentage,

    /// <summary>The engine's own rev count, unscaled by the rev range.</summary>
    Absolute,
}
